// Stand-in for the maker's common library JS.Common (JS.Common.Logging, JS.Common.Units).
using System;

namespace JS.Common.Logging
{
    public interface ILogger
    {
        void Debug(string message, Exception exception = null);
        void Info(string message, Exception exception = null);
        void Warn(string message, Exception exception = null);
        void Error(string message, Exception exception = null);
        void DebugFormatted(string format, params object[] args);
        void InfoFormatted(string format, params object[] args);
        void WarnFormatted(string format, params object[] args);
        void ErrorFormatted(string format, params object[] args);
    }

    /// <summary>Writes one line per call, with its level, to the console.</summary>
    public class ConsoleLogger : ILogger
    {
        private static readonly object Lock = new object();
        private readonly string _name;

        public ConsoleLogger(string name)
        {
            _name = name;
        }

        public void Debug(string message, Exception exception = null) => Write("DEBUG", message, exception);
        public void Info(string message, Exception exception = null) => Write("INFO", message, exception);
        public void Warn(string message, Exception exception = null) => Write("WARN", message, exception);
        public void Error(string message, Exception exception = null) => Write("ERROR", message, exception);
        public void DebugFormatted(string format, params object[] args) => Write("DEBUG", Format(format, args), null);
        public void InfoFormatted(string format, params object[] args) => Write("INFO", Format(format, args), null);
        public void WarnFormatted(string format, params object[] args) => Write("WARN", Format(format, args), null);
        public void ErrorFormatted(string format, params object[] args) => Write("ERROR", Format(format, args), null);

        private static string Format(string format, object[] args) => args.Length == 0 ? format : string.Format(format, args);

        private void Write(string level, string message, Exception exception)
        {
            lock (Lock)
            {
                Console.WriteLine($"{level,-5} [{_name}] {message}{(exception == null ? "" : " | " + exception.Message)}");
            }
        }
    }
}

namespace JS.Common.Units
{
    public enum Unit
    {
        Milliseconds
    }
}
