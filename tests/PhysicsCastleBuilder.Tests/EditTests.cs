/*
 * Editing commands on built structures are checked: G releases a brick to physics, X removes it,
 * Backspace removes a whole structure and Delete clears everything. Each test reads the structure
 * summaries after the command to see how many bricks remain and how many became dynamic once they
 * lost support. StairsAtMinusFive builds one staircase at x -5 as the shared starting scene, and
 * StairColumnBase aims at the base of its tallest column.
 */
using Xunit;

namespace PhysicsCastleBuilder.Tests
{
    public class EditTests
    {
        /// <summary>
        /// Stairs at x -5 span x -6..-4 and z 0..7: x -3.5 is the outer face of a brick centred at
        /// -4, z 7 the end where the stairs are eight courses high, and y 0.25 the bottom course.
        /// </summary>
        private const string StairColumnBase = "aim -3.5 0.25 7";

        private static Game StairsAtMinusFive()
        {
            Game game = new Game();
            game.Do("key F8", "key F5", "aim -5 0 0", "click 2", "wait 2.5");
            return game;
        }

        [Fact]
        public void EverySecondBricksThatLostSupportInAnotherStructureAreReleased()
        {
            using (Game game = new Game())
            {
                // The second brick rests on the first as a separate structure, Brick_2; aiming at
                // y 0.25, z -0.25 hits the first brick's side.
                game.Do("key F8", "aim 5 0 0", "click 2", "aim 5 0.505 0", "click 2", "wait 2.5", "aim 5 0.25 -0.25", "key X");
                Assert.Equal("PhysicsCastle_Brick_2: 1 bricks, 0 dynamic, x 5.00..5.00 y 0.76..0.76 z -0.00..-0.00", game.Structures()[1]);
                // Right after removal Brick_2 is still static; it is released within 1.1 s.
                game.Do("wait 1.1");
                Assert.StartsWith("PhysicsCastle_Brick_2: 1 bricks, 1 dynamic", game.Structures()[1]);
            }
        }

        [Fact]
        public void ArcherStandDeckFallsWhenOneWallLineLosesItsTopBricks()
        {
            using (Game game = new Game())
            {
                game.Do("key F8", "key F6", "aim 0 0 15", "click 2", "wait 2.5", "aim 2.25 3.3 11.0", "key X");
                // With one top brick missing, the deck is still supported.
                Assert.StartsWith("PhysicsCastle_RaisedDeck_1: 319 bricks, 0 dynamic", game.Structures()[0]);
                // The second removal opens the gap under the deck row.
                game.Do("aim 2.75 3.3 11.0", "key X");
                // The deck row over the gap (9 bricks) and the parapets standing on it (6).
                Assert.StartsWith("PhysicsCastle_RaisedDeck_1: 318 bricks, 15 dynamic", game.Structures()[0]);
            }
        }

        [Fact]
        public void GReleasesTheTargetedBrickAndWhatRestsOnIt()
        {
            using (Game game = StairsAtMinusFive())
            {
                // G releases the targeted brick and the 7 above it: 8 dynamic, and all 108 still
                // counted.
                Assert.Contains("Brick released to gravity physics", game.Do(StairColumnBase, "key G"));
                Assert.StartsWith("PhysicsCastle_Stairs_1: 108 bricks, 8 dynamic", game.Structures()[0]);
                // At x 20 no brick is hit.
                Assert.Contains("Aim at one of your bricks first", game.Do("aim 20 0 0", "key G"));
            }
        }

        [Fact]
        public void XRemovesTheTargetedBrickAndReleasesWhatRestedOnlyOnIt()
        {
            using (Game game = StairsAtMinusFive())
            {
                // X removes the targeted brick, 108 becoming 107, and the 7 it carried become
                // dynamic.
                Assert.Contains("Brick removed; unsupported courses released to gravity", game.Do(StairColumnBase, "key X"));
                Assert.StartsWith("PhysicsCastle_Stairs_1: 107 bricks, 7 dynamic", game.Structures()[0]);
            }
        }

        [Fact]
        public void BackspaceRemovesTheTargetedStructureFlagsIncluded()
        {
            using (Game game = StairsAtMinusFive())
            {
                game.Do("key F7", "aim 5 0 0", "click 2");
                // A flag is a structure of 0 bricks.
                Assert.Contains("Removed structure: PhysicsCastle_Flag_2 (0 bricks)", game.Do("aim 5 1.5 0", "key Backspace"));
                Assert.Contains("Removed structure: PhysicsCastle_Stairs_1 (108 bricks)", game.Do("aim -5 2 2", "key Backspace"));
                string look = game.Do("wait 0.1", "look");
                // Removal messages are blanked first, so any other structure name left in the view
                // fails the check.
                Assert.DoesNotContain("PhysicsCastle_", look.Replace("Removed structure: PhysicsCastle_", string.Empty));
                // The count returns to 0 against the default limit of 3000.
                Assert.Contains("Bricks: 0/3000", look);
            }
        }

        [Fact]
        public void DeleteClearsAllConstruction()
        {
            using (Game game = StairsAtMinusFive())
            {
                game.Do("key F2", "aim 5 0 10", "click 2");
                // Delete removes both the stairs and the wall in one step.
                Assert.Contains("All construction pieces cleared", game.Do("key Delete"));
                Assert.Empty(game.Structures());
            }
        }
    }
}
