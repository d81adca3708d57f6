// Plain stand-in for the game's types that the plugin reads and patches: only what the plugin and the example call.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>Picks, on the server, which objects of each list stand in the stage; shows the picks once the server changed scene.</summary>
    public class SceneObjectToggleGroup : NetworkBehaviour
    {
        public GameObjectToggleGroup[] toggleGroups;

        /// <summary>One flag per object, counted across all lists in order.</summary>
        private bool[] activations;

        /// <summary>Per list, a random count between minEnabled and maxEnabled of distinct objects, seeded from the run's seed.</summary>
        private void Awake()
        {
            if (!NetworkServer.active) return;

            var rng = new System.Random(unchecked((int)Run.instance.seed));
            int total = 0;
            foreach (var list in toggleGroups) total += list.objects.Length;
            activations = new bool[total];

            int first = 0;
            foreach (var list in toggleGroups)
            {
                var free = new List<int>();
                for (int i = 0; i < list.objects.Length; i++) free.Add(first + i);

                for (int count = Math.Min(rng.Next(list.minEnabled, list.maxEnabled + 1), free.Count); count > 0; count--)
                {
                    int pick = rng.Next(free.Count);
                    activations[free[pick]] = true;
                    free.RemoveAt(pick);
                }
                first += list.objects.Length;
            }
        }

        private void OnServerSceneChanged(string sceneName)
        {
            ApplyActivations();
        }

        private void ApplyActivations()
        {
            int flat = 0;
            foreach (var list in toggleGroups)
                foreach (var obj in list.objects)
                    obj.SetActive(activations[flat++]);
        }
    }

    public struct GameObjectToggleGroup
    {
        public GameObject[] objects;
        public int minEnabled;
        public int maxEnabled;
    }

    public class PortalStatueBehavior : MonoBehaviour
    {
        public PortalType portalType;

        public enum PortalType
        {
            Shop,
            Other,
        }
    }

    public static class SceneCatalog
    {
        public static SceneDef mostRecentSceneDef;
    }

    public class SceneDef
    {
        public string cachedName;
    }

    public class Run
    {
        public static Run instance;

        public ulong seed;
        public int stageClearCount;
    }
}
