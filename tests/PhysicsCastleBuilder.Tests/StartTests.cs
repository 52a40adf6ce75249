using System.IO;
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
                foreach (string key in new[] { "ToggleBuilder", "RemoveTargetStructure", "PlaceMouseButton", "MaximumBricksV040",
                    "PlacementDistance", "UnitPlacementLayer", "EnableNamedUnitLayerCollisions", "MaximumDebrisFragments",
                    "DebrisLifetimeSeconds", "GroundImpactFractureSpeed", "RestoreStructuresAfterBattleReset" })
                    Assert.Contains(key + " = ", cfg);
                Assert.Contains("Construction colliders use layer 'Ground' (8).", game.Log);
                Assert.Contains("between construction layer 'Ground' and TABS layer 'Unit'", game.Log);
                Assert.Contains("InvalidUnitPlacementMask changed=0 (already correct=1, last=0x00000201)", game.Log);
                Assert.Contains("BaseGameMode (enter=1, reset=2)", game.Log);
                Assert.Contains("Available Unity layers: 0:Default, 1:TransparentFX, 2:Ignore Raycast, 4:Water, 5:UI, 8:Ground, 9:Unit, 10:Projectile", game.Log);
            }
        }
    }
}
