/*
 * Runs full scans, through s.Scan or ClassificationStartWithParallelTasking, over folders created
 * for each test. The tests check the success and failed record stacks and the Sysazo tags written
 * on the scanned files. These tags hold what later scans compare: SysazoTag2 carries the profile
 * checksum, SysazoTag3 a time the rescan rule checks against the file's modify time, and
 * SysazoTag4 the count, mvt and rlt totals. Payroll, Docx, Pdf and Png are also used by the other
 * test classes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Text;
using DDCDropBox;
using Dropbox.Api;
using UglyToad.PdfPig.Writer;
using XMLManager;
using Xunit;

[Collection("stand-ins")]
public class ScanTests
{
    /// <summary>
    /// The text holds two SSNs and one card number. The assertions below expect count 3, mvt 70 =
    /// 10x2 + 50x1 and rlt 18 = 5x2 + 8x1.
    /// </summary>
    public const string Payroll = "Payroll\nAlice 123-45-6789\nBob 987-65-4321\nCard 4111 1111 1111 1111\n";
    private readonly StandIns s;

    public ScanTests(StandIns standIns)
    {
        s = standIns;
    }

    [Fact]
    public void ScanTagsAndRecordsTheFileWithSensitiveDataAndSkipsItWhenUnchanged()
    {
        Profile profile = StandIns.NewProfile(s.Folder("scan", "payroll.txt", Payroll, "notes.txt", "Nothing sensitive."));

        DDCDropBoxMain main = s.Scan(profile);

        Assert.Contains("<fp>/scan/payroll.txt</fp>", main.strSuccessfileStack);
        Assert.Contains("<pnl>'SSN;'CardNumber;</pnl><tnl>PII;PCI;</tnl><rlt>18</rlt><mvt>70</mvt><count>3</count>", main.strSuccessfileStack);
        Assert.DoesNotContain("notes.txt", main.strSuccessfileStack);
        Dictionary<string, string> tags = s.Tags("/scan/payroll.txt");
        Assert.Equal("7", tags["SysazoTag1"]);
        Assert.Equal("1", tags["SysazoTag2"]);
        // SysazoTag4 lists the totals in the order count, mvt, rlt.
        Assert.Equal("<3><70><18>", tags["SysazoTag4"]);
        Assert.Empty(s.Tags("/scan/notes.txt"));

        // Scanning again with the file unchanged and the same profile produces no success records.
        Assert.Equal(string.Empty, s.Scan(profile).strSuccessfileStack);
    }

    [Fact]
    public void ScanFollowsTheListingCursorPastTheFirstPage()
    {
        Profile profile = StandIns.NewProfile(s.Folder("paged", "a.txt", "x", "b.txt", "x", "c.txt", Payroll));
        // A page size of 2 pushes c.txt onto a later page, so the scan has to follow the listing
        // cursor. The default page size is restored in finally.
        s.Dropbox.PageSize = 2;
        try
        {
            Assert.Contains("<fp>/paged/c.txt</fp>", s.Scan(profile).strSuccessfileStack);
        }
        finally
        {
            s.Dropbox.PageSize = 2000;
        }
    }

    [Fact]
    public void RescanRuleClassifiesAgainWhenTheFileIsModifiedOrTheProfileChecksumRises()
    {
        Profile profile = StandIns.NewProfile(s.Folder("rescan", "payroll.txt", Payroll));
        s.Scan(profile);
        string tagged = s.Tags("/rescan/payroll.txt")["SysazoTag3"];
        Func<string, string> classify = modified =>
        {
            DDCDropBoxMain main = new DDCDropBoxMain { strTemplateID = s.TemplateId };
            DropBoxFileDetail detail = new DropBoxFileDetail { strFilePath = "/rescan/payroll.txt", strFileName = "payroll.txt", strFileExtention = ".txt", strProfileID = 7, LastModifyServerTime = modified, strTemplateID = s.TemplateId };
            using (DropboxClient dbx = new DropboxClient(StandIns.Token))
            {
                main.ClassifySelectedFile(StandIns.Connect(), profile, new DDEngine.DataDiscovery(profile), dbx, detail, StandIns.Token);
            }
            return main.strSuccessfileStack;
        };

        // With the modify time equal to SysazoTag3 and an unchanged checksum, nothing is
        // classified. A time one minute later, or a checksum raised to 2, causes classification
        // again and rewrites SysazoTag2.
        Assert.Equal(string.Empty, classify(tagged));
        Assert.Contains("<count>3</count>", classify(Convert.ToDateTime(tagged).AddMinutes(1).ToString("yyyy-MM-dd HH:mm:ss")));
        profile.ProfileChecksum = 2;
        Assert.Contains("<count>3</count>", classify(tagged));
        Assert.Equal("2", s.Tags("/rescan/payroll.txt")["SysazoTag2"]);
    }

    [Fact]
    public void FileMasksIncludeExcludeOrAllAndNotSupportedExtensionsBecomeFailureRecords()
    {
        string folder = s.Folder("masks", "a.txt", Payroll, "b.csv", Payroll, "c.exe", "MZ", "d.doc", Payroll);
        // With the include masks *.txt and .exe, a.txt is classified and b.csv is skipped without
        // any record. c.exe is included but unsupported, so it becomes a failure record. Masks are
        // accepted with or without the star and dot.
        Profile include = StandIns.NewProfile(folder, Macro.INCLUDE, "*.txt", ".exe");
        DDCDropBoxMain main = s.Scan(include);
        Assert.Contains("<fp>/masks/a.txt</fp>", main.strSuccessfileStack);
        Assert.DoesNotContain("b.csv", main.strSuccessfileStack + main.strFailedfileStack);
        Assert.Contains("<fn>c.exe</fn><obt>File</obt><em>File type is not supported.</em>", main.strFailedfileStack);

        Profile exclude = StandIns.NewProfile(folder, Macro.EXCLUDE, "csv");
        // Each later profile raises the checksum so that files tagged by the previous scan are
        // classified again.
        exclude.ProfileChecksum = 2;
        main = s.Scan(exclude);
        Assert.Contains("<fp>/masks/a.txt</fp>", main.strSuccessfileStack);
        Assert.DoesNotContain("b.csv", main.strSuccessfileStack + main.strFailedfileStack);
        Assert.Contains("<fn>d.doc</fn><obt>File</obt><em>File type is not supported.</em>", main.strFailedfileStack);

        // Without a mask every file is considered: b.csv is now classified and c.exe is still a
        // failure record.
        Profile all = StandIns.NewProfile(folder);
        all.ProfileChecksum = 3;
        main = s.Scan(all);
        Assert.Contains("<fp>/masks/b.csv</fp>", main.strSuccessfileStack);
        Assert.Contains("<fn>c.exe</fn>", main.strFailedfileStack);
    }

    [Fact]
    public void StoppedScanProcessesNothing()
    {
        Profile profile = StandIns.NewProfile(s.Folder("stop", "payroll.txt", Payroll));
        DDCDropBoxMain main = new DDCDropBoxMain { strTemplateID = s.TemplateId };

        // Stop is called before the start, and the scan that follows still processes nothing.
        main.StopDropBoxClassification();
        main.ClassificationStartWithParallelTasking(StandIns.Connect(), StandIns.Server, true, profile, new DDEngine.DataDiscovery(profile), new List<string> { "/stop" }, StandIns.Token);

        Assert.Equal(string.Empty, main.strSuccessfileStack);
        Assert.Empty(s.Tags("/stop/payroll.txt"));
    }

    [Fact]
    public void ScanWithAWrongTokenLogsTheErrorInsteadOfTagging()
    {
        Profile profile = StandIns.NewProfile(s.Folder("token", "payroll.txt", Payroll));
        DDCDropBoxMain main = new DDCDropBoxMain { strTemplateID = s.TemplateId };
        File.Delete(StandIns.LogPath(string.Empty));

        main.ClassificationStartWithParallelTasking(StandIns.Connect("wrong-token"), StandIns.Server, true, profile, new DDEngine.DataDiscovery(profile), new List<string> { "/token" }, "wrong-token");

        // The wrong token shows up as a 401 in the default log, and no tags are written.
        Assert.Contains("response status code = 401", StandIns.Log(string.Empty));
        Assert.Empty(s.Tags("/token/payroll.txt"));
    }

    [Fact]
    public void ScanReadsOfficePdfAndWithOcrImageTextAndRecordsLegacyDocAsNotSupported()
    {
        string folder = s.Folder("formats", "old.doc", Payroll);
        File.WriteAllBytes(Path.Combine(s.Root, "formats", "payroll.docx"), Docx("<w:p><w:r><w:t>Alice 123-45-6789</w:t></w:r></w:p>"));
        File.WriteAllBytes(Path.Combine(s.Root, "formats", "payroll.pdf"), Pdf("Alice 123-45-6789"));
        File.WriteAllBytes(Path.Combine(s.Root, "formats", "scan.png"), Png("SSN 123-45-6789"));
        Profile profile = StandIns.NewProfile(folder);
        // OCR is switched on so scan.png can be read. Each of the three files holds one SSN,
        // giving count 1, mvt 10 and rlt 5.
        profile.FileMask.OCREnabled = 1;

        DDCDropBoxMain main = s.Scan(profile);

        foreach (string name in new[] { "payroll.docx", "payroll.pdf", "scan.png" })
        {
            Assert.Contains("<fp>/formats/" + name + "</fp>", main.strSuccessfileStack);
            Assert.Equal("<1><10><5>", s.Tags("/formats/" + name)["SysazoTag4"]);
        }
        Assert.Contains("<fn>old.doc</fn><obt>File</obt><em>File type is not supported.</em>", main.strFailedfileStack);
    }

    public static byte[] Docx(string body)
    {
        MemoryStream package = new MemoryStream();
        // leaveOpen is true so the package stream survives the archive's disposal. The writer is
        // disposed first and then the archive, which completes the zip before ToArray.
        using (ZipArchive zip = new ZipArchive(package, ZipArchiveMode.Create, true))
        using (StreamWriter writer = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
        {
            // Only word/document.xml is written, with a Report paragraph placed ahead of the body.
            // That is why extracted docx text starts with Report.
            writer.Write("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r><w:t>Report</w:t></w:r></w:p>" + body + "</w:body></w:document>");
        }
        return package.ToArray();
    }

    public static byte[] Pdf(string text)
    {
        PdfDocumentBuilder builder = new PdfDocumentBuilder();
        PdfDocumentBuilder.AddedFont font = builder.AddStandard14Font(UglyToad.PdfPig.Fonts.Standard14Fonts.Standard14Font.Helvetica);
        // The text goes on one A4 page in 12-point Helvetica, one of the Standard 14 fonts, at
        // position (25, 700).
        builder.AddPage(UglyToad.PdfPig.Content.PageSize.A4).AddText(text, 12, new UglyToad.PdfPig.Core.PdfPoint(25, 700), font);
        return builder.Build();
    }

    public static byte[] Png(string text)
    {
        using (Bitmap image = new Bitmap(700, 120))
        using (Graphics graphics = Graphics.FromImage(image))
        using (Font font = new Font(FontFamily.GenericSansSerif, 36))
        using (MemoryStream png = new MemoryStream())
        {
            // The text is drawn in black 36-point type on a white 700 by 120 bitmap and saved as
            // PNG for the OCR paths.
            graphics.Clear(Color.White);
            graphics.DrawString(text, font, Brushes.Black, 10, 20);
            image.Save(png, ImageFormat.Png);
            return png.ToArray();
        }
    }
}
