/*
 * Reclassifies and declassifies Dropbox files recorded for a scanning profile, and writes the
 * results to the files' Dropbox tags, a SQL Server database and text log files.
 * ClassifySelectedDropbox groups the requested entries by file path and matches a profile by ID
 * and server. It filters each file by the profile's file mask and OCR setting, rescans it through
 * DDCDropBoxMain, checks it still exists with GetFileLastModifyTime, and then either writes new
 * tags and queues success records or deletes its rows and records an error. DeClassifyODDropBox
 * groups entries by folder path and finds a profile that selects the folder. For each file it
 * reads the existing tags, removes the requested content types from the stored pattern set,
 * recomputes the totals, writes the tags back, and then deletes and updates the database rows.
 * Both methods reach the database through ExecuteCommand, which builds its connection string from
 * dbinfo.dat through GetCentralDbConnString, and both log through WriteErrorLog.
 */
using Chilkat;
using DDCDropBox.Controller;
using DDEngine;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using XMLManager;

namespace DDCDropBox
{
    /// <summary>
    /// Every method opens its own SQL connection for each statement, and the Chilkat Rest
    /// connection is made again for each request group. No connection or profile state is kept on
    /// the instance between calls.
    /// </summary>
    public class DropBoxREDEClassification
    {
        public string ErrorString = "";
        /// <summary>
        /// Walks the reversed input two characters at a time. Each pair is parsed as a hex byte,
        /// XORed with SysazoEncryption.EncConstant, and appended as one char. For example, "A1B2"
        /// is reversed to "2B1A" and read as the pairs "2B" then "1A". An odd-length input ends
        /// with a single character parsed as a one-digit hex value. A non-hex pair throws
        /// FormatException to the caller, because this method has no catch.
        /// </summary>
        private static string DecryptString(string input)
        {
            // Because of the reversal, the last pair of the stored text produces the first output
            // character.
            input = new string(input.Reverse().ToArray());
            var DecryptString = "";

            while (input.Length > 0)
            {
                var TempString = input.Length > 1 ? input.Substring(0, 2) : input;
                // Consumes two characters per pass. When only one is left it is taken alone and
                // the input becomes empty, which ends the loop.
                input = input.Length > 2 ? input.Substring(2) : "";
                byte by = Convert.ToByte(TempString, 16);
                int it = by;
                // The XOR runs on an int, and the cast below keeps only its low 8 bits.
                it = it ^ SysazoEncryption.EncConstant;
                by = (byte)it;
                DecryptString += (char)by;
            }
            return DecryptString;
        }
        /// <summary>
        /// Appends one timestamped line to "&lt;fileName&gt;.txt" in the log folder. The folder is
        /// never created here, so when it is missing the line is silently dropped. After each
        /// write, every .txt file in the folder larger than 1 MB is deleted, including the file
        /// just written, so a log starts again from empty once it passes the limit. Any exception
        /// is swallowed, so logging cannot interrupt the classification loops that call it.
        /// </summary>
        public void WriteErrorLog(string fileName, string Error, string LogFolderpath = "", bool bIsFailed = false, bool bIsSQL = false)
        {
            try
            {
                if (string.IsNullOrEmpty(LogFolderpath))
                {
                    // The default folder is relative to the directory of the assembly holding this
                    // code. This can differ from the entry assembly that GetCurrentPath uses for
                    // dbinfo.dat.
                    string curentPath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    LogFolderpath = curentPath.TrimEnd('\\') + @"\Logs\DropboxLog";
                }
                if (Directory.Exists(LogFolderpath))
                {
                    // DateTime.Now.ToString() follows the current culture, so the timestamp format
                    // depends on the machine's regional settings.
                    File.AppendAllText(LogFolderpath + "\\" + fileName + ".txt", DateTime.Now.ToString() + "      " + Error + Environment.NewLine);
                    var LogFiles = Directory.EnumerateFiles(LogFolderpath, "*.txt");
                    foreach (string LogFile in LogFiles)
                    {
                        if (File.Exists(LogFile))
                        {
                            // The comparison is strict: a file of exactly 1,048,576 bytes measures
                            // 1.0 and is kept.
                            if (GetFileSizeInMB(LogFile) > 1)
                            {
                                File.Delete(LogFile);
                            }
                        }
                    }

                }
            }
            catch { }
        }
        /// <summary>
        /// Converts the file length from bytes to megabytes using float division, so fractions are
        /// kept: 1,572,864 bytes gives 1.5. If the file cannot be read, for example because it was
        /// deleted after enumeration, the method returns 0 and the caller keeps the file.
        /// </summary>
        private double GetFileSizeInMB(string str_FilePath)
        {
            double doubleSize = 0;
            try
            {
                System.IO.FileInfo fileInfos = new System.IO.FileInfo(str_FilePath);
                long size = fileInfos.Length;
                doubleSize = size / 1024f / 1024f;
            }
            catch (System.Exception)
            {

            }
            return doubleSize;
        }

