using System;
using System.IO;

namespace DocumentAnalyzer
{
    /// <summary>
    /// Keeps the debug log: one dated line a message, in a file beside the database in the
    /// per-user folder that DatabaseManager.OpenObjectDatabase builds.
    /// </summary>
    class DebugProcessing
    {
        // The worker thread and the window's thread may write at the same time.
        private static object DebugLogLock = new object();

        /// <summary>
        /// Append the message, with the date and time, to the debug log
        /// </summary>
        public void UpdateDebugLog(string debugMessage)
        {
            string AppDataFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "\\EvriTra\\DocumentAnalyzerDocument30";
            lock (DebugLogLock)
            {
                File.AppendAllText(AppDataFolder + "\\DocumentAnalyzer.log", DateTime.Now.ToString() + " " + debugMessage + Environment.NewLine);
            }
        }
    }
}
