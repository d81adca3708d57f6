// The host's part, as the loader and the game do it: shared by the example and the tests, so both load stages the same way.
using System.Collections.Generic;
using System.Globalization;
using BriviTo.MiscNewtFixes;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace Example
{
    /// <summary>
    /// Collects what LoadStage builds: the stage's toggle group and every altar, in the order the
    /// layout lists them.
    /// </summary>
    public sealed class Stage
    {
        /// <summary>
        /// Set only by a stage line, which LoadStage needs, since after its loop it fills and
        /// activates this group.
        /// </summary>
        public SceneObjectToggleGroup Group;
        public readonly List<GameObject> Altars = new List<GameObject>();
    }

    public static class Host
    {
        /// <summary>The loader's part: the plugin on a GameObject of its own, so that its Awake runs.</summary>
        public static MiscNewtFixesPlugin LoadPlugin()
        {
            return new GameObject("BepInEx_Manager").AddComponent<MiscNewtFixesPlugin>();
        }

        /// <summary>The game's part: loads the stage of a layout (see README.md), then wakes its toggle group, which picks.</summary>
        public static Stage LoadStage(IEnumerable<string> layout)
        {
            var stage = new Stage();
            var lists = new List<GameObjectToggleGroup>();
            var objects = new List<List<GameObject>>();

            // Each line is one command: the first word picks it and the rest are its fields, split
            // on single spaces.
            foreach (string raw in layout)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;

                string[] words = line.Split(' ');
                switch (words[0])
                {
                    case "stage":
                        // A line such as "stage blackbeach 42" gives the scene name and then the
                        // run seed, parsed as an unsigned 64-bit number.
                        SceneManager.LoadScene(words[1]);
                        Run.instance = new Run { seed = ulong.Parse(words[2]) };
                        SceneCatalog.mostRecentSceneDef = new SceneDef { cachedName = words[1] };
                        var groupObject = new GameObject("SceneObjectToggleGroup");
                        // The group's object stays inactive so that its Awake, and the pick it
                        // makes, waits until the toggle lists are attached below.
                        groupObject.SetActive(false);
                        stage.Group = groupObject.AddComponent<SceneObjectToggleGroup>();
                        break;
                    case "piece":
                        Transform parent = null;
                        GameObject piece = null;
                        // The rest of the line is a slash-separated path kept whole, spaces
                        // included: "A/B" makes B a child of A, and only the last object gets the
                        // collider.
                        foreach (string segment in line.Substring("piece ".Length).Split('/'))
                        {
                            piece = new GameObject(segment);
                            if (parent != null) piece.transform.parent = parent;
                            parent = piece.transform;
                        }
                        piece.AddComponent<Collider>();
                        break;
                    case "list":
                        // Opens a new list with its minimum and maximum; altar and object lines
                        // join the latest list, so a list line must come before them.
                        lists.Add(new GameObjectToggleGroup { minEnabled = int.Parse(words[1]), maxEnabled = int.Parse(words[2]) });
                        objects.Add(new List<GameObject>());
                        break;
                    case "altar":
                        var altar = new GameObject("NewtAltar");
                        // Invariant culture makes "-269" or "1.5" parse the same on any locale.
                        altar.transform.position = new Vector3(Number(words[1]), Number(words[2]), Number(words[3]));
                        altar.AddComponent<PortalStatueBehavior>().portalType = PortalStatueBehavior.PortalType.Shop;
                        stage.Altars.Add(altar);
                        objects[objects.Count - 1].Add(altar);
                        break;
                    case "object":
                        objects[objects.Count - 1].Add(new GameObject(line.Substring("object ".Length)));
                        break;
                }
            }

            var toggleGroups = lists.ToArray();
            // lists and objects grow together, one entry each per list line, so index i pairs a
            // list with its members.
            for (int i = 0; i < toggleGroups.Length; i++) toggleGroups[i].objects = objects[i].ToArray();
            stage.Group.toggleGroups = toggleGroups;
            // Activating runs the group's Awake now that its lists are set.
            stage.Group.gameObject.SetActive(true);
            return stage;
        }

        /// <summary>The server's scene change, which the toggle groups and the plugin's patch answer.</summary>
        public static void ChangeScene()
        {
            // Uses the name the last stage line stored, so LoadStage must have run first.
            NetworkServer.RaiseSceneChanged(SceneCatalog.mostRecentSceneDef.cachedName);
        }

        static float Number(string text)
        {
            return float.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
