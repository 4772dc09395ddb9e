// Test helpers: the stand-in servers on free local ports, the settings pointed at them, and the
// profile, folders and calls that the host would make.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using DDCDropBox;
using DDEngine;
using DropboxStandIn;
using SqlServerStandIn;
using XMLManager;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// xUnit creates one StandIns for all test classes marked with this collection name and disposes it
/// after the last of them; with parallelization turned off above, those tests also run one at a
/// time.
/// </summary>
[CollectionDefinition("stand-ins")]
public class StandInsCollection : ICollectionFixture<StandIns>
{
}

public sealed class StandIns : IDisposable
{
    public const string Token = "test-token";
    public const string Server = "dropbox.test";
    public static readonly string Bin = Path.GetDirectoryName(typeof(DDCDropBoxMain).Assembly.Location);
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so each fixture gets a fresh temporary
    /// folder that no earlier run has used.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "ddc-dropbox-" + Guid.NewGuid().ToString("N"));
    public readonly string Journal;
    public readonly string TemplateId;
    private readonly DropboxServer dropbox;
    public DropboxServer Dropbox { get { return dropbox; } }
    private readonly TdsServer sql;

    public StandIns()
    {
        Directory.CreateDirectory(Root);
        Journal = Root + ".journal.txt";
        dropbox = new DropboxServer(Root, Token, 0);
        dropbox.Start();
        // This is set before the template is created through Connect below.
        Environment.SetEnvironmentVariable("DDC_DROPBOX_BASEURL", "http://127.0.0.1:" + dropbox.Port);
        sql = new TdsServer(Path.Combine(Bin, "CentralSchema.sql"), Journal, 0);
        sql.Start();
        // The six lines of connection data use the "host,port" form that SQL Server clients accept
        // for the server, and the password is stored encrypted.
        string[] dbinfo = { "test", "127.0.0.1," + sql.Port, "0", "ddc", SysazoEncryption.EncryptString("Stand-in1"), "DDCCentral" };
        // Written as UTF-16 into the library's own folder, replacing any earlier dbinfo.dat.
        File.WriteAllLines(Path.Combine(Bin, "dbinfo.dat"), dbinfo, Encoding.Unicode);
        using (Tagging tagging = new Tagging())
        {
            // The template is created once here, and Scan and Tags reuse its id.
            TemplateId = tagging.CreateNewTemplate(Connect(), Token);
        }
    }

    public static Chilkat.Rest Connect(string token = Token)
    {
        return new DDCDropBoxMain().GetConnection(token);
    }

    public string JournalText()
    {
        return File.Exists(Journal) ? File.ReadAllText(Journal) : string.Empty;
    }

    /// <summary>
    /// Creates a folder of the served account with the given files (name, text).
    /// </summary>
    public string Folder(string name, params string[] nameAndText)
    {
        Directory.CreateDirectory(Path.Combine(Root, name));
        // Arguments come in name/text pairs; an odd count makes the last name read past the array
        // and throw. For example, Folder("docs", "a.txt", "x") writes Root/docs/a.txt and returns
        // "/docs".
        for (int i = 0; i < nameAndText.Length; i += 2)
        {
            File.WriteAllText(Path.Combine(Root, name, nameAndText[i]), nameAndText[i + 1]);
        }
        return "/" + name;
    }

