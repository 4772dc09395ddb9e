/*
 * Exercises DDCDropBoxMain and Tagging against the Dropbox endpoints reached through StandIns. The
 * tests cover downloading and exporting file text, finding or creating the classification
 * template, writing the four Sysazo tags, and what happens when the Chilkat licence is refused.
 * Each test first puts its files in place with s.Folder, then calls the code with StandIns.Token
 * and checks either returned values or tags read back with s.Tags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DDCDropBox;
using Dropbox.Api;
using Xunit;

[Collection("stand-ins")]
public class DropboxTests
{
    private readonly StandIns s;

    public DropboxTests(StandIns standIns)
    {
        s = standIns;
    }

    [Fact]
    public void DownloadWithChilkatPrintsTheFileMetadata()
    {
        s.Folder("download", "a.txt", "hello world!");
        string error = string.Empty;
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        // Console output is captured because this overload reports the file metadata by printing
        // it. The original writer is restored in finally.
        Console.SetOut(output);
        try
        {
            new DDCDropBoxMain().ProcessDropBoxFile(true, null, null, "/download/a.txt", StandIns.Token, ref error);
        }
        finally
        {
            Console.SetOut(console);
        }

        Assert.Equal(string.Empty, error);
        // "hello world!" is 12 characters, so the printed size must be 12. The printed modify time
        // must carry the current year.
        Assert.Contains("size = 12", output.ToString());
        Assert.Contains("/" + DateTime.Now.Year + " ", output.ToString());
    }

    [Fact]
    public void DownloadOrExportReturnsTheFileText()
    {
        s.Folder("content", "a.txt", "plain text", "doc.paper", "# Paper document");
        DDCDropBoxMain main = new DDCDropBoxMain();
        using (DropboxClient dbx = new DropboxClient(StandIns.Token))
        {
            // This overload returns the text together with the file detail. A .paper document
            // comes back as its exported text, and a missing path leaves not_found in
            // strErrorMessage.
            Tuple<string, DropBoxFileDetail> downloaded = main.ProcessDropBoxFile(dbx, "/content/a.txt", StandIns.Token).Result;
            Tuple<string, DropBoxFileDetail> exported = main.ProcessDropBoxFile(dbx, "/content/doc.paper", StandIns.Token).Result;
            Tuple<string, DropBoxFileDetail> missing = main.ProcessDropBoxFile(dbx, "/content/none.txt", StandIns.Token).Result;

            Assert.Equal("plain text", downloaded.Item1);
            Assert.True(downloaded.Item2.bIsSuccess);
            Assert.Equal("# Paper document", exported.Item1);
            Assert.Contains("not_found", missing.Item2.strErrorMessage);
        }
    }

    [Fact]
    public void TemplateIsFoundOrCreatedBehindTheLicence()
    {
        // Under the refused licence, the classification template lookup yields an empty id.
        Assert.Equal(string.Empty, new DDCDropBoxMain().GetTemplateIDForClassification(StandIns.Token));

        using (Tagging tagging = new Tagging())
        {
            Chilkat.Rest rest = StandIns.Connect();
            string created = tagging.CreateNewTemplate(rest, StandIns.Token);
            Assert.StartsWith("ptid:", created);
            // The new template gets its own ptid: id, yet both lookups below still return the
            // existing s.TemplateId.
            Assert.NotEqual(s.TemplateId, created);
            Assert.True(tagging.isSysazoTemplate(rest, created));
            Assert.False(tagging.isSysazoTemplate(rest, "ptid:unknown"));
            Assert.Equal(s.TemplateId, tagging.GetTemplateIDFromDropbox(StandIns.Token));
            Assert.Equal(s.TemplateId, tagging.GetTemplateIDFromDropbox(rest, StandIns.Token));
        }
    }

    [Fact]
    public void TagIntoFileAddsTheFourTagsThenUpdatesThem()
    {
        s.Folder("tag", "a.txt", "text");
        DropBoxFileDetail detail = new DropBoxFileDetail { strFilePath = "/tag/a.txt", strTemplateID = s.TemplateId };
        using (Tagging tagging = new Tagging())
        {
            Assert.True(tagging.TagIntoFile(StandIns.Connect(), detail, "1", "2", "3", "4"));
            // The four tag values are compared in order.
            Assert.Equal(new[] { "1", "2", "3", "4" }, s.Tags("/tag/a.txt").Values);

            // A second call overwrites the four values instead of adding more, and GetTagFromFile
            // reads back the first of them.
            Assert.True(tagging.TagIntoFile(StandIns.Connect(), detail, "5", "6", "7", "8"));
            Assert.Equal(new[] { "5", "6", "7", "8" }, s.Tags("/tag/a.txt").Values);
            Assert.Equal("5", new DDCDropBoxMain().GetTagFromFile(StandIns.Connect(), detail)["SysazoTag1"]);
            // Tagging a path that does not exist returns false.
            Assert.False(tagging.TagIntoFile(StandIns.Connect(), new DropBoxFileDetail { strFilePath = "/tag/gone.txt", strTemplateID = s.TemplateId }, "1", "2", "3", "4"));
        }
    }

    [Fact]
    public void LicenceRefusalStopsValidationConnectionRootListingAndUserCount()
    {
        DDCDropBoxMain main = new DDCDropBoxMain();
        string error = string.Empty;
        // Removing the default log first ensures that the licensing error found at the end was
        // written by these calls.
        File.Delete(StandIns.LogPath(string.Empty));

        Assert.False(main.ValidateDropBoxApp(StandIns.Token, ref error));
        Assert.Null(main.ConnectDropBoxApp(StandIns.Token));
        main.ScanAllRootFilesAndFolders(StandIns.Token);
        // User counting still returns 2 under the refused licence, while validation fails and
        // connecting gives null.
        Assert.Equal(2, main.GetUsersCount(StandIns.Token));
        Assert.Contains("Error: UnBlockApi Error: Chilkat Licensing Error", StandIns.Log(string.Empty));
    }
}
