/*
 * Writes text wrapped in a TV element into uniquely named cache files under a Success or Failed
 * folder beside the running executable. Each writer returns the full path it wrote, or null on any
 * failure. Both writers are static and find the folder through ExecutionPath, creating it on
 * demand.
 */
using System;
using System.IO;
using System.Reflection;
using Dropbox.Api;
using Dropbox.Api.Files;
using XMLManager;

namespace DDCDropBox
{
    public class DropBoxDbManager
    {
        string _centralizedConnectionString { get; set; }
        string _computerUserName { get; set; }
        string _computerPassword { get; set; }
        /// <summary>
        /// Keeps the connection string and computer credentials as given, with no check for null or
        /// empty values.
        /// </summary>
        public DropBoxDbManager(string centralizedSqlConnectionString, string computerUserName, string computerPassword)
        {
            _centralizedConnectionString = centralizedSqlConnectionString;
            _computerUserName = computerUserName;
            _computerPassword = computerPassword;
        }

        public static string LoadDropBoxSuccessDataIntoFile(string interimFileContent, string extension=".DBxtmp")
        {
            // Removing the random name's dot leaves the extension as the only dot, giving an
            // eleven-character stem.
            string fileName = Path.GetRandomFileName().Replace(".", "") + extension;
            try
            {
                string dir = ExecutionPath + "\\DDCModule\\DropBoxCache\\Success\\";
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                File.WriteAllText(dir + fileName, @"<TV>" + interimFileContent + "</TV>");
                return dir + fileName;
            }
            catch 
            {
                // Any IO or permission error returns null instead of a path, so callers must check
                // for null.
                return null;
            }
        }
        public static string LoadDropBoxFailedDataIntoFile(string interimFileContent, string extension=".DBxtmp")
        {
            string fileName = Path.GetRandomFileName().Replace(".", "") + extension;
            try
            {
                string dir = ExecutionPath + "\\DDCModule\\DropBoxCache\\Failed\\";
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                File.WriteAllText(dir + fileName, @"<TV>" + interimFileContent + "</TV>");
                return dir + fileName;
            }
            catch
            {
                return null;
            }
        }

        public static string ExecutionPath
        {
            get
            {
                string fullExePath = Assembly.GetEntryAssembly().Location;
                string strippedPath = fullExePath.TrimEnd('\\');
                // With the separator appended, GetParent returns the executable path itself as a
                // directory. For C:\App\bin\app.exe, diExePath is app.exe and its Parent is
                // C:\App\bin.
                DirectoryInfo diExePath = Directory.GetParent(strippedPath.EndsWith("\\") ? strippedPath : strippedPath + "\\");
                string exePath = diExePath.Parent.FullName;
                return exePath;
            }
        }
    }
}
