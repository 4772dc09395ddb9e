/*
 * Declares an empty public class DropBoxData in the DDCDropBox namespace.
 */
using System.Net.Sockets;
using Dropbox.Api;
using Chilkat;
using System.Dynamic;
using Dropbox.Api.Files;

namespace DDCDropBox
{
    public class DropBoxData
    {
    }
}
