using System;
using Microsoft.Win32;
using System.IO;

namespace XMPPHelper
{
    /// <summary>
    /// Static file logger shared by every thread and client. Initialize() must run before file
    /// logging can happen; until then only the console gets the text.
    /// </summary>
    public class Log
    {
        // Counter
        public static int Line = 1;

        // Indicates if logging is enabled or not
        public static bool Enabled = false;

        // Path to the file we are writing to
        public static string FilePath = null;

        // Object for thread locking
        private static object syncLock = new object();

        /// <summary>
        /// Appends the exception's full ToString() text, including the stack trace, in parentheses
        /// after the message.
        /// </summary>
        public static void log(string sLogLine, Exception e)
        {
            log(sLogLine + " (" + e.ToString() + ")");
        }

        public static void log(string sLogLine)
        {
            // The console always gets the line, whether or not file logging is enabled.
            Console.Out.WriteLine(sLogLine);

            if (Enabled)
            {
                // Get a lock so we are the only thread writing to
                // the file at a time (hopefully this won't slow things
                // down too much).
                lock (syncLock)
                {
                    // Get current time
                    DateTime current = DateTime.Now;

                    // The file is reopened in append mode for every line, so a LOG command that
                    // changes FilePath takes effect on the next line.
                    using (StreamWriter sw = new StreamWriter(FilePath, true))
                    {
                        // Write the log line
                        sLogLine = "<" + Convert.ToString(Line) + "> (" + current.ToString() + ") " + sLogLine;
                        sw.WriteLine(sLogLine);

                        // Done!
                        sw.Close();
                    }

                    // Increment
                    Line++;
                }
            }
        }

        public static void Initialize()
        {
            // Ok, see if we are signalling the log should be active
            string PPCLog = (string)Registry.GetValue(@"HKEY_CURRENT_USER\Software\BradaVex", @"PPCLog", null);
            // The registry value is treated as a folder; a missing or empty value turns file
            // logging off.
            if ((PPCLog != null) && (PPCLog.Length > 0))
            {
                // Logging is on!
                Enabled = true;

                // Set the full path
                FilePath = Path.Combine(PPCLog, "BriveNoLog.txt");
            }
            else
            {
                // Clearing both fields keeps a later LOG command from writing to the folder from a
                // previous setting.
                Enabled = false;
                FilePath = null;
            }
        }
    }
}
