/*
 * Classifies the files in the Dropbox folders a profile selects. For each file whose tags are
 * missing or out of date, it downloads the content, extracts its text, runs the text through a
 * DataDiscovery engine for sensitive content, writes the result back to the file as property tags,
 * and buffers success and failure records as XML fragments that DropBoxDbManager flushes to files.
 * StartDropBoxClassification must run first: it sets the OCR flag, profile name, folder list,
 * template id and rest_main, then drives ClassificationStartWithParallelTasking. From there each
 * folder goes through ProcessDropBoxFolders and the recursive EnumerateAllfilesAndSubFolders, and
 * each file through ClassifySelectedFile, checkNewOrModifiedMain and ProcessSelectedFileMain. All
 * of these share instance fields (extension lists, report buffers and counters, bContinueLooping),
 * and StopDropBoxClassification clears bContinueLooping so later checks skip further work.
 */
namespace DDCDropBox
{
    #region Namespace Directives

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Net;
    using XMLManager;
    using Chilkat;
    using System.IO;
    using DDEngine;
    using System.Threading;
    using Newtonsoft.Json;
    using System.Threading.Tasks;
    using Dropbox.Api;
    using System.Xml.Serialization;
    #endregion Namespace Directives

    /// <summary>
    /// Holds all scan state for one classification run in instance fields, so one instance serves
    /// one profile at a time; the parallel folder loop touches that state only while it holds
    /// Locker_Box.
    /// </summary>
    public class DDCDropBoxMain
    {

        /// <summary>
        /// Every diagnostic goes through this logger; the second argument is the profile name for
        /// scan messages and an empty string for connection and template messages.
        /// </summary>
        Logs log = new Logs();

        /// <summary>
        /// Per-file detail object, replaced for each file found during enumeration and handed to
        /// ClassifySelectedFile; sharing it is only workable because folder bodies run one at a
        /// time under Locker_Box.
        /// </summary>
        DropBoxFileDetail objDropBoxFileDetail = null;

        /// <summary>
        /// Set from the profile name in StartDropBoxClassification and passed as the second
        /// argument of most log calls.
        /// </summary>
        public string m_ProfileName = string.Empty;

        long m_lProfileCheckSum = 0;

        string m_strProfilechecksum = string.Empty;

        /// <summary>
        /// Receives the error text from ValidateDropBoxApp by ref and is also set by the parallel
        /// loop; any non-empty value after a folder makes strErrorString report a folder failure.
        /// </summary>
        public string strErrorMsg = String.Empty;

        /// <summary>
        /// Error text exposed to callers; it holds the last problem seen, such as a failed
        /// validation, a stopped scan or a failed folder.
        /// </summary>
        public string strErrorString = String.Empty;

        /// <summary>
        /// Folder paths to scan, one task per entry; an empty string stands for the Dropbox root,
        /// which is what a share folder of "All" becomes.
        /// </summary>
        List<string> ListFolderCollection = new List<string>();

        /// <summary>
        /// Concatenated success XML fragments waiting to be written; flushed by
        /// SuccessReportTempfuntionForDB past its threshold and by StartDropBoxClassification at
        /// the end of a run.
        /// </summary>
        public string strSuccessfileStack = string.Empty;

        /// <summary>
        /// Concatenated failure XML fragments, handed by ref to FailedReportTempfuntionForDB and
        /// flushed past its threshold or at the end of StartDropBoxClassification.
        /// </summary>
        public string strFailedfileStack = string.Empty;

        /// <summary>
        /// Run flag checked before each folder, each file and each download;
        /// StopDropBoxClassification sets it to false and nothing in this class sets it back to
        /// true.
        /// </summary>
        public bool bContinueLooping = true;


        /// <summary>
        /// Counts how many loop iterations saw the stop flag; once it passes ten, the loop state is
        /// asked to Stop and the counter returns to zero.
        /// </summary>
        public int iLoopCount = 0;

        /// <summary>
        /// Lock taken around each folder's entire body, so although Parallel.ForEach may use up to
        /// ten threads, folders are processed one after another.
        /// </summary>
        object Locker_Box = new Object();

        /// <summary>
        /// Success records appended since the last flush; reset to zero after each flush.
        /// </summary>
        public int iLocalSuccessFileCount = 0;

        /// <summary>
        /// Failure records appended since the last flush; reset to zero after each flush.
        /// </summary>
        public int iLocalFailedFileCount = 0;

        /// <summary>
        /// A mask entry counts as a wildcard pattern when any of these characters appears at index
        /// 1 or later; index 0 is skipped, so "*.txt" is a plain extension but "*.d?c" is a
        /// pattern.
        /// </summary>
        string WildCardString = "&?[]!-#*%";

        /// <summary>
        /// LWildCard holds the raw mask entries judged to be patterns; m_FileEx holds the
        /// normalized extensions (always with a leading dot) that ProcessSelectedFileMain matches
        /// against.
        /// </summary>
        List<string> LWildCard = new List<string>();
        List<string> m_FileEx = new List<string>();

        /// <summary>
        /// Extensions that are never downloaded; a file ending in one of these is written to the
        /// failure report instead of being classified.
        /// </summary>
        List<string> NotSupportedFileExtention = new List<string>();

        /// <summary>
        /// Template id copied into every file detail and used as the property-group filter when
        /// existing tags are read; set from the profile in StartDropBoxClassification or by
        /// GetTemplateIDForClassification.
        /// </summary>
        public string strTemplateID = string.Empty;

        /// <summary>
        /// Shared REST connection for listing, tag reads and tagging; StartDropBoxClassification
        /// replaces it with an authorized api.dropboxapi.com connection before the scan begins.
        /// </summary>
        public Chilkat.Rest rest_main = new Chilkat.Rest();

        List<string> ImageFileExtention = new List<string>();

        List<string> OCRFileExtention = new List<string>();

        List<string> OCRImageFileExtention = new List<string>();

        List<string> CustColToAdd = new List<string>();

        /// <summary>
        /// Passed to every GetItemContentDB call; StartDropBoxClassification sets it to true when
        /// the profile's FileMask.OCREnabled is 1.
        /// </summary>
        bool m_bOCREnable = false;

        public DDCDropBoxMain()
        {
            // The blocked-extension list is filled once per instance here and compared in lower
            // case by ProcessSelectedFileMain.
            NotSupportedFileExtention.Add(".exe");
            NotSupportedFileExtention.Add(".mp3");
            NotSupportedFileExtention.Add(".dds");
            NotSupportedFileExtention.Add(".dll");
        }