    /// <summary>
    /// A profile over the folder with two templates: PII (SSN, regular expression) and PCI
    /// (card number, regular expression).
    /// </summary>
    public static Profile NewProfile(string folderPath, string mode = Macro.ALL, params string[] masks)
    {
        // Name drops the slashes from the path, so "/docs" becomes "Testdocs"; with no masks
        // passed, FileTypes is an empty list.
        return new Profile
        {
            ProfileID = 7,
            Name = "Test" + folderPath.Trim('/'),
            Description = "test profile",
            AgentHost = "agent",
            Checksum = "1",
            ProfileChecksum = 1,
            FileMask = new FileMask { Mode = mode, Masks = new Masks { FileTypes = masks.ToList() } },
            Dataset = new Dataset
            {
                Component = "dropbox",
                Username = Token,
                Sharefolders = new List<Sharefolder> { new Sharefolder { Server = Server, FolderPath = folderPath } }
            },
            Templates = new XMLManager.Templates
            {
                TemplateList = new List<Template>
                {
                    NewTemplate("PII", new Pattern { Name = "SSN", Type = Macro.REGULAREXP, Expression = @"\b\d{3}-\d{2}-\d{4}\b", RiskLevel = 5, Confidence = "High", Monetary = 10 }),
                    NewTemplate("PCI", new Pattern { Name = "CardNumber", Type = Macro.REGULAREXP, Expression = @"\b4\d{3}( ?\d{4}){3}\b", RiskLevel = 8, Confidence = "Medium", Monetary = 50 })
                }
            }
        };
    }

    public static Template NewTemplate(string name, params Pattern[] patterns)
    {
        // All the given patterns go into one tag of the template.
        return new Template { Name = name, Tags = new Tags { TagList = new List<Tag> { new Tag { Patterns = new Patterns { PatternList = patterns.ToList() } } } } };
    }

    /// <summary>
    /// The host's start, which stops at Chilkat's licence check, then the scan behind it.
    /// </summary>
    public DDCDropBoxMain Scan(Profile profile)
    {
        DDCDropBoxMain main = new DDCDropBoxMain();
        // The start is expected to return false, so the template id it would set is assigned by
        // hand before the scan.
        Assert.False(main.StartDropBoxClassification(profile));
        main.strTemplateID = TemplateId;
        using (DataDiscovery discovery = new DataDiscovery(profile))
        {
            // Only the first share folder is scanned, and the discovery object is disposed once
            // the call returns.
            main.ClassificationStartWithParallelTasking(Connect(), Server, true, profile, discovery, new List<string> { profile.Dataset.Sharefolders[0].FolderPath }, Token);
        }
        return main;
    }

    public Dictionary<string, string> Tags(string path)
    {
        using (Tagging tagging = new Tagging())
        {
            return tagging.GetTagFromFile(Connect(), new DropBoxFileDetail { strFilePath = path, strTemplateID = TemplateId });
        }
    }

    public static string LogPath(string name)
    {
        return Path.Combine(Bin, "Logs", "DropBoxLog_" + name + ".txt");
    }

    public static string Log(string name)
    {
        return File.Exists(LogPath(name)) ? File.ReadAllText(LogPath(name)) : string.Empty;
    }

    /// <summary>
    /// Waits up to 30 seconds for the condition.
    /// </summary>
    public static bool WaitFor(Func<bool> condition)
    {
        // 300 tries at 100 ms each make the 30 seconds. A condition that is already true returns
        // without sleeping.
        for (int i = 0; i < 300 && !condition(); i++)
        {
            Thread.Sleep(100);
        }
        // The condition is checked once more, so the result reflects its state after the last
        // sleep.
        return condition();
    }

    /// <summary>
    /// Runs the action in an application domain whose entry program is the example host, as when
    /// the host loads the library; what the action stores with SetData comes back.
    /// </summary>
    public static object InHost(CrossAppDomainDelegate action, string resultName = "result")
    {
        // Using Bin as the application base makes the new domain load assemblies from the
        // library's folder.
        AppDomain domain = AppDomain.CreateDomain("host", null, new AppDomainSetup { ApplicationBase = Bin });
        try
        {
            // The host's entry point runs to completion before the action is called back in the
            // same domain.
            domain.ExecuteAssembly(Path.Combine(Bin, "DDCDropBoxExample.exe"));
            domain.DoCallBack(action);
            // Gives null if the action stored nothing under that name.
            return domain.GetData(resultName);
        }
        finally
        {
            // The domain is unloaded even when the host or the action throws.
            AppDomain.Unload(domain);
        }
    }

    public void Dispose()
    {
        // Only the two servers are stopped; the temporary folder, the journal and dbinfo.dat are
        // left on disk.
        dropbox.Dispose();
        sql.Dispose();
    }
}
