/*
 * Watches one Windows virtual key for a parent process and reports its state on standard output as
 * "up", "down" and "ping" lines. Main checks the two arguments, then polls GetAsyncKeyState every
 * 20 ms while a background thread reads standard input. When that input ends, the thread clears
 * the shared running flag; that, or the parent exiting, ends the loop with a final "up".
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

internal static class KeyState
{
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int virtualKey);

    /// <summary>
    /// Volatile so the polling loop on the main thread sees the input thread's write.
    /// </summary>
    private static volatile bool running = true;

    private static void Emit(string value)
    {
        Console.WriteLine(value);
        // Flushing makes each line reach a piped reader at once instead of waiting in a buffer.
        Console.Out.Flush();
    }

    private static int Main(string[] arguments)
    {
        int parentProcessId, virtualKey;
        if (arguments.Length != 2
            || !int.TryParse(arguments[0], out parentProcessId)
            || !int.TryParse(arguments[1], out virtualKey))
        {
            // Exit code 1 covers bad arguments, an unaccepted key, a missing parent and any
            // failure inside the loop.
            return 1;
        }

        bool isFunctionKey = virtualKey >= 0x70 && virtualKey <= 0x7B;
        bool isLetterKey = virtualKey >= 0x41 && virtualKey <= 0x5A;
        bool isNumberKey = virtualKey >= 0x30 && virtualKey <= 0x39;
        bool isModifierKey = virtualKey >= 0xA0 && virtualKey <= 0xA5;
        bool isOtherKey = virtualKey == 0x20
            || virtualKey == 0x14
            || virtualKey == 0xC0;
        if (!isFunctionKey && !isLetterKey && !isNumberKey && !isModifierKey
            && !isOtherKey)
        {
            return 1;
        }

        Process parent;
        try
        {
            parent = Process.GetProcessById(parentProcessId);
        }
        catch
        {
            return 1;
        }

        Thread input = new Thread(delegate()
        {
            try
            {
                // Input lines are discarded; only end of input or a read error matters.
                while (Console.In.ReadLine() != null)
                {
                }
            }
            catch
            {
            }
            running = false;
        });
        input.IsBackground = true;
        input.Start();

        bool pressed = false;
        // A negative result means the high bit is set, so the key is down. A key already held at
        // start is hidden until it is released once.
        bool ignoreCurrentPress = GetAsyncKeyState(virtualKey) < 0;
        Stopwatch time = Stopwatch.StartNew();
        // Starting at -1000 makes the first pass ping immediately.
        long lastPingMilliseconds = -1000;

        try
        {
            Emit("up");
            while (running)
            {
                bool isPressed = GetAsyncKeyState(virtualKey) < 0;
                if (ignoreCurrentPress)
                {
                    if (!isPressed)
                    {
                        ignoreCurrentPress = false;
                    }
                    isPressed = false;
                }
                if (isPressed != pressed)
                {
                    Emit(isPressed ? "down" : "up");
                    pressed = isPressed;
                }
                if (time.ElapsedMilliseconds - lastPingMilliseconds >= 1000)
                {
                    // The parent is checked only once a second, with the ping, not every 20 ms
                    // poll.
                    if (parent.HasExited)
                    {
                        break;
                    }
                    Emit("ping");
                    lastPingMilliseconds = time.ElapsedMilliseconds;
                }
                Thread.Sleep(20);
            }
            // The last line is always "up", so the reader never sees a key left held.
            Emit("up");
            return 0;
        }
        catch
        {
            return 1;
        }
        finally
        {
            parent.Dispose();
        }
    }
}
