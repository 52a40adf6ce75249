/*
 * Battle-reset restoration is driven through text commands sent to a Game, and each step's log
 * text and structure list are checked. A baseline of bricks is captured either at each placement
 * or at battle start, written to the save file, and rebuilt after a reset or restart. One test
 * edits the plugin's cfg between two Game instances sharing a folder, so the second starts with
 * restoration turned off. Restored structures come back under new Loaded names, which is why the
 * expected names switch from Wall to Loaded.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace PhysicsCastleBuilder.Tests
{
    public class BattleTests
    {
        [Fact]
        public void EachPlacementSavesWhileRestoreAfterResetIsOn()
        {
            string folder;
            using (Game game = new Game())
            {
                folder = game.Folder;
                // With restoration on by default, a single placement already writes the baseline,
                // so the save file reports brickCount 1 before any battle.
                Assert.Contains("Updated battle-reset baseline with 1 bricks", game.Do("key F8", "aim 0 0 0", "click 2"));
                Assert.Contains("\"brickCount\":1,", File.ReadAllText(game.SavePath));
                string cfg = Path.Combine(game.ConfigPath, "com.openai.tabs.physicscastlebuilder.cfg");
                // The edit is made while the first Game is open; the second Game, built on the
                // same folder, starts with restoration off.
                File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("RestoreStructuresAfterBattleReset = True", "RestoreStructuresAfterBattleReset = False"));
            }

            using (Game game = new Game(folder))
            {
                Assert.DoesNotContain("Battle lifecycle integration installed", game.Log);
                game.Do("key F8", "aim 0 0 5", "click 2", "battle", "wait 0.5", "key Delete", "reset", "wait 2");
                // With restoration off, a second placement and a battle leave the save at 1 brick,
                // and the scene cleared by Delete stays empty after reset.
                Assert.Contains("\"brickCount\":1,", File.ReadAllText(game.SavePath));
                Assert.Empty(game.Structures());
            }
        }

        [Fact]
        public void ResetOrRestartRestoresTheBaselineCapturedAtBattleStart()
        {
            using (Game game = new Game())
            {
                game.Do("key F8", "key F2", "aim 0 0 0", "click 2", "battle", "wait 0.2");
                // The capture message is expected in the log of the later 0.1 s wait, not in the
                // first 0.2 s.
                Assert.Contains("Captured the pre-destruction battle structure layout", game.Do("wait 0.1"));
                // Two X presses at the wall's top remove two bricks, leaving 158 of 160.
                game.Do("aim 0 3.75 -0.5", "key X", "key X");
                Assert.StartsWith("PhysicsCastle_Wall_1: 158 bricks", game.Structures().Single());

                // Restoration is delayed: 1.4 s after reset the damaged wall is still there, and
                // the 160 saved bricks return within the next 0.2 s.
                game.Do("reset", "wait 1.4");
                Assert.StartsWith("PhysicsCastle_Wall_1: 158 bricks", game.Structures().Single());
                Assert.Contains("Battle reset: restored 160 saved bricks", game.Do("wait 0.2"));
                Assert.StartsWith("PhysicsCastle_Loaded_0_2: 160 bricks, 0 dynamic", game.Structures().Single());

                // Restart restores the same baseline even after Delete cleared the scene, under a
                // new Loaded name.
                game.Do("key Delete", "restart", "wait 1.6");
                Assert.StartsWith("PhysicsCastle_Loaded_0_3: 160 bricks, 0 dynamic", game.Structures().Single());

                // A flag comes back in its colour, joined to its restored brick.
                game.Do("key F7", "key F11", "aim 0 4 0", "click 2", "battle", "wait 0.5", "reset", "wait 2");
                string restored = game.Do("look");
                // F11 switched the default Red to Blue, so the restored cloth is the blue one; the
                // lower pole's y 4.67 is the ground-placed 0.67 raised by 4 m onto the wall.
                Assert.Contains("flag part PhysicsCastle_BlankWavingBlueFlag at (0.06, 6.28", restored);
                Assert.Contains("flag part PhysicsCastle_FlagPole_Lower kinematic=True at (0.00, 4.67", restored);
            }
        }

        [Fact]
        public void ABattleStartedWithoutBricksLeavesNothingToRestore()
        {
            using (Game game = new Game())
            {
                // With no bricks at battle start there is no baseline, so reset reports that
                // nothing changed.
                Assert.Contains("automatic reset restoration is inactive for this battle", game.Do("battle", "wait 0.5"));
                Assert.Contains("No construction was changed.", game.Do("reset", "wait 1.6"));
                Assert.Empty(game.Structures());
            }
        }
    }
}
