/*
 * Adjusts where Newt Altars appear on certain stages after the game's scene object toggle groups
 * have chosen which objects to enable. On the server, a Harmony prefix on the toggle group's Awake
 * raises the minimum on Distant Roost lists that contain an altar, and a postfix on
 * OnServerSceneChanged calls NewtFixer.Run. Run reads each group's private activations array by
 * reflection and finds the altar slots. It marks a slot as blocked when a configured door is
 * present or a configured bridge is absent near it, moves active altars off blocked slots within
 * the same list, then tops up Scorched Acres to a minimum. Each changed group is reapplied and
 * marked dirty so the new state reaches clients.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace BriviTo.MiscNewtFixes
{
    /// <summary>
    /// BepInEx entry point: binds the config entries and installs the two Harmony patches once when
    /// the plugin loads.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    public class MiscNewtFixesPlugin : BaseUnityPlugin
    {
        public const string GUID = "BriviTo.MiscNewtFixes";
        public const string NAME = "MiscNewtFixes";
        public const string VERSION = "1.0.0";

        /// <summary>
        /// Set first in Awake so the patches and NewtFixer can log through the plugin's logger.
        /// </summary>
        internal static ManualLogSource Log;

        internal static ConfigEntry<bool> CfgFixDistantRoost;
        internal static ConfigEntry<bool> CfgScorchedAcresMinimum;

        /// <summary>
        /// The numeric prefixes order the sections in the config file, and the separate Door and
        /// Bridge sections keep the two Distant Roost entries, which share a key, apart.
        /// </summary>
        internal const string GeneralSection = "1. General Fixes";
        internal const string DoorSection = "2. Door Fixes";
        internal const string BridgeSection = "3. Bridge Fixes";

        void Awake()
        {
            Log = Logger;

            CfgFixDistantRoost = Config.Bind(GeneralSection, "Fix Distant Roost Newt Spawn", true,
                "\"Fixes\" the newt spawns on Distant Roost by increasing the minimum amount of Newt Alter spawns to 1. " +
                "Note that in vanilla, Distant Roost is seemingly the only map that is intended to have 0-1 newt alter spawns.");

            CfgScorchedAcresMinimum = Config.Bind(GeneralSection, "Scorched Acres Minimum Newt Spawns", true,
                "Scorched acres can spawn 0-2 newt alters, but an extra 3rd is always guaranteed. Increasing the minimum spawned to 2 fixes an issue " +
                "in this mod where, when the bridge to one of the newt alters is cut off, another newt alter can still spawn. " +
                "(I highly suggest keeping this on, unless you turn off the bridge fix for this stage.)");

            // Binds one toggle per blocked spot; Run reads each spot's Enabled entry, so this has
            // to happen before any scene change.
            NewtFixer.BindConfig(Config);

            // Patches only the two listed classes rather than scanning the whole assembly.
            var harmony = new Harmony(GUID);
            harmony.PatchAll(typeof(ToggleGroupAppliedPatch));
            harmony.PatchAll(typeof(DistantRoostMinimumPatch));

            Log.LogInfo(NAME + " " + VERSION + " loaded.");
        }
    }

    /// <summary>
    /// Runs the Newt Altar check on the server after the toggle groups have handled the scene change.
    /// </summary>
    [HarmonyPatch(typeof(SceneObjectToggleGroup), "OnServerSceneChanged")]
    static class ToggleGroupAppliedPatch
    {
        static void Postfix()
        {
            // Only the server decides activations; clients receive them through the dirty bit set
            // in Apply.
            if (!NetworkServer.active) return;

            // Any exception is logged and swallowed so a failed check never interrupts the scene
            // change.
            try
            {
                NewtFixer.Run();
            }
            catch (Exception e)
            {
                MiscNewtFixesPlugin.Log.LogError("Newt Altar check failed: " + e);
            }
        }
    }

    /// <summary>
    /// Forces a minimum of 1 newt alter on Distant Roost. Runs before the toggle group's Awake,
    /// so the raised minimum is used when the group picks its objects.
    /// </summary>
    [HarmonyPatch(typeof(SceneObjectToggleGroup), "Awake")]
    static class DistantRoostMinimumPatch
    {
        /// <summary>
        /// Only the main Distant Roost scene; the variant scene has a different name and is left
        /// alone here.
        /// </summary>
        const string DistantRoost = "blackbeach";

        static void Prefix(SceneObjectToggleGroup __instance)
        {
            if (!MiscNewtFixesPlugin.CfgFixDistantRoost.Value || !NetworkServer.active) return;

            if (__instance.gameObject.scene.name != DistantRoost || __instance.toggleGroups == null) return;

            try
            {
                for (int i = 0; i < __instance.toggleGroups.Length; i++)
                {
                    GameObjectToggleGroup group = __instance.toggleGroups[i];
                    // Skip lists that already require an object, that can never enable one (max
                    // below 1), or that hold no Newt Altar. Example: a list with min 0, max 1 and
                    // an altar becomes min 1, so exactly one of its objects is enabled.
                    if (group.minEnabled >= 1 || group.maxEnabled < 1 || !HasNewtAltar(group.objects))
                        continue;

                    // Written through the array element so the change lands on the stored entry
                    // whether the element type is a value or a reference type.
                    __instance.toggleGroups[i].minEnabled = 1;
                }
            }
            catch (Exception e)
            {
                MiscNewtFixesPlugin.Log.LogError("Distant Roost Newt fix failed: " + e);
            }
        }

        /// <summary>
        /// True if any object in the list holds, on itself or an inactive child, a portal statue of
        /// type Shop, the type treated as a Newt Altar throughout.
        /// </summary>
        static bool HasNewtAltar(GameObject[] objects)
        {
            if (objects == null) return false;

            foreach (var obj in objects)
            {
                if (obj == null) continue;

                var newt = obj.GetComponentInChildren<PortalStatueBehavior>(true);
                if (newt != null && newt.portalType == PortalStatueBehavior.PortalType.Shop)
                    return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Points the Newt Altar out of the blocked spot, by moving the bool from the blocked spot to the open spot.
    /// </summary>
    static class NewtFixer
    {
        /// <summary>
        /// Largest distance, in world units, between a configured position and an altar for the two
        /// to be matched.
        /// </summary>
        const float SpotMatchDistance = 15f;
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// One configured spot where an altar can end up unreachable, plus the scene piece whose
        /// presence or absence decides that.
        /// </summary>
        private sealed class BlockedSpot
        {
            public string Section;
            public string Key;
            public string Description;
            public string Stage;
            public string Piece;
            public string Why;
            /// <summary>
            /// False for doors, where the piece being present blocks the spot; true for bridges,
            /// where the piece being absent does.
            /// </summary>
            public bool WhenMissing;
            public Vector3 Position;
            public ConfigEntry<bool> Enabled;

            /// <summary>
            /// Door spots leave WhenMissing false and append the optional note to the config
            /// description.
            /// </summary>
            public static BlockedSpot Door(string key, string stage, string piece, float x, float y, float z,
                string blocker = "closed door", string note = null)
            {
                return new BlockedSpot
                {
                    Section = MiscNewtFixesPlugin.DoorSection,

                    Key = key,
                    Stage = stage,
                    Piece = piece,
                    Position = new Vector3(x, y, z),
                    Why = blocker,
                    Description = "Moves the Newt Altar to another spot when it spawns behind the " + blocker + " on " + key + "." + (note == null ? "" : " " + note),
                };
            }

            public static BlockedSpot Bridge(string key, string stage, string piece, float x, float y, float z,
                string reach = "that spot is hard or impossible to reach for some survivors")
            {
                return new BlockedSpot
                {
                    Section = MiscNewtFixesPlugin.BridgeSection,

                    Key = key,
                    Stage = stage,
                    Piece = piece,
                    WhenMissing = true,
                    Position = new Vector3(x, y, z),
                    Why = "missing bridge",
                    Description = "Moves the Newt Altar to another spot when it spawns across the bridge on " + key + " and the bridge didn't spawn (" + reach + ").",
                };
            }
        }

        /// <summary>
        /// One altar slot in a toggle group; ListIndex and FlatIndex locate it, and Blocked and Why
        /// are filled in by MarkBlocked.
        /// </summary>
        private sealed class Spot
        {
            public SceneObjectToggleGroup Group;
            public int ListIndex;
            public int FlatIndex;
            public Vector3 Position;

            public bool Blocked;
            public string Why;
        }

        /// <summary>
        /// Piece is either a bare object name or a full hierarchy path; Position lies near the
        /// altar slot that the piece cuts off.
        /// </summary>
        static readonly BlockedSpot[] Blocked = new[]
        {
            BlockedSpot.Door("Distant Roost", "blackbeach",
                "DownstairsGate, Closed",
                215f, -251f, 20f, "closed door",
                "This spot is technically reachable on all survivors by going up the side of the mountain towards the Artifact spot, and then jumping down, but for ease sake, and the overall goal of the mod, its an option here. Feel free to toggle off if you prefer going up the mountain."),

            BlockedSpot.Door("Distant Roost (Variant 2)", "blackbeach2",
                "DownstairsGate, Closed",
                -269f, 10f, 7f),

            BlockedSpot.Door("Siphoned Forest", "snowyforest",
                "HOLDER: Gate",
                -250f, 26f, 58f, "collapsed gate",
                "This spot is completely inaccessible if the gate is collapsed, meaning that without this on, a Newt Alter can become completely unreachable."),

            BlockedSpot.Door("Abyssal Depths", "dampcavesimple",
                "HOLDER: Gameplay Space/Ruins/DCRuinGate (Cave Gate 1)/ClosedSet",
                -1f, -140f, -451f, "closed door",
                "This spot is completely inaccessible if the door is closed, meaning that without this on, a Newt Alter can become completely unreachable."),

            BlockedSpot.Bridge("Distant Roost", "blackbeach",
                "GAMEPLAY SPACE/Terrain/blackbeachIslandBridge",
                -258f, -161f, -261f),

            BlockedSpot.Bridge("Scorched Acres", "wispgraveyard",
                "ENTIRE SCENE HOLDER/HOLDER: Temple Pieces/WPPlatform2 (Level 1)/WPPlatform2 (Level 2)/WPBridgeEntry (Gate: IslandBridge)",
                -287f, 82f, -194f,
                "that spot is easily reachable on all survivors, but requires you to jump into the void to get back, so I'm keeping as an option"),
        };
        /// <summary>
        /// Private members of the toggle group reached by reflection; if either lookup returns
        /// null, Run does nothing.
        /// </summary>
        static readonly FieldInfo ActivationsField = typeof(SceneObjectToggleGroup).GetField("activations", Private);
        static readonly MethodInfo ApplyActivationsMethod = typeof(SceneObjectToggleGroup).GetMethod("ApplyActivations", Private);

        /// <summary>
        /// Each entry is bound under its spot's section and key, defaulting to on.
        /// </summary>
        internal static void BindConfig(ConfigFile config)
        {
            foreach (var spot in Blocked)
            {
                spot.Enabled = config.Bind(spot.Section, spot.Key, true,
                    spot.Description + " Only the host's setting matters.");
            }
        }

        internal static void Run()
        {
            if (ActivationsField == null || ApplyActivationsMethod == null) return;

            // Stage name, matched against each spot's Stage and against the Scorched Acres name.
            string scene = SceneCatalog.mostRecentSceneDef == null ? null : SceneCatalog.mostRecentSceneDef.cachedName;
            if (scene == null) return;

            // The altar search only runs if some enabled spot belongs to this stage or the stage
            // has a minimum.
            bool fix = false;
            foreach (var spot in Blocked)
            {
                if (spot.Stage == scene && spot.Enabled.Value)
                {
                    fix = true;
                    break;
                }
            }

            int minimum = MinimumFor(scene);
            if (!fix && minimum == 0) return;

            var groups = Object.FindObjectsOfType<SceneObjectToggleGroup>();
            var spots = FindNewtSpots(groups);
            if (spots.Count == 0) return;

            // One generator is shared by Reroll and TopUp so both draws follow the same seeded
            // sequence.
            var rng = MakeRng(groups, scene);

            // Reroll runs first so TopUp counts altars after they have been moved; blocked slots
            // are excluded from both.
            if (fix && MarkBlocked(scene, spots)) Reroll(spots, rng, scene);
            if (minimum > 0) TopUp(spots, rng, scene, minimum);
        }

        /// <summary>
        /// Scorched Acres with its option on needs two altars among the unblocked slots; every
        /// other stage has no minimum.
        /// </summary>
        static int MinimumFor(string scene)
        {
            if (scene == "wispgraveyard" && MiscNewtFixesPlugin.CfgScorchedAcresMinimum.Value) return 2;
            return 0;
        }

        /// <summary>
        /// Counts active altars on unblocked slots, then turns on random inactive unblocked slots
        /// until the count reaches the minimum or none are left. Example: minimum 2, one altar on
        /// and free slots A, B, C: one of them is drawn and switched on, and the loop stops at
        /// count 2.
        /// </summary>
        static void TopUp(List<Spot> spots, System.Random rng, string scene, int minimum)
        {
            int count = 0;
            var freeSpots = new List<Spot>();
            foreach (var spot in spots)
            {
                if (spot.Blocked) continue;

                if (IsOn(spot)) count++;
                else freeSpots.Add(spot);
            }

            int added = 0;
            var groupsTouched = new HashSet<SceneObjectToggleGroup>();
            while (count < minimum && freeSpots.Count > 0)
            {
                int j = rng.Next(freeSpots.Count);
                Spot pick = freeSpots[j];
                // Removing the pick keeps it from being drawn twice.
                freeSpots.RemoveAt(j);

                ((bool[])ActivationsField.GetValue(pick.Group))[pick.FlatIndex] = true;
                groupsTouched.Add(pick.Group);

                count++;
                added++;
            }

            // Each touched group is applied once, after all of its flags are set.
            foreach (var group in groupsTouched) Apply(group);

            if (added > 0)
                MiscNewtFixesPlugin.Log.LogInfo("[" + scene + "] Added " + added + " Newt Altar" + (added > 1 ? "s" : "") + " (minimum " + minimum + ").");
        }

        static bool IsOn(Spot spot)
        {
            var active = (bool[])ActivationsField.GetValue(spot.Group);
            // A missing array or an index past its end counts as off.
            return active != null && spot.FlatIndex < active.Length && active[spot.FlatIndex];
        }

        /// <summary>
        /// Every Newt Altar in the object lists of the toggle groups.
        /// FlatIndex counts across all lists of one group, ListIndex is the list the altar is in.
        /// </summary>
        static List<Spot> FindNewtSpots(SceneObjectToggleGroup[] groups)
        {
            var result = new List<Spot>();
            foreach (var group in groups)
            {
                if (group.toggleGroups == null) continue;

                int flat = 0;
                for (int listIndex = 0; listIndex < group.toggleGroups.Length; listIndex++)
                {
                    GameObject[] objects = group.toggleGroups[listIndex].objects;
                    if (objects == null) continue;

                    // flat advances for every object, altar or not, because it is used as an index
                    // into the group's activations array; a null list adds nothing. Example: lists
                    // of 3 and 2 objects put the second object of list 1 at FlatIndex 4.
                    for (int i = 0; i < objects.Length; i++, flat++)
                    {
                        PortalStatueBehavior newt = NewtOf(objects[i]);
                        if (newt != null)
                        {
                            result.Add(new Spot
                            {
                                Group     = group,
                                ListIndex = listIndex,
                                FlatIndex = flat,
                                Position  = newt.transform.position,
                            });
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Same Shop-type test as HasNewtAltar, but returns the statue so its position can be
        /// recorded.
        /// </summary>
        static PortalStatueBehavior NewtOf(GameObject obj)
        {
            if (obj == null) return null;

            var portal = obj.GetComponentInChildren<PortalStatueBehavior>(true);
            return portal != null && portal.portalType == PortalStatueBehavior.PortalType.Shop ? portal : null;
        }

        /// <summary>
        /// For each enabled spot of this stage, decides from its piece whether the spot is cut off
        /// and, if so, marks the nearest altar slot in range; returns true if any slot was marked.
        /// </summary>
        static bool MarkBlocked(string scene, List<Spot> spots)
        {
            bool any = false;

            // Built lazily, at most once per call, and only when some spot applies.
            List<Transform> active = null;

            foreach (var b in Blocked)
            {
                if (b.Stage != scene || !b.Enabled.Value) continue;

                if (active == null) active = ActiveTransforms();
                // Door: piece present means blocked, so skip when it is absent. Bridge: piece
                // absent means blocked, so skip when it is present.
                if (PieceIsThere(active, b.Piece) == b.WhenMissing) continue;

                Spot spot = Nearest(spots, b.Position);
                if (spot == null) continue;

                spot.Blocked = true;
                spot.Why = b.Why;
                any = true;
            }
            return any;
        }

        /// <summary>
        /// Collects every transform that is active in the hierarchy across all loaded scenes; an
        /// inactive root is skipped together with its children.
        /// </summary>
        static List<Transform> ActiveTransforms()
        {
            var found = new List<Transform>();
            var list = new List<Transform>();

            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                Scene scene = SceneManager.GetSceneAt(i);
                if (!scene.isLoaded) continue;

                foreach (var root in scene.GetRootGameObjects())
                {
                    if (!root.activeSelf) continue;

                    // The same buffer is filled for each root and its contents copied into found
                    // right after.
                    root.GetComponentsInChildren(false, list);
                    found.AddRange(list);
                }
            }
            return found;
        }

        // Since some stage objects have the same naming conventions, we need to split off wherever a / is, and go backwards
        static bool PieceIsThere(List<Transform> active, string piece)
        {
            // The last path segment is the name tested first; a piece with no slash matches on
            // name alone. Example: 'GAMEPLAY SPACE/Terrain/blackbeachIslandBridge' tests the name
            // 'blackbeachIslandBridge', then the full path.
            int slash = piece.LastIndexOf('/');
            string name = slash < 0 ? piece : piece.Substring(slash + 1);

            foreach (var transform in active)
            {
                if (transform.name != name) continue;
                if (slash >= 0 && PathOf(transform) != piece) continue;

                // A matching object only counts if it or an active child has an enabled,
                // non-trigger collider, that is, something solid.
                foreach (var collider in transform.GetComponentsInChildren<Collider>(false))
                {
                    if (collider.enabled && !collider.isTrigger) return true;
                }
            }
            return false;
        }

        // Full hierarchy path of a transform, from the scene root down.
        static string PathOf(Transform t)
        {
            string path = t.name;
            for (Transform parent = t.parent; parent != null; parent = parent.parent)
                path = parent.name + "/" + path;
            return path;
        }

        // Essentially just performs magnitude checks to measure the distance between two vectors
        static Spot Nearest(List<Spot> spots, Vector3 at)
        {
            Spot best = null;
            // The search starts at the match radius squared, 225, so only slots within 15 units
            // qualify; <= lets a later slot at an equal distance win. Example: slots at 10 and 20
            // units give 100 and 400, and only the first is returned.
            float bestDistSq = SpotMatchDistance * SpotMatchDistance;
            foreach (var s in spots)
            {
                float d = (s.Position - at).sqrMagnitude;
                if (d <= bestDistSq) { bestDistSq = d; best = s; }
            }
            return best;
        }

        // Stage Seed plus the patterns it spawns on
        static System.Random MakeRng(SceneObjectToggleGroup[] groups, string scene)
        {
            Run run = RoR2.Run.instance;

            // Seed halves and the stage count give a per-run, per-stage value; without a run, the
            // tick count is used instead.
            int hash = run != null ? unchecked((int)run.seed ^ (int)(run.seed >> 32) ^ run.stageClearCount * 7919)
                                   : Environment.TickCount;
            // Each group's activation pattern is folded in: each flag multiplies the hash by 31,
            // then an on flag at i adds i + 1 and an off flag adds 0. Example: flags [false, true]
            // turn h into (h * 31) * 31 + 2.
            foreach (var group in groups)
            {
                var active = ActivationsField.GetValue(group) as bool[];
                if (active == null) continue;

                for (int i = 0; i < active.Length; i++)
                    hash = unchecked(hash * 31 + (active[i] ? i + 1 : 0));
            }
            return new System.Random(hash ^ scene.GetHashCode());
        }

        /// <summary>
        /// For every blocked spot that holds an active altar, turns it off and turns on a random
        /// free, unblocked spot from the same list of the same group.
        /// </summary>
        static void Reroll(List<Spot> spots, System.Random rng, string scene)
        {
            // Reused for each blocked slot to hold its candidates.
            var eligible = new List<Spot>();
            foreach (var spot in spots)
            {
                if (!spot.Blocked) continue;

                var active = (bool[])ActivationsField.GetValue(spot.Group);
                // The fetched array is the group's own, so the writes below change it directly;
                // only blocked slots that are on need moving.
                if (!active[spot.FlatIndex]) continue;

                eligible.Clear();
                // Candidates share the blocked slot's group and list, so switching one off and one
                // on keeps that list's enabled count. Example: a list with slots 2 (blocked, on),
                // 5 (off) and 7 (on) leaves only slot 5 to pick.
                foreach (var other in spots)
                    if (other.Group == spot.Group && other.ListIndex == spot.ListIndex && !other.Blocked && !active[other.FlatIndex])
                        eligible.Add(other);

                if (eligible.Count == 0)
                {
                    MiscNewtFixesPlugin.Log.LogInfo("[" + scene + "] Newt Altar unreachable (" + spot.Why + "), no free spot; leaving it.");
                    continue;
                }

                Spot pick = eligible[rng.Next(eligible.Count)];
                active[spot.FlatIndex] = false;
                active[pick.FlatIndex] = true;

                Apply(spot.Group);

                MiscNewtFixesPlugin.Log.LogInfo("[" + scene + "] Newt Altar unreachable (" + spot.Why + "), moved it.");
            }
        }

        /// <summary>
        /// Lets the group enable and disable its objects from the edited array, then marks dirty
        /// bit 1 so the network state is resent to clients.
        /// </summary>
        static void Apply(SceneObjectToggleGroup group)
        {
            ApplyActivationsMethod.Invoke(group, null);
            group.SetDirtyBit(1);
        }
    }
}
