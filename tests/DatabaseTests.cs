/*
 * Checks how cache records on disk reach the central database through DropBoxSQLInsertion, and how
 * the reclassify and declassify paths record their outcome there. Records are written as .DBxtmp
 * files under the Success or Failed folder of the cache, wrapped in one TV element. An insertion
 * object created afterwards is expected to remove the files it consumes and leave SQL text in a
 * journal, which the assertions then search. Most tests read the journal shared through the
 * StandIns fixture. Central instead gives a test its own TdsServer and schema by pointing the
 * second line of dbinfo.dat at that server for the length of the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using DDCDropBox;
using DDCDropBox.Controller;
using SqlServerStandIn;
using XMLManager;
using Xunit;

[Collection("stand-ins")]
public class DatabaseTests
{
    /// <summary>
    /// This is the folder under the host's bin directory that the insertion reads from. HelperTests
    /// expects LoadDropBoxFailedDataIntoFile to write into its Failed subfolder.
    /// </summary>
    private static readonly string Cache = Path.Combine(StandIns.Bin, "DDCModule", "DropBoxCache");
    private readonly StandIns s;

    public DatabaseTests(StandIns standIns)
    {
        s = standIns;
    }

    [Fact]
    public void CacheRecordsArePushedIntoTheCentralDatabaseUntilStopped()
    {
        DDCDropBoxMain main = new DDCDropBoxMain();
        // The quotes in pay'roll and 'SSN are deliberate: the journal assertions below expect each
        // quote to appear doubled inside N'...' literals.
        main.SuccessReportTempfuntionForDB(new DropBoxFileDetail { strServerName = "dropbox.sql", strProfileID = 7, strLastClassifyTime = "2026-12-13 10:11:12", strFileName = "pay'roll.txt", strFilePath = "/sql/pay'roll.txt", strFolderName = "sql", strFolderPath = "/sql", strPatternList = "'SSN;", strTemplateList = "PII;", RLT = "10", MVT = "20", COUNT = "2" });
        string failed = string.Empty;
        // The failed record is built with ClassifierType On Demand, yet the journal assertion
        // further down expects ClassifierType=NA in the logged parameters.
        main.FailedReportTempfuntionForDB(new FailedDataTable { ProfileId = 7, ClassifierType = "On Demand", AgentServer = "NA", FilePath = "/sql/old.doc", FolderPath = "sql", FileName = "old.doc", ObjectType = "File", ErrorMessage = Macro.ER_FILE_TYPE, ErrorTime = "x", Criticality = "NA", ServerName = "dropbox.sql" }, ref failed);
        string successFile = Write("Success", main.strSuccessfileStack);
        string failedFile = Write("Failed", failed);

        // Deleting the DropboxDB log first means the Central SQL Running check after the stop can
        // only match text written by this run.
        File.Delete(StandIns.LogPath("DropboxDB"));
        // Creating the insertion is the only step before the wait; nothing else is called on it
        // until StopSQLInsertion in the finally block.
        DropBoxSQLInsertion insertion = new DropBoxSQLInsertion();
        try
        {
            // The wait holds until both cache files have been consumed and the journal shows a
            // BULK section, so the content assertions do not race the insertion.
            Assert.True(StandIns.WaitFor(() => !File.Exists(successFile) && !File.Exists(failedFile) && s.JournalText().Contains("==== BULK")));
            string journal = s.JournalText();
            Assert.Contains("Insert Into [tblDropBoxSensitiveData]", journal);
            Assert.Contains("Values ('2026-12-13 10:11:12',N'dropbox.sql', N'''SSN;', N'10', N'', ", journal);
            // Besides the doubled quotes, the expected row carries the record's COUNT 2 and MVT
            // 20. The \r\n means the statement is logged across two lines.
            Assert.Contains("N'/sql/pay''roll.txt',N'pay''roll.txt',3004,N'sql',\r\n    N'file',2,20,N'PII;');", journal);
            Assert.Contains("insert into DropBoxServerDetails([DropBoxServer]) Values(@DropBoxServer)", journal);
            Assert.Contains("@DropBoxServer = dropbox.sql", journal);
            Assert.Contains("ProfileId=7; ServerName=dropbox.sql; ClassifierType=NA; AgentServer=NA; FileName=old.doc; FolderPath=sql; FilePath=/sql/old.doc; FileNameId=0", journal);
            Assert.Contains("ErrorMessage=File type is not supported.", journal);
        }
        finally
        {
            // Stopping in finally keeps the background insertion from running on into later tests
            // when an assertion fails.
            insertion.StopSQLInsertion();
        }
        Assert.Contains("Central SQL Running : True", StandIns.Log("DropboxDB"));

        // After the stop, a new Failed file is written between two pauses. It must still be on
        // disk afterwards, showing that the stopped insertion no longer picks up cache files.
        Thread.Sleep(2500);
        string late = Write("Failed", failed);
        Thread.Sleep(2500);
        Assert.True(File.Exists(late));
        File.Delete(late);
    }

    [Fact]
    public void ANewCentralDatabaseGetsTheTablesThatTheRecordsGoInto()
    {
        // Central is given an empty schema, so the tables the records go into do not exist when
        // the insertion starts. The test passes only if both files are still consumed and their
        // rows reach the journal.
        string success = Write("Success", Found("a.txt"));
        string failed = Write("Failed", "<pfs><pi>7</pi><ct>NA</ct><as>NA</as><fp>/f/old.doc</fp><fni>0</fni><fop>f</fop><fn>old.doc</fn><obt>File</obt><em>x</em><et>x</et><cri>NA</cri><sn>dropbox.new</sn></pfs>");

        string journal = Central(string.Empty, j => !File.Exists(success) && !File.Exists(failed));

        Assert.Contains("@DropBoxServer = dropbox.new", journal);
        Assert.Contains("FileName=old.doc; FolderPath=f; FilePath=/f/old.doc; FileNameId=0", journal);
    }

    [Fact]
    public void ARecordThatCannotBeBuiltKeepsItsFileAndHoldsBackNoOther()
    {
        // Passing an empty folder drops the fon element from this record. The wait is on the
        // second file only, showing that the record that cannot be built does not hold it back.
        string broken = Write("Success", Found("broken.txt", string.Empty));
        string next = Write("Success", Found("next.txt"));

        Central(File.ReadAllText(Path.Combine(StandIns.Bin, "CentralSchema.sql")), j => !File.Exists(next));

        // The result is read before the cleanup, so the file is removed even when the assertion
        // fails.
        bool kept = File.Exists(broken);
        File.Delete(broken);
        Assert.True(kept);
    }

    [Fact]
    public void RecordsThatTheCentralTablesRefuseStayOnDisk()
    {
        string one = Write("Success", Found("one.txt"));
        // One file holds 101 records. The journal must reach /f/100.txt but never contain
        // /f/101.txt, so records past the hundredth are not attempted.
        string many = Write("Success", string.Concat(Enumerable.Range(1, 101).Select(i => Found(i + ".txt"))));
        string failed = Write("Failed", "<pfs><pi>7</pi><ct>NA</ct><as>NA</as><fp>/f/refused.doc</fp><fni>0</fni><fop>f</fop><fn>refused.doc</fn><obt>File</obt><em>x</em><et>x</et><cri>NA</cri><sn>dropbox.new</sn></pfs>");
        // This is an older table layout: FolderName is renamed to Folder and FilePath becomes an
        // int, so the central tables refuse these rows.
        string older = File.ReadAllText(Path.Combine(StandIns.Bin, "CentralSchema.sql")).Replace("[FolderName]", "[Folder]").Replace("[FilePath] [nvarchar](2048)", "[FilePath] [int]");
        // Refused failure records are expected to be written out as .txt dumps in the Failed cache
        // folder; this function lists them.
        Func<string[]> dumps = () => Directory.GetFiles(Path.Combine(Cache, "Failed"), "*.txt");

        // The condition needs both success files attempted, the failed file consumed and its
        // record found in a dump. The success files themselves must remain on disk.
        string journal = Central(older, j => j.Contains("/f/one.txt") && j.Contains("/f/100.txt") && !File.Exists(failed) && dumps().Any(d => File.ReadAllText(d).Contains("<fp>/f/refused.doc</fp>")));

        bool kept = File.Exists(one) && File.Exists(many);
        foreach (string file in dumps().Concat(new[] { one, many }))
        {
            File.Delete(file);
        }
        Assert.True(kept);
        Assert.DoesNotContain("/f/101.txt", journal);
    }

    /// <summary>
    /// Runs the insertion against a central database of its own, started from the schema text,
    /// until the condition on its journal holds; then stops it and returns the journal.
    /// </summary>
    private string Central(string schema, Func<string, bool> until)
    {
        // A unique base path per call keeps this server's schema (.sql) and journal (.txt) apart
        // from other runs and from the shared journal.
        string path = s.Root + "." + Guid.NewGuid().ToString("N");
        File.WriteAllText(path + ".sql", schema);
        string dbinfo = Path.Combine(StandIns.Bin, "dbinfo.dat");
        // dbinfo.dat is read and written as UTF-16 (Encoding.Unicode). The original lines are kept
        // so the finally block can put them back.
        string[] lines = File.ReadAllLines(dbinfo, Encoding.Unicode);
        Func<string> journal = () => File.Exists(path + ".txt") ? File.ReadAllText(path + ".txt") : string.Empty;
        // The port is read from sql.Port only after Start has run.
        using (TdsServer sql = new TdsServer(path + ".sql", path + ".txt", 0))
        {
            sql.Start();
            string[] own = (string[])lines.Clone();
            // Only the second line is replaced, with the loopback address and the server's port
            // separated by a comma. Every other line keeps its original text.
            own[1] = "127.0.0.1," + sql.Port;
            File.WriteAllLines(dbinfo, own, Encoding.Unicode);
            DropBoxSQLInsertion insertion = new DropBoxSQLInsertion();
            try
            {
                // An IOException while reading the journal counts as "not yet", so a journal file
                // that is still being written does not fail the wait.
                Assert.True(StandIns.WaitFor(() => { try { return until(journal()); } catch (IOException) { return false; } }));
            }
            finally
            {
                insertion.StopSQLInsertion();
                // The pause after stopping comes before dbinfo.dat is restored and before the
                // server is disposed at the end of the using block.
                Thread.Sleep(1500);
                File.WriteAllLines(dbinfo, lines, Encoding.Unicode);
            }
        }
        // The journal is read after the using block has disposed the server.
        return journal();
    }

    /// <summary>
    /// A success cache record of a file in folder f; folder is its FolderName element.
    /// </summary>
    private static string Found(string name, string folder = "<fon>f</fon>")
    {
        // The fni element is 3004. The pnl, tnl, rlt, mvt and count elements carry the same values
        // as the first test's record, so only the name and folder vary between calls.
        return "<pfs><sn>dropbox.new</sn><dao></dao><pi>7</pi><lmdt></lmdt><fn>" + name + "</fn><fp>/f/" + name + "</fp>" + folder + "<fni>3004</fni><ct>2026-12-13 10:11:12</ct><pnl>'SSN;</pnl><tnl>PII;</tnl><rlt>10</rlt><mvt>20</mvt><count>2</count></pfs>";
    }

    [Fact]
    public void ReclassifyWithoutAMatchingProfileRecordsTheErrorCentrally()
    {
        // InHost runs the reclassify call inside the host. The profile list is empty, so no
        // profile with id 9 can match.
        StandIns.InHost(() =>
        {
            List<DropBoxDeclassification> request = new List<DropBoxDeclassification>
            {
                new DropBoxDeclassification { ProfileId = "9", ServerName = "dropbox.rede", FilePath = "/rede/a.txt", FileName = "a.txt", FolderName = "rede", FolderPath = "/rede", FileId = 5 }
            };
            new DropBoxREDEClassification().ClassifySelectedDropbox(request, new Lazy<List<Profile>>(() => new List<Profile>()));
        });

        string journal = s.JournalText();
        Assert.Contains("INSERT INTO [tblDropBoxErrorInfo] (ProfileId,ServerName,ClassifierType,AgentServer,FileName,FolderName,FilePath,FileNameId", journal);
        Assert.Contains("@ProfileId = 9", journal);
        Assert.Contains("@FilePath = /rede/a.txt", journal);
        Assert.Contains("@FileNameId = 5", journal);
        // The error text travels as a parameter, so it is checked as @ErrorMessage rather than
        // inside the INSERT text.
        Assert.Contains("@ErrorMessage = Could not reclassify: No matching profile found", journal);
    }

    [Fact]
    public void DeclassifyOfAMatchedProfileStopsAtTheLicence()
    {
        Profile profile = StandIns.NewProfile(s.Folder("declassify", "payroll.txt", ScanTests.Payroll));
        s.Scan(profile);
        // SysazoTag1 is captured after the scan so the test can show that declassify leaves it
        // unchanged.
        string tag1 = s.Tags("/declassify/payroll.txt")["SysazoTag1"];
        List<DropBoxDeclassification> request = new List<DropBoxDeclassification>
        {
            new DropBoxDeclassification { ProfileId = "7", ServerName = StandIns.Server, FilePath = "/declassify/payroll.txt", FileName = "payroll.txt", FolderName = "declassify", FolderPath = "/declassify", ContentType = "SSN" }
        };

        new DropBoxREDEClassification().DeClassifyODDropBox(request, new Lazy<List<Profile>>(() => new List<Profile> { profile }));

        Assert.Equal(tag1, s.Tags("/declassify/payroll.txt")["SysazoTag1"]);
        // No update that clears ClassificationType may reach the shared journal either.
        Assert.DoesNotContain("update [tblDropBoxSensitiveData] set ClassificationType=''", s.JournalText());
    }

    [Fact]
    public void ReclassifyLookupTellsAFailedConnectionFromAMissingFile()
    {
        DropBoxREDEClassification rede = new DropBoxREDEClassification();
        Chilkat.Rest rest = StandIns.Connect();
        // A missing file with a valid token yields an empty string. An expired token and an
        // unreachable base URL each yield non-empty text, so callers can tell these cases apart.
        Assert.Equal("", rede.GetFileLastModifyTime(rest, "/rede/missing.txt", StandIns.Token));
        Assert.NotEqual("", rede.GetFileLastModifyTime(rest, "/rede/missing.txt", "expired-token"));
        string baseUrl = Environment.GetEnvironmentVariable(Chilkat.Rest.BaseUrlSetting);
        // This points the REST base URL at port 1 on the loopback address so the connection fails.
        // The previous value, even if null, is restored in finally.
        Environment.SetEnvironmentVariable(Chilkat.Rest.BaseUrlSetting, "http://127.0.0.1:1");
        try
        {
            Assert.NotEqual("", rede.GetFileLastModifyTime(rest, "/rede/missing.txt", StandIns.Token));
        }
        finally
        {
            Environment.SetEnvironmentVariable(Chilkat.Rest.BaseUrlSetting, baseUrl);
        }
    }

    /// <summary>
    /// Each call creates the kind folder if needed and writes a fresh GUID-named .DBxtmp file, with
    /// the records wrapped in one TV element.
    /// </summary>
    private static string Write(string kind, string records)
    {
        Directory.CreateDirectory(Path.Combine(Cache, kind));
        string path = Path.Combine(Cache, kind, Guid.NewGuid().ToString("N") + ".DBxtmp");
        File.WriteAllText(path, "<TV>" + records + "</TV>");
        return path;
    }
}
