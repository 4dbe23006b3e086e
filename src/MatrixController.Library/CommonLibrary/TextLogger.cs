/*
 * Builds timestamped TRACE and ERROR lines and appends them through Logger to daily files under
 * Global.LOG_PATH, creating that folder first; the message-only Trace sends to NLog instead, and
 * only when Global.IS_DEBUG is true.
 */
using System;
using System.IO;

namespace MatrixController.Library.CommonLibrary
{
    public class TextLogger
    {
        public static void Trace(string preFix, string message)
        {
            string path = Global.LOG_PATH;
            bool exists = Directory.Exists(path);

            if (!exists)
            {
                Directory.CreateDirectory(path);
            }

            // Name is the prefix, the date as yyyyMMdd, then _trace.log, so each prefix gets one
            // file per day.
            path = Path.Combine(path, preFix + DateTime.Now.ToString("yyyyMMdd") + "_trace.log");
            // hh with tt gives a 12-hour clock such as 03:15:42 PM.
            string txt = string.Format("[TRACE][{0}] {1}", DateTime.Now.ToString("hh:mm:ss tt"), message);

            Logger log = new Logger(path);
            log.Write(txt);
        }

        public static void Trace(string message)
        {

            if (Global.IS_DEBUG)
            {
                //NLog - Trace
                Logger.NLogLogger.Trace(message);
            }
        }

        public static void Error(string message)
        {
            string path = Global.LOG_PATH;
            bool exists = Directory.Exists(path);

            if (!exists)
            { Directory.CreateDirectory(path); }

            path = Path.Combine(path, DateTime.Now.ToString("yyyyMMdd") + "_err.log");
            string txt = string.Format("[ERROR][{0}] {1}", DateTime.Now.ToString("hh:mm:ss tt"), message);

            Logger log = new Logger(path);
            log.Write(txt);
            // Also forwards to the NLog trace, which only happens in debug mode.
            Trace(message);
        }
    }
}
