/*
 * Appends timestamped timing lines to a per-user log file, and the static constructor writes a
 * session header before any Log call. Each line carries the wall-clock time and the milliseconds
 * since that session started. Measure wraps a block so that disposing the returned scope logs its
 * duration through Log. All file errors are swallowed, so logging never throws into callers.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace WindowCapture.App
{
    public static class PerformanceLogger
    {
        private static readonly string LogPath;
        private static readonly object LockObj = new object();
        /// <summary>
        /// Started once in the static constructor; every line reports its offset from this start.
        /// </summary>
        private static Stopwatch sessionStopwatch;

        static PerformanceLogger()
        {
            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            LogPath = Path.Combine(appDataPath, "WindowCapture", "performance.log");
            sessionStopwatch = Stopwatch.StartNew();
            
            try
            {
                string dir = Path.GetDirectoryName(LogPath);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                File.AppendAllText(LogPath, $"\n--- New Session: {DateTime.Now.ToString()} ---\n");
            }
            catch { }
        }

        /// <summary>
        /// The default elapsedMs of -1 means no latency part; a full line looks like "[ts]
        /// [1520.4ms] Capture | Latency: 42ms | details".
        /// </summary>
        public static void Log(string action, long elapsedMs = -1, string details = "")
        {
            try
            {
                string ts = DateTime.Now.ToString("HH:mm:ss.fff");
                string sessionTs = sessionStopwatch.Elapsed.TotalMilliseconds.ToString("F1");
                
                string log = $"[{ts}] [{sessionTs}ms] {action}";
                if (elapsedMs >= 0) log += $" | Latency: {elapsedMs}ms";
                if (!string.IsNullOrEmpty(details)) log += $" | {details}";

                // Serializes appends from several threads in this process so their lines do not
                // interleave.
                lock (LockObj)
                {
                    File.AppendAllText(LogPath, log + "\n");
                }
            }
            catch { }
        }

        /// <summary>
        /// Meant for a using block: the stopwatch starts here, and the line is written only when
        /// the scope is disposed.
        /// </summary>
        public static IDisposable Measure(string action, string details = "")
        {
            return new MeasureScope(action, details);
        }

        private class MeasureScope : IDisposable
        {
            private readonly string action;
            private readonly string details;
            private readonly Stopwatch sw;

            public MeasureScope(string action, string details)
            {
                this.action = action;
                this.details = details;
                this.sw = Stopwatch.StartNew();
            }

            public void Dispose()
            {
                sw.Stop();
                PerformanceLogger.Log(action, sw.ElapsedMilliseconds, details);
            }
        }
    }
}
