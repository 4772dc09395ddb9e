/*
 * Checks the discovery engine and the text extraction it depends on.
 * DataDiscovery.GetSensitiveInfo runs over a profile with templates added here. It returns a
 * pattern tag and fills a compliance summary, a database tag and an ErrorDetail through ref
 * parameters. Extract wraps GetObjectData.GetItemContentDB so each format test gets both the text
 * and the DropBoxFileDetail that records any error.
 */
using System;
using System.IO;
using System.Text;
using DDCDropBox;
using DDEngine;
using XMLManager;
using Xunit;

public class EngineTests
{
    [Fact]
    public void DiscoveryCountsTheThreeKindsOfPatternAndTotalsEachNameOnce()
    {
        Profile profile = StandIns.NewProfile("/engine");
        // STRING matches regardless of case, CASESENSITIVESTRING matches only exact case, and
        // REGULAREXP matches by expression. On the sample text, Secret counts 2 (SECRET and
        // secret), Code counts 1 (ABC only) and SSN counts 1.
        profile.Templates.TemplateList.Add(StandIns.NewTemplate("Words",
            new Pattern { Name = "Secret", Type = Macro.STRING, Expression = "secret", RiskLevel = 1, Confidence = "Low", Monetary = 2 },
            new Pattern { Name = "Code", Type = Macro.CASESENSITIVESTRING, Expression = "ABC", RiskLevel = 3, Confidence = "Low", Monetary = 0 },
            new Pattern { Name = "SSN", Type = Macro.REGULAREXP, Expression = @"\b\d{3}-\d{2}-\d{4}\b", RiskLevel = 5, Confidence = "High", Monetary = 10 }));
        ErrorDetail error = new ErrorDetail();
        string compliance = string.Empty, dbTag = string.Empty;

        string tag = new DataDiscovery(profile).GetSensitiveInfo("SECRET secret ABC abc 123-45-6789", ref error, ref compliance, ref dbTag);

        Assert.True(error.bIsSuccess);
        Assert.Equal("<ps><p><n>SSN</n><rl>5</rl><c>1</c><cn>High</cn><mv>10</mv></p><p><n>Secret</n><rl>1</rl><c>2</c><cn>Low</cn><mv>2</mv></p><p><n>Code</n><rl>3</rl><c>1</c><cn>Low</cn><mv>0</mv></p></ps>", tag);
        // The totals weigh each pattern by its count: rlt 10 = 5x1 + 1x2 + 3x1, mvt 14 = 10x1 +
        // 2x2 + 0x1, and count 4 = 1 + 2 + 1.
        Assert.Equal("<crm><cps><t>PII</t><t>Words</t></cps><rlt>10</rlt><mvt>14</mvt><count>4</count></crm>", compliance);
        // SSN belongs to both PII and Words, yet its count stays 1 and its database tag lists both
        // template names.
        Assert.Contains("<n>SSN</n><rl>5</rl><c>1</c><cn>High</cn><mv>10</mv><t>PII;Words</t>", dbTag);

        // A second call that finds nothing resets the ref outputs, giving an empty ps and zeroed
        // totals despite the values left by the first call.
        Assert.Equal("<ps></ps>", new DataDiscovery(profile).GetSensitiveInfo("nothing", ref error, ref compliance, ref dbTag));
        Assert.Equal("<crm><cps></cps><rlt>0</rlt><mvt>0</mvt><count>0</count></crm>", compliance);
    }

    [Fact]
    public void DiscoveryReportsAPatternThatCannotBeEvaluated()
    {
        Profile profile = StandIns.NewProfile("/engine");
        // The regular expression is unbalanced, so it cannot be compiled.
        profile.Templates.TemplateList.Add(StandIns.NewTemplate("Bad", new Pattern { Name = "Broken", Type = Macro.REGULAREXP, Expression = "([a-z" }));
        ErrorDetail error = new ErrorDetail();
        string compliance = string.Empty, dbTag = string.Empty;

        string tag = new DataDiscovery(profile).GetSensitiveInfo("123-45-6789", ref error, ref compliance, ref dbTag);

        Assert.False(error.bIsSuccess);
        Assert.Contains("([a-z", error.strErrorMessage);
        // The broken pattern does not stop the others: SSN, from a template the profile already
        // had, is still found.
        Assert.Contains("<n>SSN</n>", tag);
    }

    [Fact]
    public void TextIsExtractedFromTextOfficePdfAndImageFiles()
    {
        byte[] utf8 = Encoding.UTF8.GetBytes("\uFEFFé 123-45-6789");
        // The UTF-8 byte order mark is dropped from text files.
        Assert.Equal("é 123-45-6789", Extract(".csv", utf8, false).Item1);
        // Runs within one paragraph are joined and each paragraph ends with a newline. The Report
        // paragraph comes from the Docx helper.
        Assert.Equal("Report\nAlice 123-45-6789\n", Extract(".docx", ScanTests.Docx("<w:p><w:r><w:t>Alice </w:t></w:r><w:r><w:t>123-45-6789</w:t></w:r></w:p>"), false).Item1);
        Assert.Contains("Alice 123-45-6789", Extract(".pdf", ScanTests.Pdf("Alice 123-45-6789"), false).Item1);
        // Image text is read only when ocr is true.
        Assert.Contains("123-45-6789", Extract(".png", ScanTests.Png("SSN 123-45-6789"), true).Item1);
    }

    [Fact]
    public void ExtractionErrorsNameTheirCause()
    {
        // Without OCR a png is reported as not supported, the same as legacy .doc content.
        Assert.Equal(Macro.ER_FILE_TYPE, Extract(".png", ScanTests.Png("x"), false).Item2.strErrorMessage);
        Assert.Equal(Macro.ER_FILE_TYPE, Extract(".doc", new byte[] { 0xD0, 0xCF }, false).Item2.strErrorMessage);
        // A null stream, and docx or pdf content that cannot be parsed, both count as corrupt.
        Assert.Equal(Macro.ER_CORRUPT_TYPE, Extract(".txt", null, false).Item2.strErrorMessage);
        Assert.Equal(Macro.ER_CORRUPT_TYPE, Extract(".docx", Encoding.ASCII.GetBytes("not a package"), false).Item2.strErrorMessage);
        Assert.Equal(Macro.ER_CORRUPT_TYPE, Extract(".pdf", Encoding.ASCII.GetBytes("not a pdf"), false).Item2.strErrorMessage);
        // A docx whose XML is left unclosed fails with a message that starts with ER_Read.
        Tuple<string, DropBoxFileDetail> unreadable = Extract(".docx", ScanTests.Docx("<w:p>"), false);
        Assert.False(unreadable.Item2.bIsSuccess);
        Assert.StartsWith(Macro.ER_Read, unreadable.Item2.strErrorMessage);
    }

    private static Tuple<string, DropBoxFileDetail> Extract(string extension, byte[] content, bool ocr)
    {
        DropBoxFileDetail detail = null;
        string text = string.Empty;
        using (GetObjectData data = new GetObjectData())
        {
            // Null content is passed as a null stream rather than an empty one. The detail starts
            // as null and is filled in by the call.
            data.GetItemContentDB(extension, content == null ? null : new MemoryStream(content), ref detail, ref text, "/f" + extension, new MemoryStream(), ocr);
        }
        return Tuple.Create(text, detail);
    }
}
