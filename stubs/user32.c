/* Stand-in for Windows' user32.dll off Windows: its one member that KeyState calls,
   GetAsyncKeyState, answered from the keyboard of the X display named by DISPLAY. */
#include <X11/Xlib.h>
#include <X11/keysym.h>

static Display *display;

static KeySym KeySymOf(int virtualKey)
{
    static const KeySym modifiers[] =
    {
        XK_Shift_L, XK_Shift_R, XK_Control_L, XK_Control_R, XK_Alt_L, XK_Alt_R
    };
    if (virtualKey >= 0x70 && virtualKey <= 0x7B)
    {
        return XK_F1 + virtualKey - 0x70;
    }
    if (virtualKey >= 0x41 && virtualKey <= 0x5A)
    {
        return XK_a + virtualKey - 0x41;
    }
    if (virtualKey >= 0x30 && virtualKey <= 0x39)
    {
        return XK_0 + virtualKey - 0x30;
    }
    if (virtualKey >= 0xA0 && virtualKey <= 0xA5)
    {
        return modifiers[virtualKey - 0xA0];
    }
    switch (virtualKey)
    {
        case 0x20: return XK_space;
        case 0x14: return XK_Caps_Lock;
        case 0xC0: return XK_grave;
    }
    return NoSymbol;
}

/* Sets the high bit, making the value negative, while the key is down; else 0. */
short GetAsyncKeyState(int virtualKey)
{
    char keys[32];
    KeyCode code;
    if (display == NULL && (display = XOpenDisplay(NULL)) == NULL)
    {
        return 0;
    }
    code = XKeysymToKeycode(display, KeySymOf(virtualKey));
    XQueryKeymap(display, keys);
    return code != 0 && (keys[code / 8] >> (code % 8) & 1) ? (short)0x8000 : 0;
}
