// Stand-in for the outside logging library (Rendario.Logging): writes each entry with its time
// and severity to the trace listeners.
using System;
using System.Diagnostics;

namespace Rendario.Logging
{
    public enum LogSeverity
    {
        Warning,
        Error
    }

    public static class Log
    {
        public static void Write(string message, LogSeverity severity)
        {
            Trace.WriteLine(string.Format("{0:O} {1}: {2}", DateTime.Now, severity, message));
        }

        public static void WriteException(string message, string category, string source, Exception exception)
        {
            Write(string.Format("[{0}] {1}: {2}{3}{4}", category, source, message, Environment.NewLine, exception),
                LogSeverity.Error);
        }
    }
}
