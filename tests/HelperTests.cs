/*
 * Covers small helpers: where DropBoxDbManager writes a failed cache file, the SysazoEncryption
 * round trip, appending to per-name logs, and how DDCDropBoxMain compresses tag XML into lists and
 * finds the root folder of a path.
 */
using System;
using System.IO;
using DDCDropBox;
using Xunit;

[Collection("stand-ins")]
public class HelperTests
{
    [Fact]
    public void CacheFilesLandBesideTheHostProgramInsideATvRecord()
    {
        // The call runs inside the host, and its path is handed out through the AppDomain data
        // slot named result. The cast expects InHost to return that value.
        string path = (string)StandIns.InHost(() => AppDomain.CurrentDomain.SetData("result", DropBoxDbManager.LoadDropBoxFailedDataIntoFile("<pfs><pi>7</pi></pfs>")));

        // Backslashes are turned into slashes first, so GetDirectoryName can split a Windows-style
        // path on any platform.
        Assert.Equal(Path.Combine(StandIns.Bin, "DDCModule", "DropBoxCache", "Failed"), Path.GetDirectoryName(path.Replace('\\', '/')));
        Assert.EndsWith(".DBxtmp", path);
        Assert.Equal("<TV><pfs><pi>7</pi></pfs></TV>", File.ReadAllText(path));
        File.Delete(path);
    }

    [Fact]
    public void PasswordEncodingRoundTripsAndLogsAppendPerProfile()
    {
        Assert.Equal("Stand-in1", SysazoEncryption.DecryptString(SysazoEncryption.EncryptString("Stand-in1")));

        // A fresh GUID keeps older log text from matching. Both calls must appear, with a line
        // break after the first, which shows the log is appended to rather than replaced.
        string marker = Guid.NewGuid().ToString();
        new Logs().LogFile(marker, "Helpers");
        new Logs().LogFile(marker + "2", "Helpers");
        Assert.Contains(marker + Environment.NewLine, StandIns.Log("Helpers"));
        Assert.Contains(marker + "2", StandIns.Log("Helpers"));
    }

    [Fact]
    public void TagsCompressIntoPatternTemplateAndTotalLists()
    {
        DDCDropBoxMain main = new DDCDropBoxMain();
        DropBoxFileDetail detail = new DropBoxFileDetail
        {
            strTagSting = "<ps><p><n>SSN</n><rl>5</rl><c>2</c><cn>High</cn><mv>10</mv></p><p><n>Card</n><rl>8</rl><c>1</c><cn>Low</cn><mv>50</mv></p></ps>",
            strTagCompliance = "<crm><cps><t>PII</t><t>PCI</t></cps><rlt>18</rlt><mvt>70</mvt><count>3</count></crm>"
        };

        main.GetDropBoxTagsCompressionfuntionForDB(detail);

        // Each pattern name is written as a quote, the name and a semicolon, while each template
        // name only gets a trailing semicolon.
        Assert.Equal("'SSN;'Card;", detail.strPatternList);
        Assert.Equal("PII;PCI;", detail.strTemplateList);
        // COUNT, MVT and RLT are copied from count, mvt and rlt in the compliance text.
        Assert.Equal(new[] { "3", "70", "18" }, new[] { detail.COUNT, detail.MVT, detail.RLT });
        // The root folder is the first path segment. A file at the root has none, and an empty
        // path gives (/).
        Assert.Equal("finance", main.GetRootFolderName("/finance/q1/payroll.txt"));
        Assert.Equal(string.Empty, main.GetRootFolderName("/payroll.txt"));
        Assert.Equal("(/)", main.GetRootFolderName(""));
    }
}
