// Stands in for Windows (issue 7, part 3): starts WindowCapture.exe on a thread whose 15 ms
// timer feeds the stand-in keyboard hook (wc_pump in libuser32.so) from the X keyboard.
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace WindowCapture.Stubs
{
    internal static class WindowsHost
    {
        [DllImport("user32.dll")]
        private static extern void wc_pump();

        /// <summary>
        /// WindowsHost path/to/WindowCapture.exe [args]: runs the program's entry point on this
        /// thread, after the timer that calls the hook from it.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: WindowsHost path/to/WindowCapture.exe [args]");
                return 2;
            }
            var timer = new Timer { Interval = 15 };
            timer.Tick += (s, e) => wc_pump();
            timer.Start();

            var rest = new string[args.Length - 1];
            Array.Copy(args, 1, rest, 0, rest.Length);
            Assembly.LoadFrom(args[0]).EntryPoint.Invoke(null, new object[] { rest });
            return 0;
        }
    }
}
