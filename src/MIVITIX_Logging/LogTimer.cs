/*
 * Measures from construction until Dispose, then logs the name and the elapsed whole milliseconds
 * as a verbose line; meant for a using block.
 */
using System;
using System.Diagnostics;

namespace MIVITIX_Logging
{
    public sealed class LogTimer : IDisposable
    {
        private readonly string    _name;
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        public LogTimer(string name)
        {
            _name = name;
        }

        public void Dispose()
        {
            Log.Verbose(string.Format("{0}: {1} ms", _name, _stopwatch.ElapsedMilliseconds));
        }
    }
}
