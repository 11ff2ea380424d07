/*
 * Writes each message to standard error as "Level: message" using one of three levels; no level is
 * filtered out, so every call writes a line.
 */
using System;

namespace MIVITIX_Logging
{
    public static class Log
    {
        public static void Verbose(string message)
        {
            Write("Verbose", message);
        }

        public static void Warning(string message)
        {
            Write("Warning", message);
        }

        public static void Error(string message)
        {
            Write("Error", message);
        }

        private static void Write(string level, string message)
        {
            Console.Error.WriteLine(string.Format("{0}: {1}", level, message));
        }
    }
}
