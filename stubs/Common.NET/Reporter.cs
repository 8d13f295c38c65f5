// Stand-in for Reporter of the maker's Common.NET library (not served by any registry):
// a process-wide log that writes timestamped lines to standard output.
using System;

namespace Common.NET
{
    public class Reporter
    {
        private static readonly Reporter _instance = new Reporter();
        private static readonly object _lock = new object();

        public static Reporter getInstance()
        {
            return _instance;
        }

        public void Information(string text) { Write("INFO", text); }

        public void Diagnose(string text) { Write("DIAG", text); }

        public void Warning(string text) { Write("WARN", text); }

        public void Error(string text) { Write("ERROR", text); }

        public void Exception(Exception e) { Write("EXCEPTION", e.ToString()); }

        public void Exception(string text, Exception e) { Write("EXCEPTION", text + " " + e); }

        public void Stop() { Console.Out.Flush(); }

        private static void Write(string level, string text)
        {
            lock (_lock)
            {
                Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}", DateTime.Now, level, text);
            }
        }
    }
}
