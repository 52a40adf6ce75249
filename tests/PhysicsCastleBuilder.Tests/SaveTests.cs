/*
 * Saving and loading of the brick file are checked end to end: Ctrl+S writes every brick, Ctrl+L
 * rebuilds them, and malformed files are refused while the scene stays as it was. Configure
 * rewrites one cfg setting by replacing the whole line, so the current value need not be known.
 * Refused writes or deletes the save file, asks for a load and checks that the single brick placed
 * earlier is still the only structure. The bad-file test lowers the brick limit to 2 so that a
 * file with three records exceeds it.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace PhysicsCastleBuilder.Tests
{
    public class SaveTests
    {
        private static void Configure(Game game, string setting, string value)
        {
            string cfg = Path.Combine(game.ConfigPath, "com.openai.tabs.physicscastlebuilder.cfg");
            // Only lines starting with the setting name and " = " change; if none does, the file
            // is written back unchanged.
            string[] lines = File.ReadAllLines(cfg).Select(l => l.StartsWith(setting + " = ") ? setting + " = " + value : l).ToArray();
            File.WriteAllLines(cfg, lines);
        }

        [Fact]
        public void CtrlSSavesEveryBrickThroughAVerifiedSwapAndNothingWhenEmpty()
        {
            using (Game game = new Game())
            {
                // With nothing built, Ctrl+S writes no file at all.
                Assert.Contains("no empty save was written", game.Do("key F8", "key LeftControl+S"));
                Assert.False(File.Exists(game.SavePath));

                game.Do("key F2", "aim 0 0 0", "click 2", "key F1", "aim 0 0 5", "click 2");
                // A 160-brick wall plus one brick gives 161.
                Assert.Contains("Saved and verified 161 bricks", game.Do("key LeftControl+S"));
                string json = File.ReadAllText(game.SavePath);
                Assert.StartsWith("{\"dataVersion\":1,\"brickCount\":161,\"bricks\":[", json);
                // Two pieces means structureIndex 0 appears once: it belongs to the single brick
                // placed last, matching the load order in the next test.
                Assert.Equal(2, json.Split("\"structureIndex\":0,").Length);
                // No temporary or backup file is left after the swap.
                Assert.False(File.Exists(game.SavePath + ".tmp"));
                Assert.False(File.Exists(game.SavePath + ".bak"));
            }
        }

        [Fact]
        public void CtrlLRebuildsCurvedSegmentsDeckSupportAndDynamicBricks()
        {
            using (Game game = new Game())
            {
                game.Do("key F8", "key F3", "aim 0 0 0", "click 2", "key F6", "aim 0 0 15", "click 2",
                    "key F1", "aim 10 0 0", "click 2", "aim 10 0.25 -0.25", "key G", "key LeftControl+S", "key Delete");
                Assert.Empty(game.Structures());

                // Tower 289 + deck 320 + brick 1 = 610.
                Assert.Contains("Loaded 610 saved bricks", game.Do("key LeftControl+L", "wait 2.5"));
                string[] structures = game.Structures();
                // Loaded index 0 is the brick placed last, still dynamic after G; the tower,
                // placed first, is index 2.
                Assert.StartsWith("PhysicsCastle_Loaded_0_4: 1 bricks, 1 dynamic", structures[0]);
                Assert.StartsWith("PhysicsCastle_Loaded_1_5: 320 bricks, 0 dynamic", structures[1]);
                Assert.StartsWith("PhysicsCastle_Loaded_2_6: 289 bricks, 0 dynamic", structures[2]);
                Assert.Equal(128, Object.FindObjectsOfType<BuilderBrick>().Count(b => b.IsCurvedTowerSegment));

                game.Do("aim 2.25 3.3 11.0", "key X", "aim 2.75 3.3 11.0", "key X");
                // The same two removals as on a freshly built deck give 318 and 15 dynamic, so the
                // loaded deck is supported as before.
                Assert.StartsWith("PhysicsCastle_Loaded_1_5: 318 bricks, 15 dynamic", game.Structures()[1]);
            }
        }

        [Fact]
        public void CtrlLRefusesBadFilesAndKeepsTheScene()
        {
            string folder;
            using (Game first = new Game())
            {
                folder = first.Folder;
                Configure(first, "MaximumBricksV040", "2");
            }

            using (Game game = new Game(folder))
            {
                // Placing one brick writes the save file that valid copies.
                game.Do("key F8", "aim 5 0 0", "click 2");
                string valid = File.ReadAllText(game.SavePath);
                // With no file no refusal error is logged, so Refused skips that check.
                Assert.Contains("No saved structure file exists yet", Refused(game, null));
                Assert.Contains("Save file is empty; existing structures were kept", Refused(game, "  \n"));
                Assert.Contains("Save file is invalid; existing structures were kept", Refused(game, "{\"bricks\":["));
                // A zero count with an empty list is refused too.
                Assert.Contains("Save file is invalid", Refused(game, "{\"brickCount\":0,\"bricks\":[]}"));
                Assert.Contains("Save file is invalid", Refused(game, valid.Replace("\"x\":1.0", "\"x\":\"NaN\"")));
                // A 0.5 value cut to 0.0001 makes the record invalid.
                Assert.Contains("Save file is invalid", Refused(game, valid.Replace("\"z\":0.5}", "\"z\":0.0001}")));
                string three = valid.Replace("\"brickCount\":1", "\"brickCount\":0");
                int start = three.IndexOf("{\"position\"");
                // The record runs from its position field up to the closing bracket of the bricks
                // array.
                string record = three.Substring(start, three.IndexOf(']') - start);
                // Three copies of the one record exceed the limit of 2; the limit message is given
                // although the count of 0 also mismatches.
                Assert.Contains("Save exceeds brick limit; existing structures were kept", Refused(game, three.Replace(record, record + "," + record + "," + record)));
                // One record against a count of 2 is a mismatch.
                Assert.Contains("Save count mismatch; existing structures were kept", Refused(game, valid.Replace("\"brickCount\":1", "\"brickCount\":2")));
            }
        }

        private static string Refused(Game game, string text)
        {
            if (text == null) File.Delete(game.SavePath);
            else File.WriteAllText(game.SavePath, text);
            string log = game.Do("key LeftControl+L");
            if (text != null) Assert.Contains("[Error: Physics Castle Builder] Structure load refused", log);
            // Whatever the file, the scene keeps exactly the one brick at x 5.
            Assert.StartsWith("PhysicsCastle_Brick_1: 1 bricks, 0 dynamic, x 5.00", game.Structures().Single());
            return log;
        }
    }
}
