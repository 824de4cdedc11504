/*
 * Writes timestamped, level-tagged log lines to the console. The i, d and e methods each add a
 * level prefix and optionally a bracketed tag, then call log, which adds the time. WriteLog
 * appends raw text to a per-day file under a Logs folder beside the application.
 */
using System;
using System.IO;

namespace alvitia.DKLog
{
    class Log
    {

        /// <summary>
        /// Builds the path from the base directory and today's date, creates the folder if missing
        /// and appends the text as given, with no newline added. Every exception is swallowed, so a
        /// logging failure never reaches the caller.
        /// </summary>
        private static void WriteLog(string logInfo)
        {
            try
            {
                string AppLogPath = System.AppDomain.CurrentDomain.BaseDirectory + @"\Logs";//获取应用程序当前目录
                if (!Directory.Exists(AppLogPath))
                {
                   Directory.CreateDirectory(AppLogPath);
                }
                string LogFileName = AppLogPath + "\\" + System.DateTime.Now.ToString("yyyy-MM-dd") + ".log";
                try
                {
                    File.AppendAllText(LogFileName, logInfo);
                }
                catch
                {

                }
            }
            catch
            {

            }
        }
        public static void log(String s)
        {
            // The timestamp includes milliseconds, separated by a colon.
            Console.WriteLine(System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + " " + s);
        }

        public static void log(String tag,String s)
        {
            // Tag and message are joined with no separator between them.
            log(tag + s);
        }

        public static void i(String s)
        {
            // Each level has an untagged form and a tagged form; the tagged form puts the tag in
            // square brackets after the level marker.
            log("[I] " + s);
        }
        public static void i(String tag, String s)
        {
            log("[I] [" + tag + "] " + s);
        }
        public static void d(String s)
        {
            log("[D] " + s);
        }

        public static void d(String tag, String s)
        {
            log("[D] [" + tag + "] " + s);
        }

        public static void e(String s)
        {
            log("[E] " + s);
        }

        public static void e(String tag, String s)
        {
            log("[E] [" + tag + "] " + s);
        }
    }
}
