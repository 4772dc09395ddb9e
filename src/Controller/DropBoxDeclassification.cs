namespace DDCDropBox.Controller
{
    /// <summary>
    /// One item of the host's reclassify or declassify request: a file and, for declassification,
    /// one content type (pattern name) to remove from it.
    /// </summary>
    public class DropBoxDeclassification
    {
        public string ContentType { get; set; }
        public int FileId { get; set; }
        public string FolderName { get; set; }
        public string ProfileId { get; set; }
        public string FolderPath { get; set; }
        public string FilePath { get; set; }
        public string ServerName { get; set; }
        public string FileName { get; set; }
        public string ObjectType { get; set; }
    }
}
