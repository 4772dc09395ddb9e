/*
 * Reads and writes four custom string properties on Dropbox files through the Dropbox HTTP API,
 * and formats pattern results as compact XML text. Template discovery lists the user's property
 * templates and keeps the first one whose definition contains the marker name that
 * CreateNewTemplate assigns. TagIntoFile and GetTagFromFile then use that template ID to add
 * property groups or read them back. Apart from the string overload of GetTemplateIDFromDropbox,
 * which opens its own connection, methods only send requests on the Rest object they are given.
 * Every method that sends a request first adds a JSON Content-Type header. Several methods turn
 * failures into false, empty strings or log entries rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace DDCDropBox
{
    /// <summary>
    /// Keeps a Logs instance for error entries and a Component that Dispose releases; no
    /// per-request state is stored between calls.
    /// </summary>
    public class Tagging : IDisposable
    {
        /// <summary>
        /// Guards Dispose(bool) so the component is released only once.
        /// </summary>
        private bool disposed = false;
        private Component component = new Component();
        private Logs log = new Logs();

        /// <summary>
        ///  Tag in to File
        /// </summary>
        public bool TagIntoFile(Chilkat.Rest rest, DropBoxFileDetail objDropBoxFileDetail, string Tag1, string Tag2, string Tag3, string Tag4)
        {
            // Sends the four tag values as a new property group under the file's template; the
            // field names SysazoTag1 to SysazoTag4 are the same four that CreateNewTemplate
            // declares on the template.
            bool bSucess = false;
            try
            {
                Chilkat.JsonObject json = new Chilkat.JsonObject();
                // The path and template ID come from the caller's DropBoxFileDetail; the indexed
                // paths make Chilkat build the nested property_groups and fields arrays.
                json.UpdateString("path", objDropBoxFileDetail.strFilePath);
                json.UpdateString("property_groups[0].template_id", objDropBoxFileDetail.strTemplateID);
                json.UpdateString("property_groups[0].fields[0].name", "SysazoTag1");

                json.UpdateString("property_groups[0].fields[0].value", Tag1);
                json.UpdateString("property_groups[0].fields[1].name", "SysazoTag2");
                json.UpdateString("property_groups[0].fields[1].value", Tag2);
                json.UpdateString("property_groups[0].fields[2].name", "SysazoTag3");
                json.UpdateString("property_groups[0].fields[2].value", Tag3);
                json.UpdateString("property_groups[0].fields[3].name", "SysazoTag4");
                json.UpdateString("property_groups[0].fields[3].value", Tag4);

                // The Rest object must already be connected and carry the Authorization header,
                // because this method only sends requests on it.
                rest.AddHeader("Content-Type", "application/json");

                Chilkat.StringBuilder sbRequestBody = new Chilkat.StringBuilder();
                json.EmitSb(sbRequestBody);

                Chilkat.StringBuilder sbResponseBody = new Chilkat.StringBuilder();
                // At this point bSucess only reflects whether the request completed; the HTTP
                // status of the add call is not checked.
                bSucess = rest.FullRequestSb("POST", "/2/files/properties/add", sbRequestBody, sbResponseBody);

                // The second argument makes the search case-sensitive, so any response body
                // containing lowercase "error" switches to the update endpoint. That call adds or
                // updates the same four fields in the existing group.
                if (sbResponseBody.Contains("error", true))
                {
                    bSucess = false;
                    json = new Chilkat.JsonObject();
                    json.UpdateString("path", objDropBoxFileDetail.strFilePath);
                    json.UpdateString("update_property_groups[0].template_id", objDropBoxFileDetail.strTemplateID);
                    json.UpdateString("update_property_groups[0].add_or_update_fields[0].name", "SysazoTag1");
                    json.UpdateString("update_property_groups[0].add_or_update_fields[0].value", Tag1);
                    json.UpdateString("update_property_groups[0].add_or_update_fields[1].name", "SysazoTag2");
                    json.UpdateString("update_property_groups[0].add_or_update_fields[1].value", Tag2);
                    json.UpdateString("update_property_groups[0].add_or_update_fields[2].name", "SysazoTag3");
                    json.UpdateString("update_property_groups[0].add_or_update_fields[2].value", Tag3);
                    json.UpdateString("update_property_groups[0].add_or_update_fields[3].name", "SysazoTag4");
                    json.UpdateString("update_property_groups[0].add_or_update_fields[3].value", Tag4);

                    rest.AddHeader("Content-Type", "application/json");

                    Chilkat.StringBuilder sbRequestBody1 = new Chilkat.StringBuilder();
                    json.EmitSb(sbRequestBody1);

                    Chilkat.StringBuilder sbResponseBody1 = new Chilkat.StringBuilder();
                    // Here success also needs a status below 400: 200 gives true and 409 gives
                    // false.
                    bSucess = rest.FullRequestSb("POST", "/2/file_properties/properties/update", sbRequestBody1, sbResponseBody1) && rest.ResponseStatusCode < 400;
                }
            }
            catch (Exception ex)
            {
            }

            // True only when the add succeeded, or else the update was sent and not rejected.
            return bSucess;
        }

        /// <summary>
        /// Get TemplateID from File
        /// </summary>
        public string GetTemplateIDFromFile(DropBoxFileDetail objDropBoxFileDetail)
        {
            // Returns the detail's template ID, or an empty string when the ID is null or empty,
            // so callers never receive null; a null objDropBoxFileDetail throws
            // NullReferenceException.
            string strValue = string.Empty;

            if (!string.IsNullOrEmpty(objDropBoxFileDetail.strTemplateID))
            {
                strValue = objDropBoxFileDetail.strTemplateID;
            }


            return strValue;
        }

        /// <summary>
        /// To replace * and ;
        /// </summary>
        /// <param name="strTag"></param>
        /// <returns></returns>
        public string GeDDTag(string strTag)
        {
            // Replaces every * with < and every ; with >, so "12|HIPAA*S878/14;" becomes
            // "12|HIPAA<S878/14>"; a null strTag throws.
            string strValue = string.Empty;
            strValue = strTag.Replace("*", "<");
            strValue = strValue.Replace(";", ">");

            return strValue;
        }

        /// <summary>
        /// Get Tag from File
        /// </summary>
        /// <param name="objDropBoxFileDetail"></param>
        /// <returns></returns>
        public Dictionary<string, string> GetTagFromFile(Chilkat.Rest rest, DropBoxFileDetail objDropBoxFileDetail)
        {

            // Each key is a field name returned by Dropbox and each value is that field's content,
            // with four entries read per property group.
            Dictionary<string, string> mTagDictionary = new Dictionary<string, string>();
            Chilkat.JsonObject json = new Chilkat.JsonObject();

            json.UpdateString("path", objDropBoxFileDetail.strFilePath);
            // The quoted member name lets the path address a key that begins with a dot, giving
            // {"include_property_groups": {".tag": "filter_some", "filter_some": [templateID]}},
            // so only groups of that template come back.
            json.UpdateString("include_property_groups.\".tag\"", "filter_some");
            json.UpdateString("include_property_groups.filter_some[0]", objDropBoxFileDetail.strTemplateID);
            rest.AddHeader("Content-Type", "application/json");


            string strResponse = rest.FullRequestString("POST", "/2/files/get_metadata", json.Emit());


            Chilkat.JsonObject jResp = new Chilkat.JsonObject();
            jResp.Load(strResponse);
            jResp.EmitCompact = false;
            Console.WriteLine(jResp.Emit());

            if (jResp != null)
            {
                // When the response holds no property_groups array the loop does not run and an
                // empty dictionary is returned.
                int nNoOfProperties = jResp.SizeOfArray("property_groups");

                for (int i = 0; i < nNoOfProperties; i++)
                {
                    jResp.I = i;

                    // Dictionary.Add throws ArgumentException on a repeated key, so a second group
                    // with the same four field names makes the whole method throw, because nothing
                    // here catches it.
                    mTagDictionary.Add(jResp.StringOf("property_groups[i].fields[0].name"), jResp.StringOf("property_groups[i].fields[0].value"));
                    mTagDictionary.Add(jResp.StringOf("property_groups[i].fields[1].name"), jResp.StringOf("property_groups[i].fields[1].value"));
                    mTagDictionary.Add(jResp.StringOf("property_groups[i].fields[2].name"), jResp.StringOf("property_groups[i].fields[2].value"));
                    mTagDictionary.Add(jResp.StringOf("property_groups[i].fields[3].name"), jResp.StringOf("property_groups[i].fields[3].value"));
                }
            }

            return mTagDictionary;
        }

        /// <summary>
        /// Get Tag from DRX
        /// </summary>
        /// <param name="oldValue"></param>
        /// <returns></returns>
        public string GetTagsFromDRX(string oldValue)
        {

            string strValue = string.Empty;

            try
            {
                //12|HIPAA*S878/14;
                int nLocation = 0, nLocation1 = 0;

                // Returns the text between the first '*' and the next ';'; for example
                // "12|HIPAA*S878/14;" gives "S878/14". Null or empty input gives an empty string.
                if (!string.IsNullOrEmpty(oldValue))
                {
                    // With no '*' the result stays empty; a '*' with no later ';' returns
                    // everything after it, so "A*B" gives "B".
                    nLocation = oldValue.IndexOf("*");
                    if (nLocation >= 0)
                    {
                        strValue = oldValue.Substring(nLocation + 1);
                        nLocation1 = strValue.IndexOf(";");
                        if (nLocation1 >= 0)
                        {
                            strValue = strValue.Substring(0, nLocation1);
                        }

                    }
                }
            }
            catch (Exception ex)
            {
            }

            return strValue;
        }
        /// <param name="mapPatternCollection"></param>
        /// <param name="bForDB"></param>
        /// <returns></returns>
        public string GetSerializeString(Dictionary<string, PatternElement> mapPatternCollection, bool bForDB = false)
        {
            // Uses the same <ps> and <p> element names that PatternDRxDDCSet and PatternDRxDDC
            // map, with one <p> per entry in dictionary enumeration order; an empty dictionary
            // gives "<ps></ps>".
            string strPattern = string.Empty;
            foreach (KeyValuePair<string, PatternElement> objDic in mapPatternCollection)
            {
                // Example: key SSN with RiskLevel 3, count 2, Confidence High and Monetary 0 gives
                // <p><n>SSN</n><rl>3</rl><c>2</c><cn>High</cn><mv>0</mv></p>.
                strPattern = strPattern + "<p><n>" + objDic.Key.ToString() + "</n><rl>" + objDic.Value.RiskLevel.ToString() + "</rl><c>" + objDic.Value.count.ToString() + "</c><cn>" + objDic.Value.Confidence + "</cn><mv>" + objDic.Value.Monetary.ToString() + "</mv>";
                // The <t> element is read into PatternDRxDDC.TemplateNames; without bForDB it is
                // absent and that property stays null after reading.
                if (bForDB)
                    strPattern += "<t>" + objDic.Value.TemplateNames + "</t>";
                strPattern += "</p>";
            }

            return "<ps>" + strPattern + "</ps>";
        }

        /// <summary>
        /// Create New Template
        /// </summary>
        /// <param name="rest"></param>
        /// <param name="strAccessToken"></param>
        /// <returns></returns>
        public string CreateNewTemplate(Chilkat.Rest rest, string strAccessToken)
        {
            string strTemplateID = string.Empty;
            bool bSuccess;

            // Registers a user property template with four string fields; TagIntoFile writes these
            // field names and GetTagFromFile reads them back.
            Chilkat.JsonObject json = new Chilkat.JsonObject();
            // This name is the marker that isSysazoTemplate searches for when finding the
            // template again, so the two must stay in step.
            json.UpdateString("name", "LAS Tag");
            json.UpdateString("description", "These properties describe how confidential this file or folder is.");
            json.UpdateString("fields[0].name", "SysazoTag1");
            json.UpdateString("fields[0].description", "This is the security policy of the file or folder described.\r\nPolicies can be Confidential, Public or Internal.");
            json.UpdateString("fields[0].type", "string");
            json.UpdateString("fields[1].name", "SysazoTag2");
            json.UpdateString("fields[1].description", "This is the security policy(B) of the file.");
            json.UpdateString("fields[1].type", "string");
            json.UpdateString("fields[2].name", "SysazoTag3");
            json.UpdateString("fields[2].description", "This is the security policy(c) of the file.");
            json.UpdateString("fields[2].type", "string");
            json.UpdateString("fields[3].name", "SysazoTag4");
            json.UpdateString("fields[3].description", "This is the security policy(D) of the file.");
            json.UpdateString("fields[3].type", "string");

            rest.AddHeader("Content-Type", "application/json");

            Chilkat.StringBuilder sbRequestBody = new Chilkat.StringBuilder();
            json.EmitSb(sbRequestBody);

            Chilkat.StringBuilder sbResponseBody = new Chilkat.StringBuilder();
            bSuccess = rest.FullRequestSb("POST", "/2/file_properties/templates/add_for_user", sbRequestBody, sbResponseBody);

            // On transport failure the Chilkat error text is logged with no profile name, so it
            // lands in DropBoxLog_.txt.
            if (!bSuccess)
            {
                log.LogFile(rest.LastErrorText);
                return string.Empty;
            }
            int respStatusCode = rest.ResponseStatusCode;
            // A completed request can still be refused: any status of 400 or above logs the
            // status, headers and body, and the method returns an empty string.
            if (respStatusCode >= 400)
            {
                log.LogFile("Response Status Code = " + Convert.ToString(respStatusCode));
                log.LogFile("Response Header:");
                log.LogFile(rest.ResponseHeader);
                log.LogFile("Response Body:");
                log.LogFile(sbResponseBody.GetAsString());
                return string.Empty;
            }

            // Takes the text after {"template_id": " up to "}, so a body of {"template_id":
            // "abc123"} yields abc123; the response spacing must match this text exactly.
            strTemplateID = sbResponseBody.GetAfterBetween("{\"template_id\": \"", "", "\"}");

            return strTemplateID;
        }

        /// <summary>
        /// Get Template ID from Dropbox
        /// </summary>
        /// <param name="strAccessToken"></param>
        /// <returns></returns>
        public string GetTemplateIDFromDropbox(string strAccessToken)
        {
            string strTemplateID = string.Empty;
            bool bSuccess;
            // This overload opens its own TLS connection to the API host on port 443 and
            // authorizes it with the token, so it needs no prepared Rest object.
            Chilkat.Rest rest = new Chilkat.Rest();
            try
            {
                bool bUseTls = true;
                int port = 443;
                bool bAutoReconnect = true;
                bSuccess = rest.Connect("api.dropboxapi.com", port, bUseTls, bAutoReconnect);
                if (bSuccess != true)
                {
                    // When the connection fails, the reason code and error text are logged and an
                    // empty string is returned.
                    log.LogFile("ConnectFailReason: " + Convert.ToString(rest.ConnectFailReason));
                    log.LogFile(rest.LastErrorText);
                    return string.Empty;
                }

                rest.AddHeader("Authorization", "Bearer " + strAccessToken);
                rest.AddHeader("Content-Type", "application/json");

                Chilkat.JsonObject json = new Chilkat.JsonObject();

                // The body is an empty JSON object, "{}".
                string strResponse = rest.FullRequestString("POST", "/2/file_properties/templates/list_for_user", json.Emit());

                string[] strIDs = null;

                // Newtonsoft expects an object whose every value is a string array, such as
                // {"template_ids": ["a", "b"]}; any other value shape throws, and the catch logs
                // it and returns an empty string.
                var desJson = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string[]>>(strResponse);

                if (desJson != null)
                {
                    // Only the last entry's array survives this loop, which is enough when the
                    // object has a single key.
                    foreach (KeyValuePair<string, string[]> objDesc in desJson)
                    {
                        strIDs = objDesc.Value;
                    }

                    if (strIDs != null)
                    {
                        // The first ID whose template carries the marker wins, at the cost of one
                        // extra request per ID checked; if none match, the result is an empty
                        // string.
                        foreach (string id in strIDs)
                        {
                            if (isSysazoTemplate(rest, id))
                            {
                                strTemplateID = id;
                                break;
                            }
                        }


                    }

                }
            }
            catch (Exception ex)
            {
                log.LogFile("Error : " + ex.Message.ToString());
            }
            return strTemplateID;
        }
        /// <summary>
        /// Get Template ID from Dropbox
        /// </summary>
        /// <param name="rest"></param>
        /// <param name="strAccessToken"></param>
        /// <returns></returns>
        public string GetTemplateIDFromDropbox(Chilkat.Rest rest, string strAccessToken)
        {
            string strTemplateID = string.Empty;
            try
            {
                // The caller's Rest must already be connected and authorized, since this overload
                // adds no Authorization header of its own.
                Chilkat.JsonObject json = new Chilkat.JsonObject();
                rest.AddHeader("Content-Type", "application/json");
                bool bSuccess = false;
                Chilkat.StringBuilder sbResponseBody = new Chilkat.StringBuilder();
                bSuccess = rest.FullRequestNoBodySb("POST", "/2/file_properties/templates/list_for_user", sbResponseBody);

                // The ID list is parsed from the response of this request.
                string strResponse = rest.FullRequestString("POST", "/2/file_properties/templates/list_for_user", json.Emit());

                string[] strIDs = null;

                // A null or empty response skips parsing, and the method returns an empty string.
                if (!string.IsNullOrEmpty(strResponse))
                {
                    Dictionary<string, string[]> desJson = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string[]>>(strResponse);

                    if (desJson != null)
                    {
                        foreach (KeyValuePair<string, string[]> objDesc in desJson)
                        {
                            strIDs = objDesc.Value;
                        }

                        if (strIDs != null)
                        {
                            foreach (string id in strIDs)
                            {
                                if (isSysazoTemplate(rest, id))
                                {
                                    strTemplateID = id;
                                    break;

                                }
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                log.LogFile("Error : " + ex.Message.ToString());
            }
            return strTemplateID;
        }

        /// <summary>
        /// Get isSysazoTemplate
        /// </summary>
        /// <param name="rest"></param>
        /// <param name="strTempID"></param>
        /// <returns></returns>
        public bool isSysazoTemplate(Chilkat.Rest rest, string strTempID)
        {
            // Fetches one template's definition and returns true when the response text contains
            // "LAS Tag", the name CreateNewTemplate assigns.
            bool bSucess = false;
            Chilkat.JsonObject json = new Chilkat.JsonObject();
            json.UpdateString("template_id", strTempID);
            rest.AddHeader("Content-Type", "application/json");
           
            string strResponse = rest.FullRequestString("POST", "/2/file_properties/templates/get_for_user", json.Emit());

            // Contains is an ordinal, case-sensitive match anywhere in the text, and a null
            // response gives false.
            if(strResponse != null && strResponse.Contains("LAS Tag"))
            {
                bSucess = true;
            }

            return bSucess;

        }

        /// <summary>
        /// Release All resources
        /// </summary>
        public void Dispose()
        {
            // Releases the component, then forces a full collection and waits for finalizers; the
            // empty catch means Dispose never throws.
            try
            {
                Dispose(true);
                GC.SuppressFinalize(this);
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch
            {
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // A second call does nothing because of the flag; the component is released only when
            // disposing is true, as on the Dispose() path.
            if (!disposed)
            {
                if (disposing)
                {
                    component.Dispose();

                }

                disposed = true;

            }

        }


    }
}
