/*
 * Damage to built structures is exercised by shoot commands, brick removals and units pressing a
 * wall, then checked through log counts, structure summaries and scene objects. Built starts a
 * Game with the builder open only when none is passed, so later calls add structures to the same
 * scene. Count gives how often a message appears, which is how duplicate or missing fractures are
 * caught. One test rewrites the debris cap and lifetime in the cfg through a first Game and reads
 * them with a second on the same folder.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace PhysicsCastleBuilder.Tests
{
    public class DestructionTests
    {
        private static Game Built(string toolKey, string aim, Game game = null)
        {
            // Only a new Game needs F8; pressing it on a passed Game would close the open builder.
            if (game == null)
            {
                game = new Game();
                game.Do("key F8");
            }
            game.Do("key " + toolKey, "aim " + aim, "click 2", "wait 2.5");
            return game;
        }

        private static int Count(string log, string text)
        {
            // Splitting on the text gives one more piece than there are non-overlapping matches,
            // so "a X b X" yields 3 pieces and a count of 2.
            return log.Split(text).Length - 1;
        }

        [Fact]
        public void SiegeProjectilesFractureTheStruckBrickAndReleaseOnlyWhatLostSupport()
        {
            using (Game game = Built("F5", "0 0 0"))
            {
                // The struck brick fractures and leaves the structure, 108 becoming 107, and the 7
                // bricks it carried are released: the same counts X gives in the edit tests.
                game.Do("shoot Rock 5 0.25 7 -20 0 0 5", "wait 0.3");
                Assert.StartsWith("PhysicsCastle_Stairs_1: 107 bricks, 7 dynamic", game.Structures()[0]);
                // The single fracture leaves 8 fragments in the scene.
                Assert.Contains("fragments: 8", game.Do("look"));

                // The wall at z -10 joins the same scene as the second structure.
                Built("F2", "0 0 -10", game);
                // A second rock 1 m away in the same step is the same impact; a trigger and a heavy
                // fast crate break a brick each; a light pebble does not.
                string log = game.Do("shoot Rock 0.3 1.75 -15 0 0 20 5", "shoot Rock 1.3 1.75 -15 0 0 20 5", "wait 0.5",
                    "shoot Arrow -2.7 1.75 -15 0 0 20 0.1 trigger", "wait 0.5",
                    "shoot Crate -3.7 1.25 -15 0 0 10 1", "shoot Pebble 3.3 1.25 -15 0 0 10 0.5", "wait 0.6");
                // The two rocks count as one impact, the arrow and crate add one each and the
                // pebble none: 3 breaches, so the wall loses 3 of its 160 bricks.
                Assert.Equal(3, Count(log, "Localized projectile breach"));
                Assert.StartsWith("PhysicsCastle_Wall_2: 157 bricks, 0 dynamic", game.Structures()[1]);
            }
        }

        [Fact]
        public void ExplosivesFractureThreeBricksAndKnockLooseTheRestWithinTheirRadius()
        {
            using (Game game = Built("F4", "10 0 10"))
            {
                string small = game.Do("shoot Bomb 10.5 3 10.5 0 -10 0 2 radius 2", "wait 0.5");
                // With radius 2 only 6 neighbours are knocked loose; the grenade below has no
                // radius argument and knocks loose 18 on the second platform.
                Assert.Contains("fractured 3 brick(s) and knocked loose 6 nearby brick(s)", small);
                Built("F4", "-10 0 10", game);
                Assert.Contains("fractured 3 brick(s) and knocked loose 18 nearby brick(s)", game.Do("shoot Grenade -9.5 3 10.5 0 -10 0 2", "wait 0.5"));

                // A trigger explosive passing through a wall detonates once.
                Built("F2", "0 0 -10", game);
                // Passing through the wall as a trigger, the TNT is logged once over a one-second
                // wait.
                Assert.Equal(1, Count(game.Do("shoot TNT 0.3 1.75 -15 0 0 20 5 trigger", "wait 1"), "Explosive structural breach"));
            }
        }

        [Fact]
        public void ReleasedBricksFractureOnHardStaticImpacts()
        {
            using (Game game = Built("F6", "0 0 15"))
            {
                string log = game.Do("aim 2.25 3.3 11.0", "key X", "aim 2.75 3.3 11.0", "key X", "wait 3");
                // Removing the two top bricks releases 15 (as in the edit tests); 7 fracture on
                // landing, leaving 320 − 2 − 7 = 311 bricks, of which 15 − 7 = 8 are dynamic.
                Assert.Equal(7, Count(log, "Brick fractured into dynamic stone fragments after impact speed 8.6."));
                Assert.StartsWith("PhysicsCastle_RaisedDeck_1: 311 bricks, 8 dynamic", game.Structures()[0]);
            }
        }

        [Fact]
        public void FragmentsExpireAndNeverExceedTheCap()
        {
            string folder;
            using (Game first = new Game())
            {
                folder = first.Folder;
                string cfg = Path.Combine(first.ConfigPath, "com.openai.tabs.physicscastlebuilder.cfg");
                // Both settings are rewritten inside the first Game; the second Game on the same
                // folder starts with them.
                File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("MaximumDebrisFragments = 800", "MaximumDebrisFragments = 10")
                    .Replace("DebrisLifetimeSeconds = 14", "DebrisLifetimeSeconds = 1"));
            }

            using (Game game = new Game(folder))
            {
                game.Do("key F8");
                Built("F6", "0 0 15", game);
                game.Do("aim 2.25 3.3 11.0", "key X", "aim 2.75 3.3 11.0", "key X", "wait 2");
                Assert.Contains("fragments: 32", game.Do("look"));
                // Two seconds later, past the 1 s lifetime, no fragment is left.
                Assert.Contains("fragments: 0", game.Do("wait 2", "look"));
            }
        }

        [Fact]
        public void SixUnitsPressingAWallBreakItsLowestTouchedBrick()
        {
            using (Game game = Built("F2", "0 0 0"))
            {
                // Five units pressing the wall cause no failure within 3 s.
                Assert.DoesNotContain("Crowd pressure", game.Do("units 5 -1.5 0 -0.8", "wait 3"));
                // One more unit makes six, and the failure follows within 1.6 s.
                Assert.Contains("Crowd pressure caused a wall section to fail", game.Do("units 1 1.5 0 -0.8", "wait 1.6"));
                Assert.StartsWith("PhysicsCastle_Wall_1: 159 bricks, 0 dynamic, x -4.50..5.00 y 0.26..3.76", game.Structures()[0]);
                // The bottom course has centres near 0.26, so y < 0.3 picks it out: 19 of its 20
                // bricks remain, so the broken brick came from the bottom, and the wall still
                // shows 0 dynamic.
                Assert.Equal(19, Object.FindObjectsOfType<BuilderBrick>().Count(b => b.transform.position.y < 0.3f));
            }
        }

        [Fact]
        public void AHardHitBreaksAFlagsUpperPoleAway()
        {
            using (Game game = Built("F7", "10 0 0"))
            {
                // A hit at 10 in the sixth argument frees the upper pole: it turns non-kinematic,
                // loses its parent and no FixedJoint is left.
                Assert.Contains("Flag pole separated", game.Do("shoot Ball 10 1.73 -3 0 0 10 1", "wait 0.5"));
                Assert.Contains("PhysicsCastle_FlagPole_Upper kinematic=False", game.Do("look"));
                Assert.Null(Object.FindObjectsOfType<BreakableFlagPoleSegment>().Single().transform.parent);
                Assert.Empty(Object.FindObjectsOfType<FixedJoint>());

                Built("F7", "15 0 0", game);
                // The two trigger shots differ only in the sixth number, 4 versus 10; only the
                // second separates the pole.
                Assert.DoesNotContain("Flag pole separated", game.Do("shoot Ball 15 1.73 -3 0 0 4 1 trigger", "wait 1"));
                Assert.Contains("Flag pole separated", game.Do("shoot Ball 15 1.73 -3 0 0 10 1 trigger", "wait 0.5"));
                // After 18 s the separated upper pole is gone from the scene.
                Assert.DoesNotContain("PhysicsCastle_FlagPole_Upper", game.Do("wait 18", "look"));
            }
        }

        [Fact]
        public void AFlagMovesWithItsBrickFallsFreeWithoutItAndItsClothWaves()
        {
            using (Game game = Built("F1", "5 0 0"))
            {
                // Two bricks stand at x 5 and -5, each with a flag on its top face.
                game.Do("aim -5 0 0", "click 2", "key F7", "aim 5 0.505 0", "click 2", "aim -5 0.505 0", "click 2", "wait 0.5");
                // G on the x 5 brick keeps its flag joined; X on the -5 brick then releases the
                // other flag.
                Assert.Contains("Flag assembly joined the moving support brick.", game.Do("aim 5 0.25 -0.25", "key G", "wait 0.1"));
                Assert.Contains("Flag support brick was removed; flag assembly released to gravity.", game.Do("aim -5 0.25 -0.25", "key X", "wait 0.1"));
                Rigidbody[] lowerPoles = Object.FindObjectsOfType<Rigidbody>().Where(b => b.name == "PhysicsCastle_FlagPole_Lower").ToArray();
                Assert.All(lowerPoles, pole => Assert.False(pole.isKinematic));
                Assert.Single(lowerPoles, pole => pole.GetComponent<FixedJoint>() != null);
                // Only the flag on the brick released with G keeps a FixedJoint, and it stays at x
                // 5 to three decimals.
                Assert.Equal(5f, lowerPoles.Single(pole => pole.GetComponent<FixedJoint>() != null).transform.position.x, 3);

                Mesh cloth = Object.FindObjectsOfType<WavingTeamFlag>().First().GetComponent<MeshFilter>().sharedMesh;
                // Each read of vertices returns a copy in the stub Mesh, so before keeps its
                // values while the cloth moves.
                Vector3[] before = cloth.vertices;
                game.Do("wait 0.1");
                Vector3[] after = cloth.vertices;
                Assert.NotEqual(before[12].ToString(), after[12].ToString());
                // Indices row × 13 are the first vertex of each of 7 rows of 13; these keep y and
                // z, while vertex 12, the end of the first row, moves.
                for (int row = 0; row <= 6; row++) Assert.True(before[row * 13].y == after[row * 13].y && before[row * 13].z == after[row * 13].z);
            }
        }
    }
}
