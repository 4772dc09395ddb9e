// Does the host program's part: creates the library's classes and calls what the host calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using DDCDropBox;
using DDCDropBox.Controller;
using XMLManager;

static class Program
{
    static int Main(string[] args)
    {
        string command = args.Length > 1 ? args[0] : string.Empty;
        switch (command)
        {
            case "scan":
                foreach (Profile profile in Load<List<Profile>>(args[1]))
                {
                    DDCDropBoxMain main = new DDCDropBoxMain();
                    Console.WriteLine("StartDropBoxClassification(" + profile.Name + "): " + main.StartDropBoxClassification(profile));
                    Console.WriteLine("strErrorString: " + main.strErrorString);
                }
                Console.WriteLine("Log: " + Path.Combine(Path.GetDirectoryName(typeof(DDCDropBoxMain).Assembly.Location), "Logs"));
                return 0;
            case "validate":
                string error = string.Empty;
                Console.WriteLine("ValidateDropBoxApp: " + new DDCDropBoxMain().ValidateDropBoxApp(args[1], ref error) + " " + error);
                return 0;
            case "template":
                Console.WriteLine("GetTemplateIDForClassification: '" + new DDCDropBoxMain().GetTemplateIDForClassification(args[1]) + "'");
                return 0;
            case "users":
                Console.WriteLine("GetUsersCount: " + new DDCDropBoxMain().GetUsersCount(args[1]));
                return 0;
            case "reclassify":
            case "declassify":
                Lazy<List<Profile>> profiles = new Lazy<List<Profile>>(() => Load<List<Profile>>(args[1]));
                List<DropBoxDeclassification> requests = Load<List<DropBoxDeclassification>>(args[2]);
                DropBoxREDEClassification rede = new DropBoxREDEClassification();
                if (command == "reclassify")
                {
                    rede.ClassifySelectedDropbox(requests, profiles);
                }
                else
                {
                    rede.DeClassifyODDropBox(requests, profiles);
                }
                Console.WriteLine(command + " done for " + requests.Count + " item(s)");
                return 0;
            case "insert":
                DropBoxSQLInsertion insertion = new DropBoxSQLInsertion();
                Thread.Sleep(int.Parse(args[1]) * 1000);
                insertion.StopSQLInsertion();
                Console.WriteLine("SQL insertion stopped; log: " + Path.Combine(Path.GetDirectoryName(typeof(DDCDropBoxMain).Assembly.Location), "Logs", "DropBoxLog_DropboxDB.txt"));
                return 0;
            default:
                Console.WriteLine("usage: scan PROFILES.xml | validate TOKEN | template TOKEN | users TOKEN | reclassify PROFILES.xml REQUESTS.xml | declassify PROFILES.xml REQUESTS.xml | insert SECONDS");
                return 1;
        }
    }

    static T Load<T>(string path)
    {
        using (StreamReader reader = new StreamReader(path))
        {
            return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }
    }
}
