/*
 * Appends one line per call to a text file, opening and closing the file each time, with writes
 * serialized by a lock shared across all instances; it also exposes one shared NLog logger.
 */
using System.IO;
using MatrixController.Library;
using NLog;

namespace MatrixController.Library.CommonLibrary
{
    public class Logger
    {
        /// <summary>
        /// Static, so the lock serializes writes from every Logger instance, even those pointing at
        /// different files.
        /// </summary>
        private static object syncObject = new object();

        public const bool EnableNlog = true;
        private string _logpath;
        public string LogPath
        {
            get
            {
                return _logpath;
            }
            set
            {
                _logpath = value;
            }
        }
        public Logger(string path)
        {
            _logpath = path;
        }
        public void Write(string message)
        {
            lock (syncObject)
            {
                // Append creates the file when missing, and FileShare.ReadWrite lets other handles
                // keep it open meanwhile.
                using (FileStream fileStream = new FileStream(_logpath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                {
                    using (StreamWriter sw = new StreamWriter(fileStream))
                    {
                        sw.WriteLine(message);
                        sw.Flush();
                    }
                }
            }
        }

        public static NLog.Logger NLogLogger = LogManager.GetCurrentClassLogger();
    }
}
