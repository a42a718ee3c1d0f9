using System;
using System.IO;
using System.Threading;

namespace Intel.OpenCL.Tools
{
    /// <summary>
    /// A plain log of each step, appended to OCLDebugEngine.log in the temp folder; the callback
    /// and the waiting thread both write to it.
    /// </summary>
    public static class Logger
    {
        public static readonly string FileName = Path.Combine(Path.GetTempPath(), "OCLDebugEngine.log");
        private static readonly object sync = new object();

        public static void init()
        {
            log("log started");
        }

        public static void log(string text)
        {
            lock (sync)
            {
                File.AppendAllText(FileName, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}",
                    DateTime.Now, Thread.CurrentThread.ManagedThreadId, text, Environment.NewLine));
            }
        }
    }
}
