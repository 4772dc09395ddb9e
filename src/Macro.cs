/*
 * Shared constants used across the module: connection flag bits, file size limits, filter and
 * match-mode labels, a date format, a thread count of 8, a batch size, key material, and the
 * Dropbox cache folders, table names and error texts.
 */
namespace DDCDropBox
{
    public static class Macro
    {

        /// <summary>
        /// These are distinct single bits (1, 4 and 16), so they can be combined with bitwise OR
        /// and tested with AND.
        /// </summary>
        public const int CONNECT_UPDATE_PROFILE = 0x1;
        public const int CONNECT_TEMPORARY = 0x4;
        public const int CONNECT_PROMPT = 0x10;

        public const int CHUNKFILESIZEINKB = 105730000;
        public const int ONETIMEPROCESSFILESIZEINKB = 105730000;
        /// <summary>
        /// 1024 * 1024 * 32 = 33,554,432.
        /// </summary>
        public const int LARGEFILESIZEINKB = 1024 * 1024 * 32; // 32MB


        public const string INCLUDE = "Include Selected";
        public const string EXCLUDE = "Exclude Selected";
        public const string ALL = "All";
        public const string STRING = "String";
        public const string CASESENSITIVESTRING = "Case Sensitive String";
        public const string REGULAREXP = "Regular Expression";
        /// <summary>
        /// This is a .NET custom format: two-digit month, day and four-digit year, then hour 00 to
        /// 23 (HH), minutes and seconds.
        /// </summary>
        public const string DATETIMEFORMATE = "MM/dd/yyyy HH:mm:ss";
        public const int THREADCOUNT = 8;
        public const string ERRORTABLENAME = "tblErrorInfo";
        public const int TOTALITEMTOMAINDB = 1000;
        public const string KEY = "<ENCRYPTION_KEY_PLACEHOLDER>";
        public const string IV = "<ENCRYPTION_IV_PLACEHOLDER>";

        // Dropbox 
        public const string DropBox = "dropbox";
        /// <summary>
        /// These folder paths are relative and use backslash separators.
        /// </summary>
        public const string DropBoxSUCCESSPATH = @"DDCModule\DropBoxCache\Success";
        public const string DropBoxFAILEDPATH = @"DDCModule\DropBoxCache\Failed";
        public const string DropBoxSUCCESSTABLENAME = "tblDropBoxSensitiveData";
        public const string DropBoxFAILEDTABLENAME = "tblDropBoxErrorInfo";

        public const string ER_FILE_TYPE = "File type is not supported.";
        public const string ER_ATTACHMENT_FAILED = "Error encountered while scanning one or more attachments";
        public const string ER_CORRUPT_TYPE = "Unable to access File.";
        /// <summary>
        /// This message ends with a colon and a space, ready for detail text to be appended.
        /// </summary>
        public const string ER_Read = "Reading File Content with error: ";
    }
}
