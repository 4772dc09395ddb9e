/*
 * Appends timestamped lines to a per-profile text log in a Logs folder beside the running
 * assembly, creating that folder first when it is missing.
 */
using System;
using System.IO;
using System.Reflection;

namespace DDCDropBox
{
    public class Logs
    {
        /// <summary>
        /// Create Log File if exception occurred
        /// </summary>
        /// <param name="strLogs"></param>
        public void LogFile(string strLogs,string m_ProfileName = "")
        {
            try
            {
                string exePath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                exePath = exePath.TrimEnd('\\') + "\\Logs";

                if(!Directory.Exists(exePath))
                {
                    Directory.CreateDirectory(exePath);
                }
                // With the default empty profile name the file is DropBoxLog_.txt; AppendText
                // creates it when absent, and the empty catch swallows any failure so callers
                // never see one.
                using (StreamWriter strmWriter = File.AppendText(exePath + @"\DropBoxLog_" + m_ProfileName + ".txt"))
                {
                    strmWriter.WriteLine(DateTime.Now.ToString() + "   " + strLogs);
                }
            }
            catch { }
        }
    }
}
