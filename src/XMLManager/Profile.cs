using System.Collections.Generic;

namespace XMLManager
{
    /// <summary>
    /// One classification profile as the host reads it from XML: what to scan (Dataset), which
    /// files (FileMask) and what to look for (Templates).
    /// </summary>
    public class Profile
    {
        public int ProfileID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string AgentHost { get; set; }
        public string Checksum { get; set; }
        public bool ClassifyNow { get; set; }
        public long ProfileChecksum { get; set; }
        public FileMask FileMask { get; set; }
        public Dataset Dataset { get; set; }
        public Templates Templates { get; set; }
    }

    /// <summary>
    /// Mode is Macro.INCLUDE, Macro.EXCLUDE or Macro.ALL; OCREnabled is 1 to read the text of
    /// images.
    /// </summary>
    public class FileMask
    {
        public string Mode { get; set; }
        public Masks Masks { get; set; }
        public int OCREnabled { get; set; }
    }

    public class Masks
    {
        public List<string> FileTypes { get; set; }
    }

    /// <summary>
    /// For Dropbox, Component is "dropbox", Username holds the access token and Password the
    /// property template id.
    /// </summary>
    public class Dataset
    {
        public string Component { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public List<Sharefolder> Sharefolders { get; set; }
    }

    /// <summary>
    /// A selected folder; FolderPath "All" stands for the whole account.
    /// </summary>
    public class Sharefolder
    {
        public string Server { get; set; }
        public string FolderPath { get; set; }
        public int SiteCollectionSelected { get; set; }
    }

    public class Templates
    {
        public List<Template> TemplateList { get; set; }
    }

    public class Template
    {
        public string Name { get; set; }
        public Tags Tags { get; set; }
    }

    public class Tags
    {
        public List<Tag> TagList { get; set; }
    }

    public class Tag
    {
        public Patterns Patterns { get; set; }
    }

    public class Patterns
    {
        public List<Pattern> PatternList { get; set; }
    }

    /// <summary>
    /// A sensitive pattern. Type is Macro.STRING, Macro.CASESENSITIVESTRING or Macro.REGULAREXP,
    /// and Expression is the text or regular expression to count.
    /// </summary>
    public class Pattern
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Expression { get; set; }
        public int RiskLevel { get; set; }
        public string Confidence { get; set; }
        public int Monetary { get; set; }
    }
}
