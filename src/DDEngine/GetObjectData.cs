using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using DDCDropBox;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace DDEngine
{
    /// <summary>
    /// Extracts the text of a downloaded file: text files as they are, Office Open XML documents
    /// from their XML parts, PDF through PdfPig and, with OCR on, images through tesseract.
    /// </summary>
    public class GetObjectData : IDisposable
    {
        // ".paper" is a Dropbox Paper document, exported as markdown text.
        private static readonly string[] TextFileExtention = { ".txt", ".csv", ".tsv", ".xml", ".html", ".htm", ".json", ".log", ".md", ".ini", ".paper" };
        private static readonly string[] OfficeFileExtention = { ".docx", ".xlsx", ".pptx" };
        // Elements that end a paragraph, cell or line in Office Open XML.
        private static readonly string[] OfficeBreakElements = { "p", "br", "tab", "tc", "c", "si" };

        /// <summary>
        /// Puts the text of the file into strText. On failure objDropBoxFileDetail (created when
        /// null) is marked unsuccessful with Macro.ER_FILE_TYPE, Macro.ER_CORRUPT_TYPE or
        /// Macro.ER_Read and the message.
        /// </summary>
        public void GetItemContentDB(string strExtention, Stream stream, ref DropBoxFileDetail objDropBoxFileDetail, ref string strText, string strFilePath, MemoryStream fileStream, bool bOCREnable)
        {
            if (objDropBoxFileDetail == null)
            {
                objDropBoxFileDetail = new DropBoxFileDetail();
            }
            string strType = (strExtention ?? string.Empty).ToLower();
            List<string> ImageFileExtention = new List<string>();
            new DropBoxREDEClassification().FillImageFileExtention(ref ImageFileExtention);
            bool bImage = bOCREnable && ImageFileExtention.Contains(strType);

            if (!bImage && strType != ".pdf" && !TextFileExtention.Contains(strType) && !OfficeFileExtention.Contains(strType))
            {
                SetError(objDropBoxFileDetail, Macro.ER_FILE_TYPE);
                return;
            }
            if (stream == null)
            {
                SetError(objDropBoxFileDetail, Macro.ER_CORRUPT_TYPE);
                return;
            }

            try
            {
                if (TextFileExtention.Contains(strType))
                {
                    strText = new StreamReader(stream, Encoding.UTF8, true).ReadToEnd();
                }
                else if (OfficeFileExtention.Contains(strType))
                {
                    strText = ReadOfficeText(stream);
                }
                else if (strType == ".pdf")
                {
                    strText = ReadPdfText(stream);
                }
                else
                {
                    strText = ReadImageText(stream, strType);
                }
            }
            catch (InvalidDataException)
            {
                SetError(objDropBoxFileDetail, Macro.ER_CORRUPT_TYPE);
            }
            catch (Exception ex)
            {
                SetError(objDropBoxFileDetail, Macro.ER_Read + ex.Message);
            }
        }

        private static void SetError(DropBoxFileDetail objDropBoxFileDetail, string strMessage)
        {
            objDropBoxFileDetail.bIsSuccess = false;
            objDropBoxFileDetail.strErrorMessage = strMessage;
        }

        /// <summary>
        /// The text nodes of every XML part of the package; a stream that is no zip package throws
        /// InvalidDataException.
        /// </summary>
        private static string ReadOfficeText(Stream stream)
        {
            StringBuilder sbText = new StringBuilder();
            using (ZipArchive package = new ZipArchive(stream, ZipArchiveMode.Read, true))
            {
                foreach (ZipArchiveEntry entry in package.Entries.Where(x => x.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)))
                {
                    using (XmlReader reader = XmlReader.Create(entry.Open()))
                    {
                        while (reader.Read())
                        {
                            if (reader.NodeType == XmlNodeType.Text || reader.NodeType == XmlNodeType.CDATA)
                            {
                                sbText.Append(reader.Value);
                            }
                            else if ((reader.NodeType == XmlNodeType.EndElement || reader.IsEmptyElement) && OfficeBreakElements.Contains(reader.LocalName))
                            {
                                sbText.Append('\n');
                            }
                        }
                    }
                }
            }
            return sbText.ToString();
        }

        private static string ReadPdfText(Stream stream)
        {
            MemoryStream content = new MemoryStream();
            stream.CopyTo(content);
            PdfDocument document;
            try
            {
                document = PdfDocument.Open(content.ToArray());
            }
            catch (Exception ex)
            {
                throw new InvalidDataException(ex.Message, ex);
            }
            using (document)
            {
                return string.Join("\n", document.GetPages().Select(page => string.Join(" ", page.GetWords().Select(word => word.Text))));
            }
        }

        /// <summary>
        /// Runs tesseract over the image; an image that it cannot read throws InvalidDataException.
        /// </summary>
        private static string ReadImageText(Stream stream, string strType)
        {
            string strImagePath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + strType);
            try
            {
                using (FileStream image = File.Create(strImagePath))
                {
                    stream.CopyTo(image);
                }
                ProcessStartInfo startInfo = new ProcessStartInfo("tesseract", "\"" + strImagePath + "\" stdout")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8
                };
                using (Process tesseract = Process.Start(startInfo))
                {
                    System.Threading.Tasks.Task<string> error = tesseract.StandardError.ReadToEndAsync();
                    string strText = tesseract.StandardOutput.ReadToEnd();
                    tesseract.WaitForExit();
                    if (tesseract.ExitCode != 0)
                    {
                        throw new InvalidDataException(error.Result);
                    }
                    return strText;
                }
            }
            finally
            {
                File.Delete(strImagePath);
            }
        }

        public void Dispose()
        {
        }
    }
}