        /// <summary>
        /// Builds the folder that holds dbinfo.dat from the entry assembly's location, which is the
        /// process that is running and not necessarily this library. It appends a backslash to that
        /// file path, takes Directory.GetParent of the result, and returns the parent of that
        /// folder.
        /// </summary>
        internal static string GetCurrentPath
        {
            get
            {
                string CurrentPath = Assembly.GetEntryAssembly().Location;
                string File = CurrentPath.TrimEnd('\\');
                System.IO.DirectoryInfo parent = System.IO.Directory.GetParent(File.EndsWith("\\") ? File : File + "\\");
                string currentpath = parent.Parent.FullName;
                return currentpath;
            }
        }
        /// <summary>
        /// Uses the same reversal, pairing and XOR as DecryptString. It then converts each
        /// resulting byte from the system's default code page to UTF-16 and keeps t2[0], the low
        /// byte of the first UTF-16 code unit, as the char. Any exception stops the loop and
        /// returns the characters built so far. This includes a null input, which makes Reverse
        /// throw and gives an empty string, and an odd-length input, where Substring(0, 2) fails on
        /// the last character.
        /// </summary>
        static internal string DecryptString2(string inputString)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            try
            {
                string Value = "";
                foreach (char c in inputString.Reverse())
                {
                    Value = Value + c;
                }
                while (Value.Length != 0)
                {
                    String hs = Value.Substring(0, 2);
                    Value = Value.Substring(2);
                    Int64 dec = Convert.ToInt64(hs, 16);
                    Int32 cr = Convert.ToInt32(dec);
                    cr ^= SysazoEncryption.EncConstant;
                    Byte[] bt = { (byte)cr };
                    // Encoding.Default depends on the machine's code page, so a byte above 127 can
                    // yield a different char on machines with different settings.
                    Byte[] t2 = System.Text.Encoding.Convert(System.Text.Encoding.Default, System.Text.Encoding.Unicode, bt);
                    sb.Append(Convert.ToChar(t2[0]));
                }
            }
            catch
            { }
            return sb.ToString();
        }
        private string GetCentralDbConnString()
        {
            string DBConString = string.Empty;
            SqlConnectionStringBuilder conn = new SqlConnectionStringBuilder();
            string CurrentPath = GetCurrentPath;
            string File = CurrentPath + @"\dbinfo.dat";
            if (System.IO.File.Exists(File))
            {
                int count = 0;
                // The file is read as UTF-16 (Encoding.Unicode), so a file saved in another
                // encoding yields wrong field values.
                string[] Lines = System.IO.File.ReadAllLines(File, System.Text.Encoding.Unicode);
                foreach (string st in Lines)
                {
                    switch (count)
                    {
                        case 0:
                            count++;
                            break;
                        case 1:
                            conn.DataSource = st;
                            count++;
                            break;
                        case 2:
                            // Only the exact text "1" turns integrated security on; "true" or " 1"
                            // leave it off.
                            conn.IntegratedSecurity = st.Equals("1", StringComparison.Ordinal);
                            count++;
                            break;
                        case 3:
                            conn.UserID = st.Equals("N/A") ? string.Empty : st;
                            count++;
                            break;
                        case 4:
                            conn.Password = st.Equals("N/A") ? string.Empty : DecryptString2(st);
                            count++;
                            break;
                        // count is not incremented here, so every line after the sixth also lands
                        // in this case, and the last line of the file becomes the catalog.
                        case 5:
                            conn.InitialCatalog = st;
                            break;
                    }
                }
                // The builder writes "Integrated Security=True", which is rewritten to the SSPI
                // form. An explicit "Integrated Security=False" is removed, so the string relies
                // on the user ID and password alone.
                DBConString = conn.ConnectionString.Replace("Integrated Security=True", "Integrated Security=SSPI").Replace("Integrated Security=False", "");
            }
            return DBConString;
        }
        /// <summary>
        /// Runs one non-query statement on a fresh connection that is opened and disposed within
        /// the call. Any failure, such as an empty connection string, a SQL error or a missing
        /// parameter, is logged to DropBoxSQL.txt and swallowed, so the caller continues with no
        /// sign that the statement failed. Separate calls share no transaction, so a delete
        /// followed by an update can be applied only in part.
        /// </summary>
        private void ExecuteCommand(string sqlCommand, params SqlParameter[] parameters)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(GetCentralDbConnString()))
                using (SqlCommand cmd = new SqlCommand(sqlCommand, conn))
                {
                    cmd.Parameters.AddRange(parameters);
                    conn.Open();
                    cmd.ExecuteNonQuery();
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog("DropBoxSQL", "Error " + ex.Message.ToString());
            }
        }

        /// <summary>
        /// Asks the Dropbox get_metadata endpoint for strFilePath, using lAuthenticationString as
        /// the bearer token. The caller passes the profile's Dataset.Username as that token. It
        /// returns the file's server_modified time as local "yyyy-MM-dd HH:mm:ss" text. It returns
        /// an empty string for a 409 response and null for a connection failure, a request failure,
        /// any other status or a parse exception.
        /// </summary>
        public string GetFileLastModifyTime(Chilkat.Rest rest, string strFilePath, string lAuthenticationString)
        {
            string strLastModifyTime = null;
            bool success;
            try
            {

                //  Connect using TLS.
                success = rest.Connect("api.dropboxapi.com", 443, true, true);
                if (!success)
                {
                    return null;
                }
                // The flags ask for plain metadata. Because include_deleted is false, a deleted
                // file comes back as a path error and is treated as not found.
                JsonObject json = new JsonObject();
                json.UpdateString("path", strFilePath);
                json.UpdateBool("include_media_info", false);
                json.UpdateBool("include_deleted", false);
                json.UpdateBool("include_has_explicit_shared_members", false);

                rest.AddHeader("Authorization", "Bearer " + lAuthenticationString);
                rest.AddHeader("Content-Type", "application/json");

                string strRestResponse = rest.FullRequestString("POST", "/2/files/get_metadata", json.Emit());
                if (rest.LastMethodSuccess != true)
                {
                    return null;
                }

                // When using the Dropox API, a success status code of 200 is normal. Only a 409
                // path error tells that the object is not there.
                if (rest.ResponseStatusCode != 200)
                {
                    return rest.ResponseStatusCode == 409 ? string.Empty : null;
                }
                // If JSON parsing or date conversion throws, strLastModifyTime is still null,
                // because it is assigned only on the last line of the try block.
                dynamic responseData = JObject.Parse(strRestResponse);
                string LastModifyTime = responseData.server_modified;
                System.DateTime dt = Convert.ToDateTime(LastModifyTime).ToLocalTime();
                // The pieces join to "yyyy-MM-dd HH:mm:ss" in 24-hour time, the same shape used
                // for ErrorTime and strLastClassifyTime.
                strLastModifyTime = dt.ToString("yyyy") + "-" + dt.ToString("MM") + "-" + dt.ToString("dd") + " " + dt.ToString("HH") + ":" + dt.ToString("mm") + ":" + dt.ToString("ss");
            }
            catch (Exception)
            {

            }
            // An empty string means the object was not found, and the caller treats it as "object
            // could not be found". Null means the lookup itself failed.
            return strLastModifyTime;
        }
        /// <summary>
        /// Rescans each requested Dropbox file under its profile and rewrites its tags and success
        /// records, or records why it could not. Entries are grouped by file path, so one file is
        /// scanned once however many entries name it. An empty list only writes the entry log line.
        /// A failure inside a group is caught at the end of that group, so the remaining files
        /// still run. An unparsable profile ID reaches the outer catch, which ends the whole run
        /// without a log line.
        /// </summary>
        public void ClassifySelectedDropbox(List<DropBoxDeclassification> pDropBoxReclassificationDetail, Lazy<List<Profile>> pProfileList)
        {
            WriteErrorLog("DropBoxReclassification", "Reclassification function entered");
            try
            {
                if (pDropBoxReclassificationDetail.Count > 0)
                {
                    string SuccessString = string.Empty;
                    string ServerName = string.Empty, filePath = string.Empty;
                    int ProfileID = 0;
                    // Several entries for the same file, such as one per content type, collapse
                    // into one group here.
                    var mInternalFiles_GroupbyFilePath = pDropBoxReclassificationDetail.ToList().GroupBy(x => x.FilePath);
                    WriteErrorLog("DropBox-Reclassification", "Profile ID: " + pDropBoxReclassificationDetail.FirstOrDefault().ProfileId + " and Object Count: " + pDropBoxReclassificationDetail.Count.ToString());
                    foreach (var file in mInternalFiles_GroupbyFilePath)
                    {
                        filePath = file.FirstOrDefault().FilePath;
                        
                        // The profile ID and the server name come from the first entry of the
                        // whole request, not from this group, so every group is handled under the
                        // same profile and server.
                        var profileid = pDropBoxReclassificationDetail.FirstOrDefault().ProfileId;

                            // int.Parse runs outside the per-group try. A non-numeric ProfileId
                            // throws FormatException to the outer catch and stops all remaining
                            // groups.
                            ProfileID = int.Parse(profileid);
                            ServerName = pDropBoxReclassificationDetail.FirstOrDefault().ServerName;
                            
                            WriteErrorLog("DropBox-Reclassification", "File Path: " + filePath);
                            WriteErrorLog("DropBox-Reclassification", "Objects under the above Folder: " + file.Count().ToString());
                            bool Isfind = false;
                            // DataToClassify copies nine fields of each entry in the group. The
                            // Dropbox work below reads only this copy.
                            List<DropBoxDeclassification> DataToClassify = new List<DropBoxDeclassification>();
                            for (int i = 0; i < file.Count(); i++)
                            {
                                DropBoxDeclassification ob = new DropBoxDeclassification();
                                ob.ContentType = file.ElementAt(i).ContentType;
                                ob.FileId = file.ElementAt(i).FileId;
                                ob.FolderName = file.ElementAt(i).FolderName;
                                ob.ProfileId = file.ElementAt(i).ProfileId;
                                ob.FolderPath = file.ElementAt(i).FolderPath;
                                ob.FilePath = file.ElementAt(i).FilePath;
                                ob.ServerName = file.ElementAt(i).ServerName;
                                ob.FileName = file.ElementAt(i).FileName;
                                ob.ObjectType = file.ElementAt(i).ObjectType;
                            DataToClassify.Add(ob);
                            }

                        try
                        {
                            // Reading Lazy.Value builds the profile list on first access.
                            // FirstOrDefault takes the first profile whose ID matches, or null.
                            var Profilematch = pProfileList.Value.AsEnumerable().Where(profile => profile.ProfileID == Convert.ToInt32(ProfileID)).FirstOrDefault();
                            if (Profilematch != null)
                            {
                                // The profile also needs a share folder whose Server equals
                                // ServerName by exact, case-sensitive comparison. If there is
                                // none, the group falls to the error-row branch at the bottom.
                                if (Profilematch.Dataset.Sharefolders.Where(x => x.Server.Equals(ServerName)).Count() != 0)
                                {
                                    Isfind = true;
                                }
                            }
                            if (Isfind)
                            {
                                WriteErrorLog("DropBox-Reclassification", "Profile Found with Folder selected in it");
                                // The DataDiscovery instance is built once per group from the
                                // matched profile and passed to every ProcessValidFile_Main call
                                // below.
                                DataDiscovery Dd = new DataDiscovery(Profilematch);
                                if (pDropBoxReclassificationDetail.Count > 0)
                                {
                                    // Dataset.Username is the token passed to ConnectDropBoxApp,
                                    // to the DropboxClient constructor and to the get_metadata
                                    // bearer header. Dataset.Password is copied into
                                    // strTemplateID.
                                    string DropBoxClientID = Profilematch.Dataset.Username;
                                    string DropBoxTemplateID = Profilematch.Dataset.Password;
                                    try
                                    {
                                        DDCDropBoxMain DBDMain = new DDCDropBoxMain();
                                        DropBoxFileDetail DBFileDetails = new DropBoxFileDetail();

                                        Rest rest = DBDMain.ConnectDropBoxApp(DropBoxClientID);
                                        // When no Rest connection is returned, the group is left
                                        // with no scan, no tag change and no error row.
                                        if (rest != null)
                                        {
                                            var client = new Dropbox.Api.DropboxClient(DropBoxClientID);
                                            try
                                            {
                                                
                                                WriteErrorLog("DropBox-Reclassification", "Connection Created Successfully");
                                                // Every entry in this group already shares one file
                                                // path, so re-grouping by FilePath gives a single
                                                // group and the loop body runs once. Folder, ID and
                                                // name are taken from its first entry.
                                                var CList = DataToClassify.ToList().GroupBy(ele => ele.FilePath);
                                                foreach (var f in CList)
                                                {
                                                    string folderName = f.ElementAt(0).FolderName;
                                                    int fileId = f.ElementAt(0).FileId;
                                                    string strName = f.ElementAt(0).FileName;
                                                    WriteErrorLog("DropBox-Reclassification", "Processing File Name: " + strName, "", false, false);
                                                    // The extension is everything from the last dot of
                                                    // the full path, lower-cased. "/a.b/c" gives ".b/c".
                                                    // A path with no dot makes LastIndexOf return -1,
                                                    // and Substring then throws
                                                    // ArgumentOutOfRangeException. That exception is
                                                    // logged by the catch below, and the next file group
                                                    // continues.
                                                    DBFileDetails.strFileExtention = filePath.Substring(filePath.LastIndexOf('.')).ToLower();
                                                    DBFileDetails.strFolderName = folderName;
                                                    // strFolderPath receives the folder name, not
                                                    // FolderPath.
                                                    DBFileDetails.strFolderPath = folderName;
                                                    DBFileDetails.strFilePath = filePath;
                                                    DBFileDetails.strFileName = strName;
                                                    DBFileDetails.strTemplateID = DropBoxTemplateID;
                                                    DBFileDetails.strServerName = ServerName;
                                                    DBFileDetails.strProfileID = ProfileID;
                                                    // A mask counts as a wildcard mask when any of these
                                                    // characters appears at index 1 or later, because
                                                    // IndexOfAny starts searching at 1. The leading "*"
                                                    // of "*.pdf" does not count, but the "?" in "*.d?c"
                                                    // does.
                                                    string WildCardString = "&?[]!-#*%";

                                                    List<string> FindCondition = new List<string>();
                                                    List<string> FileType = new List<string>();
                                                    // Both mask modes build the same normalized list,
                                                    // and they differ only in how it is applied further
                                                    // down. Normalization turns "*.pdf" into ".pdf",
                                                    // keeps ".txt" as it is, and turns "doc" into
                                                    // ".doc".
                                                    if (Profilematch.FileMask.Mode == "Include Selected")
                                                    {
                                                        FindCondition = Profilematch.FileMask.Masks.FileTypes.FindAll(x => (x.IndexOfAny(WildCardString.ToCharArray(), 1) != -1));
                                                        foreach (string StrCo in Profilematch.FileMask.Masks.FileTypes)
                                                        {
                                                            if (StrCo.StartsWith("*."))
                                                            {
                                                                FileType.Add(StrCo.TrimStart('*'));
                                                            }
                                                            else if (StrCo.StartsWith("."))
                                                            {
                                                                FileType.Add(StrCo);
                                                            }
                                                            else { FileType.Add("." + StrCo); }
                                                        }
                                                        // Except removes entries that equal a raw wildcard
                                                        // mask and also drops duplicates. ".d?c" is stored
                                                        // unchanged and is removed. "*.d?c" is stored as
                                                        // ".d?c", which does not equal the raw mask, so it
                                                        // stays and matches only an extension written
                                                        // literally as ".d?c".
                                                        FileType = FileType.Except(FindCondition).ToList();
                                                    }
                                                    else if (Profilematch.FileMask.Mode == "Exclude Selected")
                                                    {
                                                        FindCondition = Profilematch.FileMask.Masks.FileTypes.FindAll(x => (x.IndexOfAny(WildCardString.ToCharArray(), 1) != -1));
                                                        foreach (string StrCo in Profilematch.FileMask.Masks.FileTypes)
                                                        {
                                                            if (StrCo.StartsWith("*."))
                                                            {
                                                                FileType.Add(StrCo.TrimStart('*'));
                                                            }
                                                            else if (StrCo.StartsWith("."))
                                                            {
                                                                FileType.Add(StrCo);
                                                            }
                                                            else { FileType.Add("." + StrCo); }
                                                        }
                                                        FileType = FileType.Except(FindCondition).ToList();
                                                    }

                                                    // The list has the same values as
                                                    // FillImageFileExtention, built locally. The
                                                    // repeated ".pcx" and ".ska" do not change FindIndex
                                                    // results.
                                                    List<string> _imageFileExtention = new List<string>();
                                                    _imageFileExtention.Add(".png");
                                                    _imageFileExtention.Add(".jpg");
                                                    _imageFileExtention.Add(".bmp");
                                                    _imageFileExtention.Add(".tif");
                                                    _imageFileExtention.Add(".gif");
                                                    _imageFileExtention.Add(".ico");
                                                    _imageFileExtention.Add(".tga");
                                                    _imageFileExtention.Add(".pcx");
                                                    _imageFileExtention.Add(".wbmp");
                                                    _imageFileExtention.Add(".wmf");
                                                    _imageFileExtention.Add(".jp2");
                                                    _imageFileExtention.Add(".jpc");
                                                    _imageFileExtention.Add(".pgx");
                                                    _imageFileExtention.Add(".pnm");
                                                    _imageFileExtention.Add(".ras");
                                                    _imageFileExtention.Add(".mng");
                                                    _imageFileExtention.Add(".ska");
                                                    _imageFileExtention.Add(".raw");
                                                    _imageFileExtention.Add(".psd");
                                                    _imageFileExtention.Add(".tiff");
                                                    _imageFileExtention.Add(".jpeg");
                                                    _imageFileExtention.Add(".pcx");
                                                    _imageFileExtention.Add(".ska");
                                                    _imageFileExtention.Add(".emf");

                                                    if (!string.IsNullOrEmpty(filePath))
                                                    {
                                                        // contentType is the same extension value as
                                                        // strFileExtention. FName is the text after the last
                                                        // dot, without the dot.
                                                        string contentType = filePath.Substring(filePath.LastIndexOf('.')).ToLower();
                                                        string FName = filePath.Substring(filePath.LastIndexOf('.') + 1).ToLower();
                                                        int i;
                                                        // A numeric extension, such as "backup.001", parses
                                                        // as an integer, so the include/exclude mask is not
                                                        // applied to it. The OCR image check below still
                                                        // runs.
                                                        bool success = Int32.TryParse(FName, out i);
                                                        if (!success)
                                                        {
                                                            // All extension comparisons ignore case. In include
                                                            // mode a file whose extension is not listed is
                                                            // skipped. In exclude mode a listed extension is
                                                            // skipped. Any other mode value applies no mask.
                                                            if (Profilematch.FileMask.Mode == "Include Selected")
                                                            {
                                                                if (FileType.FindIndex(x => x.Equals(contentType, StringComparison.OrdinalIgnoreCase)) == -1)
                                                                {
                                                                    continue;
                                                                }
                                                            }
                                                            else if (Profilematch.FileMask.Mode == "Exclude Selected")
                                                            {
                                                                if (!(FileType.FindIndex(x => x.Equals(contentType, StringComparison.OrdinalIgnoreCase)) == -1))
                                                                {
                                                                    continue;
                                                                }
                                                            }
                                                        }
                                                        // When OCR is off, image extensions are skipped
                                                        // before scanning. A continue here leaves the file's
                                                        // existing tags and rows untouched.
                                                        if (Profilematch.FileMask.OCREnabled == 0)
                                                        {
                                                            if (!(_imageFileExtention.FindIndex(x => x.Equals(contentType, StringComparison.OrdinalIgnoreCase)) == -1))
                                                            {
                                                                continue;
                                                            }
                                                        }
                                                    }
                                                    // ProcessValidFile_Main scans the file and returns
                                                    // the detail object. Its strTagSting,
                                                    // strTagCompliance, strDBTag and strFilePath values
                                                    // decide below whether tags are written.
                                                    DBFileDetails = DBDMain.ProcessValidFile_Main(Profilematch, Dd, client, DBFileDetails, DropBoxClientID);
                                                    string strTagCompliance = Profilematch.ProfileChecksum.ToString();
                                                    // The existence check runs after the scan, and the
                                                    // tag written below carries the returned
                                                    // modification time.
                                                    string strTagTime = GetFileLastModifyTime(rest, filePath, DropBoxClientID);
                                                    // A missing object has its sensitive-data rows
                                                    // deleted and a Low error recorded. A failed lookup
                                                    // (null) leaves the file as it is.
                                                    if (strTagTime == "")
                                                    {
                                                        string deleteQuery = @"DELETE FROM [tblDropBoxSensitiveData]
                                                                WHERE FilePath = @FilePath";
                                                        ExecuteCommand(deleteQuery, new SqlParameter("@FilePath", filePath));
                                                        ErrorReport(ProfileID, DBFileDetails.strServerName, DBFileDetails.strFileName, DBFileDetails.strFolderName, filePath, DBFileDetails.strFileID.ToString(), "Could not reclassify: Object could not be found", "Low");
                                                    }
                                                    else if (!string.IsNullOrEmpty(DBFileDetails.strFilePath) && !string.IsNullOrEmpty(DBFileDetails.strTagSting) && !string.IsNullOrEmpty(DBFileDetails.strTagCompliance)
                                                         && !string.IsNullOrEmpty(DBFileDetails.strDBTag) && !string.IsNullOrEmpty(strTagCompliance) && !string.IsNullOrEmpty(strTagTime))

                                                    {
                                                        // Reached only when all six values are non-empty. A
                                                        // null time from a failed lookup fails this test, so
                                                        // nothing is tagged or recorded for that file.
                                                        WriteErrorLog("DropBox-Reclassification", "classified file path:  " + DBFileDetails.strFilePath, "", false, false);

                                                        using (Tagging tag = new Tagging())
                                                        {
                                                            // The returned detail object supplies COUNT, MVT and
                                                            // RLT, which are joined as "<COUNT><MVT><RLT>"; for
                                                            // example, 5, 200 and 12 give "<5><200><12>".
                                                            DBFileDetails = DBDMain.GetDropBoxTagsCompressionfuntionForDB(DBFileDetails);

                                                            // If TagIntoFile returns false, no success record is
                                                            // added, so the database keeps the file's previous
                                                            // data.
                                                            if (tag.TagIntoFile(rest, DBFileDetails, DBFileDetails.strProfileID.ToString(), strTagCompliance, strTagTime, "<" + DBFileDetails.COUNT + "><" + DBFileDetails.MVT + "><" + DBFileDetails.RLT + ">"))
                                                            {
                                                                System.DateTime now = System.DateTime.Now;
                                                                string strLastClassifyTime = now.ToString("yyyy") + "-" + now.ToString("MM") + "-" + now.ToString("dd") + " " + now.ToString("HH") + ":" + now.ToString("mm") + ":" + now.ToString("ss");
                                                                DBFileDetails.strLastClassifyTime = strLastClassifyTime;
                                                                // The success record is appended to SuccessString by
                                                                // reference. That string collects the records for
                                                                // this group until the flush below.
                                                                DBFileDetails = DBDMain.SuccessReportTempfuntionForDBRE(DBFileDetails, ref SuccessString);
                                                                WriteErrorLog("DropBox-Reclassification", "Reclassification data saved in local folder", "", false, false);

                                                            }
                                                        }
                                                    }
                                                }
                                                // Writes the collected records for this group to a
                                                // ".DBxtmp" file and clears the string, so the next
                                                // group starts with nothing queued.
                                                if (!string.IsNullOrEmpty(SuccessString))
                                                {
                                                    DropBoxDbManager.LoadDropBoxSuccessDataIntoFile(SuccessString, ".DBxtmp");
                                                    SuccessString = string.Empty;
                                                    WriteErrorLog("DropBox-Reclassification", "Success records processed");
                                                }
                                            }
                                            finally
                                            {
                                                // The finally block disposes the Dropbox client even
                                                // when the loop throws. The Rest object is not
                                                // disposed here.
                                                if (client != null)
                                                {
                                                    client.Dispose();
                                                }
                                            }
                                        }
                                        else
                                        {

                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Any exception from connecting, scanning or tagging is
                                        // logged here, and processing moves to the next file
                                        // group.
                                        WriteErrorLog("DropBox-Reclassification", "Error " + ex.Message.ToString());
                                    }
                                }
                            }

                            else
                            {
                                // Without a matching profile, one Low error row is written per
                                // folder name in this file's entries. Each row uses its first
                                // entry's values and the request's profile ID.
                                var mInternalFiles_GroupbyFolderName = DataToClassify.ToList().GroupBy(x => x.FolderName);

                                WriteErrorLog("DropBox-Reclassification", "No profile found with the same id or with the same Folder selected");
                                foreach (var folderGroup in mInternalFiles_GroupbyFolderName)
                                {
                                    var pServerName = folderGroup.ElementAt(0).ServerName;
                                    var pFileName = folderGroup.ElementAt(0).FileName;
                                    var pFilePath = folderGroup.ElementAt(0).FilePath;
                                    var pFolderName = folderGroup.ElementAt(0).FolderName;
                                    var pId = folderGroup.ElementAt(0).FileId.ToString();
                                    ErrorReport(ProfileID, pServerName, pFileName, pFolderName, pFilePath, pId, "Could not reclassify: No matching profile found", "Low");
                                }
                            }
                        }
                        catch (Exception ex1)
                        {

                           
                        }
                    }

                }
            }
            catch (Exception ex)
            {
               
            }
        }
        
        /// <summary>
        /// Appends 24 image extensions, with ".pcx" and ".ska" listed twice, to the caller's list.
        /// The list is not cleared first, so calling this twice on the same list doubles its
        /// entries.
        /// </summary>
        public void FillImageFileExtention(ref List<string> ImageFileExtention)
        {
            ImageFileExtention.Add(".png");
            ImageFileExtention.Add(".jpg");
            ImageFileExtention.Add(".bmp");
            ImageFileExtention.Add(".tif");
            ImageFileExtention.Add(".gif");
            ImageFileExtention.Add(".ico");
            ImageFileExtention.Add(".tga");
            ImageFileExtention.Add(".pcx");
            ImageFileExtention.Add(".wbmp");
            ImageFileExtention.Add(".wmf");
            ImageFileExtention.Add(".jp2");
            ImageFileExtention.Add(".jpc");
            ImageFileExtention.Add(".pgx");
            ImageFileExtention.Add(".pnm");
            ImageFileExtention.Add(".ras");
            ImageFileExtention.Add(".mng");
            ImageFileExtention.Add(".ska");
            ImageFileExtention.Add(".raw");
            ImageFileExtention.Add(".psd");
            ImageFileExtention.Add(".tiff");
            ImageFileExtention.Add(".jpeg");
            ImageFileExtention.Add(".pcx");
            ImageFileExtention.Add(".ska");
            ImageFileExtention.Add(".emf");
        }
        /// <summary>
        /// Inserts one row into tblDropBoxErrorInfo. ClassifierType, SiteCollectionURL, WebURL,
        /// ListName and ObjectType are left blank, and the error time is the local time as
        /// "yyyy-MM-dd HH:mm:ss". ExecuteCommand already catches its own SQL failures, so this
        /// catch only sees errors raised while building the parameters, and it logs them to
        /// ODSQL.txt.
        /// </summary>
        private void ErrorReport(int nProfileId, string pServerName, string pFileName, string pFolderName, string pFilePath, string pId, string ErrorMsg, string Criticality)
        {
            try
            {
                System.DateTime now = System.DateTime.Now;
                string strTime = now.ToString("yyyy") + "-" + now.ToString("MM") + "-" + now.ToString("dd") + " " + now.ToString("HH") + ":" + now.ToString("mm") + ":" + now.ToString("ss");
                string sqlCommand = @"INSERT INTO [tblDropBoxErrorInfo] (ProfileId,ServerName,ClassifierType,AgentServer,FileName,FolderName,FilePath,FileNameId,SiteCollectionURL,WebURL,ListName,ObjectType,ErrorMessage,ErrorTime,Criticality) Values (@ProfileId, @ServerName, @ClassifierType, @AgentServer, @FileName, @FolderName, @FilePath, @FileNameId, @SiteCollectionURL, @WebURL, @ListName, @ObjectType, @ErrorMessage, @ErrorTime, @Criticality)";
                ExecuteCommand(sqlCommand,
                    new SqlParameter("@ProfileId", nProfileId),
                    new SqlParameter("@ServerName", pServerName),
                    new SqlParameter("@ClassifierType", ""),
                    new SqlParameter("@AgentServer", System.Environment.MachineName),
                    new SqlParameter("@FileName", pFileName),
                    new SqlParameter("@FolderName", pFolderName),
                    new SqlParameter("@FilePath", pFilePath),
                    new SqlParameter("@FileNameId", pId),
                    new SqlParameter("@SiteCollectionURL", ""),
                    new SqlParameter("@WebURL", ""),
                    new SqlParameter("@ListName", ""),
                    new SqlParameter("@ObjectType", ""),
                    new SqlParameter("@ErrorMessage", ErrorMsg),
                    new SqlParameter("@ErrorTime", strTime),
                    new SqlParameter("@Criticality", Criticality));
            }
            catch (Exception esql)
            {
                WriteErrorLog("ODSQL","Error " + esql.Message.ToString());
            }
        }

        /// <summary>
        /// Removes the requested content types from each file's stored classification, rewrites the
        /// file's tags with recomputed totals, and brings its database rows in line. Entries are
        /// grouped by folder path, and each folder is processed under a profile that selects it.
        /// Files are then grouped by path, so each file is retagged once with all of its requested
        /// content types removed together. A failure ends only the current folder group, which is
        /// logged, except for an unparsable profile ID, which reaches the outer catch and ends the
        /// run.
        /// </summary>
        public void DeClassifyODDropBox(List<DropBoxDeclassification> pDropBoxDeclassificationDetail, Lazy<List<Profile>> pProfileList)
        {
            try
            {
                WriteErrorLog("DropBox-Declassification", "Declassification function entered");
                if (pDropBoxDeclassificationDetail.Count > 0)
                {
                    WriteErrorLog("DropBox-Declassification", "Profile ID: " + pDropBoxDeclassificationDetail.FirstOrDefault().ProfileId + " and Object Count: " + pDropBoxDeclassificationDetail.Count.ToString());
                    // Grouping by FolderPath means each profile lookup and Dropbox connection
                    // serves every file in that folder.
                    var FolderPaths = pDropBoxDeclassificationDetail.ToList().GroupBy(x => x.FolderPath);
                    foreach (var Folders in FolderPaths)
                    {
                        string folderPath = Folders.FirstOrDefault().FolderPath;
                        WriteErrorLog("DropBox-Declassification", "Folder Path: " + folderPath);
                        WriteErrorLog("DropBox-Declassification", "Objects under the above Folder: " + Folders.Count().ToString());
                        // The server name and profile ID come from the first entry of the whole
                        // request. int.Parse here is outside the per-folder try, so a non-numeric
                        // ID stops all remaining folders.
                        string ServerName = pDropBoxDeclassificationDetail.FirstOrDefault().ServerName;
                        string ProfileID = pDropBoxDeclassificationDetail.FirstOrDefault().ProfileId;
                        var nProfileId = int.Parse(ProfileID);
                        bool Isfind = false;
                        List<DropBoxDeclassification> DataToClassify = new List<DropBoxDeclassification>();
                        // The copy keeps nine fields per entry. The grouping and SQL parameters
                        // below read only this copy.
                        for (int i = 0; i < Folders.Count(); i++)
                        {
                            DropBoxDeclassification ob = new DropBoxDeclassification();
                            ob.ContentType = Folders.ElementAt(i).ContentType;
                            ob.FileId = Folders.ElementAt(i).FileId;
                            ob.FolderName = Folders.ElementAt(i).FolderName;
                            ob.ProfileId = Folders.ElementAt(i).ProfileId;
                            ob.ServerName = Folders.ElementAt(i).ServerName;
                            ob.FilePath = Folders.ElementAt(i).FilePath;
                            ob.FolderPath = Folders.ElementAt(i).FolderPath;
                            ob.FileName = Folders.ElementAt(i).FileName;
                            ob.ObjectType = Folders.ElementAt(i).ObjectType;

                            DataToClassify.Add(ob);
                        }

                        try
                        {
                            var Profilematch = pProfileList.Value.AsEnumerable().Where(profile => profile.ProfileID == Convert.ToInt32(ProfileID)).FirstOrDefault();

                            if (Profilematch != null)
                            {
                                // The first profile choice must have the requested ID and a share
                                // folder with exactly this FolderPath and SiteCollectionSelected
                                // equal to 0.
                                if (Profilematch.Dataset.Sharefolders.Where(x => x.FolderPath.Equals(folderPath)).Where(y => y.SiteCollectionSelected == 0).Count() != 0)
                                {
                                    Isfind = true;
                                    WriteErrorLog("DropBox-Declassification", "Profile found with site collection selected in it");
                                }
                            }
                            // The fallback scans every profile in list order and takes the first
                            // one with any share folder whose path matches, regardless of
                            // SiteCollectionSelected. That profile's credentials are then used. If
                            // no profile matches, the folder is skipped with no error row.
                            if (!Isfind)
                            {
                                var profiles = from profile in pProfileList.Value.AsEnumerable()
                                               select profile;
                                WriteErrorLog("DropBox-Declassification", "Profile with above ID and Folder selected not found. Fetching in other profiles");
                                foreach (var profile in profiles)
                                {
                                    // Once a match is found, the next pass of the outer loop
                                    // breaks, so later profiles are not examined.
                                    if (!Isfind)
                                    {
                                        foreach (var Folder in profile.Dataset.Sharefolders)
                                        {
                                            if (Folder.FolderPath == folderPath)
                                            {
                                                Profilematch = profile;
                                                Isfind = true;
                                                WriteErrorLog("DropBox-Declassification", "Folder selected in another profile with ID: " + profile.ProfileID.ToString());
                                                break;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }
                            }
                            if (Isfind)
                            {
                                WriteErrorLog("DropBox-Declassification", "Profile matched");

                                // As in ClassifySelectedDropbox, Dataset.Username is the Dropbox
                                // token and Dataset.Password becomes strTemplateID.
                                string DropBoxClientID = Profilematch.Dataset.Username;
                                string DropBoxTemplateID = Profilematch.Dataset.Password;
                                DDCDropBoxMain DBDMain = new DDCDropBoxMain();
                                DropBoxFileDetail DBFileDetails = new DropBoxFileDetail();

                                Rest rest = DBDMain.ConnectDropBoxApp(DropBoxClientID);
                                // With no Rest connection, this folder group gets no tag or
                                // database change.
                                if (rest == null)
                                {
                                }
                                else
                                {
                                        WriteErrorLog("DropBox-Declassification", "Connection created Successfully");
                                        var FPath = DataToClassify.ToList().GroupBy(ele => ele.FilePath);
                                        foreach (var f in FPath)
                                        {
                                            // Each file gets a fresh detail object holding only
                                            // its ID, name, path and template ID. These are the
                                            // values that GetTagFromFile and TagIntoFile receive.
                                            DBFileDetails = new DropBoxFileDetail();
                                            int fileId = f.ElementAt(0).FileId;
                                            string filePath = f.ElementAt(0).FilePath;
                                            string strName = f.ElementAt(0).FileName;
                                            WriteErrorLog("Dropbox-Declassification", "Declassifying: " + strName);
                                            DBFileDetails.strFileID = f.ElementAt(0).FileId;
                                            DBFileDetails.strFileName = f.ElementAt(0).FileName;
                                            DBFileDetails.strFilePath = f.ElementAt(0).FilePath;
                                            DBFileDetails.strTemplateID = DropBoxTemplateID;

                                            string Content = string.Empty;
                                            List<string> ContentTypeNames = new List<string>();
                                            List<SqlParameter> ContentParameters = new List<SqlParameter>();
                                            Dictionary<string, string> Tagdata = new Dictionary<string, string>();
                                            bool bIsFirstParameter = true;
                                            // Builds the placeholder list for the SQL IN clause.
                                            // Two content types "A" and "B" give Content
                                            // "@ContentType0, @ContentType1", with a parameter for
                                            // each, so the type names are sent as parameter values
                                            // rather than as SQL text.
                                            for (int i = 0; i < f.Count(); i++)
                                            {

                                                string ContentType = f.ElementAt(i).ContentType;

                                                ContentTypeNames.Add(ContentType);
                                                string parameterName = "@ContentType" + i;
                                                ContentParameters.Add(new SqlParameter(parameterName, ContentType));
                                                if (bIsFirstParameter)
                                                {
                                                    Content = parameterName;
                                                    bIsFirstParameter = false;
                                                }
                                                else
                                                    Content = Content + ", " + parameterName;
                                            }


                                            using (Tagging lTagging = new Tagging())
                                            {
                                                // Tagging Compaction...........
                                                string ExTag1 = "";
                                                string ExTag4 = "";

                                                try
                                                {
                                                    // A file with no readable tags, or missing
                                                    // SysazoTag1 or SysazoTag4, has its selected
                                                    // content-type rows deleted and is skipped.
                                                    Tagdata = lTagging.GetTagFromFile(rest, DBFileDetails);
                                                    // A tag missing from the dictionary throws
                                                    // KeyNotFoundException inside this try, which leads
                                                    // to the delete-and-skip path below.
                                                    ExTag1 = Tagdata["SysazoTag1"].ToString();
                                                    ExTag4 = Tagdata["SysazoTag4"].ToString();
                                                }
                                                catch (Exception ex)
                                                {

                                                    // The update further down builds its own
                                                    // parameters and does not reuse this list.
                                                    ContentParameters.Add(new SqlParameter("@FilePath", filePath));
                                                    string deleteQuery = "delete from [tblDropBoxSensitiveData] where FilePath = @FilePath and ClassificationType in (" + Content + ")";
                                                    ExecuteCommand(deleteQuery, ContentParameters.ToArray());
                                                    continue;
                                                }
                                                // The SysazoTag3 lookup just below is outside that
                                                // try. A missing key throws KeyNotFoundException to
                                                // the per-folder catch and ends the rest of this
                                                // folder group.
                                                long COUNT = 0;
                                                string strCount = string.Empty;
                                                // SysazoTag3 holds the running count. A value that
                                                // cannot be parsed resets it to 0 before the
                                                // increment below.
                                                if (!string.IsNullOrEmpty(Tagdata["SysazoTag3"].ToString()))
                                                {
                                                    strCount = Tagdata["SysazoTag3"].ToString();
                                                    // GetTagsFromDRX turns the stored tag text into the
                                                    // count string that is parsed next.
                                                    strCount = lTagging.GetTagsFromDRX(strCount);
                                                    try
                                                    {
                                                        COUNT = (long)Convert.ToDouble(strCount);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        COUNT = 0;
                                                    }
                                                }
                                                else
                                                {
                                                    strCount = string.Empty;
                                                }
                                                WriteErrorLog("Dropbox-Declassification", "Existing Tag retrieved");


                                                // ProfileLabel
                                                ExTag1 = ExTag1.Substring(ExTag1.IndexOf("*ps"));
                                                // The cut above, from "*ps", throws
                                                // ArgumentOutOfRangeException when the marker is
                                                // missing, because IndexOf returns -1, and that ends
                                                // the folder group. Any "</div>" text is removed
                                                // before conversion.
                                                ExTag1 = ExTag1.Replace("</div>", "");
                                                // GeDDTag turns the marker text into the XML that is
                                                // deserialized below under the root element "ps".
                                                string tag1 = lTagging.GeDDTag(ExTag1);

                                                //HighestLabel
                                                string tag2 = "";


                                                //ContentMapLabel
                                                ExTag4 = ExTag4.Substring(ExTag4.IndexOf("*crm"));
                                                // The fourth tag is cut at "*crm" and cleaned the
                                                // same way as the first.
                                                ExTag4 = ExTag4.Replace("</div>", "");
                                                string tag4 = lTagging.GeDDTag(ExTag4);

                                                PatternDRxDDCSet serializableDRxDDC = null;
                                                Dictionary<string, PatternElement> lExistingContentMap = new Dictionary<string, PatternElement>();
                                                XmlRootAttribute xRoot = new XmlRootAttribute();

                                                // Line breaks are removed from the XML text before
                                                // it is deserialized.
                                                tag1 = tag1.Replace("\n", "");
                                                tag1 = tag1.Replace("\r", "");

                                                // The root name "ps" replaces the type's default
                                                // root element, so the tag's XML maps onto
                                                // PatternDRxDDCSet.
                                                xRoot.ElementName = "ps";
                                                xRoot.IsNullable = true;

                                                List<PatternDRxDDC> patternList = new List<PatternDRxDDC>();

                                                XmlSerializer serializerRoot = new XmlSerializer(typeof(PatternDRxDDCSet), xRoot);

                                                using (StringReader reader = new StringReader(tag1))
                                                {
                                                    // Malformed XML makes Deserialize throw
                                                    // InvalidOperationException, which is caught per
                                                    // folder and logged.
                                                    serializableDRxDDC = ((PatternDRxDDCSet)serializerRoot.Deserialize(reader));
                                                    patternList = serializableDRxDDC.PatternsSP.ToList();
                                                    //Remove the matching Content Types

                                                    foreach (PatternDRxDDC patternDRxDDC in serializableDRxDDC.PatternsSP.ToList())
                                                    {
                                                        // The loop walks a ToList copy, so patternList can
                                                        // be changed safely. Contains is case-sensitive, so
                                                        // a pattern is removed only when its Name exactly
                                                        // equals a requested content type.
                                                        if (ContentTypeNames.Contains(patternDRxDDC.Name))
                                                        {
                                                            patternList.Remove(patternDRxDDC);
                                                        }
                                                    }
                                                }

                                                // The totals are rebuilt from the patterns that
                                                // remain. A pattern with RiskLevel 3, Monetary 10
                                                // and count 2 adds 6 to RLT, 20 to MVT and 2 to
                                                // COUNT1.
                                                long RLT = 0;
                                                long MVT = 0;
                                                long COUNT1 = 0;
                                                PatternElement lPatternElement = default(PatternElement);
                                                foreach (PatternDRxDDC patternDRxDDC in patternList)
                                                {
                                                    if (!string.IsNullOrEmpty(patternDRxDDC.Name))
                                                    {
                                                        lPatternElement.RiskLevel = patternDRxDDC.RiskLevel;
                                                        lPatternElement.Confidence = patternDRxDDC.Confidence;
                                                        lPatternElement.count = patternDRxDDC.Count;
                                                        lPatternElement.Monetary = patternDRxDDC.Monetary;
                                                        // Only the first pattern with a given name is
                                                        // counted. Later patterns with the same name add
                                                        // nothing to the totals.
                                                        if (!(lExistingContentMap.ContainsKey(patternDRxDDC.Name)))
                                                        {
                                                            lExistingContentMap.Add(patternDRxDDC.Name, lPatternElement);
                                                            RLT += (lPatternElement.RiskLevel * lPatternElement.count);
                                                            MVT += (lPatternElement.Monetary * lPatternElement.count);
                                                            COUNT1 += lPatternElement.count;
                                                        }
                                                    }
                                                }

                                                // When no patterns remain, tag2 stays an empty
                                                // string, and that empty value is written as the
                                                // first tag.
                                                if (lExistingContentMap.Count != 0)
                                                {
                                                    tag2 = lTagging.GetSerializeString(lExistingContentMap, false);
                                                }

                                                string TagStr1 = string.Empty;
                                                string finalTag4String = string.Empty;

                                                List<Template> existingTemplate = Profilematch.Templates.TemplateList;

                                                string tagCompliance = Profilematch.ProfileChecksum.ToString();
                                                // Collects each template that has at least one tag
                                                // pattern still present in the content map. This
                                                // rebuilds the template list stored in the fourth
                                                // tag.
                                                foreach (Template template in Profilematch.Templates.TemplateList)
                                                {
                                                    foreach (Tag tag in template.Tags.TagList)
                                                    {
                                                        foreach (Pattern tagPattern in tag.Patterns.PatternList)
                                                        {
                                                            if (lExistingContentMap.ContainsKey(tagPattern.Name))
                                                            {
                                                                // A template named "Finance" contributes
                                                                // "<t>Finance</t>". The Contains check keeps each
                                                                // name to one entry even when several of its
                                                                // patterns match.
                                                                string TagStr = "<t>" + template.Name + "</t>";

                                                                if (!(TagStr1.Contains(TagStr)))
                                                                    TagStr1 = TagStr1 + TagStr;
                                                            }
                                                        }
                                                    }
                                                }
                                                // An empty template list still produces
                                                // "<cps></cps>".
                                                finalTag4String = "<cps>" + TagStr1 + "</cps>";
                                                string Tag4String = "<rlt>" + RLT.ToString() + "</rlt><mvt>" + MVT.ToString() + "</mvt><count>" + COUNT1.ToString() + "</count>";
                                                // Builds the form
                                                // "<crm><cps><t>name</t></cps><rlt>n</rlt><mvt>n</mvt><count>n</count></crm>",
                                                // written below as the fourth tag.
                                                finalTag4String = "<crm>" + finalTag4String + Tag4String + "</crm>";
                                                // The stored count goes up by one on every
                                                // declassification. An empty SysazoTag3 leaves COUNT
                                                // at 0, so "1" is written.
                                                COUNT++;
                                                string strCounts = COUNT.ToString();

                                                WriteErrorLog("DropBox-Declassification", "Modified tag prepared");

                                                using (Tagging lTaggingOut = new Tagging())
                                                {
                                                    // The database is changed only when TagIntoFile
                                                    // succeeds, so a failed write leaves both the tags
                                                    // and the rows as they were.
                                                    if (lTaggingOut.TagIntoFile(rest, DBFileDetails, tag2, tagCompliance, strCounts, finalTag4String))
                                                    {
                                                        // The removed content types' rows are deleted. The
                                                        // kept rows' totals are replaced with the
                                                        // recalculated RLT, COUNT1 and MVT.
                                                        ContentParameters.Add(new SqlParameter("@FilePath", filePath));
                                                        ExecuteCommand("delete from [tblDropBoxSensitiveData] where FilePath = @FilePath and ClassificationType in (" + Content + ")", ContentParameters.ToArray());
                                                        string strcommand = "update [tblDropBoxSensitiveData] set PropertyValue = @PropertyValue, ReservedInt1=@ReservedInt1, ReservedInt2=@ReservedInt2 where FilePath = @FilePath";
                                                        // Every remaining row for the path gets the same
                                                        // totals. With RLT 6, COUNT1 2 and MVT 20,
                                                        // PropertyValue becomes "6", ReservedInt1 becomes 2
                                                        // and ReservedInt2 becomes 20.
                                                        ExecuteCommand(strcommand, new SqlParameter("@PropertyValue", RLT.ToString()), new SqlParameter("@ReservedInt1", COUNT1), new SqlParameter("@ReservedInt2", MVT), new SqlParameter("@FilePath", filePath));

                                                        WriteErrorLog("DropBox-Declassification", "Compleated");
                                                    }
                                                }
                                            }
                                        }
                                }

                            }
                        }
                        catch (Exception ex)
                        {
                            // The error is logged and the next folder group continues. Files of
                            // this folder already retagged keep their changes.
                            WriteErrorLog("DropBox-Declassification", "Error " + ex.Message.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }
    }
}
