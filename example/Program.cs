// Loads the plugin as the loader would, makes the host the server, loads the stage of the layout file named on
// the command line, raises the server's scene change and prints each altar, in file order, on or off.
using System;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace Example
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- <layout file>");
                return 2;
            }

            Host.LoadPlugin();
            NetworkServer.active = true;
            Stage stage = Host.LoadStage(File.ReadAllLines(args[0]));
            Host.ChangeScene();

            foreach (GameObject altar in stage.Altars)
            {
                Vector3 at = altar.transform.position;
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "altar {0} {1} {2} {3}", at.x, at.y, at.z, altar.activeSelf ? "on" : "off"));
            }
            return 0;
        }
    }
}
