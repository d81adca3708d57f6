using System.Linq;
using Example;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace Tests
{
    /// <summary>The rules that the fixes rest on.</summary>
    public class RuleTests
    {
        const string ClosedDoor = "stage blackbeach2 {0}\npiece DownstairsGate, Closed\n";

        [Fact]
        public void Pieces_CountOnlyWhenTheyStandSolidAtTheirPath()
        {
            const string roost = "stage blackbeach {0}\nlist 1 1\naltar 215 -251 20\naltar 150 -251 20\nlist 1 1\naltar -258 -161 -261\naltar -200 -161 -261\n";

            // A missing door and a standing bridge move nothing.
            var (firstOn, moves) = Play.OverSeeds(roost + Play.RoostBridge);
            Assert.True(firstOn > 0);
            Assert.Equal(0, moves);

            // A door whose colliders are all triggers or disabled counts as missing.
            (firstOn, moves) = Play.OverSeeds(roost + Play.RoostBridge + "piece DownstairsGate, Closed", stage =>
            {
                Collider door = Object.FindObjectsOfType<Collider>().Single(collider => collider.name == "DownstairsGate, Closed");
                door.isTrigger = true;
                door.gameObject.AddComponent<Collider>().enabled = false;
            });
            Assert.True(firstOn > 0);
            Assert.Equal(0, moves);

            // A bridge of the same name at another path counts as missing.
            (firstOn, moves) = Play.OverSeeds(roost + "piece Elsewhere/blackbeachIslandBridge");
            Assert.True(moves > 0);
        }

        [Fact]
        public void Spots_TheNearestAltarWithin15UnitsMovesInsideItsOwnList()
        {
            // 16 units from the table point: not blocked.
            var (firstOn, moves) = Play.OverSeeds(ClosedDoor + "list 1 1\naltar -269 10 23\naltar -200 10 7");
            Assert.True(firstOn > 0);
            Assert.Equal(0, moves);

            // Another list's free altar is never used: with none in its own list, the altar stays on.
            Stage stage = Play.Run(ClosedDoor + "list 1 1\naltar -269 10 7\nlist 0 0\naltar -200 10 7");
            Assert.Equal(new[] { true, false }, Play.On(stage));
            Assert.Contains("(closed door), no free spot; leaving it.", Play.Log);

            // An altar after other objects is still the one moved: its flag counts every object of the group.
            (firstOn, moves) = Play.OverSeeds(ClosedDoor + "list 2 2\nobject a\nobject b\nlist 1 1\nobject c\naltar -269 10 7\naltar -200 10 7",
                afterChange: s => Assert.All(s.Group.toggleGroups[0].objects, obj => Assert.True(obj.activeSelf)));
            Assert.Equal(0, firstOn);
            Assert.True(moves > 0);
        }

        [Fact]
        public void Minimums_SkipBlockedSpotsAndLeaveOtherListsAndStagesAlone()
        {
            // Scorched Acres without its bridge: the blocked altar is never picked, and the top-up stops with the free spots.
            Stage stage = Play.Run("stage wispgraveyard 1\nlist 0 0\naltar -287 82 -194\naltar -200 82 -194");
            Assert.Equal(new[] { false, true }, Play.On(stage));

            // The blocked altar left on does not count toward the two.
            stage = Play.Run("stage wispgraveyard 1\nlist 1 1\naltar -287 82 -194\nlist 0 0\naltar -200 82 -194\naltar -100 82 -194");
            Assert.Equal(new[] { true, true, true }, Play.On(stage));

            // Distant Roost leaves lists without an altar or with maxEnabled 0 alone, and other stages too.
            stage = Play.Load("stage blackbeach 1\nlist 0 1\nobject rock\nlist 0 0\naltar 0 0 0");
            Assert.All(stage.Group.toggleGroups, list => Assert.Equal(0, list.minEnabled));
            stage = Play.Load("stage blackbeach2 1\nlist 0 1\naltar 0 0 0");
            Assert.Equal(0, stage.Group.toggleGroups[0].minEnabled);
        }

        [Fact]
        public void Roles_OnAClientNothingChanges()
        {
            Stage stage = Play.Load("stage blackbeach 1\nlist 0 1\naltar 0 0 0", server: false);
            Assert.Equal(0, stage.Group.toggleGroups[0].minEnabled);

            var (firstOn, _) = Play.OverSeeds(ClosedDoor + "list 1 1\naltar -269 10 7\naltar -200 10 7",
                beforeChange: s => NetworkServer.active = false,
                afterChange: s =>
                {
                    Assert.Equal("", Play.Log);
                    Assert.Equal(0u, s.Group.syncVarDirtyBits);
                });
            Assert.True(firstOn > 0);
        }
    }
}