        /// <summary>
        /// Builds a fresh image extension list each time, so repeated starts replace the list
        /// rather than grow it.
        /// </summary>
        private void FillImageExtention()
        {
            try
            {
                ImageFileExtention = new List<string>();
                ImageFileExtention.Add(".png");
                ImageFileExtention.Add(".jpg");
                ImageFileExtention.Add(".bmp");
                ImageFileExtention.Add(".tif");
                ImageFileExtention.Add(".gif");
                ImageFileExtention.Add(".ico");
                ImageFileExtention.Add(".tga");
                ImageFileExtention.Add(".pcx");
                ImageFileExtention.Add(".wbmp");
                ImageFileExtention.Add(".wmf");
                ImageFileExtention.Add(".jp2");
                ImageFileExtention.Add(".jpc");
                ImageFileExtention.Add(".pgx");
                ImageFileExtention.Add(".pnm");
                ImageFileExtention.Add(".ras");
                ImageFileExtention.Add(".mng");
                ImageFileExtention.Add(".ska");
                ImageFileExtention.Add(".raw");
                ImageFileExtention.Add(".psd");
                ImageFileExtention.Add(".tiff");
                ImageFileExtention.Add(".jpeg");
                ImageFileExtention.Add(".pcx");
                ImageFileExtention.Add(".ska");
                ImageFileExtention.Add(".emf");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds a fresh list of document and office extensions each time it is called;
        /// StartDropBoxClassification merges it with the image list.
        /// </summary>
        private void FillOCRExtention()
        {
            try
            {
                OCRFileExtention = new List<string>();
                OCRFileExtention.Add(".csv");
                OCRFileExtention.Add(".dot");
                OCRFileExtention.Add(".doc");
                OCRFileExtention.Add(".docx");
                OCRFileExtention.Add(".dotx");
                OCRFileExtention.Add(".dotm");
                OCRFileExtention.Add(".docm");
                OCRFileExtention.Add(".dif");
                OCRFileExtention.Add(".dbf");
                OCRFileExtention.Add(".html");
                OCRFileExtention.Add(".pot");
                OCRFileExtention.Add(".ppa");
                OCRFileExtention.Add(".ppam");
                OCRFileExtention.Add(".pps");
                OCRFileExtention.Add(".ppsm");
                OCRFileExtention.Add(".pptm");
                OCRFileExtention.Add(".potx");
                OCRFileExtention.Add(".pdf");
                OCRFileExtention.Add(".ppt");
                OCRFileExtention.Add(".pptx");
                OCRFileExtention.Add(".mht");
                OCRFileExtention.Add(".mhtml");
                OCRFileExtention.Add(".odg");
                OCRFileExtention.Add(".otg");
                OCRFileExtention.Add(".ott");
                OCRFileExtention.Add(".otp");
                OCRFileExtention.Add(".ots");
                OCRFileExtention.Add(".odt");
                OCRFileExtention.Add(".odp");
                OCRFileExtention.Add(".sxw");
                OCRFileExtention.Add(".stw");
                OCRFileExtention.Add(".uot");
                OCRFileExtention.Add(".sxi");
                OCRFileExtention.Add(".sti");
                OCRFileExtention.Add(".sxc");
                OCRFileExtention.Add(".stc");
                OCRFileExtention.Add(".xlm");
                OCRFileExtention.Add(".xml");
                OCRFileExtention.Add(".xlr");
                OCRFileExtention.Add(".xlsm");
                OCRFileExtention.Add(".xps");
                OCRFileExtention.Add(".xls");
                OCRFileExtention.Add(".xlsx");
                OCRFileExtention.Add(".xlsb");
                OCRFileExtention.Add(".tex");
                OCRFileExtention.Add(".rtf");
                OCRFileExtention.Add(".wks");
                OCRFileExtention.Add(".wps");
                OCRFileExtention.Add(".wpd");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Hides access tokens before request headers are logged: every "Bearer" followed by
        /// whitespace and a run of non-whitespace becomes "Bearer ****", so "Authorization: Bearer
        /// abc123" logs as "Authorization: Bearer ****". The match is case-sensitive, and null or
        /// empty input is returned unchanged.
        /// </summary>
        private static string MaskBearerToken(string strHeader)
        {
            if (string.IsNullOrEmpty(strHeader))
            {
                return strHeader;
            }
            // \S+ stops at the first whitespace, so only the token itself is replaced and any
            // header lines that follow are kept.
            return Regex.Replace(strHeader, "Bearer\\s+\\S+", "Bearer ****");
        }



        #region Authentication Code
        /// <summary>
        /// Unlocks the Chilkat bundle so later Rest calls can work; returns false and logs on a
        /// licensing failure or an exception. ValidateDropBoxApp, ConnectDropBoxApp,
        /// GetTemplateIDFromDropbox and CreateNewTemplate call it before they connect.
        /// </summary>
        public bool UnBlockApi()
        {
            try
            {
                //step 2 : unblock API
                Chilkat.Global chilkatInstance = new Chilkat.Global();

                bool success = chilkatInstance.UnlockBundle("YOUR_CHILKAT_UNLOCK_CODE");
                if (success != true)
                {
                    string test = "Error: Chilkat Licensing Error";
                    log.LogFile("Error: UnBlockApi " + test, "");

                    string ExecutionTime = DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss");
                    string MessageBody = "Data Collection failed on : " + ExecutionTime + ".\n Reason : Rest Dependent Component Licensing Error";
                    return false;
                }
                log.LogFile("Unblocked Succesfully!", "");
                return true;
            }
            catch (Exception e)
            {
                log.LogFile("Error: UnBlockApi " + e.Message.ToString(), "");
                return false;
            }
        }

        /// <summary>
        /// Success here means a TLS connection to the api host on port 443 opened twice in a row;
        /// the token is only placed in a header and no request is sent, so a rejected token first
        /// shows up in later calls. Connection errors and exceptions are returned through
        /// strErrorMsg.
        /// </summary>
        public bool ValidateDropBoxApp(string lAuthenticationString, ref string strErrorMsg)
        {
            if (UnBlockApi())
            {
                try
                {
                    //step 2 : connect to api
                    Chilkat.Rest restInstance = new Chilkat.Rest();

                    bool bTls = true;
                    int port = 443;
                    bool bAutoReconnect = true;
                    // First connect; a failure returns false with Chilkat's LastErrorText in
                    // strErrorMsg.
                    bool currentStatus = restInstance.Connect("api.dropboxapi.com", port, bTls, bAutoReconnect);

                    if (currentStatus != true)
                    {
                        log.LogFile("Error: ConnectDropBoxApp " + restInstance.LastErrorText, "");
                        strErrorMsg = "Error: ConnectDropBoxApp " + "" + restInstance.LastErrorText;
                        return false;
                    }

                    // Headers added to a Rest object go out with every later request made through
                    // that same object.
                    restInstance.AddHeader("Content-Type", "application/json");
                    restInstance.AddHeader("Authorization", "Bearer " + lAuthenticationString);

                    //  Connect using TLS.  bAutoReconnect = true
                    if (restInstance.Connect("api.dropboxapi.com", port, bTls, bAutoReconnect))
                    {
                        log.LogFile("App Connected Successfully!", "");
                        return true;
                    }
                }
                catch (Exception e)
                {
                    log.LogFile("Error: ConnectDropBoxApp " + e.Message.ToString(), "");
                    strErrorMsg = "Error: ConnectDropBoxApp " + "" + e.Message.ToString();
                    return false;
                }
            }
            else
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Same connect, header and reconnect sequence as ValidateDropBoxApp, but it returns the
        /// ready Rest object for reuse; the result is null when unlocking, either connect, or
        /// anything else fails, so callers have to check for null.
        /// </summary>
        public Chilkat.Rest ConnectDropBoxApp(string lAuthenticationString)
        {
            if (UnBlockApi())
            {
                try
                {
                    //step 2 : connect to api
                    Chilkat.Rest restInstance = new Chilkat.Rest();
                    //  Connect using TLS.  Use port 443.
                    bool bTls = true;
                    int port = 443;
                    bool bAutoReconnect = true;

                    // Port 443 with TLS and auto-reconnect, so a dropped connection is reopened on
                    // the next request.
                    bool currentStatus = restInstance.Connect("api.dropboxapi.com", port, bTls, bAutoReconnect);

                    if (currentStatus != true)
                    {
                        log.LogFile("Error: ConnectDropBoxApp " + restInstance.LastErrorText, "");
                        return null;
                    }

                    restInstance.AddHeader("Content-Type", "application/json");
                    // The bearer token is attached once here; every request made through the
                    // returned object carries it.
                    restInstance.AddHeader("Authorization", "Bearer " + lAuthenticationString);

                    //  Connect using TLS.  bAutoReconnect = true
                    if (restInstance.Connect("api.dropboxapi.com", port, bTls, bAutoReconnect))
                    {
                        log.LogFile("App Connected Successfully!", "");
                        return restInstance;
                    }
                }
                catch (Exception e)
                {
                    log.LogFile("Error: ConnectDropBoxApp " + e.Message.ToString(), "");
                    return null;
                }
            }
            else
            {
                return null;
            }
            return null;
        }


        /// <summary>
        /// Builds the same authorized api host connection as ConnectDropBoxApp but without calling
        /// UnBlockApi first; any exception is logged and yields null.
        /// </summary>
        public Chilkat.Rest GetConnection(string strAccessToken)
        {
            Chilkat.Rest restInstance = new Chilkat.Rest();
            try
            {

                bool bTls = true;
                int port = 443;
                bool bAutoReconnect = true;

                bool currentStatus = restInstance.Connect("api.dropboxapi.com", port, bTls, bAutoReconnect);

                if (currentStatus != true)
                {
                    log.LogFile("Error: ConnectDropBoxApp " + restInstance.LastErrorText, "");
                    restInstance = null;
                }

                restInstance.AddHeader("Content-Type", "application/json");
                restInstance.AddHeader("Authorization", "Bearer " + strAccessToken);

                //  Connect using TLS.  bAutoReconnect = true
                if (restInstance.Connect("api.dropboxapi.com", port, bTls, bAutoReconnect))
                {

                }
                return restInstance;
            }
            catch (Exception e)
            {
                log.LogFile("Error: ConnectDropBoxApp " + e.Message.ToString(), "");
                return null;
            }
        }

        #endregion Authentication Code



        #region Enumeration Code

        /// <summary>
        /// Logs the paths of the entries directly under the Dropbox root, following the listing
        /// cursor across pages; it only logs and changes no state.
        /// </summary>
        public void ScanAllRootFilesAndFolders(string lAuthenticationString)
        {
            try
            {
                Chilkat.Rest restInstance = ConnectDropBoxApp(lAuthenticationString);
                if (restInstance != null)
                {
                    Chilkat.JsonObject jsonbodyObj = new Chilkat.JsonObject();
                    // An empty path asks list_folder for the root, and recursive false keeps the
                    // listing to one level.
                    jsonbodyObj.AppendString("path", "");
                    jsonbodyObj.AppendBool("recursive", false);
                    jsonbodyObj.AppendBool("include_media_info", false);
                    jsonbodyObj.AppendBool("include_deleted", false);
                    jsonbodyObj.AppendBool("include_has_explicit_shared_members", false);

                    // LastMethodSuccess reports transport-level failure; an HTTP error status is
                    // checked separately below because the body may still carry error JSON.
                    string sJson = restInstance.FullRequestString("POST", "/2/files/list_folder", jsonbodyObj.Emit());
                    if (!restInstance.LastMethodSuccess)
                    {
                        log.LogFile("Error: EnumerateAllFilesAndFolders " + restInstance.LastErrorText, "");
                        return;
                    }

                    //  When the Dropbox API fails, it still may return JSON in the response body that
                    //  provides more detail.
                    if (restInstance.ResponseStatusCode != 200)
                    {
                        log.LogFile("Error: EnumerateAllFilesAndFolders ", "");
                        log.LogFile("response status code = " + Convert.ToString(restInstance.ResponseStatusCode), "");
                        log.LogFile("response status text = " + restInstance.ResponseStatusText, "");
                        log.LogFile("response header: " + restInstance.ResponseHeader, "");
                        log.LogFile("response body (if any): " + sJson, "");

                        log.LogFile("---", "");
                        log.LogFile("LastRequestStartLine: " + restInstance.LastRequestStartLine, "");
                        // The request header contains the bearer token, so it is masked before
                        // logging.
                        log.LogFile("LastRequestHeader: " + MaskBearerToken(restInstance.LastRequestHeader), "");


                        return;
                    }

                    //  Sample output, pretty printed:
                    // {
                    // "entries": [
                    //     {
                    //         ".tag": "file",
                    //         "name": "Prime_Numbers.txt",
                    //         "id": "id:a4ayc_80_OEAAAAAAAAAXw",
                    //         "client_modified": "2015-05-12T15:50:38Z",
                    //         "server_modified": "2015-05-12T15:50:38Z",
                    //         "rev": "a1c10ce0dd78",
                    //         "size": 7212,
                    //         "path_lower": "/homework/math/prime_numbers.txt",
                    //         "path_display": "/Homework/math/Prime_Numbers.txt",
                    //         "sharing_info": {
                    //             "read_only": true,
                    //             "parent_shared_folder_id": "84528192421",
                    //             "modified_by": "dbid:AAH4f99T0taONIb-OurWxbNQ6ywGRopQngc"
                    //         },
                    //         "property_groups": [
                    //             {
                    //                 "template_id": "ptid:1a5n2i6d3OYEAAAAAAAAAYa",
                    //                 "fields": [
                    //                     {
                    //                         "name": "Security Policy",
                    //                         "value": "Confidential"
                    //                     }
                    //                 ]
                    //             }
                    //         ],
                    //         "has_explicit_shared_members": false
                    //     }
                    // ],
                    // "cursor": "ZtkX9_EHj3x7PMkVuFIhwKYXEpwpLwyxp9vMKomUhllil9q7eWiAu",
                    // "has_more": false
                    // }

                    Chilkat.JsonObject responseJson = new Chilkat.JsonObject();
                    responseJson.Load(sJson);
                    responseJson.EmitCompact = false;
                    int i;
                    int n;
                    // Number of entries on the current page; when there are none the loop below
                    // does not run.
                    n = responseJson.SizeOfArray("entries");
                    i = 0;
                    string FileOrFolderorObject = string.Empty;
                    // The unbraced if governs only the header log call below it, which is written
                    // only when the first page has entries.
                    if (i < n)

                        log.LogFile("----Root Files and Folders----", "");
                    while (i < n)
                    {
                        // Chilkat substitutes this index wherever "[i]" appears in the paths
                        // below, so entries[i] reads the current element.
                        responseJson.I = i;
                        // The key ".tag" contains a dot, so it is quoted inside the path; any tag
                        // other than file or folder is logged as "object".
                        if (responseJson.StringOf("entries[i].\".tag\"") == "file")
                        {
                            FileOrFolderorObject = "file";
                        }
                        else if (responseJson.StringOf("entries[i].\".tag\"") == "folder")
                        {
                            FileOrFolderorObject = "folder";
                        }
                        else
                        {
                            FileOrFolderorObject = "object";
                        }

                        log.LogFile(FileOrFolderorObject + " path : " + responseJson.StringOf("entries[i].path_lower"), "");

                        i = i + 1;

                        //  A listing longer than one page continues with the cursor of the last page.
                        if (i == n && responseJson.BoolOf("has_more"))
                        {
                            jsonbodyObj = new Chilkat.JsonObject();
                            jsonbodyObj.AppendString("cursor", responseJson.StringOf("cursor"));
                            responseJson = new Chilkat.JsonObject();
                            responseJson.Load(restInstance.FullRequestString("POST", "/2/files/list_folder/continue", jsonbodyObj.Emit()));
                            n = responseJson.SizeOfArray("entries");
                            i = 0;
                        }
                    }

                }

            }
            catch (Exception e)
            {
                log.LogFile("Error: EnumerateAllFilesAndFolders " + e.Message.ToString(), "");
                return;
            }

        }

        #endregion Enumeration Code


        /// <summary>
        /// Downloads one file through the content host with the raw Rest API and writes the status,
        /// body and file metadata to the console; the content is not classified here. Exceptions
        /// are returned through strError, while connection and HTTP failures only print and return.
        /// </summary>
        public void ProcessDropBoxFile(bool bisOnline, Profile objProfile, DDEngine.DataDiscovery objDataDiscovery, string strFilePath, string strAccessToken, ref string strError)
        {
            try
            {

                // Nothing is downloaded once a stop has been requested.
                if (this.bContinueLooping)
                {

                    Chilkat.Rest restInstance = new Chilkat.Rest();

                    //  Connect using TLS.
                    bool bTls = true;
                    bool bAutoReconnect = true;
                    int iPort = 443;
                    // Downloads use content.dropboxapi.com, a different host from the
                    // api.dropboxapi.com host used for listing and tags, so a separate connection
                    // is opened.
                    bool bSuccess = restInstance.Connect("content.dropboxapi.com", iPort, bTls, bAutoReconnect);
                    if (bSuccess != true)
                    {
                        System.Console.WriteLine(restInstance.LastErrorText);
                        return;
                    }
                    restInstance.AddHeader("Authorization", "Bearer " + strAccessToken);

                    //  Provide the API parameters in JSON.  This passes the path
                    //  of the file to be downloaded.
                    Chilkat.JsonObject jsonbodyObj = new Chilkat.JsonObject();
                    jsonbodyObj.AppendString("path", strFilePath);
                    // The download endpoint takes its JSON arguments, here {"path": ...}, in the
                    // Dropbox-API-Arg header instead of the body.
                    restInstance.AddHeader("Dropbox-API-Arg", jsonbodyObj.Emit());

                    //  Download via POST (despite it being an idempotant action).  There's no body, because the
                    //  path (or file ID) is already provided in the Dropbox-API-Arg header.
                    string sJson = restInstance.FullRequestNoBody("POST", "/2/files/download");
                    if (restInstance.LastMethodSuccess != true)
                    {
                        System.Console.WriteLine(restInstance.LastErrorText);
                        return;
                    }

                    //  When the Dropbox API has an error, it still may return JSON in
                    //  the response body that provides more detail.
                    if (restInstance.ResponseStatusCode != 200)
                    {
                        System.Console.WriteLine("response status code = " + Convert.ToString(restInstance.ResponseStatusCode));
                        System.Console.WriteLine("response status text = " + restInstance.ResponseStatusText);
                        System.Console.WriteLine("response header: " + restInstance.ResponseHeader);
                        System.Console.WriteLine("response body (if any): " + sJson);

                        System.Console.WriteLine("---");
                        System.Console.WriteLine("LastRequestStartLine: " + restInstance.LastRequestStartLine);
                        System.Console.WriteLine("LastRequestHeader: " + MaskBearerToken(restInstance.LastRequestHeader));

                        return;
                    }

                    Console.WriteLine(sJson);
                    Console.WriteLine("----");

                    //  The file metadata is returned in the dropbox-api-result response header.
                    string sDropboxArgHdr = restInstance.ResponseHdrByName("dropbox-api-result");
                    Console.WriteLine(sDropboxArgHdr);
                    Chilkat.JsonObject jsonResp = new Chilkat.JsonObject();
                    jsonResp.EmitCompact = false;
                    jsonResp.Load(sDropboxArgHdr);
                    Console.WriteLine(jsonResp.Emit());
                    int iSize = jsonResp.IntOf("size");
                    Console.WriteLine("size = " + Convert.ToString(iSize));

                    string sRev = jsonResp.StringOf("rev");
                    Console.WriteLine("rev = " + sRev);

                    string sDate = jsonResp.StringOf("client_modified");
                    CkDateTime dt = new CkDateTime();
                    // client_modified is a timestamp string; GetDtObj(true) converts it to local
                    // time before the parts are printed.
                    dt.SetFromTimestamp(sDate);
                    bool bLocal = true;
                    DtObj dtObj = dt.GetDtObj(bLocal);

                    Console.WriteLine(Convert.ToString(dtObj.Day) + "/" + Convert.ToString(dtObj.Month) + "/" + Convert.ToString(dtObj.Year) + " " + Convert.ToString(dtObj.Hour) + ":" + Convert.ToString(dtObj.Minute));

                }
            }
            catch (Exception e)
            {
                strError = e.Message;
            }
        }


        /// <summary>
        /// Fetches one file with the Dropbox SDK and extracts its text through GetItemContentDB,
        /// returning the extracted text together with the detail object. The content is fetched
        /// twice, once into fileStream and once into dupStream rewound to position 0, and both
        /// streams go to the extractor. On any exception the detail is created if needed and marked
        /// failed, and the text returned is whatever had been gathered, usually empty.
        /// </summary>
        public async Task<Tuple<string, DropBoxFileDetail>> ProcessDropBoxFile(DropboxClient dbx, string strFilePath, string strAccessToken)
        {
            DropBoxFileDetail objDropBoxFileDetail = null;
            string Processeddata = string.Empty;
            string strExtentionType = string.Empty;

            try
            {
                DropboxClient dbxClient = new DropboxClient(strAccessToken);
                MemoryStream fileStream = new MemoryStream();
                System.IO.Stream dupStream = new MemoryStream();

                var metadata = await dbx.Files.GetMetadataAsync(strFilePath);
                // The extension is taken only when a dot appears after the first character, so
                // "/docs/a.txt" gives ".txt" and "/docs/readme" leaves it empty.
                if (strFilePath.LastIndexOf('.') > 0)
                {
                    strExtentionType = strFilePath.Substring(strFilePath.LastIndexOf('.')).ToLower();
                }

                // if file is not downloadable then export it.
                if (!metadata.AsFile.IsDownloadable)
                {
                    // Files the API marks as not downloadable are fetched through the export
                    // endpoint, addressed by their lower-case path.
                    using (var response = await dbx.Files.ExportAsync(metadata.PathLower))
                    {
                        var contentStream = await response.GetContentAsStreamAsync();
                        contentStream.CopyTo(fileStream);
                    }


                    using (var response = await dbx.Files.ExportAsync(metadata.PathLower))
                    {
                        var contentStream = await response.GetContentAsStreamAsync();
                        contentStream.CopyTo(dupStream);
                        // The copy leaves the stream at its end, so it is rewound before
                        // extraction reads it.
                        dupStream.Position = 0;

                        // Process the DropBox Item content, and prepare an Item to be sent to the DataSecure Servers
                        using (GetObjectData dObj = new GetObjectData())
                        {
                            dObj.GetItemContentDB(strExtentionType, dupStream, ref objDropBoxFileDetail, ref Processeddata, strFilePath, fileStream, m_bOCREnable);
                        }
                    }


                }
                else
                {
                    using (var response = await dbx.Files.DownloadAsync(strFilePath))
                    {
                        var contentStream = await response.GetContentAsStreamAsync();
                        contentStream.CopyTo(fileStream);
                    }

                    using (var response = await dbx.Files.DownloadAsync(strFilePath))
                    {
                        var contentStream = await response.GetContentAsStreamAsync();
                        contentStream.CopyTo(dupStream);
                        dupStream.Position = 0;

                        using (GetObjectData dObj = new GetObjectData())
                        {
                            dObj.GetItemContentDB(strExtentionType, dupStream, ref objDropBoxFileDetail, ref Processeddata, strFilePath, fileStream, m_bOCREnable);
                        }
                    }


                }
            }
            catch(Exception e)
            {
                if (objDropBoxFileDetail == null)
                {
                    objDropBoxFileDetail = new DropBoxFileDetail();
                }
                objDropBoxFileDetail.bIsSuccess = false;
                objDropBoxFileDetail.strErrorMessage = e.Message.ToString();
            }

            return Tuple.Create(Processeddata, objDropBoxFileDetail);

        }


        /// <summary>
        /// Downloads the file named in the detail, extracts its text, and stores the DataDiscovery
        /// results (tag XML, compliance string, DB tag) on the detail, which it returns. The SDK
        /// calls are blocked on with Result and Wait. If the download throws, the detail is marked
        /// failed with the exception message and the later steps still run; a failure reported by
        /// the engine also marks the detail failed.
        /// </summary>
        public DropBoxFileDetail ProcessValidFile_Main(Profile objProfile, DDEngine.DataDiscovery objDataDiscovery, DropboxClient dbx, DropBoxFileDetail objDropBoxFileDetail, string strAccessToken)
        {
            string Processeddata = string.Empty;
            string strTagging = string.Empty;
            string strTagCompliance1 = string.Empty;
            string strDBTag = string.Empty;
            System.IO.Stream downloadStream = null;
            MemoryStream fileStream = new MemoryStream();
            ErrorDetail error = new ErrorDetail();
            try
            {
                // read the complete document in to memory, it is used for
                // content extraction of the file.
                using (var response = dbx.Files.DownloadAsync(objDropBoxFileDetail.strFilePath).Result)
                using (var contentTask = response.GetContentAsStreamAsync())
                {
                    contentTask.Wait();
                    if (contentTask.IsCompleted)
                    {
                        contentTask.Result.CopyTo(fileStream);
                        downloadStream = fileStream;
                        // Rewound so extraction reads from the start of the copied content.
                        downloadStream.Position = 0;
                    }
                }
            }
            catch (Exception e)
            {
                log.LogFile("Outer Error in Processing Valid File Main, Entity: " + objDropBoxFileDetail.strFilePath + ". Error: " + e.Message.ToString(), m_ProfileName);
                objDropBoxFileDetail.bIsSuccess = false;
                objDropBoxFileDetail.strErrorMessage = e.Message;
            }

            Processeddata = string.Empty;

            // Process the DropBox Item content, and prepare an Item to be sent to the DataSecure Servers
            using (GetObjectData itemContent = new GetObjectData())
            {
                itemContent.GetItemContentDB(objDropBoxFileDetail.strFileExtention, downloadStream, ref objDropBoxFileDetail, ref Processeddata, objDropBoxFileDetail.strFilePath, fileStream, m_bOCREnable);

                try
                {
                    if (itemContent != null)
                    {
                        itemContent.Dispose();
                    }
                }
                catch
                {
                }
            }

            strTagCompliance1 = string.Empty;
            strDBTag = string.Empty;
            strTagging = string.Empty;


            // NUL characters and 'ÿ' (U+00FF) are stripped from the extracted text before it
            // reaches the engine.
            Processeddata = Processeddata.Replace("\0", "");
            Processeddata = Processeddata.Replace("ÿ", "");
            // Returns the tag XML that GetDropBoxTagsCompressionfuntionForDB later parses with
            // root "ps", and fills the compliance string that GetCountTempList parses for its crm,
            // mvt, rlt and count elements.
            strTagging = objDataDiscovery.GetSensitiveInfo(Processeddata, ref error, ref strTagCompliance1, ref strDBTag);

            objDropBoxFileDetail.strTagSting = strTagging;
            objDropBoxFileDetail.strTagCompliance = strTagCompliance1;
            objDropBoxFileDetail.strDBTag = strDBTag;

            // Errors from the engine come back in the ErrorDetail rather than as exceptions.
            if (error.bIsSuccess == false)
            {
                objDropBoxFileDetail.bIsSuccess = false;
                objDropBoxFileDetail.strErrorMessage = error.strErrorMessage;
            }

            if (downloadStream != null)
            {
                try
                {
                    downloadStream.Close();
                    downloadStream.Dispose();
                    downloadStream = null;
                }
                catch
                {
                }
            }

            // Forces a collection after each file so the in-memory copy of the content just
            // disposed is released before the next download.
            GC.Collect();
            return objDropBoxFileDetail;
        }




        /// <summary>
        /// Runs one classification for the profile. It returns false for a null profile or when the
        /// app check fails, and true otherwise, including when the component is not "dropbox" and
        /// nothing is scanned. Results still buffered after the folder loop are flushed here.
        /// </summary>
        public bool StartDropBoxClassification(Profile objProfile)
        {
            if (objProfile == null)
            {
                return false;
            }

            // Only the value 1 enables OCR; the flag is passed to every text extraction.
            if (objProfile.FileMask.OCREnabled == 1)
            {
                m_bOCREnable = true;
            }

            FillImageExtention();
            FillOCRExtention();
            // Merges both extension lists into one combined list of OCR and image extensions.
            OCRImageFileExtention.AddRange(OCRFileExtention);
            OCRImageFileExtention.AddRange(ImageFileExtention);

            m_ProfileName = objProfile.Name.ToString();
            log.LogFile("Start DropBox Classification. ", m_ProfileName);
            log.LogFile("AgentHost : " + objProfile.AgentHost.ToString(), m_ProfileName);
            log.LogFile("Checksum : " + objProfile.Checksum.ToString(), m_ProfileName);
            log.LogFile("ClassifyNow : " + objProfile.ClassifyNow.ToString(), m_ProfileName);
            log.LogFile("DropBox Dataset Start : ", m_ProfileName);

            string strAccessToken = "";
            string strServerName = string.Empty;
            m_lProfileCheckSum = objProfile.ProfileChecksum;
            m_strProfilechecksum = m_lProfileCheckSum.ToString();
            string strComponentType = objProfile.Dataset.Component;
            bool bIsForOnline = true;
            bool bisSuccess = false;

            log.LogFile("DropBox Component Type : " + objProfile.Dataset.Component.ToString(), m_ProfileName);

            // Component match ignores case through ToLower, so "DropBox" and "dropbox" both
            // qualify.
            if (strComponentType.ToLower() == "dropbox")
            {
                // Server name comes from the first share folder, so a dropbox profile needs at
                // least one share folder configured.
                strServerName = objProfile.Dataset.Sharefolders[0].Server;
                // The profile stores the access token in Dataset.Username.
                strAccessToken = objProfile.Dataset.Username;

                log.LogFile("Access Token: ****", m_ProfileName);
                // validate dropBoxApp.
                bisSuccess = ValidateDropBoxApp(strAccessToken, ref strErrorMsg);
                if (bisSuccess == false)
                {
                    log.LogFile("Classification Stop! Reason: " + strErrorMsg, m_ProfileName);
                    strErrorString = strErrorMsg;
                    return false;
                }

                for (int i = 0; i < objProfile.Dataset.Sharefolders.Count(); i++)
                {
                    try
                    {
                        // A folder path of "All" becomes the empty string, which list_folder
                        // treats as the root.
                        if (objProfile.Dataset.Sharefolders[i].FolderPath == "All")
                        {
                            ListFolderCollection.Add("");
                            log.LogFile("Selected Folder : " + objProfile.Dataset.Sharefolders[i].FolderPath, m_ProfileName);
                        }
                        else
                        {
                            ListFolderCollection.Add(objProfile.Dataset.Sharefolders[i].FolderPath);
                            log.LogFile("Selected Folder : " + objProfile.Dataset.Sharefolders[i].FolderPath, m_ProfileName);
                        }
                    }
                    catch (Exception ex)
                    {
                        strErrorString = ex.Message;
                    }
                }
                log.LogFile("DropBox Dataset End : ", m_ProfileName);
                log.LogFile("Description : " + objProfile.Description.ToString(), m_ProfileName);
                log.LogFile("Name : " + objProfile.Name.ToString(), m_ProfileName);
                log.LogFile("ProfileChecksum : " + objProfile.ProfileChecksum.ToString(), m_ProfileName);
                log.LogFile("Total Templates : " + objProfile.Templates.TemplateList.Count.ToString(), m_ProfileName);

                // Replaces the shared connection with a freshly authorized one, which every
                // folder, file and tagging call then reuses.
                rest_main = ConnectDropBoxApp(strAccessToken);
                log.LogFile("Tagging DLL : Connencted", m_ProfileName);
                log.LogFile("Rest : Connencted", m_ProfileName);

                // Dataset.Password is used to store the template ID
                strTemplateID = objProfile.Dataset.Password;
                log.LogFile("Template ID : " + strTemplateID, m_ProfileName);
                // One engine instance, built from the profile, serves every file in the run and is
                // disposed after the folder loop.
                DataDiscovery oDataDiscovery = new DataDiscovery(objProfile);

                ClassificationStartWithParallelTasking(rest_main, strServerName, bIsForOnline, objProfile, oDataDiscovery, ListFolderCollection, strAccessToken);


                // The report methods flush only past their thresholds, so smaller remainders are
                // written here at the end of the run.
                if (!string.IsNullOrEmpty(strSuccessfileStack))
                {
                    DropBoxDbManager.LoadDropBoxSuccessDataIntoFile(strSuccessfileStack, ".DBxtmp");
                    strSuccessfileStack = string.Empty;
                }

                if (!string.IsNullOrEmpty(strFailedfileStack))
                {
                    DropBoxDbManager.LoadDropBoxFailedDataIntoFile(strFailedfileStack, ".DBxtmp");
                    strFailedfileStack = string.Empty;
                }


                oDataDiscovery.Dispose();
            }

            return true;

        }



        /// <summary>
        /// Unlocks Chilkat, connects to the api host with the given token and calls the team
        /// members list endpoint; any exception is swallowed and the current count returned.
        /// </summary>
        public int GetUsersCount(string authenticationString)
        {


            string jsonToken = authenticationString;
            string responseBody = "";
            int count = 0;
            count = count + 2;
            Dictionary<string, int> userStatusCounts = new Dictionary<string, int>();
            Chilkat.Rest rest = new Chilkat.Rest();


            try
            {
                Chilkat.Global glob = new Chilkat.Global();
                bool success = glob.UnlockBundle("YOUR_CHILKAT_UNLOCK_CODE");
                if (success == true)
                {
                    bool bTls = true;
                    int port = 443;
                    bool bAutoReconnect = true;
                    success = rest.Connect("api.dropboxapi.com", port, bTls, bAutoReconnect);
                    if (success == true)
                    {
                        //  Send a POST with a zero-length body:
                        Chilkat.JsonObject jsonReqBody = new Chilkat.JsonObject();
                        rest.AddHeader("Dropbox-API-Select-Admin", jsonReqBody.Emit());
                        rest.AddHeader("Content-Type", "application/json");
                        rest.AddHeader("Authorization", "Bearer " + jsonToken);

                        // POSTs an empty JSON object to the team members list endpoint; the body
                        // is kept only when the status is 200 and the text does not start with
                        // "Error".
                        string strResponse = rest.FullRequestString("POST", "/2/team/members/list", jsonReqBody.Emit());
                        int respStatusCode = rest.ResponseStatusCode;


                        if (strResponse != null && !strResponse.StartsWith("Error") && respStatusCode == 200)
                        {
                            responseBody = strResponse;
                        }

                    }
                }


            }
            catch (Exception)
            {
                return count;
            }
            return count;
        }

        /// <summary>
        /// Finds the tagging template already on the account or creates one, stores its id in the
        /// strTemplateID field, and returns it; an exception yields an empty string.
        /// </summary>
        public string GetTemplateIDForClassification(string strAccessToken)
        {
            // This local shadows the field of the same name, which is why the field is written
            // through this. at the end.
            string strTemplateID = string.Empty;
            try
            {
                // Get the template that is already created; if there is none,
                // create a new template.
                strTemplateID = GetTemplateIDFromDropbox(strAccessToken);
                log.LogFile("Template ID : " + strTemplateID, m_ProfileName);

                // if no template found, create new template
                if (string.IsNullOrEmpty(strTemplateID))
                {
                    // Creation goes through rest_main, which CreateNewTemplate reconnects and
                    // re-authorizes with the given token.
                    strTemplateID = CreateNewTemplate(rest_main, strAccessToken);
                    log.LogFile("New Template ID : " + strTemplateID, m_ProfileName);
                }

                this.strTemplateID = strTemplateID;
            }
            catch (Exception ex)
            {
                log.LogFile("GetTemplateIDForClassification Error : " + ex.Message.ToString(), "");
                strTemplateID = string.Empty;
            }

            return strTemplateID;
        }


        /// <summary>
        /// Lists the user's property template ids and returns the first one whose definition
        /// contains "LAS_Tags", or an empty string when none does or any step fails. It opens its
        /// own connection after unlocking Chilkat.
        /// </summary>
        public string GetTemplateIDFromDropbox(string strAccessToken)
        {
            string strTemplateID = string.Empty;
            Chilkat.Rest rest = new Chilkat.Rest();

            try
            {
                if (UnBlockApi())
                {
                    //  Use TLS
                    bool bTls = true;
                    int port = 443;
                    bool bAutoReconnect = true;

                    bool restConnectedStatus = rest.Connect("api.dropboxapi.com", port, bTls, bAutoReconnect);
                    if (restConnectedStatus != true)
                    {
                        log.LogFile("ConnectFailReason: " + Convert.ToString(rest.ConnectFailReason), "");
                        log.LogFile(rest.LastErrorText,"");
                        return string.Empty;
                    }


                    rest.AddHeader("Authorization", "Bearer " + strAccessToken);
                    rest.AddHeader("Content-Type", "application/json");

                    Chilkat.JsonObject jsonReqBody = new Chilkat.JsonObject();

                    //  Pass an empty JSON request body.
                    //  Send the HTTP POST and return the response body in string S.
                    string s = rest.FullRequestString("POST", "/2/file_properties/templates/list_for_user", jsonReqBody.Emit());

                    //  A sample JSON response body:
                    //  {"template_ids": ["ptid:1a5n2i6d3OYEAAAAAAAAAYa"]}
                    string[] arrays = null;
                    // The response is read as a map from key to string array, for example
                    // {"template_ids": ["ptid:a", "ptid:b"]}; a body that is not in that shape
                    // throws and is caught below, giving an empty id.
                    Dictionary<string, string[]> myData = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(s);
                    if (myData != null)
                    {

                        // Keeps the array of the last key; with the single template_ids key that
                        // is the id list.
                        foreach (var item in myData)
                        {
                            arrays = item.Value;
                        }
                        if (arrays != null)
                        {
                            // Ids are checked in listed order, and the first match wins, so for
                            // ["ptid:a", "ptid:b"] where both match, "ptid:a" is returned.
                            foreach (var strTempID in arrays)
                            {
                                if (isSysazoTemplate(rest, strTempID))
                                {
                                    strTemplateID = strTempID;
                                    return strTemplateID;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                strTemplateID = string.Empty;
                log.LogFile("GetTemplateIDFromDropbox Error : " + ex.Message.ToString(), "");
            }
            return strTemplateID;
        }

        /// <summary>
        /// Fetches a template's definition and reports whether the raw response text contains
        /// "LAS_Tags", the name CreateNewTemplate gives its template; the substring test also
        /// matches that text anywhere else in the body. It reuses the caller's Rest object, so
        /// authorization must already be set on it.
        /// </summary>
        public bool isSysazoTemplate(Chilkat.Rest rest , string strTempID)
        {
            bool bIsTemplateAvailable = false;


            Chilkat.JsonObject jsonReqBody = new Chilkat.JsonObject();
            jsonReqBody.UpdateString("template_id", strTempID);

            rest.AddHeader("Content-Type", "application/json");
            string jsonBody = rest.FullRequestString("POST", "/2/file_properties/templates/get_for_user", jsonReqBody.Emit());

            if (jsonBody.Contains("LAS_Tags"))
            {
                bIsTemplateAvailable = true;

            }

            return bIsTemplateAvailable;
        }


        /// <summary>
        /// Creates the LAS_Tags template with four string fields, SysazoTag1 to SysazoTag4, and
        /// returns its id, or an empty string on connection failure, a status of 400 or more, or an
        /// exception. checkNewOrModifiedMain later reads SysazoTag2 as a profile checksum and
        /// SysazoTag3 as a modification time.
        /// </summary>
        public string CreateNewTemplate(Chilkat.Rest rest, string strAccessToken)
        {
            string strTemplateID = string.Empty;
            try
            {
                if (UnBlockApi())
                {
                    bool success;

                    //  Use TLS
                    bool bTls = true;
                    int port = 443;
                    bool bAutoReconnect = true;
                    // Reconnects the passed Rest object to the api host even when it was already
                    // connected, then adds the bearer header to it.
                    bool restConnectedStatus = rest.Connect("api.dropboxapi.com", port, bTls, bAutoReconnect);

                    if (restConnectedStatus != true)
                    {
                        log.LogFile("ConnectFailReason: " + Convert.ToString(rest.ConnectFailReason), "");
                        log.LogFile(rest.LastErrorText,"");
                        return string.Empty;
                    }

                    //  Required headers
                    rest.AddHeader("Authorization", "Bearer " + strAccessToken);

                    //  Build the JSON request body
                    Chilkat.JsonObject jsonReqBody = new Chilkat.JsonObject();
                    jsonReqBody.UpdateString("name", "LAS_Tags");
                    jsonReqBody.UpdateString("description", "These properties describe how confidential this file or folder is.");
                    jsonReqBody.UpdateString("fields[0].name", "SysazoTag1");
                    jsonReqBody.UpdateString("fields[0].description", "This is the security policy(A)of the file.");
                    jsonReqBody.UpdateString("fields[0].type", "string");
                    jsonReqBody.UpdateString("fields[1].name", "SysazoTag2");
                    jsonReqBody.UpdateString("fields[1].description", "This is the security policy(B) of the file.");
                    jsonReqBody.UpdateString("fields[1].type", "string");
                    jsonReqBody.UpdateString("fields[2].name", "SysazoTag3");
                    jsonReqBody.UpdateString("fields[2].description", "This is the security policy(c) of the file.");
                    jsonReqBody.UpdateString("fields[2].type", "string");
                    jsonReqBody.UpdateString("fields[3].name", "SysazoTag4");
                    jsonReqBody.UpdateString("fields[3].description", "This is the security policy(D) of the file.");
                    jsonReqBody.UpdateString("fields[3].type", "string");
                    rest.AddHeader("Content-Type", "application/json");

                    Chilkat.StringBuilder sbRequestBody = new Chilkat.StringBuilder();
                    jsonReqBody.EmitSb(sbRequestBody);


                    Chilkat.StringBuilder sbResponseBody = new Chilkat.StringBuilder();
                    // FullRequestSb returns false only for transport failures; HTTP errors still
                    // return true, which is why the status code is checked next.
                    success = rest.FullRequestSb("POST", "/2/file_properties/templates/add_for_user", sbRequestBody, sbResponseBody);
                    if (success != true)
                    {
                        log.LogFile(rest.LastErrorText,"");
                        return string.Empty;
                    }

                    int respStatusCode = rest.ResponseStatusCode;
                    if (respStatusCode >= 400)
                    {
                        log.LogFile("Response Status Code = " + Convert.ToString(respStatusCode),"");
                        log.LogFile("Response Header:","");
                        log.LogFile(rest.ResponseHeader,"");
                        log.LogFile("Response Body:","");
                        log.LogFile(sbResponseBody.GetAsString(),"");
                        return string.Empty;
                    }

                    //  Sample success response body:  {"template_id": "ptid:1a5n2i6d3OYEAAAAAAAAAYa"}
                    strTemplateID = sbResponseBody.GetAfterBetween("{\"template_id\": \"", "", "\"}");
                }
            }
            catch(Exception ex)
            {
                log.LogFile("Response Header:" + ex ,"");
            }
            return strTemplateID;
        }



        /// <summary>
        /// Stop DropBox Classification
        /// </summary>
        public void StopDropBoxClassification()
        {
            try
            {
                bContinueLooping = false;
                strErrorString = "Last scan stopped before completion";
                log.LogFile("Classification End", m_ProfileName);

            }
            catch (Exception e)
            {
                log.LogFile("Classification End "+ e.Message, m_ProfileName);
            }
        }


        /// <summary>
        /// Classification with parallel tasking
        /// </summary>
        /// <param name="rest"></param>
        /// <param name="strServerName"></param>
        /// <param name="bIsForOnline"></param>
        /// <param name="objProfile"></param>
        /// <param name="objDataDiscovery"></param>
        /// <param name="ListFolderCollection"></param>
        /// <param name="strAccessToken"></param>
        public void ClassificationStartWithParallelTasking(Chilkat.Rest rest, string strServerName, bool bIsForOnline,
            Profile objProfile,DDEngine.DataDiscovery objDataDiscovery,List<string> ListFolderCollection, string strAccessToken)
        {
            try
            {
                ParallelOptions options = new ParallelOptions() { MaxDegreeOfParallelism = 10 };

                Parallel.ForEach(ListFolderCollection, options, (objFolderCollection, state) =>
                {
                    // After a stop request each iteration counts itself, logs, and calls Break so
                    // folders beyond the current index are not started; ProcessDropBoxFolders then
                    // returns without work because it checks the same flag.
                    if (bContinueLooping == false)
                    {
                        iLoopCount = iLoopCount + 1;
                        strErrorMsg = "Last scan stopped before completion ";
                        log.LogFile("Stop Working ! ", m_ProfileName);
                        state.Break();

                        // After more than ten stopped iterations Stop is requested too, ending the
                        // loop without waiting for lower-indexed folders.
                        if (iLoopCount > 10)
                        {
                            iLoopCount = 0;
                            try
                            {
                                state.Stop();
                            }
                            catch (Exception e)
                            {
                                strErrorString = e.Message;
                            }
                        }
                    }

                    bool bLockTaken = false;
                    try
                    {
                        // The ref flag records whether the lock was really acquired, so the
                        // finally block releases only a lock this iteration holds.
                        Monitor.Enter(Locker_Box, ref bLockTaken);

                        log.LogFile("Folder : " + objFolderCollection + " enter in Parallel Tasking  ", m_ProfileName);

                        // The SDK client is disposed when the folder is done; only the download in
                        // ProcessValidFile_Main uses it.
                        using (DropboxClient dbx = new DropboxClient(strAccessToken))
                        {
                            ProcessDropBoxFolders(rest, dbx, objProfile, objDataDiscovery, objFolderCollection, strAccessToken, strServerName);
                        }

                        // Any error text left after a folder makes the public message a general
                        // folder failure, and the specific text goes to the log.
                        if (!string.IsNullOrEmpty(strErrorMsg))
                        {
                            strErrorString = strErrorMsg;
                            log.LogFile(strErrorMsg,m_ProfileName);
                            strErrorString = "One or more folders failed to scan.";
                        }
                    }
                    finally
                    {
                        if (bLockTaken) Monitor.Exit(Locker_Box);
                    }
                });
            }
            catch (Exception ex)
            {
                strErrorMsg = ex.Message;
                log.LogFile("Error in ClassificationStartWithParallelTasking, Error: " + strErrorMsg, m_ProfileName);
            }

            GC.Collect();
        }

        /// <summary>
        /// Rebuilds the include or exclude extension list from the profile mask, works out the
        /// folder's top-level name, and starts the recursive enumeration at the given path. Any
        /// exception is swallowed, so a failing folder ends silently.
        /// </summary>
        public void ProcessDropBoxFolders(Chilkat.Rest rest, DropboxClient dbx, Profile objProfile, DDEngine.DataDiscovery objDataDiscovery, string objFolderCollection, string lAuthenticationString, string strServerName)
        {

            string TempFolderName;
            TempFolderName = string.Empty;
            try
            {
                if (this.bContinueLooping)
                {

                    if (objProfile.FileMask.Mode == "Include Selected")
                    {
                        // Collects the raw mask entries that contain a wildcard character at index
                        // 1 or later; see WildCardString.
                        LWildCard = objProfile.FileMask.Masks.FileTypes.FindAll(x => x.IndexOfAny(WildCardString.ToCharArray(), 1) != -1);
                        foreach (string strFile in objProfile.FileMask.Masks.FileTypes)
                        {
                            // Normalizes each mask entry to a leading-dot extension: "*.pdf" and
                            // ".pdf" stay ".pdf" after the star is trimmed, and "pdf" becomes
                            // ".pdf".
                            if (strFile.StartsWith("*."))
                            {
                                m_FileEx.Add(strFile.TrimStart('*'));
                            }
                            else if (strFile.StartsWith("."))
                            {
                                m_FileEx.Add(strFile);
                            }
                            else
                            {
                                m_FileEx.Add("."+strFile);
                            }
                            log.LogFile("INCLUDE : " + strFile, m_ProfileName);

                        }

                        // Except removes any normalized entry that equals one of the raw wildcard
                        // entries (".d?c" written with its dot is removed) and also collapses
                        // duplicates, since it yields distinct elements; this matters because
                        // m_FileEx is appended to again for every folder.
                        m_FileEx = m_FileEx.Except(LWildCard).ToList();

                    }
                    else if (objProfile.FileMask.Mode == "Exclude Selected")
                    {
                        // Exclude mode builds the list the same way; ProcessSelectedFileMain then
                        // treats it as files to skip rather than files to keep.
                        LWildCard = objProfile.FileMask.Masks.FileTypes.FindAll(x => x.IndexOfAny(WildCardString.ToCharArray(), 1) != -1);
                        foreach (string strFile in objProfile.FileMask.Masks.FileTypes)
                        {
                            if (strFile.StartsWith("*."))
                            {
                                m_FileEx.Add(strFile.TrimStart('*'));
                            }
                            else if (strFile.StartsWith("."))
                            {
                                m_FileEx.Add(strFile);
                            }
                            else
                            {
                                m_FileEx.Add("."+strFile);
                            }
                            log.LogFile("EXCLUDE : " + strFile, m_ProfileName);
                        }

                        m_FileEx = m_FileEx.Except(LWildCard).ToList();
                    }
                    else
                    {
                        // Any other mode leaves m_FileEx unused, and ProcessSelectedFileMain
                        // processes every supported extension.
                        log.LogFile("All file Type ", m_ProfileName);
                    }

                    // Top-level name: the root becomes "(/)"; "/docs/sub" drops its leading slash
                    // to "docs/sub" and is cut at the next slash to "docs".
                    if (objFolderCollection == "")
                    {
                        TempFolderName = "(/)";
                    }
                    else
                    {
                        TempFolderName = objFolderCollection.Substring(1);
                        if (TempFolderName.IndexOf("/") > 0) TempFolderName = TempFolderName.Substring(0, TempFolderName.IndexOf("/"));
                    }

                    // Enumeration starts at the selected path; subfolders are reached by recursion
                    // inside it.
                    EnumerateAllfilesAndSubFolders(rest, objProfile, dbx, objFolderCollection, lAuthenticationString, objDataDiscovery, true, lAuthenticationString, strServerName, TempFolderName);
                }
            }
            catch (Exception)
            {

            }


        }


        /// <summary>
        /// Lists one folder level with list_folder, following the cursor across pages, and sends
        /// each file entry to ClassifySelectedFile while recursing into each subfolder entry, so
        /// the tree is walked depth-first. A transport failure or a non-200 status on the first
        /// page logs and returns, ending this branch without affecting the caller's loop.
        /// Exceptions are logged and swallowed.
        /// </summary>
        public void EnumerateAllfilesAndSubFolders(Chilkat.Rest rest, Profile objProfile, DropboxClient dbx, string strFolderPath, string lAuthenticationString, DDEngine.DataDiscovery objDataDiscovery, bool bRootFolder, string strAccessToken, string strServerName, string TempFolderName)
        {
            try
            {
                if (rest != null)
                {
                    Chilkat.JsonObject jsonbodyObj = new Chilkat.JsonObject();
                    jsonbodyObj.AppendString("path", strFolderPath);
                    jsonbodyObj.AppendBool("recursive", false);
                    jsonbodyObj.AppendBool("include_media_info", false);
                    jsonbodyObj.AppendBool("include_deleted", false);
                    jsonbodyObj.AppendBool("include_has_explicit_shared_members", false);

                    // Non-recursive listing of this one folder; deeper levels come from the
                    // recursive call below.
                    string sJson = rest.FullRequestString("POST", "/2/files/list_folder", jsonbodyObj.Emit());

                    if (!rest.LastMethodSuccess)
                    {
                        log.LogFile("Error: EnumerateAllFilesAndFolders " + rest.LastErrorText,"");
                        return;
                    }

                    //  When the Dropbox API fails, it still may return JSON in the response body that
                    //  provides more detail.
                    if (rest.ResponseStatusCode != 200)
                    {
                        log.LogFile("Error: EnumerateAllFilesAndFolders ","");
                        log.LogFile("response status code = " + Convert.ToString(rest.ResponseStatusCode),"");
                        log.LogFile("response status text = " + rest.ResponseStatusText,"");
                        log.LogFile("response header: " + rest.ResponseHeader,"");
                        log.LogFile("response body (if any): " + sJson,"");

                        log.LogFile("---","");
                        log.LogFile("LastRequestStartLine: " + rest.LastRequestStartLine,"");
                        // Masked because the stored request header contains the bearer token.
                        log.LogFile("LastRequestHeader: " + MaskBearerToken(rest.LastRequestHeader),"");


                        return;
                    }

                    Chilkat.JsonObject responseJson = new Chilkat.JsonObject();
                    responseJson.Load(sJson);
                    responseJson.EmitCompact = false;
                    int i;
                    int n;
                    n = responseJson.SizeOfArray("entries");
                    i = 0;
                    string fileOrFolderorObject = string.Empty;
                    string strFolderPath1 = string.Empty;
                    if (i < n)

                        log.LogFile("----Root Files and Folders----", "");
                    while (i < n)
                    {
                        // Sets the index that Chilkat substitutes for "[i]" in the entry paths
                        // read below.
                        responseJson.I = i;
                        if (responseJson.StringOf("entries[i].\".tag\"") == "file")
                        {
                            fileOrFolderorObject = "file";
                            // path_lower is used as the file's identity for download, tag lookup
                            // and reporting.
                            string strFilePath = responseJson.StringOf("entries[i].path_lower");

                            string strFileName = responseJson.StringOf("entries[i].name");

                            string strservertime = responseJson.StringOf("entries[i].server_modified");
                            string strclienttime = responseJson.StringOf("entries[i].client_modified");
                            // Parsing the UTC timestamp gives local time; both times are then
                            // formatted as "yyyy-MM-dd HH:mm:ss", for example hour 15 UTC becomes
                            // hour 17 on a UTC+2 machine.
                            DateTime dtServer = Convert.ToDateTime(strservertime).ToLocalTime();
                            DateTime dtClient = Convert.ToDateTime(strclienttime).ToLocalTime();
                            string strLastModifyServerTime;
                            string strLastModifyClientTime;
                            strLastModifyServerTime = dtServer.ToString("yyyy") + "-" + dtServer.ToString("MM") + "-" + dtServer.ToString("dd") + " " + dtServer.ToString("HH") + ":" + dtServer.ToString("mm") + ":" + dtServer.ToString("ss");
                            strLastModifyClientTime = dtClient.ToString("yyyy") + "-" + dtClient.ToString("MM") + "-" + dtClient.ToString("dd") + " " + dtClient.ToString("HH") + ":" + dtClient.ToString("mm") + ":" + dtClient.ToString("ss");
                            // Files whose path has no dot after its first character, such as
                            // "/reports/readme", are skipped with no success or failure record.
                            if (strFilePath.LastIndexOf('.') > 0)
                            {
                                log.LogFile(fileOrFolderorObject + " path : " + strFilePath, m_ProfileName);
                                objDropBoxFileDetail = new DropBoxFileDetail();
                                objDropBoxFileDetail.strFolderPath = strFolderPath;

                                objDropBoxFileDetail.strFilePath = strFilePath;

                                // The extension is stored in lower case, including its dot, for
                                // mask matching.
                                objDropBoxFileDetail.strFileExtention = strFilePath.Substring(strFilePath.LastIndexOf('.')).ToLower();
                                objDropBoxFileDetail.strFileName = strFileName;
                                objDropBoxFileDetail.strServerName = strServerName;
                                // Folder name is the first segment of the file path, or empty for
                                // a file directly under the root.
                                objDropBoxFileDetail.strFolderName = GetRootFolderName(strFilePath);
                                objDropBoxFileDetail.strFolderPath = strFolderPath;
                                objDropBoxFileDetail.strProfileID = objProfile.ProfileID;
                                objDropBoxFileDetail.LastModifyServerTime = strLastModifyServerTime;
                                objDropBoxFileDetail.LastModifyClientTime = strLastModifyClientTime;
                                // The current template id is copied in because GetTagFromFile
                                // filters the file's property groups by it.
                                objDropBoxFileDetail.strTemplateID = strTemplateID;
                                this.ClassifySelectedFile(rest, objProfile, objDataDiscovery, dbx, objDropBoxFileDetail, lAuthenticationString);

                            }

                        }
                        else if (responseJson.StringOf("entries[i].\".tag\"") == "folder")
                        {
                            fileOrFolderorObject = "folder";
                            strFolderPath1 = responseJson.StringOf("entries[i].path_lower");
                            log.LogFile(fileOrFolderorObject + " path : " + strFolderPath1, "");
                            // The nested call keeps its own response object and cursor, so paging
                            // of this folder resumes correctly when it returns; deep trees make
                            // deep recursion.
                            EnumerateAllfilesAndSubFolders(rest, objProfile, dbx, strFolderPath1, lAuthenticationString, objDataDiscovery,
                                false, lAuthenticationString, strServerName, TempFolderName);

                            strFolderPath1 = string.Empty;
                        }
                        else
                        {
                            fileOrFolderorObject = "object";
                            log.LogFile(fileOrFolderorObject + " path : " + responseJson.StringOf("entries[i].path_lower"), "");
                        }

                        i = i + 1;

                        //  A listing longer than one page continues with the cursor of the last page.
                        if (i == n && responseJson.BoolOf("has_more"))
                        {
                            jsonbodyObj = new Chilkat.JsonObject();
                            jsonbodyObj.AppendString("cursor", responseJson.StringOf("cursor"));
                            responseJson = new Chilkat.JsonObject();
                            responseJson.Load(rest.FullRequestString("POST", "/2/files/list_folder/continue", jsonbodyObj.Emit()));
                            n = responseJson.SizeOfArray("entries");
                            i = 0;
                        }
                    }

                }

            }
            catch (Exception e)
            {
                log.LogFile("Error: EnumerateAllFilesAndFolders " + e.Message.ToString(), "");

            }

        }





        /// <summary>
        /// Reclassifies the file only when checkNewOrModifiedMain reports it new or changed, then
        /// writes tags and a success record when every result field came back non-empty. The detail
        /// is returned whether or not it was tagged, and exceptions are logged with the file path.
        /// </summary>
        public DropBoxFileDetail ClassifySelectedFile(Chilkat.Rest rest, Profile objProfile, DDEngine.DataDiscovery objDataDiscovery, DropboxClient dbx, DropBoxFileDetail objDropBoxFileDetail, string strAccessToken)
        {

            bool bIsModified = false;

            // Called outside the try; checkNewOrModifiedMain catches its own errors and returns
            // false, which skips the file.
            bIsModified = checkNewOrModifiedMain(rest, objProfile, objDropBoxFileDetail);
            try
            {
                if (bIsModified)
                {
                    ProcessSelectedFileMain(rest, objProfile, objDataDiscovery, dbx, objDropBoxFileDetail, strAccessToken);

                    string tagid = objProfile.ProfileChecksum.ToString();
                    string LastModifyServerTime = objDropBoxFileDetail.LastModifyServerTime;

                    // Tagging needs the path, all three engine outputs, the profile checksum and
                    // the server time; if any is empty the file is left without new tags or a
                    // success record.
                    if (!string.IsNullOrEmpty(objDropBoxFileDetail.strFilePath) &&
                        !string.IsNullOrEmpty(objDropBoxFileDetail.strTagSting) &&
                        !string.IsNullOrEmpty(objDropBoxFileDetail.strTagCompliance) &&
                        !string.IsNullOrEmpty(objDropBoxFileDetail.strDBTag) &&
                        !string.IsNullOrEmpty(tagid) &&
                        !string.IsNullOrEmpty(LastModifyServerTime))
                    {
                        log.LogFile("classified file path:  " + objDropBoxFileDetail.strFilePath, m_ProfileName);
                        // start writing the tag to the file.
                        Tagging tg = new Tagging();
                        try
                        {
                            // process for  compression of Pattern list
                            objDropBoxFileDetail = GetDropBoxTagsCompressionfuntionForDB(objDropBoxFileDetail);

                            //Process for Success fileDetail Report Generation
                            if (!string.IsNullOrEmpty(objDropBoxFileDetail.strPatternList) &&
                                !string.IsNullOrEmpty(objDropBoxFileDetail.strPatternList) &&
                                !string.IsNullOrEmpty(objDropBoxFileDetail.COUNT) &&
                                !string.IsNullOrEmpty(objDropBoxFileDetail.MVT) &&
                                !string.IsNullOrEmpty(objDropBoxFileDetail.RLT))
                            {
                                // The tag value joins the three results in angle brackets, so
                                // COUNT "3", MVT "a" and RLT "b" give "<3><a><b>"; the success
                                // record is added only when TagIntoFile reports success.
                                if (tg.TagIntoFile(rest, objDropBoxFileDetail, objDropBoxFileDetail.strProfileID.ToString(), tagid, LastModifyServerTime, "<" + objDropBoxFileDetail.COUNT + "><" + objDropBoxFileDetail.MVT + "><" + objDropBoxFileDetail.RLT + ">"))
                                {
                                    DateTime dtLastClassifyTime = DateTime.Now;
                                    // Built piece by piece into "yyyy-MM-dd HH:mm:ss" in local
                                    // time, the same layout as the modification times.
                                    string strLastClassifyTime = dtLastClassifyTime.ToString("yyyy") + "-" + dtLastClassifyTime.ToString("MM") + "-" + dtLastClassifyTime.ToString("dd") + " " + dtLastClassifyTime.ToString("HH") + ":" + dtLastClassifyTime.ToString("mm") + ":" + dtLastClassifyTime.ToString("ss");
                                    objDropBoxFileDetail.strLastClassifyTime = strLastClassifyTime;
                                    objDropBoxFileDetail = SuccessReportTempfuntionForDB(objDropBoxFileDetail);

                                }
                            }
                        }
                        finally
                        {
                            if (tg != null) tg.Dispose();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.LogFile("Error in ClassifySelectedFile, Entity: " + objDropBoxFileDetail.strFilePath + ". Error: " + e.Message.ToString(), m_ProfileName);
            }

            return objDropBoxFileDetail;
        }


        /// <summary>
        /// Decides whether a file needs classifying by comparing its server modification time and
        /// the profile checksum with the values in its existing tags. With no tags both stored
        /// values stay 0, so the file counts as new. A file tagged with checksum 5 is redone when
        /// the profile checksum reaches 6, or whenever its server time is later than the tagged
        /// time. Any exception is logged and returns false.
        /// </summary>
        private bool checkNewOrModifiedMain(Chilkat.Rest rest,Profile objProfile, DropBoxFileDetail objDropBoxFileDetail)
        {

            bool bIsModified = false;

            try
            {

                // The server time string was formatted in EnumerateAllfilesAndSubFolders and is
                // parsed back here so it can be compared in ticks.
                DateTime dtServerModified = Convert.ToDateTime(objDropBoxFileDetail.LastModifyServerTime);
                long lserver = dtServerModified.Ticks;
                long profilechecksum = objProfile.ProfileChecksum;

                Dictionary<string, string> lTagValueCollection = new Dictionary<string, string>();
                lTagValueCollection = GetTagFromFile(rest,objDropBoxFileDetail);

                long lTagChecksum = 0;
                long lTagModifiedTicks = 0;
                string strTagChecksum = string.Empty;
                string strTagModifiedTime = string.Empty;

                // When tags exist but lack SysazoTag2 or SysazoTag3, the indexer throws, the error
                // is logged, and the file counts as unmodified.
                if (lTagValueCollection.Count > 0)
                {
                    strTagChecksum = lTagValueCollection["SysazoTag2"];
                    strTagModifiedTime = lTagValueCollection["SysazoTag3"];
                }

                if (!string.IsNullOrEmpty(strTagChecksum))
                {
                    lTagChecksum = Convert.ToInt64(strTagChecksum);
                }
                if (!string.IsNullOrEmpty(strTagModifiedTime))
                {
                    lTagModifiedTicks = Convert.ToDateTime(strTagModifiedTime).Ticks;
                }

                // Either a newer server time or a higher profile checksum is enough; an equal time
                // and an equal or lower checksum leave the file alone.
                if ((lserver > lTagModifiedTicks) || (profilechecksum > lTagChecksum))
                {
                    bIsModified = true;
                }
            }
            catch (Exception e)
            {
                log.LogFile("Error in checkNewOrModifiedMain, Entity: " + objDropBoxFileDetail.strFilePath + ". Error: " + e.Message.ToString(), m_ProfileName);
            }
            return bIsModified;

        }

        /// <summary>
        /// Returns the first segment of a slash path, but only when a second slash follows it:
        /// "/docs/a.txt" gives "docs", "/a.txt" gives an empty string, and a null or empty path
        /// gives "(/)".
        /// </summary>
        public string GetRootFolderName(string path)
        {

            string RootFolderName = string.Empty;

            try
            {
                if (!string.IsNullOrEmpty(path))
                {
                    int iFirstSlash = path.IndexOf("/");

                    if (iFirstSlash >= 0)
                    {
                        string result = path.Substring(iFirstSlash + 1);
                        int iNextSlash = result.IndexOf("/");
                        if (iNextSlash > 0)
                        {
                            // Substring(iFirstSlash + 1, iNextSlash) takes exactly the segment,
                            // for example start 1 and length 4 in "/docs/a.txt".
                            RootFolderName = path.Substring(iFirstSlash + 1, iNextSlash);
                        }
                    }

                }
                else
                {
                    RootFolderName = "(/)";
                }
            }
            catch (Exception)
            {
                //ignore error.
            }


            return RootFolderName;

        }


        /// <summary>
        /// Reads the file's property groups for the current template and maps the names of their
        /// first four fields to their values. The map is empty when the file has no such group. A
        /// repeated field name makes Add throw, which is logged, and the entries added so far are
        /// returned.
        /// </summary>
        public Dictionary<string, string> GetTagFromFile(Chilkat.Rest rest, DropBoxFileDetail objDropBoxFileDetail)
        {
            Dictionary<string, string> lTagValueCollection = new Dictionary<string, string>();

            try
            {
                //Create a JSON request body.
                Chilkat.JsonObject jsonReqBody = new Chilkat.JsonObject();
                jsonReqBody.UpdateString("path", objDropBoxFileDetail.strFilePath);
                // filter_some restricts the returned property groups to the listed template ids,
                // here just the current one.
                jsonReqBody.UpdateString("include_property_groups.\".tag\"", "filter_some");
                jsonReqBody.UpdateString("include_property_groups.filter_some[0]", objDropBoxFileDetail.strTemplateID);

                rest.AddHeader("Content-Type", "application/json");

                string s = rest.FullRequestString("POST", "/2/files/get_metadata", jsonReqBody.Emit());

                Chilkat.JsonObject jsonResp = new Chilkat.JsonObject();
                jsonResp.Load(s);
                jsonResp.EmitCompact = false;

                Console.WriteLine(jsonResp.Emit());
                int i;
                int n;
                n = jsonResp.SizeOfArray("property_groups");
                i = 0;
                while (i < n)
                {
                    jsonResp.I = i;
                    // Only fields 0 to 3 of each group are read, matching the four fields
                    // CreateNewTemplate defines.
                    lTagValueCollection.Add(jsonResp.StringOf("property_groups[i].fields[0].name"), jsonResp.StringOf("property_groups[i].fields[0].value"));
                    lTagValueCollection.Add(jsonResp.StringOf("property_groups[i].fields[1].name"), jsonResp.StringOf("property_groups[i].fields[1].value"));
                    lTagValueCollection.Add(jsonResp.StringOf("property_groups[i].fields[2].name"), jsonResp.StringOf("property_groups[i].fields[2].value"));
                    lTagValueCollection.Add(jsonResp.StringOf("property_groups[i].fields[3].name"), jsonResp.StringOf("property_groups[i].fields[3].value"));


                    i = i + 1;
                }
            }
            catch (Exception ex)
            {
                log.LogFile("Error in GetTagFromFile, Entity: " + objDropBoxFileDetail.strFilePath + ". Error: " + ex.Message.ToString(), m_ProfileName);

            }

            return lTagValueCollection;
        }

        /// <summary>
        /// Sends a file to full processing or to the failure report by mask mode and extension.
        /// Include mode processes only listed extensions, Exclude mode only unlisted ones, and any
        /// other mode all of them; a blocked extension goes to the failure report in each case.
        /// Whenever the scan is still running and the detail ends up marked unsuccessful, the
        /// finally block records it as failed.
        /// </summary>
        public DropBoxFileDetail ProcessSelectedFileMain(Chilkat.Rest rest, Profile objProfile, DataDiscovery objDataDiscovery, DropboxClient dbx, DropBoxFileDetail objDropBoxFileDetail, string strAccessToken)
        {
            string contentType = string.Empty;

            try
            {
                if (this.bContinueLooping)
                {
                    contentType = objDropBoxFileDetail.strFileExtention.ToLower();

                    if (objProfile.FileMask.Mode == "Include Selected")
                    {

                        // Case-insensitive lookup; an extension not in the include list is neither
                        // processed nor reported here.
                        if (m_FileEx.FindIndex(x => x.Equals(contentType, StringComparison.OrdinalIgnoreCase)) != -1)
                        {
                            if (!(NotSupportedFileExtention.Contains(contentType.ToLower())))
                            {
                                objDropBoxFileDetail = ProcessValidFile_Main(objProfile, objDataDiscovery, dbx, objDropBoxFileDetail, strAccessToken);
                            }
                            else
                            {
                                ProcessFailedFiles_Main(objProfile, objDataDiscovery, dbx, objDropBoxFileDetail, strAccessToken);
                            }



                        }
                    }
                    else if (objProfile.FileMask.Mode == "Exclude Selected")
                    {
                        if (m_FileEx.FindIndex(x => x.Equals(contentType, StringComparison.OrdinalIgnoreCase)) == -1)
                        {
                            if (!(NotSupportedFileExtention.Contains(contentType.ToLower())))
                            {
                                objDropBoxFileDetail = ProcessValidFile_Main(objProfile, objDataDiscovery, dbx, objDropBoxFileDetail, strAccessToken);
                            }
                            else
                            {
                                ProcessFailedFiles_Main(objProfile, objDataDiscovery, dbx, objDropBoxFileDetail, strAccessToken);
                            }
                        }
                    }
                    else
                    {
                        if (!(NotSupportedFileExtention.Contains(contentType.ToLower())))
                        {
                            objDropBoxFileDetail = ProcessValidFile_Main(objProfile, objDataDiscovery, dbx, objDropBoxFileDetail, strAccessToken);
                        }
                        else
                            ProcessFailedFiles_Main(objProfile, objDataDiscovery, dbx, objDropBoxFileDetail, strAccessToken);
                    }
                }
            }
            catch (Exception e)
            {
                log.LogFile("Error in Processing Selected File Main, Entity: " + objDropBoxFileDetail.strFilePath + ". Error: " + e.Message.ToString(), m_ProfileName);
                objDropBoxFileDetail.bIsSuccess = false;
                objDropBoxFileDetail.strErrorMessage = e.Message;
            }
            finally
            {
                // bIsSuccess is set to true before the failure record is written.
                if (this.bContinueLooping)
                {
                    if (objDropBoxFileDetail.bIsSuccess == false)
                    {
                        objDropBoxFileDetail.bIsSuccess = true;
                        ProcessFailedFiles_Main(objProfile, objDataDiscovery, dbx, objDropBoxFileDetail, strAccessToken);
                    }
                }

            }
            GC.Collect();
            return objDropBoxFileDetail;
        }

        /// <summary>
        /// Builds a failure record from the detail and appends it to strFailedfileStack, which is
        /// passed by ref so the report method grows the field itself. Without an error message the
        /// file is reported as an unsupported type, and the server name comes from the profile's
        /// first share folder.
        /// </summary>
        private void ProcessFailedFiles_Main(Profile objProfile, DataDiscovery objDataDiscovery, DropboxClient dbx, DropBoxFileDetail objDropBoxFileDetail, string strAccessToken)
        {
            string strFilePath = string.Empty;

            try
            {
                FailedDataTable failData = new FailedDataTable();

                strFilePath = objDropBoxFileDetail.strFilePath;
                failData.ProfileId = objProfile.ProfileID;
                failData.ClassifierType = "On Demand";
                failData.AgentServer = "NA";
                failData.FilePath = strFilePath;
                failData.FileId = objDropBoxFileDetail.strFileID;
                failData.FolderPath = GetRootFolderName(strFilePath);
                failData.ObjectType = "File";
                failData.FileName = objDropBoxFileDetail.strFileName;
                if (!string.IsNullOrEmpty(objDropBoxFileDetail.strErrorMessage))
                {
                    failData.ErrorMessage = objDropBoxFileDetail.strErrorMessage;
                }
                else
                {
                    failData.ErrorMessage = "File type is not supported.";
                }
                // ErrorTime uses the current culture's default date and time format, unlike the
                // fixed layout used for the success records.
                failData.ErrorTime = DateTime.Now.ToString();
                failData.Criticality = "NA";
                failData.ServerName = objProfile.Dataset.Sharefolders[0].Server;
                FailedReportTempfuntionForDB(failData, ref strFailedfileStack);
            }
            catch (Exception e)
            {
                log.LogFile("Error in ProcessFailedFiles_Main, Entity: " + strFilePath + ". Error: " + e.Message.ToString(), m_ProfileName);
            }
            GC.Collect();
        }

        /// <summary>
        /// Appends one success fragment, the formatted fields wrapped in &lt;pfs&gt;, to the
        /// success buffer and flushes the buffer once more than ten records have gathered, so the
        /// 11th record triggers a write and the counter returns to zero. The lmdt and ct elements
        /// both receive the classification time, and two elements are written empty.
        /// </summary>
        public DropBoxFileDetail SuccessReportTempfuntionForDB(DropBoxFileDetail objDropBoxFileDetail)
        {
            try
            {
                string strRootData = string.Format("<sn>{0}</sn><dao>{1}</dao><con>{2}</con><pi>{3}</pi><lmdt>{4}</lmdt><fn>{5}</fn><fp>{6}</fp><fon>{7}</fon><fni>{8}</fni><fop>{9}</fop><ct>{10}</ct><pnl>{11}</pnl><tnl>{12}</tnl><rlt>{13}</rlt><mvt>{14}</mvt><count>{15}</count>",
                           objDropBoxFileDetail.strServerName, "", "", objDropBoxFileDetail.strProfileID.ToString(),
                           objDropBoxFileDetail.strLastClassifyTime, objDropBoxFileDetail.strFileName, objDropBoxFileDetail.strFilePath, objDropBoxFileDetail.strFolderName,
                           "3004", objDropBoxFileDetail.strFolderPath,
                           objDropBoxFileDetail.strLastClassifyTime, objDropBoxFileDetail.strPatternList, objDropBoxFileDetail.strTemplateList, objDropBoxFileDetail.RLT, objDropBoxFileDetail.MVT
                           , objDropBoxFileDetail.COUNT);
                strRootData = "<pfs>" + strRootData + "</pfs>";
                strSuccessfileStack = strSuccessfileStack + strRootData;
                iLocalSuccessFileCount = iLocalSuccessFileCount + 1;
                // The count is checked after incrementing, so the flush happens on the 11th record
                // since the last flush.
                if (iLocalSuccessFileCount != 0 && iLocalSuccessFileCount > 10)
                {
                    DropBoxDbManager.LoadDropBoxSuccessDataIntoFile(strSuccessfileStack, ".DBxtmp");
                    iLocalSuccessFileCount = 0;
                    strSuccessfileStack = string.Empty;
                }
            }
            catch (Exception)
            {
            }

            return objDropBoxFileDetail;
        }



        /// <summary>
        /// Same fragment as SuccessReportTempfuntionForDB, but it appends to the caller's buffer
        /// and flushes only after more than 100 records. The ref parameter shadows the field, while
        /// the counter is the shared field, so both methods advance and reset the same count.
        /// </summary>
        public DropBoxFileDetail SuccessReportTempfuntionForDBRE(DropBoxFileDetail objDropBoxFileDetail, ref string strSuccessfileStack)
        {
            try
            {
                string strRootData = string.Format("<sn>{0}</sn><dao>{1}</dao><con>{2}</con><pi>{3}</pi><lmdt>{4}</lmdt><fn>{5}</fn><fp>{6}</fp><fon>{7}</fon><fni>{8}</fni><fop>{9}</fop><ct>{10}</ct><pnl>{11}</pnl><tnl>{12}</tnl><rlt>{13}</rlt><mvt>{14}</mvt><count>{15}</count>",
                           objDropBoxFileDetail.strServerName, "", "", objDropBoxFileDetail.strProfileID.ToString(),
                           objDropBoxFileDetail.strLastClassifyTime, objDropBoxFileDetail.strFileName, objDropBoxFileDetail.strFilePath, objDropBoxFileDetail.strFolderName,
                           "3004", objDropBoxFileDetail.strFolderPath,
                           objDropBoxFileDetail.strLastClassifyTime, objDropBoxFileDetail.strPatternList, objDropBoxFileDetail.strTemplateList, objDropBoxFileDetail.RLT, objDropBoxFileDetail.MVT
                           , objDropBoxFileDetail.COUNT);
                strRootData = "<pfs>" + strRootData + "</pfs>";
                strSuccessfileStack = strSuccessfileStack + strRootData;
                iLocalSuccessFileCount = iLocalSuccessFileCount + 1;
                if (iLocalSuccessFileCount != 0 && iLocalSuccessFileCount > 100)
                {
                    DropBoxDbManager.LoadDropBoxSuccessDataIntoFile(strSuccessfileStack, ".DBxtmp");
                    iLocalSuccessFileCount = 0;
                    strSuccessfileStack = string.Empty;
                }
            }
            catch (Exception)
            {
            }

            return objDropBoxFileDetail;
        }

        /// <summary>
        /// Turns the engine's tag XML into the compact fields used for tagging and reporting: a
        /// pattern list in the form "'A;'B;" for patterns A and B, plus the template list, COUNT,
        /// MVT and RLT from the compliance string. Any exception leaves those fields as they were.
        /// </summary>
        public DropBoxFileDetail GetDropBoxTagsCompressionfuntionForDB(DropBoxFileDetail objDropBoxFileDetail)
        {
            string strPTemp = string.Empty;
            string StrTempList = string.Empty;
            string strcount = string.Empty;
            string strmvt = string.Empty;
            string strrlt = string.Empty;
            string strTag = string.Empty;
            string strTagCompliance = string.Empty;
            PatternDRxDDCSet PList = null;

            try
            {
                XmlRootAttribute xRoot = new XmlRootAttribute();
                strTag = objDropBoxFileDetail.strTagSting;
                // Line breaks are removed before the XML is deserialized.
                strTag = strTag.Replace("\n", "");
                strTag = strTag.Replace("\r", "");
                // The tag XML's root element is "ps", so the serializer is given that root name
                // instead of the type's default.
                xRoot.ElementName = "ps";
                xRoot.IsNullable = true;

                XmlSerializer xmlSerializer1 = new XmlSerializer(typeof(PatternDRxDDCSet), xRoot);
                using (StringReader reader = new StringReader(strTag))
                {
                    PList = (PatternDRxDDCSet)xmlSerializer1.Deserialize(reader);

                    foreach (PatternDRxDDC PatDDC in PList.PatternsSP)
                    {
                        strPTemp = strPTemp + "'" + PatDDC.Name + ";";
                    }
                }

                strTagCompliance = objDropBoxFileDetail.strTagCompliance;
                // Parses the compliance string for the crm template list and the mvt, rlt and
                // count values.
                GetCountTempList(strTagCompliance, ref StrTempList, ref strcount, ref strmvt, ref strrlt);

                objDropBoxFileDetail.strPatternList = strPTemp;
                objDropBoxFileDetail.strTemplateList = StrTempList;
                objDropBoxFileDetail.COUNT = strcount;
                objDropBoxFileDetail.MVT = strmvt;
                objDropBoxFileDetail.RLT = strrlt;
            }
            catch (Exception)
            {
            }

            return objDropBoxFileDetail;
        }

        /// <summary>
        /// Appends one failure fragment to the buffer passed by ref, which ProcessFailedFiles_Main
        /// passes as the field itself, and flushes once more than 100 records have gathered, that
        /// is, on the 101st. Exceptions are logged.
        /// </summary>
        public void FailedReportTempfuntionForDB(FailedDataTable objFailedDataTable, ref string strFailedfileStack)
        {
            try
            {
                string strRootData = string.Format("<pfs><pi>{0}</pi><ct>{1}</ct><as>{2}</as><fp>{3}</fp><fni>{4}</fni><fop>{5}</fop><fn>{6}</fn><obt>{7}</obt><em>{8}</em><et>{9}</et><cri>{10}</cri><sn>{11}</sn></pfs>",
                                                    objFailedDataTable.ProfileId, objFailedDataTable.ClassifierType, objFailedDataTable.AgentServer,
                                                    objFailedDataTable.FilePath, objFailedDataTable.FileId, objFailedDataTable.FolderPath,
                                                    objFailedDataTable.FileName, objFailedDataTable.ObjectType, objFailedDataTable.ErrorMessage,
                                                    objFailedDataTable.ErrorTime, objFailedDataTable.Criticality, objFailedDataTable.ServerName);

                strFailedfileStack = strFailedfileStack + strRootData;
                iLocalFailedFileCount = iLocalFailedFileCount + 1;
                if (iLocalFailedFileCount != 0 && iLocalFailedFileCount > 100)
                {
                    DropBoxDbManager.LoadDropBoxFailedDataIntoFile(strFailedfileStack, ".DBxtmp");
                    iLocalFailedFileCount = 0;
                    strFailedfileStack = string.Empty;
                }
            }
            catch (Exception e)
            {
                log.LogFile("Error in FailedReportTempfuntionForDB, error: " + e.Message.ToString(), m_ProfileName);
            }
        }

        /// <summary>
        /// Extracts text values from the compliance string by plain index searches. The template
        /// list comes from the &lt;t&gt; items inside &lt;cps&gt; inside &lt;crm&gt;; mvt, rlt and
        /// count each come from the first occurrence of their element.
        /// </summary>
        public void GetCountTempList(string strTagStringA, ref string StrTempList, ref string strcount, ref string strmvt, ref string strrlt)
        {
            int iCrmStart = strTagStringA.IndexOf("<crm>");
            int iCrmEnd = strTagStringA.IndexOf("</crm>");
            string strCrm = string.Empty;
            string strCps = string.Empty;
            strmvt = string.Empty;
            strrlt = string.Empty;
            strcount = string.Empty;

            // Offset 5 is the length of "<crm>", so the substring is exactly the element's
            // content, for example "<cps>…</cps>" from "<crm><cps>…</cps></crm>".
            if (iCrmStart >= 0 && iCrmEnd >= 0) strCrm = strTagStringA.Substring(iCrmStart + 5, iCrmEnd - iCrmStart - 5);
            int iCpsStart = strCrm.IndexOf("<cps>");
            int iCpsEnd = strCrm.IndexOf("</cps>");
            if (iCpsStart >= 0 && iCpsEnd >= 0) strCps = strCrm.Substring(iCpsStart + 5, iCpsEnd - iCpsStart - 5);
            // Each <t> item becomes its text followed by a semicolon: "<t>A</t><t>B</t>" becomes
            // "A;B;".
            StrTempList = strCps.Replace("<t>", "");
            StrTempList = StrTempList.Replace("</t>", ";");

            int iMvtStart = strTagStringA.IndexOf("<mvt>");
            // Takes everything after the first "<mvt>" and then cuts at "</mvt>", so
            // "<mvt>x</mvt>" gives "x".
            if (iMvtStart >= 0) strmvt = strTagStringA.Substring(iMvtStart + 5);
            int iMvtEnd = strmvt.IndexOf("</mvt>");
            strmvt = strmvt.Substring(0, iMvtEnd);

            int iRltStart = strTagStringA.IndexOf("<rlt>");
            if (iRltStart >= 0) strrlt = strTagStringA.Substring(iRltStart + 5);
            int iRltEnd = strrlt.IndexOf("</rlt>");
            strrlt = strrlt.Substring(0, iRltEnd);

            int iCountStart = strTagStringA.IndexOf("<count>");
            // The offset of 7 is the length of "<count>"; "<count>12</count>" gives "12".
            if (iCountStart >= 0) strcount = strTagStringA.Substring(iCountStart + 7);
            int iCountEnd = strcount.IndexOf("</count>");
            strcount = strcount.Substring(0, iCountEnd);
        }
    }
}
