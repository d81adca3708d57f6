/*
 * Checks each job of the plugin: that loading logs and patches SceneObjectToggleGroup, that the
 * config file holds eight switches set true, and that the example, run as its own dotnet process,
 * honours a switch turned off beforehand. The stage tests give Play.OverSeeds a layout whose {0}
 * sits where the stage line's seed goes, and check each stage in the afterChange callback.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using BriviTo.MiscNewtFixes;
using Example;
using HarmonyLib;
using RoR2;
using Xunit;

namespace Tests
{
    /// <summary>One test for each job of shared/JOBS.md.</summary>
    public class JobTests
    {
        [Fact]
        public void Load_PatchesTheToggleGroupAndLogsLoaded()
        {
            Assert.Contains("[Info   : MiscNewtFixes] MiscNewtFixes 1.0.0 loaded.", Play.LoadLog);
            // A Harmony prefix runs before the original method and a postfix after it; matching on
            // owner makes sure each patch is this plugin's and not another's.
            Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(SceneObjectToggleGroup), "Awake")).Prefixes,
                patch => patch.owner == MiscNewtFixesPlugin.GUID);
            Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(SceneObjectToggleGroup), "OnServerSceneChanged")).Postfixes,
                patch => patch.owner == MiscNewtFixesPlugin.GUID);
        }

        [Fact]
        public void Settings_EightSwitchesOnByDefault_AndFalseInTheFileBeforeTheStartTurnsItsFixOff()
        {
            Assert.NotNull(Play.Plugin);
            string file = Path.Combine("BepInEx", "config", MiscNewtFixesPlugin.GUID + ".cfg");
            // Only lines that are neither blank nor comments count, in order; "Distant Roost"
            // appears in two sections, so the section headers are what tell those keys apart.
            Assert.Equal(new[]
            {
                "[1. General Fixes]", "Fix Distant Roost Newt Spawn = true", "Scorched Acres Minimum Newt Spawns = true",
                "[2. Door Fixes]", "Distant Roost = true", "Distant Roost (Variant 2) = true", "Siphoned Forest = true", "Abyssal Depths = true",
                "[3. Bridge Fixes]", "Distant Roost = true", "Scorched Acres = true",
            }, File.ReadLines(file).Where(line => line.Length > 0 && !line.StartsWith("#")));

            // The example, started in a folder whose config file turns the Distant Roost door fix off.
            string folder = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
            // Only the door section's Distant Roost key is written, so every other switch keeps
            // its default.
            File.WriteAllText(Path.Combine(folder, file), "[2. Door Fixes]\nDistant Roost = false\n");
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true };
            start.ArgumentList.Add(typeof(Host).Assembly.Location);
            start.ArgumentList.Add(Path.GetFullPath("blackbeach.txt"));
            using (Process example = Process.Start(start))
            {
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // pipe.
                string output = example.StandardOutput.ReadToEnd();
                example.WaitForExit();
                // The bridge fix still moves an altar, while the switched-off door fix leaves no
                // trace in the output.
                Assert.Contains("altar 215 -251 20 on", output);
                Assert.Contains("(missing bridge), moved it.", output);
                Assert.DoesNotContain("(closed door)", output);
            }
        }

        /// <summary>At every seed the first altar, at the table point, ends off and its list keeps one altar; a move marks the group dirty.</summary>
        static void AssertMovedOff(string layout)
        {
            var (firstOn, moves) = Play.OverSeeds(layout, afterChange: stage =>
            {
                // Exactly one altar of the list is on; & 1 keeps bit 0 of the dirty mask, which
                // must be set whenever the log reports a move.
                Assert.Equal(1, Play.On(stage).Count(on => on));
                if (Play.Log.Contains("moved it.")) Assert.Equal(1u, stage.Group.syncVarDirtyBits & 1);
            });
            // A firstOn of 0 means the first altar ended off at every seed, and a positive move
            // count shows that some seed needed the fix.
            Assert.Equal(0, firstOn);
            Assert.True(moves > 0);
        }

        [Fact]
        public void DoorFix_MovesTheAltarBehindTheClosedDoor()
        {
            AssertMovedOff("stage blackbeach2 {0}\npiece DownstairsGate, Closed\nlist 1 1\naltar -269 10 7\naltar -240 10 7\naltar -300 10 7");
        }

        [Fact]
        public void BridgeFix_MovesTheAltarAcrossTheMissingBridge()
        {
            AssertMovedOff("stage blackbeach {0}\nlist 1 1\naltar -258 -161 -261\naltar -230 -161 -261\naltar -200 -161 -261");
        }

        [Fact]
        public void DistantRoostMinimum_GivesEachAltarListOneAltar()
        {
            Play.OverSeeds("stage blackbeach {0}\nlist 0 1\naltar 0 0 0\naltar 50 0 0", afterChange: stage =>
            {
                // The list was written with minimum 0, so a 1 here comes from the fix.
                Assert.Equal(1, stage.Group.toggleGroups[0].minEnabled);
                Assert.Equal(1, Play.On(stage).Count(on => on));
            });
        }

        [Fact]
        public void ScorchedAcresMinimum_AddsAltarsUntilTwoAreOn()
        {
            Play.OverSeeds("stage wispgraveyard {0}\nlist 0 1\naltar 0 0 0\naltar 50 0 0\naltar 100 0 0\naltar 150 0 0", afterChange: stage =>
            {
                // The list allows at most one altar, so a second altar on shows the minimum of two
                // overriding it.
                Assert.Equal(2, Play.On(stage).Count(on => on));
                Assert.Contains("(minimum 2).", Play.Log);
            });
        }
    }
}
