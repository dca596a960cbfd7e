using System;
using System.Runtime.CompilerServices;

namespace UC.Common.Logging
{
    /// <summary>
    /// Writes the log to standard error, a line an entry, with its level and the member that wrote it.
    /// </summary>
    public static class Logger
    {
        public static void Trace(string message, [CallerMemberName] string source = null) => Write("TRACE", message, source);

        public static void Debug(string message, [CallerMemberName] string source = null) => Write("DEBUG", message, source);

        public static void Info(string message, [CallerMemberName] string source = null) => Write("INFO", message, source);

        public static void Exception(Exception exception, [CallerMemberName] string source = null) => Write("ERROR", $"{exception.GetType().Name}: {exception.Message}", source);

        private static void Write(string level, string message, string source)
        {
            Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} [{source}] {message}");
        }
    }
}
