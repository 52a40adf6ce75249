/*
 * Plugin start-up, the builder window and its keys, layer handling and unload are checked. Loading
 * must bind every cfg setting, put construction colliders on layer Ground (8), let Ground and Unit
 * (9) collide and adjust the placement cursor masks, logging each step. Masks in the log are hex
 * layer masks, so 0x100 is bit 8 and 0x201 is bits 0 and 9. The last test checks that disposing
 * the Game undoes what loading did: the layer pair, the Harmony patch and the objects the plugin
 * made.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Landfall.TABS.GameMode;
using Landfall.TABS.UnitPlacement;
using UnityEngine;
using Xunit;

namespace PhysicsCastleBuilder.Tests
{
    public class StartTests
    {
        [Fact]
        public void LoadBindsSettingsAppliesLayersAndPatchesTheGameMode()
        {
            using (Game game = new Game())
            {
                string cfg = File.ReadAllText(Path.Combine(game.ConfigPath, "com.openai.tabs.physicscastlebuilder.cfg"));
                // Each key must be written to the cfg with its " = " value.
                foreach (string key in new[] { "ToggleBuilder", "RemoveTargetStructure", "PlaceMouseButton", "MaximumBricksV040",
                    "PlacementDistance", "UnitPlacementLayer", "EnableNamedUnitLayerCollisions", "MaximumDebrisFragments",
                    "DebrisLifetimeSeconds", "GroundImpactFractureSpeed", "RestoreStructuresAfterBattleReset" })
                    Assert.Contains(key + " = ", cfg);
                Assert.Contains("Construction colliders use layer 'Ground' (8).", game.Log);
                // Layers 8 and 9 collide while the plugin is loaded; after unload the pair is
                // ignored again.
                Assert.False(Physics.GetIgnoreLayerCollision(8, 9));
                // 0x201 holds bits 0 and 9 but not Ground, so the invalid mask needed no change.
                Assert.Contains("InvalidUnitPlacementMask changed=0 (already correct=1, last=0x00000201)", game.Log);
                Assert.Contains("BaseGameMode (enter=1, reset=2)", game.Log);
                // Layers without a name are left out of the table.
                Assert.Contains("Available Unity layers: 0:Default, 1:TransparentFX, 2:Ignore Raycast, 4:Water, 5:UI, 8:Ground, 9:Unit, 10:Projectile", game.Log);
            }
        }

        [Fact]
        public void F8OpensTheWindowWithTheStatusForFourSecondsAndClosesIt()
        {
            using (Game game = new Game())
            {
                string open = game.Do("key F8", "look");
                // The status line shows the default tool and the 3000 limit.
                Assert.Contains("Tool: Brick   |   Bricks: 0/3000", open);
                Assert.Contains("Rotation: 0 degrees", open);
                Assert.Contains("[Archer Stand (F6)]", open);
                // The selected colour, Red by default, is marked with double brackets.
                Assert.Contains("[[Red]]", open);
                Assert.Contains("F9: cycle collision layer (now Ground)", open);
                Assert.Contains("  Builder enabled", open);
                // The status block is gone after 4.1 s.
                Assert.DoesNotContain("  Builder enabled", game.Do("wait 4.1", "look"));
                // A second F8 closes the window.
                Assert.DoesNotContain("Tool:", game.Do("key F8", "look"));
            }
        }

        [Fact]
        public void KeysAndWindowButtonsSelectTools()
        {
            using (Game game = new Game())
            {
                game.Do("key F8");
                string[] keys = { "F1", "F2", "F3", "F4", "F5", "F6", "F7" };
                string[] tools = { "Brick", "Wall", "Tower", "Platform", "Stairs", "RaisedDeck", "Flag" };
                for (int i = 0; i < keys.Length; i++)
                    Assert.Contains("Selected: " + tools[i], game.Do("key " + keys[i]));

                // Window buttons, in screen pixels from the bottom-left: Wall (F2), Archer Stand (F6), Blue.
                Assert.Contains("Selected: Wall", game.Do("mouse 150 980", "click 0"));
                Assert.Contains("Selected: RaisedDeck", game.Do("mouse 90 946", "click 0"));
                Assert.Contains("Manual flag color set to Blue", game.Do("mouse 440 946", "click 0"));
                // The tool picked through the button stays selected after the colour click.
                Assert.Contains("Tool: RaisedDeck", game.Do("look"));
            }
        }

        [Fact]
        public void QAndETurnTheBuildRotationAndRResetsIt()
        {
            using (Game game = new Game())
            {
                game.Do("key F8");
                // Each press turns 15 degrees: Q gives -15, two E give 15, five more give 90.
                Assert.Contains("Rotation: -15 degrees", game.Do("key Q"));
                Assert.Contains("Rotation: 15 degrees", game.Do("key E", "key E"));
                Assert.Contains("Rotation: 90 degrees", game.Do("key E", "key E", "key E", "key E", "key E"));
                game.Do("key F2", "aim 0 0 0", "click 2");
                // At 90 degrees the wall's x range -4.50..5.00 turns onto z as -5.00..4.50, and
                // its 0.5 m depth now spans x.
                Assert.Contains("x -0.25..0.25 y 0.26..3.76 z -5.00..4.50", game.Structures()[0]);
                Assert.Contains("Rotation reset", game.Do("key R"));
            }
        }

        [Fact]
        public void F9CyclesTheConstructionLayerAndMovesEveryBrick()
        {
            using (Game game = new Game())
            {
                game.Do("key F8", "aim 0 0 0", "click 2");
                string log = game.Do("key F9");
                Assert.Contains("Construction layer changed to Default.", log);
                // 0x101 holds bits 0 and 8: Default is added beside Ground.
                Assert.Contains("PrimaryActionMask changed=1 (already correct=0, last=0x00000101)", log);
                // The chosen layer is written back to the cfg.
                Assert.Contains("UnitPlacementLayer = Default", File.ReadAllText(Path.Combine(game.ConfigPath, "com.openai.tabs.physicscastlebuilder.cfg")));
                Assert.All(Object.FindObjectsOfType<BuilderBrick>(), brick => Assert.Equal(0, brick.gameObject.layer));
                Assert.Contains("Construction layer changed to Ground.", game.Do("key F9"));
                Assert.All(Object.FindObjectsOfType<BuilderBrick>(), brick => Assert.Equal(8, brick.gameObject.layer));
            }
        }

        [Fact]
        public void F10LogsRayHitsCursorMasksAndTheLayerTable()
        {
            using (Game game = new Game())
            {
                string log = game.Do("key F8", "aim 0 0 0", "key F10");
                Assert.Contains("Hit 0: MapGround | layer=Ground(8) | collider=BoxCollider | trigger=False | builderBrick=False", log);
                // 0x100 is bit 8, so the primary mask includes construction; 0x201 does not.
                Assert.Contains("PlacementCursor[0]: PrimaryActionMask=0x00000100, constructionIncluded=True | InvalidUnitPlacementMask=0x00000201, constructionIncluded=False", log);
                Assert.Contains("Layer 9 'Unit': construction collision ignored=False", log);
            }
        }

        [Fact]
        public void NewPlacementCursorsGetTheConstructionBitWithinHalfASecond()
        {
            using (Game game = new Game())
            {
                // A cursor created after start-up must still be adjusted.
                PlacementCursor cursor = new GameObject("LaterCursor").AddComponent<PlacementCursor>();
                cursor.PrimaryActionMask = 1 << 4;
                cursor.InvalidUnitPlacementMask = (1 << 8) | (1 << 5);
                game.Do("wait 0.6");
                // Bit 8 is added to the primary mask and taken from the invalid mask, while bits 4
                // and 5 stay.
                Assert.Equal((1 << 4) | (1 << 8), cursor.PrimaryActionMask.value);
                Assert.Equal(1 << 5, cursor.InvalidUnitPlacementMask.value);
            }
        }

        [Fact]
        public void UnloadRestoresLayerPairsRemovesPatchesAndDestroysItsObjects()
        {
            // The mesh reference outlives the Game so its destruction can be checked after
            // disposal.
            Mesh towerMesh;
            using (Game game = new Game())
            {
                game.Do("key F8", "key F3", "aim 0 0 0", "click 2");
                towerMesh = Object.FindObjectsOfType<BuilderBrick>().First(b => b.IsCurvedTowerSegment).GetComponent<MeshFilter>().sharedMesh;
            }

            Assert.True(Physics.GetIgnoreLayerCollision(8, 9));
            Assert.Empty(Harmony.GetPatchInfo(AccessTools.Method(typeof(BaseGameMode), "ResetMatch")).Owners);
            Assert.Empty(Object.FindObjectsOfType<BuilderBrick>());
            // == is used rather than Assert.Null, because a destroyed Unity object compares equal
            // to null while the reference itself is not null.
            Assert.True(towerMesh == null);
        }
    }
}
