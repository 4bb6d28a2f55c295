// Stand-in for the maker's it.seneca.logger: keeps the entries and writes them to a file.
using System;
using System.Collections.Generic;
using System.IO;

namespace it.seneca.logger
{
    public enum LogLevel
    {
        ERROR,
        TRACE
    }

    public static class Logger
    {
        private static readonly List<string> entries = new List<string>();

        public static void Add(LogLevel level, string message, Exception exception = null)
        {
            lock (entries)
                entries.Add(string.Format("{0:s} {1} {2}{3}", DateTime.Now, level, message, exception == null ? "" : ": " + exception.Message));
        }

        public static void ToFile(string fileName)
        {
            lock (entries)
                File.WriteAllLines(fileName, entries);
        }
    }
}
