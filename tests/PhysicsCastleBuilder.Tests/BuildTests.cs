/*
 * Placement by each build tool is checked against the structures it produces: brick count, dynamic
 * count and the x, y and z ranges of brick centres. Build opens the builder with F8 only when the
 * status window is not already shown, selects a tool by its function key, places at an aimed point
 * and waits before reading the structure list. Later calls on the same Game add structures, so the
 * second one is read at index 1. The last test covers refusals: clicks over the window or the sky,
 * and a brick limit lowered in the cfg between two Game instances.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace PhysicsCastleBuilder.Tests
{
    public class BuildTests
    {
        private static string[] Build(Game game, string toolKey, string aim)
        {
            // A second F8 would close the builder, so the status text decides whether to press it.
            if (!game.Do("look").Contains("Tool:")) game.Do("key F8");
            game.Do("key " + toolKey, "aim " + aim, "click 2", "wait 2.5");
            return game.Structures();
        }

        [Fact]
        public void BrickStandsOnTheGroundStacksOnATopFaceAndStepsOutFromASideFace()
        {
            using (Game game = new Game())
            {
                // Centre heights follow from the hit point: the ground gives 0.26; the top face
                // hit at 0.505 gives 0.505 + 0.25 = 0.755, shown as 0.76; the side hit at y 0.48
                // gives 0.73, and x -4.25 lies 0.25 out from the face hit at -4.5.
                game.Do("key F8", "aim -5 0 0", "click 2", "aim -5 0.505 -0.1", "click 2", "aim -4.5 0.48 0", "click 2", "wait 2.5");
                string[] structures = game.Structures();
                Assert.Equal("PhysicsCastle_Brick_1: 1 bricks, 0 dynamic, x -5.00..-5.00 y 0.26..0.26 z -0.00..-0.00", structures[0]);
                Assert.Equal("PhysicsCastle_Brick_2: 1 bricks, 0 dynamic, x -5.00..-5.00 y 0.76..0.76 z -0.10..-0.10", structures[1]);
                Assert.Equal("PhysicsCastle_Brick_3: 1 bricks, 0 dynamic, x -4.25..-4.25 y 0.73..0.73 z -0.00..-0.00", structures[2]);
                // The brick is 1 m long, 0.5 m high and 0.5 m deep, which sets the 0.5 m steps
                // between courses.
                Assert.Equal(new Vector3(1f, 0.5f, 0.5f).ToString(), Object.FindObjectOfType<BuilderBrick>().transform.localScale.ToString());
            }
        }

        [Fact]
        public void WallIsEightCoursesOfTwentyWithEverySecondCourseShifted()
        {
            // Twenty 1 m bricks centred on x 0 have centres -4.5..4.5; shifted courses move 0.5 m
            // to -4.0..5.0, giving -4.50..5.00, and eight courses from 0.255 rise 3.5 m to 3.76.
            using (Game game = new Game())
                Assert.Equal("PhysicsCastle_Wall_1: 160 bricks, 0 dynamic, x -4.50..5.00 y 0.26..3.76 z -0.25..0.25", Build(game, "F2", "0 0 0").Single());
        }

        [Fact]
        public void TowerHasCurvedRingSegmentsSharingOneMeshACoreADeckAndMerlons()
        {
            using (Game game = new Game())
            {
                // y 4.76 is 0.255 + 9 × 0.5, one course above the 25 bricks at 4.255 counted
                // below.
                Assert.Equal("PhysicsCastle_Tower_1: 289 bricks, 0 dynamic, x -2.25..2.25 y 0.26..4.76 z -2.25..2.25", Build(game, "F3", "0 0 0").Single());
                BuilderBrick[] segments = Object.FindObjectsOfType<BuilderBrick>().Where(b => b.IsCurvedTowerSegment).ToArray();
                Assert.Equal(128, segments.Length);
                // All 128 curved segments must share one Mesh instance, so Distinct over the
                // references leaves one.
                Assert.Single(segments.Select(s => s.GetComponent<MeshFilter>().sharedMesh).Distinct());
                Assert.Equal(104, segments[0].GetComponent<MeshFilter>().sharedMesh.vertices.Length);
                Assert.Equal(25, Object.FindObjectsOfType<BuilderBrick>().Count(b => System.Math.Abs(b.transform.position.y - 4.255f) < 0.01f));
            }
        }

        [Fact]
        public void PlatformAndStairsAreSolidBlockPieces()
        {
            using (Game game = new Game())
            {
                // Thirty-six blocks in a 6 × 6 grid at 1 m spacing give centres 7.5..12.5 around
                // the aimed x 10 and z -10.
                Assert.Equal("PhysicsCastle_Platform_1: 36 bricks, 0 dynamic, x 7.50..12.50 y 0.26..0.26 z -12.50..-7.50", Build(game, "F4", "10 0 -10").Single());
                // The second Build reuses the open builder, so the stairs are the second
                // structure; z 0..7 runs from the aimed point, rising eight courses to 3.76.
                Assert.Equal("PhysicsCastle_Stairs_2: 108 bricks, 0 dynamic, x 9.00..11.00 y 0.26..3.76 z -0.00..7.00", Build(game, "F5", "10 0 0")[1]);
            }
        }

        [Fact]
        public void ArcherStandHasTwoWallsADeckAndParapets()
        {
            // y 5.26 is 0.255 + 10 × 0.5, one course above the tower's top.
            using (Game game = new Game())
                Assert.Equal("PhysicsCastle_RaisedDeck_1: 320 bricks, 0 dynamic, x -2.75..2.75 y 0.26..5.26 z 11.50..18.50", Build(game, "F6", "0 0 15").Single());
        }

        [Fact]
        public void FlagIsJoinedToABrickOrAnchoredOnTheGroundInThePickedColour()
        {
            using (Game game = new Game())
            {
                game.Do("key F8", "aim 5 0 0", "click 2", "key F7");
                // Aiming at y 0.505 hits the top face of the brick placed at x 5, so the flag
                // joins that brick.
                string onBrick = game.Do("aim 5 0.505 0", "click 2");
                Assert.Contains("Flag base attached to support brick 'PhysicsCastle_Brick'.", onBrick);
                Assert.Contains("Red blank flag placed", onBrick);
                Assert.NotNull(Object.FindObjectOfType<FlagBaseAttachment>());

                // The window button at 440 946 picks Blue; the ground flag's lower pole stays
                // kinematic at y 0.67, and only the first flag has a FlagBaseAttachment.
                string onGround = game.Do("mouse 440 946", "click 0", "aim 0 0 0", "click 2", "look");
                Assert.Contains("Flag placed without a builder-brick support; lower pole remains world-anchored.", onGround);
                Assert.Contains("flag part PhysicsCastle_BlankWavingBlueFlag", onGround);
                Assert.Contains("flag part PhysicsCastle_FlagPole_Lower kinematic=True at (0.00, 0.67, -0.00)", onGround);
                Assert.Single(Object.FindObjectsOfType<FlagBaseAttachment>());
                // F11 after picking Blue switches the manual colour back to Red.
                Assert.Contains("Manual flag color set to Red", game.Do("key F11"));
            }
        }

        [Fact]
        public void ClicksOverTheWindowOrTheSkyAndPastTheBrickLimitAreRefused()
        {
            string folder;
            using (Game game = new Game())
            {
                folder = game.Folder;
                // Pixel 100 900 lies over the window, so the click places nothing.
                game.Do("key F8", "key F2", "mouse 100 900", "click 2");
                Assert.Empty(game.Structures());
                // Pixel 1000 1075 points where the ray finds no surface, and the refusal is
                // logged.
                Assert.Contains("No placement surface found under the cursor", game.Do("mouse 1000 1075", "click 2"));
            }

            string cfg = Path.Combine(folder, "BepInEx", "config", "com.openai.tabs.physicscastlebuilder.cfg");
            // The limit drops from 3000 to 100 after the first Game is disposed; the second Game
            // on the same folder reads it.
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("MaximumBricksV040 = 3000", "MaximumBricksV040 = 100"));
            using (Game game = new Game(folder))
            {
                // The wall needs 160 bricks but only 100 fit; it is built up to the limit rather
                // than refused outright.
                Assert.Contains("Brick limit reached. Clear or remove some bricks first.", game.Do("key F8", "key F2", "aim 0 0 0", "click 2"));
                Assert.StartsWith("PhysicsCastle_Wall_1: 100 bricks", game.Structures().Single());
            }
        }
    }
}
