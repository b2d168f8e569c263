/*
 * Tests each job of the game on a real Game1 started through GameRun.Play, often after ToMenu or
 * ToMatch, and drive it with per-frame steps that press the virtual pads and read or set the
 * game's private fields by reflection. Asserts between yields run when the step before them turns
 * true, in that same frame; a failed assert is caught by GameRun.Update, ends the game and is
 * rethrown from Play. NewBlock, FillTopRow, DropSpecial and PlayFullVersion build boards and paid
 * copies for several tests. Static state shared across the process (Guide.IsTrialMode, purchase
 * privileges, Console.Out) is put back in finally blocks so the next test starts from a trial
 * copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MatchingFrenzy.Objects;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Xunit;
using static MatchingFrenzy.Tests.GameRun;

namespace MatchingFrenzy.Tests
{
    /// <summary>
    /// One test a job of the game, each on a real Game1 under the display, driven through the
    /// stand-in pads.
    /// </summary>
    public class GameTests
    {
        const PlayerIndex One = PlayerIndex.One;
        const PlayerIndex Two = PlayerIndex.Two;

        /// <summary>
        /// Keeps a side's piece from falling for the rest of a test.
        /// </summary>
        internal const double FROZEN = -1e9;

        /// <summary>
        /// Builds one 25 by 32 cell, the size the tests step by: columns lie 25 apart (120, 145,
        /// 170) and rows 32 apart (342, then 310 above it).
        /// </summary>
        internal static Block NewBlock(int x, int y, Color color, Shapes shape = Shapes.Square)
        {
            return new Block() { Rectangle = new Rectangle(x, y, 25, 32), Color = color, Shape = shape };
        }

        /// <summary>
        /// Fills a well's top row and puts its piece on the bottom row, so that the next piece
        /// that spawns overlaps the stack.
        /// </summary>
        static void FillTopRow(Player player, int left)
        {
            // 342 is the bottom row, so the piece lands on the next drop and a new one spawns at
            // ResetPositionY, on top of the filled row.
            player.CurrentPositionRectangle.Y = 342;

            // Runs from left to left + 200 in steps of 25, nine blocks; with left 120 that is
            // columns 120 to 320, the same bounds the piece stops at in the movement test.
            for (int x = left; x <= left + 200; x += 25)
                player.DroppedBlocks.Add(NewBlock(x, player.ResetPositionY, Color.Blue));
        }

        /// <summary>
        /// Lays a board in player one's well and drops a flashing square down column x onto it,
        /// with the computer held still, until the special has scored.
        /// </summary>
        internal static IEnumerable<Func<bool>> DropSpecial(Game1 game, int x, List<Block> board)
        {
            Player player = Field<Player>(game, "_player");
            int score = 0;

            // A clear from an earlier special is taken off the board first.
            yield return () => player.BlocksToRemoveList.Count == 0;
            // Holding the computer still means only player one's board changes, and the score
            // saved here tells when the special has landed and scored.
            yield return Do(() =>
            {
                Field<Player>(game, "_player2").CurrentDropTime = FROZEN;
                player.DroppedBlocks = board;
                // The piece restarts at spawn height in column x, so it falls straight onto the
                // board laid above.
                player.CurrentPositionRectangle = new Rectangle(x, player.ResetPositionY, 25, 32);
                player.Special = true;
                player.SpecialShape = Shapes.Square;
                score = player.Score;
            });
            // Down is held so the piece falls faster than the normal drop and the wait below stays
            // well within GameRun's ten-second limit.
            yield return Press(PlayerIndex.One, Buttons.DPadDown);
            yield return () => player.Score != score;
            // Letting go here keeps Down from speeding the pieces that follow; GameRun would
            // otherwise release it only when the game ends.
            yield return Release(PlayerIndex.One, Buttons.DPadDown);
        }

        /// <summary>
        /// Plays as a paid copy: the test's own call takes the stand-in out of trial mode, and the
        /// copy is a trial again when the game ends.
        /// </summary>
        static void PlayFullVersion(Func<Game1, IEnumerable<Func<bool>>> script, Func<GameState, IEnumerable<Func<bool>>> start)
        {
            // IsTrialMode is static and outlives the game, so the finally below sets it back even
            // when the script fails and Play rethrows.
            Guide.IsTrialMode = false;

            try
            {
                GameRun.Play(script, start);
            }
            finally
            {
                Guide.IsTrialMode = true;
            }
        }

        [Fact]
        public void Start_TitleFadesInWithItsSong()
        {
            // Script is a local function, so each test's steps can read the game that Play makes
            // before running them.
            GameRun.Play(Script);

            IEnumerable<Func<bool>> Script(Game1 game)
            {
                GameState state = Field<GameState>(game, "_gameState");
                // Waits for the title's fade-in to reach full alpha; the asserts below run in that
                // same frame.
                yield return () => state.Alpha == 255;

                Assert.True(state.Title);
                Assert.Equal(MediaState.Playing, MediaPlayer.State);
                Assert.Same(Field<Stage>(game, "_stage").TitleSong, MediaPlayer.Queue.ActiveSong);
            }
        }

        [Fact]
        public void StartOnAnyPad_MakesItPlayerOneAndShowsTheMenu()
        {
            GameRun.Play(Script);

            IEnumerable<Func<bool>> Script(Game1 game)
            {
                GameState state = Field<GameState>(game, "_gameState");
                yield return () => state.Alpha == 255;
                // The pad that presses Start on the title becomes the game's PlayerIndex, here
                // Two, and the stage song is queued as soon as Start is released.
                yield return Tap(Two, Buttons.Start);

                Assert.Equal(Two, state.PlayerIndex);
                Assert.Same(Field<Stage>(game, "_stage").StageSong, MediaPlayer.Queue.ActiveSong);
                Assert.Equal(MediaState.Playing, MediaPlayer.State);
                yield return () => state.GameFirstStarted;

                Assert.False(state.Title);
                Assert.True(state.GameStart);
            }
        }

        [Fact]
        public void Match_PieceMovesWithinLeftWellAndComputerPlaysRightWell()
        {
            // ToMatch taps Start on the title and A on the menu, so the script begins with a
            // single-player match under way.
            GameRun.Play(Script, ToMatch);

            IEnumerable<Func<bool>> Script(Game1 game)
            {
                Player player = Field<Player>(game, "_player");
                Player computer = Field<Player>(game, "_player2");

                // A drop time of FROZEN keeps the piece in its row, so only the d-pad moves it
                // during the checks below.
                yield return Do(() => player.CurrentDropTime = FROZEN);
                yield return Tap(One, Buttons.DPadLeft);
                yield return Wait(10);
                // One tap and ten settling frames leave the piece at 120, the left well's first
                // column.
                Assert.Equal(120, player.CurrentPositionRectangle.X);

                yield return Press(One, Buttons.DPadRight);
                yield return () => player.CurrentPositionRectangle.X == 320;
                // Twenty more frames with Right still held must leave the piece at 320, since 320
                // = 120 + 8 × 25 is the last column.
                yield return Wait(20);
                Assert.Equal(320, player.CurrentPositionRectangle.X);
                yield return Release(One, Buttons.DPadRight);

                // A block at 295, one column left of the piece and in its own row, must stop a
                // held Left from moving it at all.
                yield return Do(() => player.DroppedBlocks.Add(NewBlock(295, player.CurrentPositionRectangle.Y, Color.Blue)));
                yield return Press(One, Buttons.DPadLeft);
                yield return Wait(20);
                Assert.Equal(320, player.CurrentPositionRectangle.X);
                yield return Release(One, Buttons.DPadLeft);

                // Only blocks with a non-zero width are checked; each must lie in 440 to 640, the
                // right well's columns.
                yield return () => computer.DroppedBlocks.Exists(block => block.Rectangle.Width > 0);
                Assert.All(computer.DroppedBlocks.FindAll(block => block.Rectangle.Width > 0),
                    block => Assert.InRange(block.Rectangle.X, 440, 640));

                // The pixel that the match screen draws its text boxes with is made once, not
                // every frame.
                Texture2D pixel = Field<GameState>(game, "_gameState").BackgroundTexture;
                // Ten frames of drawing must leave the same texture object in place.
                yield return Wait(10);
                Assert.Same(pixel, Field<GameState>(game, "_gameState").BackgroundTexture);
            }
        }

        [Fact]
        public void Match_DownDropsFasterAndPiecesStack()
        {
            GameRun.Play(Script, ToMatch);

            IEnumerable<Func<bool>> Script(Game1 game)
            {
                Player player = Field<Player>(game, "_player");
                int frames = 0;

                // Down is pressed inside this same step, so counting frames starts with it already
                // held.
                yield return Do(() =>
                {
                    Field<Player>(game, "_player2").CurrentDropTime = FROZEN;
                    player.DroppedBlocks.Clear();
                    player.CurrentPositionRectangle.Y = player.ResetPositionY;
                    player.Special = false;
                    Press(One, Buttons.DPadDown)();
                });
                // Eight rows take four seconds at the normal 500 ms a row.
                yield return () => ++frames > 0 && player.DroppedBlocks.Count == 1;
                Assert.InRange(frames, 1, 60);

                yield return () =>
                {
                    // Special is cleared every frame so the second piece to spawn is plain too and
                    // lands as one block.
                    player.Special = false;
                    return player.DroppedBlocks.Count == 2;
                };
                yield return Release(One, Buttons.DPadDown);

                // The first piece lands at 120 on the bottom row and the second stops one row (32)
                // above it at 310.
                Assert.Equal(new Rectangle(120, 342, 25, 32), player.DroppedBlocks[0].Rectangle);
                Assert.Equal(new Rectangle(120, 310, 25, 32), player.DroppedBlocks[1].Rectangle);
            }
        }

        [Fact]
        public void Match_TopOutEndsRoundAndATriesTheSameStage()
        {
            GameRun.Play(Script, ToMatch);

            IEnumerable<Func<bool>> Script(Game1 game)
            {
                GameState state = Field<GameState>(game, "_gameState");
                Player player = Field<Player>(game, "_player");

                // Player one tops out, so the computer wins this round.
                yield return Do(() => FillTopRow(player, 120));
                yield return () => state.GameOver;

                // The computer is credited 200 for the round and the victory song is queued.
                Assert.False(Field<bool>(game, "_playerWinAgainstComp"));
                Assert.Equal(200, Field<Player>(game, "_player2").Score);
                Assert.Same(Field<Stage>(game, "_stage").VictorySong, MediaPlayer.Queue.ActiveSong);

                // A retries: the round restarts on stage 1 with player one's board emptied.
                yield return Tap(One, Buttons.A);
                Assert.False(state.GameOver);
                Assert.Equal(1, Field<int>(game, "_currentStage"));
                Assert.Empty(player.DroppedBlocks);
            }
        }

        [Fact]
        public void Special_ClearsJoinedBlocksAndSendsThemToTheOpponent()
        {
            GameRun.Play(Script, ToMatch);

            IEnumerable<Func<bool>> Script(Game1 game)
            {
                Player player = Field<Player>(game, "_player");
                Player computer = Field<Player>(game, "_player2");
                int computerBlocks = 0;

                // Three blue blocks side by side at 120, 145 and 170 and an orange one at 195; the
                // square special lands on the blue at 120.
                foreach (Func<bool> step in DropSpecial(game, 120, new List<Block>() { NewBlock(120, 342, Color.Blue),
                    NewBlock(145, 342, Color.Blue), NewBlock(170, 342, Color.Blue), NewBlock(195, 342, Color.Orange) }))
                    yield return step;

                // The three joined blue blocks score 3 and become 3 extra blocks for the computer.
                Assert.Equal(3, player.Score);
                Assert.Equal(3, computer.ExtraBlocks);
                // One frame lets the game take the cleared blocks off, leaving only the orange
                // block of another colour.
                yield return Wait(1);
                Assert.Equal(Color.Orange, Assert.Single(player.DroppedBlocks).Color);

                // The extra row waits for the computer's own piece to land.
                yield return Do(() =>
                {
                    computer.Special = false;
                    // A drop time of 0 lets the computer's frozen piece fall again, and Special
                    // false keeps that piece plain.
                    computer.CurrentDropTime = 0;
                    computerBlocks = computer.DroppedBlocks.Count;
                });
                // Waiting for the queue to fill to 3 and then empty shows the row was queued first
                // and dropped only after the piece landed.
                yield return () => computer.ExtraBlocksToDrop.Count == 3;
                yield return () => computer.ExtraBlocksToDrop.Count == 0;

                // Index computerBlocks holds the computer's landed piece, so the three extra
                // blocks start one place after it.
                List<Block> row = computer.DroppedBlocks.GetRange(computerBlocks + 1, 3);
                Assert.All(row, block => Assert.Equal(row[0].Rectangle.Y, block.Rectangle.Y));
                Assert.Equal(row[0].Rectangle.X + 25, row[1].Rectangle.X);
                Assert.Equal(row[0].Rectangle.X + 50, row[2].Rectangle.X);
                // A first column within 440 to 590 keeps the third block, 50 further right, inside
                // the right well's 640.
                Assert.InRange(row[0].Rectangle.X, 440, 590);
            }
        }

        [Fact]
        public void Stages_ComputerToppingOutLetsAGoToTheNextStage()
        {
            GameRun.Play(Script, ToMatch);

            IEnumerable<Func<bool>> Script(Game1 game)
            {
                GameState state = Field<GameState>(game, "_gameState");
                Player player = Field<Player>(game, "_player");
                Player computer = Field<Player>(game, "_player2");

                yield return Do(() =>
                {
                    // Player one is held still and the computer's top row is filled at 440, its
                    // well's first column, so the computer tops out.
                    player.CurrentDropTime = FROZEN;
                    FillTopRow(computer, 440);
                });
                yield return () => state.GameOver;

                // The win gives player one 200, and the stage already moves from 1 to 2 at game
                // over.
                Assert.True(Field<bool>(game, "_playerWinAgainstComp"));
                Assert.Equal(200, player.Score);
                Assert.Equal(2, Field<int>(game, "_currentStage"));

                // A starts stage 2 without moving the stage again, with the computer's board
                // emptied and the stage song back.
                yield return Tap(One, Buttons.A);
                Assert.False(state.GameOver);
                Assert.Equal(2, Field<int>(game, "_currentStage"));
                Assert.Empty(computer.DroppedBlocks);
                Assert.Same(Field<Stage>(game, "_stage").StageSong, MediaPlayer.Queue.ActiveSong);
            }
        }

        [Fact]
        public void Stages_TiersSetShapesSpeedAndSong()
        {
            GameRun.Play(Script);

            IEnumerable<Func<bool>> Script(Game1 game)
            {
                Stage stage = Field<Stage>(game, "_stage");
                // Each row is a stage to jump to and the shapes, speed and song the game must
                // derive for it.
                var tiers = new (int Stage, int Shapes, double Speed, SongSelection Song)[]
                {
                    (3, 1, 1, SongSelection.Stage1),
                    (4, 2, 1, SongSelection.Stage1),
                    (7, 2, 2, SongSelection.Stage2),
                    (10, 3, 2, SongSelection.Stage2),
                    (13, 3, 3, SongSelection.Stage3),
                    (16, 3, 3, SongSelection.Stage3),
                };

                foreach (var tier in tiers)
                {
                    // Setting the stage and letting one frame pass makes the game derive the tier
                    // fields, checked right after.
                    yield return Do(() => SetField(game, "_currentStage", tier.Stage));
                    yield return Wait(1);

                    Assert.Equal(tier.Shapes, Field<int>(game, "_howManyShapes"));
                    Assert.Equal(tier.Speed, Field<double>(game, "_speed"));
                    Assert.Equal(tier.Song, stage.CurrentSong);
                }
            }
        }

        [Fact]
        public void Stages_PastTheLastShowsFinishTimeAndABeginsAgain()
        {
            // A paid copy is needed, since a trial stops play under the unlock prompt past stage
            // three.
            PlayFullVersion(Script, ToMatch);

            IEnumerable<Func<bool>> Script(Game1 game)
            {
                GameState state = Field<GameState>(game, "_gameState");

                yield return Do(() =>
                {
                    // Stage 25 with the top tier's fields already set; the computer's topping out
                    // then wins that stage.
                    SetField(game, "_currentStage", 25);
                    SetField(game, "_howManyShapes", 3);
                    SetField(game, "_speed", 3.0);
                    Field<Stage>(game, "_stage").CurrentSong = SongSelection.Stage3;
                    Field<Player>(game, "_player").CurrentDropTime = FROZEN;
                    FillTopRow(Field<Player>(game, "_player2"), 440);
                });
                yield return () => state.GameOver;

                // The stage moves on to 26 and the finish time is recorded.
                Assert.Equal(26, Field<int>(game, "_currentStage"));
                Assert.NotEqual(default(DateTime), state.GameEndedAt);

                yield return Tap(One, Buttons.A);
                // A starts over from stage 1, with shapes, speed and song back at their first
                // tier.
                Assert.Equal(1, Field<int>(game, "_currentStage"));
                Assert.Equal(1, Field<int>(game, "_howManyShapes"));
                Assert.Equal(1.0, Field<double>(game, "_speed"));
                Assert.Same(Field<Stage>(game, "_stage").StageSong, MediaPlayer.Queue.ActiveSong);
            }
        }

        [Fact]
        public void Trial_SecondXOpensMarketplaceOnlyWhenTheProfileCanBuy()
        {
            // Guide.ShowMarketplace writes to Console.Out, so output is captured to tell whether
            // the marketplace was asked for.
            TextWriter console = Console.Out;
            var output = new StringWriter();
            // The privileges object is kept so the finally below can restore it after the game has
            // ended.
            GamerPrivileges privileges = Gamer.SignedInGamers[One].Privileges;
            Console.SetOut(output);

            try
            {
                GameRun.Play(Script, ToMenu);
            }
            finally
            {
                Console.SetOut(console);
                privileges.AllowPurchaseContent = true;
            }

            IEnumerable<Func<bool>> Script(Game1 game)
            {
                GameState state = Field<GameState>(game, "_gameState");

                // X on the menu of a trial raises the unlock prompt.
                yield return Tap(One, Buttons.X);
                Assert.True(state.UnlockingTrial);

                // Forty frames between taps, about 667 ms at 60 frames a second, keep each X from
                // falling within the previous one's 500 ms lockout.
                yield return Do(() => privileges.AllowPurchaseContent = false);
                yield return Wait(40);
                yield return Tap(One, Buttons.X);
                // Without the right to purchase, a second X leaves the prompt up and writes
                // nothing.
                Assert.True(state.UnlockingTrial);
                Assert.Equal(string.Empty, output.ToString());

                yield return Do(() => privileges.AllowPurchaseContent = true);
                yield return Wait(40);
                yield return Tap(One, Buttons.X);
                // With the right, X asks for the marketplace and closes the prompt, and the copy
                // stays a trial since nothing is bought.
                Assert.False(state.UnlockingTrial);
                Assert.Contains("Marketplace asked for by pad One", output.ToString());
                Assert.True(Guide.IsTrialMode);
            }
        }

        [Fact]
        public void Trial_BackOnTheUnlockPromptExits()
        {
            GameRun.Play(Script, ToMenu);

            IEnumerable<Func<bool>> Script(Game1 game)
            {

                yield return Tap(One, Buttons.X);
                // Back on the unlock prompt must exit the game; a step that never turns true fails
                // with GameRun's timeout if it does not.
                yield return Tap(One, Buttons.Back);
                // Only the game's own exit ends this wait.
                yield return () => false;
            }
        }

        [Fact]
        public void Trial_BoardStopsUnderThePromptPastStageThree()
        {
            GameRun.Play(Script, ToMatch);

            IEnumerable<Func<bool>> Script(Game1 game)
            {
                GameState state = Field<GameState>(game, "_gameState");
                Player player = Field<Player>(game, "_player");
                Player computer = Field<Player>(game, "_player2");
                Rectangle playerPiece = Rectangle.Empty, computerPiece = Rectangle.Empty;

                // Stage 4 is past the trial's last stage; one frame lets the game notice before
                // the pieces are recorded.
                yield return Do(() => SetField(game, "_currentStage", 4));
                yield return Wait(1);
                yield return Do(() =>
                {
                    playerPiece = player.CurrentPositionRectangle;
                    computerPiece = computer.CurrentPositionRectangle;
                    Press(One, Buttons.DPadDown)();
                });
                // Sixty frames with Down held must move neither piece while the prompt is up.
                yield return Wait(60);
                yield return Release(One, Buttons.DPadDown);

                Assert.True(state.UnlockingTrial);
                Assert.Equal(playerPiece, player.CurrentPositionRectangle);
                Assert.Equal(computerPiece, computer.CurrentPositionRectangle);
            }
        }

        [Fact]
        public void Trial_FullVersionHasNoUnlockAndPlaysStageFour()
        {
            PlayFullVersion(Script, ToMenu);

            IEnumerable<Func<bool>> Script(Game1 game)
            {
                GameState state = Field<GameState>(game, "_gameState");
                Player player = Field<Player>(game, "_player");
                int y = 0;

                // A paid copy shows no unlock prompt on X.
                yield return Tap(One, Buttons.X);
                Assert.False(state.UnlockingTrial);

                yield return Tap(One, Buttons.A);
                yield return Do(() => SetField(game, "_currentStage", 4));
                yield return Wait(1);
                yield return Do(() => y = player.CurrentPositionRectangle.Y);
                // The piece's row changing shows stage 4 is played in a paid copy.
                yield return () => player.CurrentPositionRectangle.Y != y;
                Assert.False(state.UnlockingTrial);
            }
        }

        [Fact]
        public void Demo_PausesOnMessagesAndEndsIntoPlay()
        {
            GameRun.Play(Script, ToMenu);

            IEnumerable<Func<bool>> Script(Game1 game)
            {
                GameState state = Field<GameState>(game, "_gameState");
                Player player = Field<Player>(game, "_player");

                // B on the menu starts the demo paused on its first message.
                yield return Tap(One, Buttons.B);
                Assert.True(state.Demo);
                Assert.True(state.Paused);
                Assert.Equal(0, state.NextMessage);

                yield return Wait(40);
                // A past the forty-frame gap closes the message and lets the demo play.
                yield return Tap(One, Buttons.A);
                Assert.False(state.Paused);

                // The second piece is a scripted special that lands on the first.
                yield return () => state.Paused;
                Assert.Equal(1, state.NextMessage);
                Assert.True(player.Score > 0);

                // Jumping to the last message makes the next A end the demo and leave play
                // running.
                yield return Do(() => state.NextMessage = state.Messages.Count - 1);
                yield return Wait(40);
                yield return Tap(One, Buttons.A);
                Assert.False(state.Demo);
                Assert.False(state.Paused);
            }
        }

        [Fact]
        public void TwoPlayer_SecondPadJoinsPlaysRightWellAndChoosesAtGameOver()
        {
            GameRun.Play(Script, ToMenu);

            IEnumerable<Func<bool>> Script(Game1 game)
            {
                GameState state = Field<GameState>(game, "_gameState");
                Player player2 = Field<Player>(game, "_player2");

                // Start on pad one at the menu picks two-player mode, and after the gap the game
                // waits for the second pad.
                yield return Tap(One, Buttons.Start);
                Assert.True(state.TwoPlayerMode);
                yield return Wait(40);
                Assert.True(state.AwaitingForPlayerTwo);

                // Start on pad two joins it as player two.
                yield return Tap(Two, Buttons.Start);
                Assert.False(state.AwaitingForPlayerTwo);
                Assert.Equal(Two, state.PlayerTwoIndex);

                yield return Press(Two, Buttons.DPadRight);
                // Pad two moves player two's piece, and its position past 440 shows that piece is
                // in the right well.
                yield return () => player2.CurrentPositionRectangle.X > 440;
                yield return Release(Two, Buttons.DPadRight);

                // Player two tops out to reach game over, where A continues and, on the next
                // top-out, B exits.
                yield return Do(() => FillTopRow(player2, 440));
                yield return () => state.GameOver;
                yield return Tap(One, Buttons.A);
                Assert.False(state.GameOver);

                yield return Do(() => FillTopRow(player2, 440));
                yield return () => state.GameOver;
                yield return Tap(One, Buttons.B);
                // Only the game's own exit ends this wait.
                yield return () => false;
            }
        }

        [Fact]
        public void ControlsOverlay_YFromEitherPadTogglesItAndStopsPlay()
        {
            GameRun.Play(Script, ToMenu);

            IEnumerable<Func<bool>> Script(Game1 game)
            {
                GameState state = Field<GameState>(game, "_gameState");
                Player player = Field<Player>(game, "_player");
                Rectangle piece = Rectangle.Empty;

                // Sets up a two-player match so both pads are in play.
                yield return Tap(One, Buttons.Start);
                yield return Wait(40);
                yield return Tap(Two, Buttons.Start);

                // Y on pad one shows the controls overlay, and the piece must not move over forty
                // frames while it is up.
                yield return Tap(One, Buttons.Y);
                Assert.True(state.ShowControlsInfo);
                yield return Do(() => piece = player.CurrentPositionRectangle);
                yield return Wait(40);
                Assert.Equal(piece, player.CurrentPositionRectangle);

                // Y on pad two hides it, and the piece moves again.
                yield return Tap(Two, Buttons.Y);
                Assert.False(state.ShowControlsInfo);
                yield return () => player.CurrentPositionRectangle != piece;
            }
        }

        [Fact]
        public void ExitPrompt_BackRaisesItBCancelsAndAExits()
        {
            GameRun.Play(Script, ToMatch);

            IEnumerable<Func<bool>> Script(Game1 game)
            {
                GameState state = Field<GameState>(game, "_gameState");

                // Back raises the exit prompt, B cancels it, and a second Back followed by A exits
                // the game.
                yield return Tap(One, Buttons.Back);
                Assert.True(state.GameExiting);
                yield return Wait(40);
                yield return Tap(One, Buttons.B);
                Assert.False(state.GameExiting);

                yield return Tap(One, Buttons.Back);
                Assert.True(state.GameExiting);
                yield return Wait(40);
                yield return Tap(One, Buttons.A);
                // Only the game's own exit ends this wait.
                yield return () => false;
            }
        }
    }
}
