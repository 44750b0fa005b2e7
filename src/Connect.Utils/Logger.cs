using System;
using System.IO;

namespace Connect.Utils
{
    /// <summary>
    /// Writes timestamped lines to a log file, each flushed at once
    /// </summary>
    public class Logger : IDisposable
    {
        private StreamWriter writer;

        /// <summary>
        /// Creates the log file; throws if it can't
        /// </summary>
        public void Open(string path)
        {
            // Opens in append mode, so an existing log keeps its lines. AutoFlush puts each line
            // on disk at once.
            writer = new StreamWriter(path, true) { AutoFlush = true };
        }

        /// <summary>
        /// Open must run first, since writer stays null until then.
        /// </summary>
        public void Log(string message)
        {
            writer.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1}", DateTime.Now, message);
        }

        public void Dispose()
        {
            if (writer != null)
            {
                writer.Dispose();
                // Nulling makes a second Dispose do nothing.
                writer = null;
            }
        }
    }
}
