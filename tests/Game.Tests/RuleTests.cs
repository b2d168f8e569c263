/*
 * Tests pin down the game rules that the rest of the suite depends on. Some call Stage, Player and
 * Game1 members directly on new objects. Others run scripted games through GameRun.Play, where
 * each script yields steps and asserts between them as the run advances. The score and penalty
 * assertions therefore hold only after the yielded DropSpecial steps have finished.
 */
using System;
using System.Collections.Generic;
using MatchingFrenzy.Objects;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Xunit;
using static MatchingFrenzy.Tests.GameRun;
using static MatchingFrenzy.Tests.GameTests;

namespace MatchingFrenzy.Tests
{
    /// <summary>
    /// The rules the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void CheckAllSides_JoinsEachOfTheEightNeighbours()
        {
            // The offsets are one block step of 25 across and 32 down in each direction, so every
            // loop places the blue neighbour in a different one of the eight touching cells around
            // the middle at 100, 200.
            foreach (var (x, y) in new[] { (-25, -32), (0, -32), (25, -32), (-25, 0), (25, 0), (-25, 32), (0, 32), (25, 32) })
            {
                Block middle = NewBlock(100, 200, Color.Blue);
                Block neighbour = NewBlock(100 + x, 200 + y, Color.Blue);
                var found = new List<Block>();

                // The middle is passed in the third list as well as on the board, and only the
                // neighbour may end up in found.
                new Stage().CheckAllSides(middle, new List<Block>() { middle, neighbour }, new List<Block>() { middle }, found);

                // Assert.Single fails if the middle itself or the neighbour twice was reported.
                Assert.Same(neighbour, Assert.Single(found));
            }
        }

        [Fact]
        public void CheckAllSides_NeedsColourAndShapeAndAddsEachBlockOnce()
        {
            Block middle = NewBlock(100, 200, Color.Blue);
            // The top-right block touches both the middle and the right one.
            var joined = new List<Block>() { NewBlock(125, 200, Color.Blue), NewBlock(150, 200, Color.Blue), NewBlock(125, 168, Color.Blue) };
            // The orange square at 100, 168 is wrong in colour and the blue polygon at 100, 232 is
            // wrong in shape, so neither may be found. The block at 150, 200 touches only 125,
            // 200, so it is reached by chaining through that block.
            var board = new List<Block>(joined) { middle, NewBlock(100, 168, Color.Orange), NewBlock(100, 232, Color.Blue, Shapes.Polygon) };
            var found = new List<Block>();

            new Stage().CheckAllSides(middle, board, new List<Block>() { middle }, found);

            // Comparing counts as well as sets catches a duplicate that the HashSet comparison
            // alone would hide.
            Assert.Equal(joined.Count, found.Count);
            Assert.Equal(new HashSet<Block>(joined), new HashSet<Block>(found));
        }

        [Fact]
        public void SpecialProbes_ReachTwoRowsUpAndNeedTheLandedBlocksColourAndShape()
        {
            GameRun.Play(Script, ToMatch);

            IEnumerable<Func<bool>> Script(Game1 game)
            {
                Player player = Field<Player>(game, "_player");
                Block wrongColour = NewBlock(195, 310, Color.Blue);
                Block wrongShape = NewBlock(145, 342, Color.Orange, Shapes.Polygon);

                // The special lands on the orange square at 170, 342. The square two rows up and to
                // the right joins nothing else of its colour.
                foreach (Func<bool> step in DropSpecial(game, 170, new List<Block>() { NewBlock(170, 342, Color.Orange),
                    NewBlock(145, 310, Color.Orange), wrongColour, wrongShape, NewBlock(195, 342, Color.Orange),
                    NewBlock(145, 278, Color.Orange), NewBlock(195, 278, Color.Orange) }))
                    yield return step;

                // The landed square, 145,310, 195,342, 145,278 and 195,278 make five orange
                // squares, so the score is 5.
                Assert.Equal(5, player.Score);
                yield return Wait(1);
                // After a frame, only the blue square and the orange polygon are left as dropped
                // blocks.
                Assert.Equal(new HashSet<Block>() { wrongColour, wrongShape }, new HashSet<Block>(player.DroppedBlocks));
            }
        }

