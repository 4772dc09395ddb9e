// Stand-in for the Dropbox .NET SDK's file routes and types (the SDK is not served here): only what
// DDCDropBox calls.
using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Dropbox.Api.Files
{
    public class FilesUserRoutes
    {
        private readonly DropboxClient client;

        internal FilesUserRoutes(DropboxClient client)
        {
            this.client = client;
        }

        public async Task<Metadata> GetMetadataAsync(string path)
        {
            byte[] answer = await client.Post("/2/files/get_metadata", new { path = path }, false).ConfigureAwait(false);
            JObject json = JObject.Parse(System.Text.Encoding.UTF8.GetString(answer));
            if ((string)json[".tag"] == "file")
            {
                return new FileMetadata { PathLower = (string)json["path_lower"], IsDownloadable = (bool?)json["is_downloadable"] ?? true };
            }
            // A folder gives a plain Metadata here, where the SDK returns a FolderMetadata; either
            // way AsFile is null for it.
            return new Metadata { PathLower = (string)json["path_lower"] };
        }

        public async Task<DownloadResponse> DownloadAsync(string path)
        {
            byte[] answer = await client.Post("/2/files/download", new { path = path }, true).ConfigureAwait(false);
            return new DownloadResponse(answer);
        }

        public async Task<DownloadResponse> ExportAsync(string path)
        {
            byte[] answer = await client.Post("/2/files/export", new { path = path }, true).ConfigureAwait(false);
            return new DownloadResponse(answer);
        }
    }

    public class Metadata
    {
        public string PathLower { get; internal set; }

        public FileMetadata AsFile
        {
            get { return this as FileMetadata; }
        }
    }

    public class FileMetadata : Metadata
    {
        public bool IsDownloadable { get; internal set; }
    }

    /// <summary>
    /// A downloaded or exported file. It holds the bytes already received, so its content task is
    /// complete when handed out.
    /// </summary>
    public class DownloadResponse : IDisposable
    {
        private readonly byte[] content;

        internal DownloadResponse(byte[] content)
        {
            this.content = content;
        }

        public Task<Stream> GetContentAsStreamAsync()
        {
            return Task.FromResult<Stream>(new MemoryStream(content, false));
        }

        /// <summary>
        /// Does nothing here, while the SDK's response releases its HTTP response when disposed.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
