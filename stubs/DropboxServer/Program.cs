// Stand-in for the Dropbox API and content servers (api.dropboxapi.com and content.dropboxapi.com):
// a console HTTP server on 127.0.0.1 that serves one local folder as the Dropbox account.
// Files with the extension .paper (Dropbox Paper documents) are not downloadable
// (is_downloadable: false); they can only be exported, and their export is the file's own bytes
// (the file holds the exported markdown text).
using System;
using System.Globalization;
using System.IO;
using System.Threading;

namespace DropboxStandIn
{
    static class Program
    {
        // Arguments: FOLDER TOKEN PORT (PORT 0 picks a free local port). Runs until killed.
        static void Main(string[] args)
        {
            int port;
            if (args.Length != 3 || !int.TryParse(args[2], NumberStyles.None, CultureInfo.InvariantCulture, out port))
            {
                Console.Error.WriteLine("usage: DropboxServerStandIn FOLDER TOKEN PORT");
                Environment.Exit(2);
                return;
            }
            string folder = Path.GetFullPath(args[0]);
            DropboxServer server = new DropboxServer(folder, args[1], port);
            server.Start();
            Console.WriteLine("Dropbox stand-in serving " + folder + " on http://127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
