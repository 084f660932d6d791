/*
 * Formats each error or warning as a timestamp, a level, the message and the exception, writes it
 * to the trace, and appends it to a file when the setting names one. The file path is read through
 * SettingsUtility on every write. One lock makes the appends run one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace TrackIt.Utility.Common.Logging
{
    /// <summary>
    /// Writes errors and warnings to the trace and, when the TrackIt.LogFile setting names one, to
    /// that file (a virtual or relative path is taken from the application root).
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Appends in this application domain run one at a time, so lines from concurrent threads
        /// do not mix in the file.
        /// </summary>
        private static readonly object FileLock = new object();

        public static void Error(Exception exception, string format, params object[] args)
        {
            Write("ERROR", exception, format, args);
        }

        public static void Error(string format, params object[] args)
        {
            Write("ERROR", null, format, args);
        }

        public static void Error(Exception exception)
        {
            // A null format gives no message text, so only the timestamp, the level and the
            // exception are written.
            Write("ERROR", exception, null);
        }

        public static void Error(string text)
        {
            // The text is passed as the argument of "{0}", so braces inside it are not read as
            // format items.
            Write("ERROR", null, "{0}", text);
        }

        public static void Warn(Exception exception, string format, params object[] args)
        {
            Write("WARN", exception, format, args);
        }

        private static void Write(string level, Exception exception, string format, params object[] args)
        {
            // When there is an exception, it follows on a new line as its ToString, which includes
            // its type, message and stack trace.
            var text = String.Format("{0:u} {1} {2}{3}", DateTime.Now, level,
                format == null ? String.Empty : String.Format(format, args),
                exception == null ? String.Empty : Environment.NewLine + exception);
            Trace.WriteLine(text);
            var file = SettingsUtility.GetPath("TrackIt.LogFile");
            if (file != null)
            {
                lock (FileLock)
                {
                    File.AppendAllText(file, text + Environment.NewLine);
                }
            }
        }
    }
}
