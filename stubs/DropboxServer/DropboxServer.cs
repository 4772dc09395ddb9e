// Stand-in for the Dropbox API and content servers (api.dropboxapi.com and content.dropboxapi.com):
// an HTTP server on 127.0.0.1 that serves one local folder as the Dropbox account, answering the
// HTTP API v2 endpoints the client code calls. Templates and property groups live in memory only.
// Files with the extension .paper (Dropbox Paper documents) are not downloadable
// (is_downloadable: false); they can only be exported, and their export is the file's own bytes
// (the file holds the exported markdown text).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DropboxStandIn
{
    public sealed class DropboxServer : IDisposable
    {
        private sealed class Template { public string Name, Description; public JArray Fields; }

        private sealed class PropertyGroup
        {
            public string TemplateId;
            public List<KeyValuePair<string, string>> Fields = new List<KeyValuePair<string, string>>();
        }

        // A path of the account resolved against the folder; Display is "" for the root, else "/A/b.txt".
        private sealed class Entry
        {
            public string FullPath, Display;
            public bool IsFolder;
            public string Lower { get { return Display.ToLowerInvariant(); } }
        }

        private readonly string root;
        private readonly string accessToken;
        private readonly bool pickPort;
        private readonly object sync = new object();
        private readonly List<string> templateOrder = new List<string>();
        private readonly Dictionary<string, Template> templates = new Dictionary<string, Template>();
        private readonly Dictionary<string, List<PropertyGroup>> groups = new Dictionary<string, List<PropertyGroup>>();
        private readonly Random random = new Random();
        private HttpListener listener;
        private Thread thread;

        public DropboxServer(string rootFolder, string accessToken, int port)
        {
            root = Path.GetFullPath(rootFolder);
            this.accessToken = accessToken;
            pickPort = port == 0;
            Port = pickPort ? FreePort() : port;
        }

        public int Port { get; private set; }

        // The most entries one list_folder or list_folder/continue answer holds; the rest follow by cursor.
        public int PageSize { get; set; } = 2000;

        public void Start()
        {
            for (int attempt = 0; ; attempt++)
            {
                listener = new HttpListener();
                listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
                try
                {
                    listener.Start();
                    break;
                }
                catch (HttpListenerException)
                {
                    if (!pickPort || attempt >= 5) throw;
                    Port = FreePort();
                }
            }
            thread = new Thread(Listen) { IsBackground = true, Name = "Dropbox stand-in" };
            thread.Start();
        }

        public void Dispose()
        {
            HttpListener l = listener;
            listener = null;
            if (l == null) return;
            try { l.Stop(); l.Close(); } catch (Exception) { }
        }

        private static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void Listen()
        {
            HttpListener l = listener;
            while (l != null && l.IsListening)
            {
                HttpListenerContext context;
                try { context = l.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            try { Route(context); }
            catch (Exception ex)
            {
                try { Text(context, 500, "Internal error in the Dropbox stand-in: " + ex.Message); } catch (Exception) { }
            }
        }

        private void Route(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string endpoint = request.Url.AbsolutePath;
            Func<HttpListenerContext, JObject, bool> handler;
            switch (endpoint)
            {
                case "/2/files/list_folder": handler = ListFolder; break;
                case "/2/files/list_folder/continue": handler = ListFolder; break;
                case "/2/files/get_metadata": handler = GetMetadata; break;
                case "/2/files/download": handler = (c, a) => Download(c, a, false); break;
                case "/2/files/export": handler = (c, a) => Download(c, a, true); break;
                case "/2/file_properties/templates/add_for_user": handler = AddTemplate; break;
                case "/2/file_properties/templates/list_for_user": handler = ListTemplates; break;
                case "/2/file_properties/templates/get_for_user": handler = GetTemplate; break;
                case "/2/files/properties/add": handler = AddProperties; break;
                case "/2/file_properties/properties/update": handler = UpdateProperties; break;
                default: Text(context, 400, "Unknown API function"); return;
            }
            if (request.Headers["Authorization"] != "Bearer " + accessToken)
            {
                Json(context, 401, Error("invalid_access_token/...", new JObject { { ".tag", "invalid_access_token" } }));
                return;
            }

            bool content = endpoint == "/2/files/download" || endpoint == "/2/files/export";
            string argText;
            if (content)
            {
                argText = request.Headers["Dropbox-API-Arg"];
                if (string.IsNullOrEmpty(argText))
                {
                    Text(context, 400, "Error in call to API function \"" + endpoint.Substring(3) + "\": Missing header \"Dropbox-API-Arg\"");
                    return;
                }
            }
            else
            {
                using (StreamReader reader = new StreamReader(request.InputStream, new UTF8Encoding(false)))
                    argText = reader.ReadToEnd();
                // A JSON argument must come with a JSON Content-Type; an empty body needs none.
                string type = request.ContentType ?? "";
                if (argText.Length > 0 && type.Split(';')[0].Trim() != "application/json")
                {
                    Text(context, 400, "Error in call to API function \"" + endpoint.Substring(3) + "\": Bad HTTP \"Content-Type\" header: \"" + type + "\".  Expecting one of \"application/json\", \"application/json; charset=utf-8\".");
                    return;
                }
            }

            JObject arg;
            try
            {
                arg = string.IsNullOrWhiteSpace(argText) ? new JObject() : ParseObject(argText);
            }
            catch (JsonException)
            {
                Text(context, 400, "Error in call to API function \"" + endpoint.Substring(3) + "\": could not decode input as JSON");
                return;
            }
            handler(context, arg);
        }

        // ---- files ----

        // list_folder, or list_folder/continue with a cursor "cursor:<offset>:<folder>" from an earlier page.
        private bool ListFolder(HttpListenerContext context, JObject arg)
        {
            int offset = 0;
            // A cursor here is only an offset into the folder's current sorted listing, so entries
            // added or removed between pages shift what later pages hold. Dropbox's cursors
            // continue from a fixed point and report later changes. The recursive and limit
            // arguments are ignored here.
            string[] cursor = ((string)arg["cursor"] ?? "").Split(new[] { ':' }, 3);
            if (arg["cursor"] != null && (cursor.Length < 3 || !int.TryParse(cursor[1], out offset)))
                return Text(context, 400, "Error in call to API function \"files/list_folder/continue\": Invalid \"cursor\" parameter");
            if (arg["cursor"] != null) arg = new JObject { { "path", cursor[2] } };
            Entry folder = Resolve(context, arg);
            if (folder == null) return false;
            if (!folder.IsFolder) return Json(context, 409, PathError("not_folder"));
            JArray entries = new JArray();
            List<string> names = Directory.GetFileSystemEntries(folder.FullPath)
                .Select(Path.GetFileName)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ThenBy(n => n, StringComparer.Ordinal).ToList();
            foreach (string name in names.Skip(offset).Take(PageSize))
            {
                string full = Path.Combine(folder.FullPath, name);
                entries.Add(Metadata(new Entry { FullPath = full, Display = folder.Display + "/" + name, IsFolder = Directory.Exists(full) }));
            }
            int next = Math.Min(offset + PageSize, names.Count);
            return Json(context, 200, new JObject { { "entries", entries }, { "cursor", "cursor:" + next + ":" + folder.Lower }, { "has_more", next < names.Count } });
        }

        private bool GetMetadata(HttpListenerContext context, JObject arg)
        {
            Entry entry = Resolve(context, arg);
            if (entry == null) return false;
            JObject metadata = Metadata(entry);
            JObject include = arg["include_property_groups"] as JObject;
            if (!entry.IsFolder && include != null)
            {
                HashSet<string> wanted = new HashSet<string>();
                JArray filter = include["filter_some"] as JArray;
                if (filter != null)
                    foreach (JToken id in filter) wanted.Add((string)id);
                JArray result = new JArray();
                lock (sync)
                {
                    List<PropertyGroup> list;
                    if (groups.TryGetValue(entry.Lower, out list))
                        foreach (PropertyGroup group in list.Where(g => wanted.Contains(g.TemplateId)))
                            result.Add(GroupJson(group));
                }
                metadata["property_groups"] = result;
            }
            return Json(context, 200, metadata);
        }

        private bool Download(HttpListenerContext context, JObject arg, bool export)
        {
            Entry entry = Resolve(context, arg);
            if (entry == null) return false;
            if (entry.IsFolder) return Json(context, 409, PathError("not_file"));
            bool downloadable = IsDownloadable(entry.FullPath);
            if (!export && !downloadable)
                return Json(context, 409, Error("unsupported_file/...", new JObject { { ".tag", "unsupported_file" } }));
            if (export && downloadable)
                return Json(context, 409, Error("non_exportable/...", new JObject { { ".tag", "non_exportable" } }));

            byte[] bytes = File.ReadAllBytes(entry.FullPath);
            JObject metadata = Metadata(entry);
            JObject result = metadata;
            if (export)
            {
                string hash;
                using (SHA256 sha = SHA256.Create()) hash = Hex(sha.ComputeHash(bytes));
                JObject exportMetadata = new JObject
                {
                    { "name", Path.GetFileNameWithoutExtension(entry.FullPath) + ".md" },
                    { "size", bytes.Length },
                    { "export_hash", hash }
                };
                result = new JObject { { "export_metadata", exportMetadata }, { "file_metadata", metadata } };
            }
            context.Response.AddHeader("Dropbox-API-Result", AsciiJson(result));
            return Send(context, 200, "application/octet-stream", bytes);
        }

        // ---- file properties ----

        private bool AddTemplate(HttpListenerContext context, JObject arg)
        {
            string id;
            lock (sync)
            {
                do
                {
                    const string chars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
                    StringBuilder sb = new StringBuilder("ptid:");
                    for (int i = 0; i < 23; i++) sb.Append(chars[random.Next(chars.Length)]);
                    id = sb.ToString();
                } while (templates.ContainsKey(id));
                // Any name, description and field list is stored as given, without the checks
                // Dropbox applies to templates. GetTemplate fills in a missing field type only
                // when the template is read back.
                templates[id] = new Template
                {
                    Name = (string)arg["name"] ?? "",
                    Description = (string)arg["description"] ?? "",
                    Fields = arg["fields"] as JArray ?? new JArray()
                };
                templateOrder.Add(id);
            }
            return Send(context, 200, "application/json", Encoding.UTF8.GetBytes("{\"template_id\": \"" + id + "\"}"));
        }

        private bool ListTemplates(HttpListenerContext context, JObject arg)
        {
            JArray ids;
            lock (sync) ids = new JArray(templateOrder.ToArray());
            return Json(context, 200, new JObject { { "template_ids", ids } });
        }

        private bool GetTemplate(HttpListenerContext context, JObject arg)
        {
            string id = (string)arg["template_id"];
            Template template = null;
            lock (sync)
            {
                if (id != null) templates.TryGetValue(id, out template);
            }
            if (template == null) return Json(context, 409, TemplateNotFound(id));
            JArray fields = new JArray();
            foreach (JToken field in template.Fields)
            {
                JToken type = field["type"];
                fields.Add(new JObject
                {
                    { "name", (string)field["name"] },
                    { "description", (string)field["description"] ?? "" },
                    { "type", type is JObject ? type.DeepClone() : new JObject { { ".tag", type == null ? "string" : (string)type } } }
                });
            }
            return Json(context, 200, new JObject { { "name", template.Name }, { "description", template.Description }, { "fields", fields } });
        }

        private bool AddProperties(HttpListenerContext context, JObject arg)
        {
            Entry entry = Resolve(context, arg);
            if (entry == null) return false;
            List<PropertyGroup> added = new List<PropertyGroup>();
            foreach (JToken g in arg["property_groups"] as JArray ?? new JArray())
            {
                PropertyGroup group = new PropertyGroup { TemplateId = (string)g["template_id"] };
                foreach (JToken f in g["fields"] as JArray ?? new JArray())
                    group.Fields.Add(new KeyValuePair<string, string>((string)f["name"], (string)f["value"]));
                added.Add(group);
            }
            JObject error = null;
            lock (sync)
            {
                List<PropertyGroup> list;
                if (!groups.TryGetValue(entry.Lower, out list)) list = new List<PropertyGroup>();
                for (int i = 0; i < added.Count && error == null; i++)
                {
                    string id = added[i].TemplateId;
                    if (id == null || !templates.ContainsKey(id))
                        error = TemplateNotFound(id);
                    else if (list.Any(g => g.TemplateId == id) || added.Take(i).Any(g => g.TemplateId == id))
                        error = Error("property_group_already_exists/...", new JObject { { ".tag", "property_group_already_exists" } });
                    else if (!Fits(id, added[i].Fields.Select(f => f.Key)))
                        error = DoesNotFitTemplate();
                }
                if (error == null)
                {
                    list.AddRange(added);
                    groups[entry.Lower] = list;
                }
            }
            if (error != null) return Json(context, 409, error);
            return Send(context, 200, "application/json", Encoding.UTF8.GetBytes("null"));
        }

        private bool UpdateProperties(HttpListenerContext context, JObject arg)
        {
            Entry entry = Resolve(context, arg);
            if (entry == null) return false;
            JArray updates = arg["update_property_groups"] as JArray ?? new JArray();
            bool fits;
            lock (sync) fits = updates.All(u => Fits((string)u["template_id"], (u["add_or_update_fields"] as JArray ?? new JArray()).Select(f => (string)f["name"])));
            if (!fits) return Json(context, 409, DoesNotFitTemplate());
            bool found = true;
            lock (sync)
            {
                List<PropertyGroup> list;
                groups.TryGetValue(entry.Lower, out list);
                List<PropertyGroup> targets = new List<PropertyGroup>();
                foreach (JToken update in updates)
                {
                    string id = (string)update["template_id"];
                    PropertyGroup group = list == null ? null : list.FirstOrDefault(g => g.TemplateId == id);
                    if (group == null) found = false; else targets.Add(group);
                }
                if (!found) targets.Clear();
                for (int i = 0; i < targets.Count; i++)
                {
                    List<KeyValuePair<string, string>> fields = targets[i].Fields;
                    foreach (JToken f in updates[i]["add_or_update_fields"] as JArray ?? new JArray())
                    {
                        KeyValuePair<string, string> field = new KeyValuePair<string, string>((string)f["name"], (string)f["value"]);
                        int at = fields.FindIndex(x => x.Key == field.Key);
                        if (at >= 0) fields[at] = field; else fields.Add(field);
                    }
                    foreach (JToken name in updates[i]["remove_fields"] as JArray ?? new JArray())
                        fields.RemoveAll(x => x.Key == (string)name);
                }
            }
            if (!found)
                return Json(context, 409, Error("property_group_lookup/property_group_not_found/...", new JObject
                {
                    { ".tag", "property_group_lookup" },
                    { "property_group_lookup", new JObject { { ".tag", "property_group_not_found" } } }
                }));
            return Send(context, 200, "application/json", Encoding.UTF8.GetBytes("null"));
        }

        // Whether the template (when known) defines every field name given, as Dropbox requires.
        private bool Fits(string templateId, IEnumerable<string> names)
        {
            Template template;
            return templateId == null || !templates.TryGetValue(templateId, out template)
                || names.All(n => template.Fields.Any(t => (string)t["name"] == n));
        }

        private static JObject DoesNotFitTemplate()
        {
            return Error("does_not_fit_template/...", new JObject { { ".tag", "does_not_fit_template" } });
        }

        // ---- helpers ----

        // Resolves arg.path case-insensitively; on failure answers the request and returns null.
        private Entry Resolve(HttpListenerContext context, JObject arg)
        {
            string path = (string)arg["path"] ?? "";
            Entry entry = new Entry { FullPath = root, Display = "", IsFolder = true };
            // The path is only split on slashes, so "/" and paths with doubled or trailing slashes
            // resolve here, while Dropbox wants "" for the root and rejects such paths. An "id:"
            // or "rev:" path is looked up as a plain name and so answers not_found.
            foreach (string segment in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string match = null;
                if (entry.IsFolder)
                {
                    string[] names = Directory.GetFileSystemEntries(entry.FullPath).Select(Path.GetFileName).ToArray();
                    match = names.FirstOrDefault(n => n == segment)
                        ?? names.FirstOrDefault(n => string.Equals(n, segment, StringComparison.OrdinalIgnoreCase));
                }
                if (match == null)
                {
                    Json(context, 409, PathError("not_found"));
                    return null;
                }
                string full = Path.Combine(entry.FullPath, match);
                entry = new Entry { FullPath = full, Display = entry.Display + "/" + match, IsFolder = Directory.Exists(full) };
            }
            return entry;
        }

        private static bool IsDownloadable(string fullPath)
        {
            return !string.Equals(Path.GetExtension(fullPath), ".paper", StringComparison.OrdinalIgnoreCase);
        }

        private static JObject Metadata(Entry entry)
        {
            string name = entry.Display.Length == 0 ? "" : Path.GetFileName(entry.FullPath);
            string lower = entry.Lower;
            // The id is a hash of the lowercased path, so renaming or moving an entry gives it a
            // new id, whereas Dropbox keeps an entry's id across moves.
            string id = "id:" + Hex(Sha1(lower)).Substring(0, 22);
            if (entry.IsFolder)
                return new JObject
                {
                    { ".tag", "folder" }, { "name", name }, { "id", id },
                    { "path_lower", lower }, { "path_display", entry.Display }
                };
            FileInfo info = new FileInfo(entry.FullPath);
            // Both client_modified and server_modified take the file's last write time, while in
            // Dropbox client_modified is the time the uploading client supplied.
            string modified = info.LastWriteTimeUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
            string rev = Hex(Sha1(lower + "|" + info.LastWriteTimeUtc.Ticks + "|" + info.Length)).Substring(0, 16);
            return new JObject
            {
                { ".tag", "file" }, { "name", name }, { "id", id },
                { "client_modified", modified }, { "server_modified", modified },
                { "rev", rev }, { "size", info.Length },
                { "path_lower", lower }, { "path_display", entry.Display },
                { "is_downloadable", IsDownloadable(entry.FullPath) }
            };
        }

        private static JObject GroupJson(PropertyGroup group)
        {
            JArray fields = new JArray();
            foreach (KeyValuePair<string, string> field in group.Fields)
                fields.Add(new JObject { { "name", field.Key }, { "value", field.Value } });
            return new JObject { { "template_id", group.TemplateId }, { "fields", fields } };
        }

        private static JObject Error(string summary, JObject error)
        {
            return new JObject { { "error_summary", summary }, { "error", error } };
        }

        private static JObject PathError(string tag)
        {
            return Error("path/" + tag + "/...", new JObject { { ".tag", "path" }, { "path", new JObject { { ".tag", tag } } } });
        }

        private static JObject TemplateNotFound(string id)
        {
            return Error("template_not_found/...", new JObject { { ".tag", "template_not_found" }, { "template_not_found", id } });
        }

        private static JObject ParseObject(string text)
        {
            using (JsonTextReader reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
            {
                JObject result = JObject.Load(reader);
                if (reader.Read() && reader.TokenType != JsonToken.Comment) throw new JsonReaderException("Additional text after the JSON object.");
                return result;
            }
        }

        // JSON with non-ASCII characters escaped, as Dropbox writes it into HTTP headers.
        private static string AsciiJson(JToken token)
        {
            StringWriter writer = new StringWriter(CultureInfo.InvariantCulture);
            using (JsonTextWriter json = new JsonTextWriter(writer) { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii })
                token.WriteTo(json);
            return writer.ToString();
        }

        private static byte[] Sha1(string text)
        {
            using (SHA1 sha = SHA1.Create()) return sha.ComputeHash(Encoding.UTF8.GetBytes(text));
        }

        private static string Hex(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        private static bool Json(HttpListenerContext context, int status, JToken body)
        {
            return Send(context, status, "application/json", Encoding.UTF8.GetBytes(body.ToString(Formatting.None)));
        }

        private static bool Text(HttpListenerContext context, int status, string text)
        {
            return Send(context, status, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(text));
        }

        private static bool Send(HttpListenerContext context, int status, string contentType, byte[] body)
        {
            HttpListenerResponse response = context.Response;
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.OutputStream.Close();
            response.Close();
            return status == 200;
        }
    }
}
