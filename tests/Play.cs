using System;
using System.IO;
using System.Linq;
using BriviTo.MiscNewtFixes;
using Example;
using UnityEngine.Networking;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The plugin loaded once, as the example loads it (its patches are global), and stages loaded through the example's code.</summary>
    static class Play
    {
        public const string RoostBridge = "piece GAMEPLAY SPACE/Terrain/blackbeachIslandBridge\n";
        public static readonly MiscNewtFixesPlugin Plugin;
        public static readonly string LoadLog;
        static StringWriter log;

        static Play()
        {
            Console.SetOut(log = new StringWriter());
            Plugin = Host.LoadPlugin();
            LoadLog = log.ToString();
        }

        /// <summary>What was logged since the last stage was loaded.</summary>
        public static string Log { get { return log.ToString(); } }

        /// <summary>Loads the layout, with the seed in place of {0}, the host being the server or a client.</summary>
        public static Stage Load(string layout, int seed = 1, bool server = true)
        {
            NetworkServer.active = server;
            Console.SetOut(log = new StringWriter());
            return Host.LoadStage(string.Format(layout, seed).Split('\n'));
        }

        public static Stage Run(string layout)
        {
            Stage stage = Load(layout);
            Host.ChangeScene();
            return stage;
        }

        public static bool[] On(Stage stage)
        {
            return stage.Altars.Select(altar => altar.activeSelf).ToArray();
        }

        /// <summary>Runs the layout at seeds 1 to 8; counts the seeds whose first altar ends on, and those whose log says an altar moved.</summary>
        public static (int firstOn, int moves) OverSeeds(string layout, Action<Stage> beforeChange = null, Action<Stage> afterChange = null)
        {
            int firstOn = 0, moves = 0;
            for (int seed = 1; seed <= 8; seed++)
            {
                Stage stage = Load(layout, seed);
                beforeChange?.Invoke(stage);
                Host.ChangeScene();
                afterChange?.Invoke(stage);
                if (stage.Altars[0].activeSelf) firstOn++;
                if (Log.Contains("), moved it.")) moves++;
            }
            return (firstOn, moves);
        }
    }
}