        [Fact]
        public void Penalty_IsOnlyRaisedAndCappedAtNine()
        {
            GameRun.Play(Script, ToMatch);

            IEnumerable<Func<bool>> Script(Game1 game)
            {
                Player computer = Field<Player>(game, "_player2");
                var wide = new List<Block>() { NewBlock(120, 310, Color.Blue), NewBlock(145, 310, Color.Blue), NewBlock(170, 310, Color.Blue) };

                // This row adds nine squares, from 120 to 320 in steps of 25, for twelve blue
                // squares with the three above.
                for (int x = 120; x <= 320; x += 25)
                    wide.Add(NewBlock(x, 342, Color.Blue));

                yield return Do(() =>
                {
                    computer.CurrentDropTime = FROZEN;
                    computer.ExtraBlocks = 5;
                });

                foreach (Func<bool> step in DropSpecial(game, 120, new List<Block>() { NewBlock(120, 342, Color.Blue),
                    NewBlock(145, 342, Color.Blue), NewBlock(170, 342, Color.Blue) }))
                    yield return step;

                Assert.Equal(3, Field<Player>(game, "_player").Score);
                // A three-block clear leaves the computer's penalty at the 5 set above, so it is
                // not lowered.
                Assert.Equal(5, computer.ExtraBlocks);

                foreach (Func<bool> step in DropSpecial(game, 195, wide))
                    yield return step;

                // Twelve more squares raise the score from 3 to 15.
                Assert.Equal(15, Field<Player>(game, "_player").Score);
                // The penalty stops at 9 rather than growing further.
                Assert.Equal(9, computer.ExtraBlocks);
            }
        }

        [Fact]
        public void SetRandomShape_DrawsOnlyTheShapesInPlayAndCountsEveryCall()
        {
            var player = new Player() { CurrentColor = Color.Blue };
            var drawn = new HashSet<Shapes>();

            // Two hundred draws with two shapes in play should show both shapes and never a third.
            for (int index = 0; index < 200; index++)
            {
                player.SetRandomShape(2, false);
                drawn.Add(player.CurrentShape);
            }

            Assert.Equal(new HashSet<Shapes>() { Shapes.Square, Shapes.Polygon }, drawn);
            Assert.Equal(Color.Blue, player.CurrentColor);

            player.SetRandomShape(1, true);
            Assert.Equal(Shapes.Square, player.CurrentShape);
            Assert.Equal(Color.White, player.CurrentColor);
            // Each call counts, so 200 calls in the loop plus this one give 201.
            Assert.Equal(201, player.BlocksDropped);
        }

        [Fact]
        public void Fades_StopAtBothEndsOfTheAlphaByte()
        {
            Game1 game = NewGame();
            GameState state = Field<GameState>(game, "_gameState");

            state.Alpha = 253;
            game.FadeIn();
            // Starting at 253, fading in stops at 255 instead of wrapping past the top of the
            // byte.
            Assert.Equal(255, state.Alpha);

            state.Alpha = 2;
            game.FadeOut();
            // Starting at 2, fading out stops at 0 instead of wrapping below zero.
            Assert.Equal(0, state.Alpha);
        }

        [Fact]
        public void CanBuyGame_IsFalseWithNoProfileSignedIn()
        {
            SignedInGamer gamer = Gamer.SignedInGamers[PlayerIndex.Three];
            // The slot for player three is cleared to simulate no signed-in profile.
            Gamer.SignedInGamers[PlayerIndex.Three] = null;

            try
            {
                Assert.False(PlayerIndex.Three.CanBuyGame());
            }
            finally
            {
                // The saved gamer is restored even if the assertion fails, so later tests see the
                // original entry.
                Gamer.SignedInGamers[PlayerIndex.Three] = gamer;
            }
        }
    }
}
