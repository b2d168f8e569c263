/*
 * Runs a two-board falling-block matching game on the XNA game loop. The left board is played from
 * a gamepad, and the right board is played either by a second gamepad or by a computer that rolls
 * random moves. Update moves from a title fade to a start menu (demo, trial unlock, two-player),
 * then to per-frame play. In play, PlayerControls handles input, pending extra-block rows and the
 * fading of removed blocks, and Drop lands pieces. A special piece landing on a block of its shape
 * removes matching blocks and queues up to nine extra blocks for the other board. Draw renders
 * each screen from the shared _gameState, _stage and two Player objects.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using MatchingFrenzy;
using MatchingFrenzy.Objects;
using System.Globalization;

namespace MatchingFrenzy
{
    /// <summary>
    /// Holds the whole game: the left board in _player, the right board in _player2, stage
    /// progression and the screen state. Update advances all of it, and Draw reads it back each
    /// frame.
    /// </summary>
    public class Game1 : Microsoft.Xna.Framework.Game
    {
        /// <summary>
        /// The maximum extra blocks that can be awarded to the opponent on successful block removal.
        /// </summary>
        const int MAX_EXTRA_BLOCKS = 9;
        GraphicsDeviceManager _graphics;
        SpriteBatch _spriteBatch;
        /// <summary>
        /// Set once in Initialize to the title-safe area; every full-screen texture is stretched to
        /// this rectangle.
        /// </summary>
        Rectangle _backgroundRectangle;
        /// <summary>
        /// Set whenever a game ends. It is true when the computer's board tops out, and false when
        /// a board passed to Drop tops out. Draw uses it to choose between the next-stage message
        /// and the retry messages.
        /// </summary>
        bool _playerWinAgainstComp;
        public static GamerServicesComponent GamerServices { get; private set; }

        /// <summary>
        /// How many of the three shapes can appear, from 1 to 3. Update raises it by stage tier,
        /// and the special-shape switches pick among the first this many shapes.
        /// </summary>
        int _howManyShapes = 1;
        /// <summary>
        /// Advanced only when the computer's board tops out. Past 25 the run is complete, and the
        /// next A press restarts the run at stage 1.
        /// </summary>
        int _currentStage = 1;
        /// <summary>
        /// Divisor of the 500 ms step interval: speed 1 gives 500 ms per 32-pixel row, speed 2
        /// gives 250 ms and speed 3 about 167 ms.
        /// </summary>
        double _speed = 1;
        double _currentLevelStarted = 0;

        Stage _stage = new Stage();
        Player _player = new Player();
        /// <summary>
        /// The right-hand board. The computer plays it in single-player mode; in two-player mode it
        /// goes through PlayerControls like the left board.
        /// </summary>
        Player _player2 = new Player();
        GameState _gameState = new GameState();

        public Game1()
        {
            _graphics = new GraphicsDeviceManager(this);
            // Asset names in LoadContent, such as Songs/stage or Sprites/Block, are resolved under
            // this folder.
            Content.RootDirectory = "Content";
        }

        /// <summary>
        /// Increases alpha level of fade.
        /// </summary>
        public void FadeIn()
        {
            // Alpha is a byte, so the sum is clamped to MIN_FADE..MAX_FADE before the cast. This
            // makes the fade stop exactly on MAX_FADE, which the title code tests with ==, instead
            // of stepping past it.
            _gameState.Alpha = (byte)MathHelper.Clamp(_gameState.Alpha + 4, GameState.MIN_FADE, GameState.MAX_FADE);
        }

        /// <summary>
        /// Reduces alpha level of fade.
        /// </summary>
        public void FadeOut()
        {
            // Near the bottom, for example 2 - 4 = -2, the clamp holds the value at MIN_FADE
            // instead of passing a negative number to the byte cast.
            _gameState.Alpha = (byte)MathHelper.Clamp(_gameState.Alpha - 4, GameState.MIN_FADE, GameState.MAX_FADE);
        }

        /// <summary>
        /// Reinitializes player values to defaults.
        /// </summary>
        public void ResetGame()
        {
            // Called on A after a game over, both for a retry and for the next stage. Each board
            // gets a new shape and an empty stack. Scores, the stage, the fading and removal lists
            // and the demo state are left untouched, so scores carry across stages.
            _player.SetRandomShape(_howManyShapes, false);
            _player2.SetRandomShape(_howManyShapes, false);

            _player.CurrentPositionRectangle.Y = _player.ResetPositionY;
            _player.DPadPressTime = 0;
            _player.CurrentDropTime = 0;
            _player.ResetPositionY = 86;
            // Fresh lists discard every landed block and any half-built extra row, so each board
            // starts empty.
            _player.DroppedBlocks = new List<Block>();
            _player.CurrentColor = Color.White;
            // Each board gets a new generator seeded from the clock's tick count. Drop uses it for
            // the next colour and the one-in-six special roll.
            _player.Random = new Random((int)DateTime.Now.Ticks);
            _player.Special = false;
            // Clearing these discards any extra blocks queued by the last match, so the new game
            // starts with nothing pending for either side.
            _player.ExtraBlocks = 0;
            _player.ExtraBlocksAdded = false;
            _player.DropExtraBlocks = false;
            _player.ExtraBlocksToDrop = new List<Block>();

            _player2.CurrentPositionRectangle.Y = _player2.ResetPositionY;
            _player2.DPadPressTime = 0;
            _player2.CurrentDropTime = 0;
            _player2.ResetPositionY = 86;
            _player2.DroppedBlocks = new List<Block>();
            _player2.CurrentColor = Color.White;
            _player2.Random = new Random((int)DateTime.Now.Ticks);
            _player2.Special = false;
            _player2.ExtraBlocks = 0;
            _player2.ExtraBlocksAdded = false;
            _player2.DropExtraBlocks = false;
            _player2.ExtraBlocksToDrop = new List<Block>();

            // -1 means no pending computer move, so the computer stands still until Update rolls a
            // new move.
            _gameState.NextMove = -1;
        }

        /// <summary>
        /// Allows the game to perform any initialization it needs to before starting to run.
        /// This is where it can query for any required services and load any non-graphic
        /// related content.  Calling base.Initialize will enumerate through any components
        /// and initialize them as well.
        /// </summary>
        protected override void Initialize()
        {
            base.Initialize();

            // The gamer services component is created and initialized here. The Guide calls in
            // Update, such as IsTrialMode and ShowMarketplace, go through gamer services.
            GamerServices = new GamerServicesComponent(this);
            Components.Add(GamerServices);
            GamerServices.Initialize();

            // Backgrounds are stretched to the title-safe area rather than the full viewport, so
            // the same rectangle serves the title and stage screens.
            _backgroundRectangle = new Rectangle(GraphicsDevice.Viewport.TitleSafeArea.X,
                GraphicsDevice.Viewport.TitleSafeArea.Y,
                GraphicsDevice.Viewport.TitleSafeArea.Width,
                GraphicsDevice.Viewport.TitleSafeArea.Height);

            // Pieces are 25 wide and 32 tall, matching the 25-pixel sideways steps and 32-pixel
            // drops. x 120 and 440 are the leftmost columns of the two boards; their rightmost
            // columns are 320 and 640, so each board is nine columns wide.
            _player.CurrentPositionRectangle = new Rectangle(120, _player.ResetPositionY, 25, 32);
            // Each stack starts with one default Block. ResetGame later replaces the list with an
            // empty one.
            _player.DroppedBlocks.Add(new Block());
            _player2.CurrentPositionRectangle = new Rectangle(440, _player2.ResetPositionY, 25, 32);
            _player2.DroppedBlocks.Add(new Block());
        }

        /// <summary>
        /// LoadContent will be called once per game and is the place to load
        /// all of your content.
        /// </summary>
        protected override void LoadContent()
        {
            // Create a new SpriteBatch, which can be used to draw textures.
            _spriteBatch = new SpriteBatch(GraphicsDevice);

            // Each stage tier has its own song. Update and the game-over branch choose among
            // StageSong, Stage2Song and Stage3Song through _stage.CurrentSong.
            _stage.StageSong = Content.Load<Song>("Songs/stage");
            _stage.Stage2Song = Content.Load<Song>("Songs/stage2");
            _stage.Stage3Song = Content.Load<Song>("Songs/stage3");
            _stage.TitleSong = Content.Load<Song>("Songs/title");
            _stage.VictorySong = Content.Load<Song>("Songs/victory");
            _stage.StageTexture = Content.Load<Texture2D>("Backgrounds/stage");
            _stage.TitleTexture = Content.Load<Texture2D>("Backgrounds/title");
            _stage.PressStartTexture = Content.Load<Texture2D>("Backgrounds/pressstart");
            _stage.MatchFrenzyTexture = Content.Load<Texture2D>("Backgrounds/matchfrenzy");
            // One texture per shape: DrawShape maps Square, Polygon and Star to BlockTexture,
            // PolygonTexture and StarTexture.
            _stage.BlockTexture = Content.Load<Texture2D>("Sprites/Block");
            _stage.SpecialTexture = Content.Load<Texture2D>("Sprites/Special");
            // The drop sound plays when a normal piece lands, and the remove sound plays when a
            // special piece lands, whether or not it removes anything.
            _stage.DropSoundEffect = Content.Load<SoundEffect>("Sounds/drop");
            _stage.RemoveSoundEffect = Content.Load<SoundEffect>("Sounds/remove");
            _gameState.MainFont = Content.Load<SpriteFont>("Fonts/MainFont");
            _stage.PolygonTexture = Content.Load<Texture2D>("Sprites/Polygon");
            _stage.StarTexture = Content.Load<Texture2D>("Sprites/Star");

            // The title song starts at once. Pressing Start on the title swaps it for the current
            // stage's song.
            MediaPlayer.Play(_stage.TitleSong);
        }

        /// <summary>
        /// UnloadContent will be called once per game and is the place to unload
        /// all content.
        /// </summary>
        protected override void UnloadContent()
        {
        }

        /// <summary>
        /// Allows the game to run logic such as updating the world,
        /// checking for collisions, gathering input, and playing audio.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Update(GameTime gameTime)
        {
            // Set speed depending on what stage it is.
            if (_currentStage >= 4 && _currentStage <= 6)
            {
                // Stages 1 to 3 match no branch and keep the starting single shape at speed 1.
                // Stages 16 to 25 also match none and keep the last tier's three shapes at speed
                // 3. These values are set again every frame, before anything reads them.
                _howManyShapes = 2;
                _speed = 1;
            }
            else if (_currentStage >= 7 && _currentStage <= 9)
            {
                _howManyShapes = 2;
                _speed = 2;
                // Only the selection changes here; the song starts when Start or A calls
                // MediaPlayer.Play. Stages 4 to 6 and 10 to 12 leave the selection as it was.
                _stage.CurrentSong = SongSelection.Stage2;
            }
            else if (_currentStage >= 10 && _currentStage <= 12)
            {
                _howManyShapes = 3;
                _speed = 2;
            }
            else if (_currentStage >= 13 && _currentStage <= 15)
            {
                _howManyShapes = 3;
                _speed = 3;
                _stage.CurrentSong = SongSelection.Stage3;
            }

            // Back opens the exit prompt only during play: after the start menu has been left,
            // with the controls panel hidden and no prompt already open. The 500 ms measured from
            // the last opening limits it to once per half second.
            if (GamePad.GetState(_gameState.PlayerIndex).Buttons.Back == ButtonState.Pressed &&
                gameTime.TotalGameTime.TotalMilliseconds - _gameState.GameExitingTime > 500 &&
                !_gameState.GameExiting &&
                _gameState.GameStart &&
                !_gameState.GameFirstStarted &&
                !_gameState.ShowControlsInfo)
            {
                _gameState.GameExiting = true;
                _gameState.GameExitingTime = gameTime.TotalGameTime.TotalMilliseconds;
            }

            // This is a shared debounce timer. The Y toggle and the demo's A presses require more
            // than 500 ms on it, and reset it when accepted. PlayerControls also adds each frame's
            // time to it for every board it handles.
            _gameState.ButtonPressTime += gameTime.ElapsedGameTime.TotalMilliseconds;

            // Y flips the controls panel, and resetting the timer means a held Y toggles it again
            // only after another 500 ms. Y is ignored while the exit prompt is open.
            if (GamePad.GetState(_gameState.PlayerIndex).Buttons.Y == ButtonState.Pressed &&
                _gameState.ButtonPressTime > 500 &&
                !_gameState.GameExiting)
            {
                _gameState.ShowControlsInfo = !_gameState.ShowControlsInfo;
                _gameState.ButtonPressTime = 0;
            }

            if (_gameState.TwoPlayerMode)
            {
                // The second controller uses the same timer. If both players press Y in one frame,
                // the first toggle resets the timer and blocks the second.
                if (GamePad.GetState(_gameState.PlayerTwoIndex).Buttons.Y == ButtonState.Pressed &&
                    _gameState.ButtonPressTime > 500 &&
                    !_gameState.GameExiting)
                {
                    _gameState.ShowControlsInfo = !_gameState.ShowControlsInfo;
                    _gameState.ButtonPressTime = 0;
                }
            }

            // Answers are accepted only 500 ms after the prompt opened. A quits the game; B closes
            // the prompt, and play resumes because play is gated on GameExiting.
            if (_gameState.GameExiting && gameTime.TotalGameTime.TotalMilliseconds - _gameState.GameExitingTime > 500)
            {
                if (GamePad.GetState(_gameState.PlayerIndex).Buttons.A == ButtonState.Pressed)
                {
                    Exit();
                }

                if (GamePad.GetState(_gameState.PlayerIndex).Buttons.B == ButtonState.Pressed)
                {
                    _gameState.GameExiting = false;
                }
            }

            if (_currentLevelStarted < 5000)
            {
                _currentLevelStarted += gameTime.ElapsedGameTime.TotalMilliseconds;
            }

            // Title sequence: fade in, wait for Start, fade out, then hand over to the start menu.
            if (_gameState.Title)
            {
                if (_gameState.Alpha < GameState.MAX_FADE && !_gameState.GamePressStart)
                {
                    FadeIn();
                }

                if (_gameState.Alpha == GameState.MAX_FADE && !_gameState.GamePressStart)
                {
                    // All four controller slots are polled, and the one pressing Start becomes the
                    // main controller. If several press in the same frame, the highest index wins
                    // because the loop keeps going after a match.
                    for (int index = 0; index < 4; index++)
                    {
                        if (_gameState.Title && GamePad.GetState((PlayerIndex)index).Buttons.Start == ButtonState.Pressed)
                        {
                            _gameState.PlayerIndex = (PlayerIndex)index;

                            // The current stage's song replaces the title song here, before the
                            // fade-out begins.
                            switch (_stage.CurrentSong)
                            {
                                case SongSelection.Stage1:
                                    MediaPlayer.Play(_stage.StageSong);
                                    break;
                                case SongSelection.Stage2:
                                    MediaPlayer.Play(_stage.Stage2Song);
                                    break;
                                case SongSelection.Stage3:
                                    MediaPlayer.Play(_stage.Stage3Song);
                                    break;
                                default:
                                    break;
                            }

                            _gameState.GamePressStart = true;
                        }
                    }
                }

                // GamePressStart also stops the fade-in above, so from now on the alpha only
                // falls.
                if (_gameState.GamePressStart)
                {
                    if (_gameState.Alpha > 0)
                    {
                        FadeOut();
                    }
                    else
                    {
                        // When alpha reaches 0 the title is left. GameFirstStarted opens the start
                        // menu, and GameStartedAt starts the clock that the final finish time is
                        // measured from.
                        _gameState.Title = false;
                        _gameState.GameStart = true;
                        _gameState.GameStartedAt = DateTime.Now;
                        _gameState.GameFirstStarted = true;
                    }
                }
            }
            else
            {
                #region Trial Unlocking

                // In trial mode play stops after stage 3. The flag is set again every frame while
                // this holds, so Draw keeps showing the unlock prompt.
                if (Guide.IsTrialMode && _currentStage > 3)
                {
                    _gameState.UnlockingTrial = true;
                }

                // X, at most once per 500 ms, opens the marketplace for the main controller,
                // provided the guide is not already visible and CommonUtility.CanBuyGame allows
                // it. Only then is the flag cleared, and the check above sets it again while the
                // game is still a trial.
                if (_gameState.UnlockingTrial &&
                    GamePad.GetState(_gameState.PlayerIndex).Buttons.X == ButtonState.Pressed &&
                    gameTime.TotalGameTime.TotalMilliseconds - _gameState.UnlockingTrialTime > 500 &&
                    Guide.IsTrialMode)
                {
                    _gameState.UnlockingTrialTime = gameTime.TotalGameTime.TotalMilliseconds;

                    if (Guide.IsTrialMode)
                    {
                        if (!Guide.IsVisible)
                        {
                            if (CommonUtility.CanBuyGame(_gameState.PlayerIndex))
                            {
                                Guide.ShowMarketplace(_gameState.PlayerIndex);
                                _gameState.UnlockingTrial = false;
                            }
                        }
                    }
                }

                #endregion

                // Play runs for stages 1 to 3 once the game has started, in both trial and full
                // mode, and for any later stage only in the full game. Example: a trial at stage 4
                // fails all three clauses, so nothing below runs and only the unlock prompt
                // remains.
                if (_gameState.GameStart && Guide.IsTrialMode && _currentStage <= 3 || _gameState.GameStart && !Guide.IsTrialMode && _currentStage <= 3 || !Guide.IsTrialMode && _currentStage > 3)
                {
                    // Keeps fading the stage in, both after the title fade-out left Alpha at 0 and
                    // after a game over reset it to 0.
                    if (_gameState.Alpha < GameState.MAX_FADE)
                    {
                        FadeIn();
                    }

                    // Start menu: A starts single play, B starts the demo, Start begins two-player
                    // mode and X offers the unlock.
                    if (_gameState.GameFirstStarted)
                    {
                        #region Show Controls Info and Unlock Trial

                        // Each choice clears GameFirstStarted, which closes the menu. From the
                        // next frame, control goes to the play branch below.
                        if (GamePad.GetState(_gameState.PlayerIndex).Buttons.A == ButtonState.Pressed)
                        {
                            _gameState.ShowControlsInfo = false;
                            _gameState.GameFirstStarted = false;
                            _gameState.UnlockingTrial = false;
                        }
                        else if (GamePad.GetState(_gameState.PlayerIndex).Buttons.B == ButtonState.Pressed)
                        {
                            // The demo starts paused, so a tutorial message is on screen before
                            // any piece falls. PlayerControls unpauses on A.
                            _gameState.Demo = true;
                            _gameState.ShowControlsInfo = false;
                            _gameState.GameFirstStarted = false;
                            _gameState.UnlockingTrial = false;
                            _gameState.Paused = true;

                            // The messages are built only once, so entering the demo again does
                            // not add duplicates. The last one is worded to start the game because
                            // dismissing it ends the demo.
                            if (_gameState.Messages == null)
                            {
                                _gameState.Messages = new List<string>();
                                string continueMessage = "\n\nPress A to continue";
                                string startMessage = "\n\nPress A to start game";
                                _gameState.Messages.Add("Main objective is to get a\nhigh score by completing blocks." + continueMessage);
                                _gameState.Messages.Add("You can complete one or more blocks by\ndropping a flashing block or shape." + continueMessage);
                                _gameState.Messages.Add("To complete multiple blocks is by\nconnecting to the same shape and color." + continueMessage);
                                _gameState.Messages.Add("That ends the basics on the game.\nHave fun and enjoy by getting a high score." + startMessage);
                            }

                            // Resetting the timer makes the demo's A check wait 500 ms of counted
                            // time, so the first message cannot be dismissed at once.
                            _gameState.ButtonPressTime = 0;
                        }
                        else if (GamePad.GetState(_gameState.PlayerIndex).Buttons.Start == ButtonState.Pressed)
                        {
                            _gameState.ShowControlsInfo = false;
                            _gameState.GameFirstStarted = false;
                            _gameState.UnlockingTrial = false;
                            // TwoPlayerMode sends the right board through PlayerControls instead
                            // of the computer, and AwaitingForPlayerTwo holds a prompt until a
                            // second controller joins.
                            _gameState.TwoPlayerMode = true;
                            _gameState.TwoPlayerModeFirstStarted = true;
                            _gameState.AwaitingForPlayerTwo = true;
                        }

                        // The first X only shows the unlock offer. Because it stamps
                        // UnlockingTrialTime, the 500 ms check in the next block fails in this
                        // same frame, so a single press cannot also open the marketplace.
                        if (GamePad.GetState(_gameState.PlayerIndex).Buttons.X == ButtonState.Pressed &&
                            gameTime.TotalGameTime.TotalMilliseconds - _gameState.UnlockingTrialTime > 500 &&
                            !_gameState.UnlockingTrial &&
                            Guide.IsTrialMode)
                        {
                            _gameState.UnlockingTrialTime = gameTime.TotalGameTime.TotalMilliseconds;
                            _gameState.UnlockingTrial = true;
                        }

                        // A second X, at least 500 ms later, opens the marketplace if the guide is
                        // closed and buying is allowed. Otherwise the offer stays on screen.
                        if (_gameState.UnlockingTrial &&
                            GamePad.GetState(_gameState.PlayerIndex).Buttons.X == ButtonState.Pressed &&
                            gameTime.TotalGameTime.TotalMilliseconds - _gameState.UnlockingTrialTime > 500 &&
                            Guide.IsTrialMode)
                        {
                            _gameState.UnlockingTrialTime = gameTime.TotalGameTime.TotalMilliseconds;

                            if (Guide.IsTrialMode)
                            {
                                if (!Guide.IsVisible)
                                {
                                    if (CommonUtility.CanBuyGame(_gameState.PlayerIndex))
                                    {
                                        Guide.ShowMarketplace(_gameState.PlayerIndex);
                                        _gameState.UnlockingTrial = false;
                                    }
                                }
                            }
                        }

                        // While the unlock offer is shown on the menu, Back quits the game.
                        if (_gameState.UnlockingTrial &&
                            GamePad.GetState(_gameState.PlayerIndex).Buttons.Back == ButtonState.Pressed)
                        {
                            Exit();
                        }

                        #endregion
                    }
                    else
                    {
                        #region Awaiting for second player

                        // After 500 ms of waiting, the first controller other than the main one to
                        // press Start becomes player two. Skipping the main index keeps player
                        // one's own Start from filling both seats.
                        if (_gameState.AwaitingForPlayerTwo)
                        {
                            _gameState.AwaitingTime += gameTime.ElapsedGameTime.TotalMilliseconds;

                            if (_gameState.AwaitingTime > 500)
                            {
                                for (int index = 0; index < 4; index++)
                                {
                                    if (GamePad.GetState((PlayerIndex)index).Buttons.Start == ButtonState.Pressed && index != (int)_gameState.PlayerIndex)
                                    {
                                        _gameState.PlayerTwoIndex = (PlayerIndex)index;
                                        _gameState.AwaitingForPlayerTwo = false;
                                    }
                                }
                            }
                        }
                        #endregion

                        // Play advances when the game is not over, the exit prompt is closed and
                        // the controls panel is hidden. By operator precedence it also runs while
                        // waiting for the second controller, whatever those flags are.
                        if (!_gameState.GameOver && !_gameState.GameExiting && !_gameState.ShowControlsInfo || _gameState.AwaitingForPlayerTwo)
                        {
                            // The bounds are the x of each board's leftmost and rightmost columns:
                            // 120 to 320 and 440 to 640, in 25-pixel steps.
                            PlayerControls(gameTime, _player, _player2, _gameState.PlayerIndex, 120, 320);

                            if (_gameState.TwoPlayerMode)
                            {
                                PlayerControls(gameTime, _player2, _player, _gameState.PlayerTwoIndex, 440, 640);
                            }

                            // In the second half of every second, a new computer move is rolled
                            // each frame: 0 moves left, 1 moves right, 2 drops fast. In the first
                            // half, the last roll stays until the computer uses it and sets it
                            // back to -1.
                            if (gameTime.TotalGameTime.TotalMilliseconds % 1000 > 500)
                            {
                                Random random = new Random((int)DateTime.Now.Ticks);
                                _gameState.NextMove = random.Next(0, 3);
                            }

                            // The computer plays the right board only in single-player mode and
                            // outside the demo. It follows the same steps as PlayerControls and
                            // Drop, with NextMove standing in for the gamepad.
                            if (!_gameState.TwoPlayerMode)
                            {
                                if (!_gameState.Demo)
                                {
                                    if (_player2.DropExtraBlocks)
                                    {
                                        // Each frame DropExtraBlocks is set, the row is built from
                                        // ExtraBlocks. ExtraBlocks is then zeroed, so later frames
                                        // add no more blocks and only move the row down.
                                        // One seed for the whole row's shift, so that the row
                                        // stays in one piece, and one generator for the colours,
                                        // so that each block draws its own.
                                        int seed = (int)DateTime.Now.Ticks;
                                        Random random = new Random(seed);
                                        // The random offset keeps the whole row inside nine
                                        // columns. With 3 blocks the start shift is 0 to 6
                                        // cells, so the last block's x is at most 415 + 150 +
                                        // 75 = 640. With 9 blocks Next(0, 1) gives 0 and the
                                        // row fills 440 to 640.
                                        int randomPosition = new Random(seed).Next(0, 10 - _player2.ExtraBlocks) * 25;

                                        // Each block takes one of the four piece colours. The
                                        // blocks sit side by side, starting from the shifted first
                                        // column.
                                        for (int index = 0; index < _player2.ExtraBlocks; index++)
                                        {
                                            Color colorToDrop = Color.White;

                                            switch (random.Next(0, 4))
                                            {
                                                case 0:
                                                    colorToDrop = Color.Blue;
                                                    break;
                                                case 1:
                                                    colorToDrop = Color.DarkGray;
                                                    break;
                                                case 2:
                                                    colorToDrop = Color.Orange;
                                                    break;
                                                case 3:
                                                    colorToDrop = Color.White;
                                                    break;
                                            }

                                            // x = 415 + shift + (index + 1) * 25, so block 0 lands
                                            // at 440 + shift, the right board's left column moved
                                            // by the random shift.
                                            _player2.ExtraBlocksToDrop.Add(new Block()
                                            {
                                                Color = colorToDrop,
                                                Rectangle = new Rectangle(415 + randomPosition + (index + 1) * 25, _player2.ResetPositionY, 25, 32)
                                            });
                                        }

                                        // Zeroing ExtraBlocks stops the row being built again next
                                        // frame. ExtraBlocksAdded stops a match on the left board
                                        // from changing the amount until this row has landed.
                                        _player2.ExtraBlocks = 0;
                                        _player2.ExtraBlocksAdded = true;

                                        // The row falls four times as fast as a normal piece: 500
                                        // / speed / 4 is 125 ms per row at speed 1 and about 42 ms
                                        // at speed 3.
                                        double dropTimeDivided = (500 / _speed);
                                        dropTimeDivided = (dropTimeDivided / 4);

                                        if (_player2.CurrentDropTime > dropTimeDivided)
                                        {
                                            _player2.CurrentDropTime = 0;
                                            bool intersection = false;

                                            // Rectangle is a value type, so each block's rectangle
                                            // is copied, moved 32 down and written back. The row
                                            // stops if any block goes below y 342 or overlaps a
                                            // landed block.
                                            foreach (Block block in _player2.ExtraBlocksToDrop)
                                            {
                                                Rectangle rectangle = block.Rectangle;
                                                rectangle.Y += 32;
                                                block.Rectangle = rectangle;

                                                if (rectangle.Y > 342)
                                                {
                                                    intersection = true;
                                                }

                                                foreach (Block fixedBlock in _player2.DroppedBlocks)
                                                {
                                                    if (fixedBlock.Rectangle.Intersects(block.Rectangle))
                                                    {
                                                        intersection = true;
                                                    }
                                                }
                                            }

                                            // On a stop, every block steps back up 32 and joins
                                            // the stack, so the row rests one row above the
                                            // tallest column it hit. Example: over stacks topped
                                            // at 310 and 278, the block over 278 collides first
                                            // and the whole row settles at y 246.
                                            if (intersection)
                                            {
                                                _player2.DropExtraBlocks = false;

                                                foreach (Block block in _player2.ExtraBlocksToDrop)
                                                {
                                                    Rectangle rectangle = block.Rectangle;
                                                    rectangle.Y -= 32;
                                                    block.Rectangle = rectangle;
                                                    _player2.DroppedBlocks.Add(block);
                                                }

                                                _player2.ExtraBlocksToDrop.Clear();
                                                _player2.ExtraBlocksAdded = false;
                                            }
                                        }

                                        // While the row is pending the computer's piece neither
                                        // moves nor falls; only this timer runs.
                                        _player2.CurrentDropTime += gameTime.ElapsedGameTime.TotalMilliseconds;
                                    }
                                    else
                                    {
                                        // The computer moves sideways at most once per 125 ms, the
                                        // same repeat rate as the d-pad in PlayerControls.
                                        if (_player2.DPadPressTime > 125)
                                        {
                                            if (_gameState.NextMove == 0)
                                            {
                                                // A left move is taken only from x above 440. It is
                                                // cancelled if the target cell holds a landed block,
                                                // but NextMove and the repeat timer are reset either
                                                // way.
                                                if (_player2.CurrentPositionRectangle.X > 440 || _gameState.NextMove == 0 && _player2.CurrentPositionRectangle.X > 440)
                                                {
                                                    _gameState.NextMove = -1;
                                                    _player2.DPadPressTime = 0;
                                                    Rectangle rectangle = _player2.CurrentPositionRectangle;
                                                    rectangle.X -= 25;
                                                    bool canMove = true;

                                                    foreach (Block block in _player2.DroppedBlocks)
                                                    {
                                                        if (rectangle.Intersects(block.Rectangle))
                                                        {
                                                            canMove = false;
                                                            break;
                                                        }
                                                    }

                                                    if (canMove)
                                                    {
                                                        _player2.CurrentPositionRectangle = rectangle;
                                                    }
                                                }
                                            }
                                            else if (_gameState.NextMove == 1)
                                            {
                                                // A right move needs x below 640 and, like the left
                                                // move, is blocked by a landed block in the target
                                                // cell.
                                                if (_player2.CurrentPositionRectangle.X < 640 || _gameState.NextMove == 0 && _player2.CurrentPositionRectangle.X < 640)
                                                {
                                                    _gameState.NextMove = -1;
                                                    _player2.DPadPressTime = 0;
                                                    Rectangle rectangle = _player2.CurrentPositionRectangle;
                                                    rectangle.X += 25;
                                                    bool canMove = true;

                                                    foreach (Block block in _player2.DroppedBlocks)
                                                    {
                                                        if (rectangle.Intersects(block.Rectangle))
                                                        {
                                                            canMove = false;
                                                            break;
                                                        }
                                                    }

                                                    if (canMove)
                                                    {
                                                        _player2.CurrentPositionRectangle = rectangle;
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // The repeat timer only grows until it passes 125.
                                            // After that it waits, unchanged, for the next left or
                                            // right roll.
                                            _player2.DPadPressTime += gameTime.ElapsedGameTime.TotalMilliseconds;
                                        }

                                        // Move 2 divides this frame's interval by six, about 83 ms
                                        // at speed 1. It is consumed at once, whether or not a
                                        // step happens this frame.
                                        double dropTime = (500 / _speed);

                                        if (_gameState.NextMove == 2)
                                        {
                                            _gameState.NextMove = -1;
                                            dropTime = (dropTime / 6);
                                        }

                                        // A step moves the piece one row down. If it passes y 342
                                        // or overlaps a landed block, it lands one row up. From
                                        // spawn y 86 the rows are 86, 118, up to 342, so 374 is
                                        // the first y below the floor.
                                        if (_player2.CurrentDropTime > dropTime)
                                        {
                                            _player2.CurrentDropTime = 0;
                                            _player2.CurrentPositionRectangle.Y += 32;
                                            bool intersection = false;

                                            foreach (Block block in _player2.DroppedBlocks)
                                            {
                                                if (block.Rectangle.Intersects(_player2.CurrentPositionRectangle))
                                                {
                                                    intersection = true;
                                                    break;
                                                }
                                            }

                                            if (_player2.CurrentPositionRectangle.Y > 342 || intersection)
                                            {
                                                // A landing releases any extra row that the left
                                                // board's matches have queued for the computer.
                                                if (_player2.ExtraBlocks > 0) { _player2.DropExtraBlocks = true; }

                                                Rectangle rectangle = _player2.CurrentPositionRectangle;
                                                rectangle.Y -= 32;

                                                var block = new Block()
                                                {
                                                    Color = _player2.CurrentColor,
                                                    Rectangle = rectangle
                                                };

                                                // A normal piece joins the stack with its shape and
                                                // colour. A special piece is never added; it removes
                                                // blocks under it instead.
                                                if (!_player2.Special)
                                                {
                                                    block.Shape = _player2.CurrentShape;
                                                    _player2.DroppedBlocks.Add(block);
                                                    _stage.DropSoundEffect.Play();
                                                }
                                                else
                                                {
                                                    _stage.RemoveSoundEffect.Play();
                                                    // The target is the landed block in the cell the
                                                    // piece just moved into, directly below its resting
                                                    // spot, and it must have the special shape. A
                                                    // landing on the floor finds no block there, so
                                                    // nothing is removed.
                                                    int selectedBlock = -1;

                                                    for (int index = 0; index < _player2.DroppedBlocks.Count; index++)
                                                    {
                                                        if (_player2.DroppedBlocks[index].Rectangle.Intersects(_player2.CurrentPositionRectangle) &&
                                                            _player2.DroppedBlocks[index].Shape == _player2.SpecialShape)
                                                        {
                                                            selectedBlock = index;
                                                        }
                                                    }

                                                    if (selectedBlock > -1)
                                                    {
                                                        // Every landed block is checked against seven cells:
                                                        // the target itself, which must only share the
                                                        // special shape, and six cells beside it, which must
                                                        // also share the target's colour. The continue after
                                                        // each hit stops a block being counted twice.
                                                        for (int index = 0; index < _player2.DroppedBlocks.Count; index++)
                                                        {
                                                            Rectangle selectedRectangle = _player2.DroppedBlocks[selectedBlock].Rectangle;
                                                            Color currentColor = _player2.DroppedBlocks[selectedBlock].Color;

                                                            if (selectedRectangle.Intersects(_player2.DroppedBlocks[index].Rectangle) &&
                                                                _player2.DroppedBlocks[index].Shape == _player2.SpecialShape)
                                                            {
                                                                // Each block found adds one point to this board's
                                                                // score.
                                                                _player2.BlocksToRemoveList.Add(_player2.DroppedBlocks[index]);
                                                                _player2.Score++;
                                                                continue;
                                                            }

                                                            selectedRectangle.Y -= 32;
                                                            selectedRectangle.X -= 25;

                                                            if (selectedRectangle.Intersects(_player2.DroppedBlocks[index].Rectangle) && _player2.DroppedBlocks[index].Color == currentColor &&
                                                                _player2.DroppedBlocks[index].Shape == _player2.SpecialShape)
                                                            {
                                                                _player2.BlocksToRemoveList.Add(_player2.DroppedBlocks[index]);
                                                                _player2.Score++;
                                                                continue;
                                                            }

                                                            selectedRectangle.X += 50;

                                                            if (selectedRectangle.Intersects(_player2.DroppedBlocks[index].Rectangle) && _player2.DroppedBlocks[index].Color == currentColor &&
                                                                _player2.DroppedBlocks[index].Shape == _player2.SpecialShape)
                                                            {
                                                                _player2.BlocksToRemoveList.Add(_player2.DroppedBlocks[index]);
                                                                _player2.Score++;
                                                                continue;
                                                            }

                                                            selectedRectangle.Y += 32;
                                                            selectedRectangle.X -= 50;

                                                            if (selectedRectangle.Intersects(_player2.DroppedBlocks[index].Rectangle) && _player2.DroppedBlocks[index].Color == currentColor &&
                                                                _player2.DroppedBlocks[index].Shape == _player2.SpecialShape)
                                                            {
                                                                _player2.BlocksToRemoveList.Add(_player2.DroppedBlocks[index]);
                                                                _player2.Score++;
                                                                continue;
                                                            }

                                                            selectedRectangle.X += 50;

                                                            if (selectedRectangle.Intersects(_player2.DroppedBlocks[index].Rectangle) && _player2.DroppedBlocks[index].Color == currentColor &&
                                                                _player2.DroppedBlocks[index].Shape == _player2.SpecialShape)
                                                            {
                                                                _player2.BlocksToRemoveList.Add(_player2.DroppedBlocks[index]);
                                                                _player2.Score++;
                                                                continue;
                                                            }

                                                            selectedRectangle.Y -= 64;
                                                            selectedRectangle.X -= 50;

                                                            if (selectedRectangle.Intersects(_player2.DroppedBlocks[index].Rectangle) && _player2.DroppedBlocks[index].Color == currentColor &&
                                                                _player2.DroppedBlocks[index].Shape == _player2.SpecialShape)
                                                            {
                                                                _player2.BlocksToRemoveList.Add(_player2.DroppedBlocks[index]);
                                                                _player2.Score++;
                                                                continue;
                                                            }

                                                            selectedRectangle.X += 50;

                                                            if (selectedRectangle.Intersects(_player2.DroppedBlocks[index].Rectangle) && _player2.DroppedBlocks[index].Color == currentColor &&
                                                                _player2.DroppedBlocks[index].Shape == _player2.SpecialShape)
                                                            {
                                                                _player2.BlocksToRemoveList.Add(_player2.DroppedBlocks[index]);
                                                                _player2.Score++;
                                                                continue;
                                                            }
                                                        }

                                                        // Each found block is passed to _stage.CheckAllSides
                                                        // with the stack, the found list and an output list.
                                                        // Whatever lands in blocksToSearch is added after
                                                        // the loop and scores one point each.
                                                        if (_player2.BlocksToRemoveList.Count > 0)
                                                        {
                                                            var blocksToSearch = new List<Block>();

                                                            foreach (Block removedBlock in _player2.BlocksToRemoveList)
                                                            {
                                                                _stage.CheckAllSides(removedBlock, _player2.DroppedBlocks, _player2.BlocksToRemoveList, blocksToSearch);
                                                            }

                                                            _player2.BlocksToRemoveList.AddRange(blocksToSearch);
                                                            _player2.Score += blocksToSearch.Count;

                                                            // The left board is sent min(count, 9) extra blocks,
                                                            // unless a row is already falling there or a larger
                                                            // amount is already queued. Example: removing 12
                                                            // queues 9; removing 3 while 4 are queued keeps 4;
                                                            // removing 5 replaces the 4 with 5.
                                                            if (!_player.ExtraBlocksAdded && (_player.ExtraBlocks == 0 || _player2.BlocksToRemoveList.Count > _player.ExtraBlocks))
                                                            {
                                                                _player.ExtraBlocks = _player2.BlocksToRemoveList.Count > MAX_EXTRA_BLOCKS ? MAX_EXTRA_BLOCKS : _player2.BlocksToRemoveList.Count;
                                                            }
                                                        }

                                                        // The fade step that PlayerControls runs for the
                                                        // left board picks these blocks up on the next
                                                        // frame, takes them out of the stack and fades them
                                                        // out.
                                                        _player2.RemovingBlocks = true;

                                                        if (_player2.ExtraBlocks > 0)
                                                        {
                                                            _player2.DropExtraBlocks = true;
                                                        }
                                                    }
                                                }

                                                // The next piece's colour is one of four, chosen
                                                // with this board's own generator.
                                                switch (_player2.Random.Next(0, 4))
                                                {
                                                    case 0:
                                                        _player2.CurrentColor = Color.Blue;
                                                        break;
                                                    case 1:
                                                        _player2.CurrentColor = Color.DarkGray;
                                                        break;
                                                    case 2:
                                                        _player2.CurrentColor = Color.Orange;
                                                        break;
                                                    case 3:
                                                        _player2.CurrentColor = Color.White;
                                                        break;
                                                }

                                                // The new piece spawns at the top. If a landed block
                                                // already fills that spot, the computer has topped
                                                // out and the player wins the stage.
                                                _player2.CurrentPositionRectangle.Y = _player2.ResetPositionY;
                                                _player2.SetRandomShape(_howManyShapes, false);

                                                foreach (Block block2 in _player2.DroppedBlocks)
                                                {
                                                    if (block2.Rectangle.Intersects(_player2.CurrentPositionRectangle))
                                                    {
                                                        // A win sets Alpha to 0 so the stage and message
                                                        // fade in again, adds 200 to the player's score and
                                                        // moves to the next stage. Past stage 25 the end
                                                        // time is stored for the finish-time message.
                                                        MediaPlayer.Play(_stage.VictorySong);
                                                        _gameState.Alpha = 0;
                                                        _playerWinAgainstComp = true;
                                                        _gameState.GameOver = true;
                                                        _player.Score += 200;

                                                        _currentStage++;

                                                        if (_currentStage > 25)
                                                        {
                                                            _gameState.GameEndedAt = DateTime.Now;
                                                        }

                                                        break;
                                                    }
                                                }

                                                // One landing in six makes the next piece special,
                                                // with a shape taken from the first _howManyShapes,
                                                // drawn with the left board's generator. Otherwise
                                                // the flag is cleared and SpecialShape keeps its old
                                                // value.
                                                if (_player2.Random.Next(0, 6) == 0)
                                                {
                                                    _player2.Special = true;

                                                    switch (_player.Random.Next(0, _howManyShapes))
                                                    {
                                                        case 0:
                                                            _player2.SpecialShape = Shapes.Square;
                                                            break;
                                                        case 1:
                                                            _player2.SpecialShape = Shapes.Polygon;
                                                            break;
                                                        case 2:
                                                            _player2.SpecialShape = Shapes.Star;
                                                            break;
                                                        default:
                                                            break;
                                                    }
                                                }
                                                else
                                                {
                                                    _player2.Special = false;
                                                }
                                            }
                                        }

                                        _player2.CurrentDropTime += gameTime.ElapsedGameTime.TotalMilliseconds;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // A continues: after a win this is the next stage, after a loss the
                            // same stage again, because only a computer top-out advances
                            // _currentStage. In two-player mode both boards land through Drop, so
                            // the stage never changes there.
                            if (GamePad.GetState(_gameState.PlayerIndex).Buttons.A == ButtonState.Pressed && !_gameState.ShowControlsInfo)
                            {
                                // Past stage 25 the whole run restarts from stage 1 with the first
                                // tier's shape count, speed and song, and its own start time.
                                if (_currentStage > 25)
                                {
                                    _currentStage = 1;
                                    _howManyShapes = 1;
                                    _speed = 1;
                                    _stage.CurrentSong = SongSelection.Stage1;
                                    _gameState.GameStartedAt = DateTime.Now;
                                }

                                // The tier code at the top of this Update has already run for the
                                // new stage, so the right song plays. Example: winning stage 6
                                // makes it 7, which selects Stage2 before this switch.
                                switch (_stage.CurrentSong)
                                {
                                    case SongSelection.Stage1:
                                        MediaPlayer.Play(_stage.StageSong);
                                        break;
                                    case SongSelection.Stage2:
                                        MediaPlayer.Play(_stage.Stage2Song);
                                        break;
                                    case SongSelection.Stage3:
                                        MediaPlayer.Play(_stage.Stage3Song);
                                        break;
                                    default:
                                        break;
                                }

                                _gameState.GameOver = false;

                                // Clearing GameOver before ResetGame lets play resume on the next
                                // frame with fresh, empty boards.
                                ResetGame();
                            }

                            // Runs on every game-over frame, fading the stage and the message back
                            // in from the 0 that the ending landing set.
                            FadeIn();

                            // In two-player mode, B quits from the game-over screen, as the
                            // message drawn there says.
                            if (_gameState.TwoPlayerMode &&
                                GamePad.GetState(_gameState.PlayerIndex).Buttons.B == ButtonState.Pressed &&
                                !_gameState.ShowControlsInfo)
                            {
                                Exit();
                            }
                        }
                    }
                }
            }

            base.Update(gameTime);
        }

        /// <summary>
        /// Runs one frame for one board: a pending extra row if there is one, otherwise the fade of
        /// removed blocks, gamepad movement and the timed drop through Drop. It is called for the
        /// left board, and for the right board in two-player mode. The bounds are the x of the
        /// board's outer columns.
        /// </summary>
        private void PlayerControls(GameTime gameTime, Player player, Player opponent, PlayerIndex playerIndex, int leftBounds, int rightBounds)
        {
            // While an extra row is pending the piece is frozen: no input, no fade and no drop
            // until the row has landed.
            if (player.DropExtraBlocks)
            {
                // One seed for the whole row's shift and one generator for the colours, as on the
                // computer's side.
                int seed = (int)DateTime.Now.Ticks;
                Random random = new Random(seed);
                // Same placement rule as the computer's side: x = leftBounds - 25 + shift +
                // (index + 1) * 25. The first block lands in the left column plus a random
                // shift of up to 9 - ExtraBlocks cells.
                int randomPosition = new Random(seed).Next(0, 10 - player.ExtraBlocks) * 25;

                for (int index = 0; index < player.ExtraBlocks; index++)
                {
                    Color colorToDrop = Color.White;

                    switch (random.Next(0, 4))
                    {
                        case 0:
                            colorToDrop = Color.Blue;
                            break;
                        case 1:
                            colorToDrop = Color.DarkGray;
                            break;
                        case 2:
                            colorToDrop = Color.Orange;
                            break;
                        case 3:
                            colorToDrop = Color.White;
                            break;
                    }

                    player.ExtraBlocksToDrop.Add(new Block()
                    {
                        Color = colorToDrop,
                        Rectangle = new Rectangle(leftBounds - 25 + randomPosition + (index + 1) * 25, player.ResetPositionY, 25, 32)
                    });
                }

                // Zeroing ExtraBlocks stops the row being built again next frame. ExtraBlocksAdded
                // stops the other board's matches from changing the queue until the row lands.
                player.ExtraBlocks = 0;
                player.ExtraBlocksAdded = true;

                // The row falls at a quarter of the normal interval, for example 125 ms per row at
                // speed 1.
                double dropTimeDivided = (500 / _speed);
                dropTimeDivided = (dropTimeDivided / 4);

                if (player.CurrentDropTime > dropTimeDivided)
                {
                    player.CurrentDropTime = 0;
                    bool intersection = false;

                    // Rectangle is a value type, so each block's rectangle is copied, moved and
                    // written back. The row stops as soon as any block passes y 342 or overlaps
                    // the stack.
                    foreach (Block block in player.ExtraBlocksToDrop)
                    {
                        Rectangle rectangle = block.Rectangle;
                        rectangle.Y += 32;
                        block.Rectangle = rectangle;

                        if (rectangle.Y > 342)
                        {
                            intersection = true;
                        }

                        foreach (Block fixedBlock in player.DroppedBlocks)
                        {
                            if (fixedBlock.Rectangle.Intersects(block.Rectangle))
                            {
                                intersection = true;
                            }
                        }
                    }

                    // The whole row steps back 32 together and joins the stack, so it settles
                    // above the tallest column under it.
                    if (intersection)
                    {
                        player.DropExtraBlocks = false;

                        foreach (Block block in player.ExtraBlocksToDrop)
                        {
                            Rectangle rectangle = block.Rectangle;
                            rectangle.Y -= 32;
                            block.Rectangle = rectangle;
                            player.DroppedBlocks.Add(block);
                        }

                        player.ExtraBlocksToDrop.Clear();
                        player.ExtraBlocksAdded = false;
                    }
                }

                player.CurrentDropTime += gameTime.ElapsedGameTime.TotalMilliseconds;
            }
            else
            {
                // Removed blocks leave the stack and move to BlocksToFade. There their alpha falls
                // by 4 per frame, and Draw shows them at that alpha meanwhile.
                if (player.RemovingBlocks)
                {
                    foreach (Block block in player.BlocksToRemoveList)
                    {
                        player.DroppedBlocks.Remove(block);
                    }

                    if (player.BlocksToRemoveList.Count > 0)
                    {
                        player.BlocksToFade.AddRange(player.BlocksToRemoveList);
                        player.BlocksToRemoveList.Clear();
                    }

                    // Starting from an opaque 255, alpha runs 251, 247 and so on down to 3, then
                    // is clamped to MIN_FADE, so the fade lasts about 64 frames. RemovingBlocks is
                    // cleared once a block's alpha is 0 or below.
                    foreach (Block block in player.BlocksToFade)
                    {
                        Color newColor = block.Color;
                        newColor.A = (byte)MathHelper.Clamp(block.Color.A - 4, GameState.MIN_FADE, GameState.MAX_FADE);
                        block.Color = newColor;

                        if (block.Color.A <= 0)
                        {
                            player.RemovingBlocks = false;
                        }
                    }
                }
                else
                {
                    // Once the fade has ended, the faded blocks are cleared from the list, so Draw
                    // stops showing them.
                    if (player.BlocksToFade.Count > 0)
                    {
                        player.BlocksToFade.Clear();
                    }
                }

                // The opponent's fade is also advanced here, unless in two-player mode, where
                // both sides are played through this method and each advances its own.
                if (opponent.RemovingBlocks && !_gameState.TwoPlayerMode)
                {
                    foreach (Block block in opponent.BlocksToRemoveList)
                    {
                        opponent.DroppedBlocks.Remove(block);
                    }

                    if (opponent.BlocksToRemoveList.Count > 0)
                    {
                        opponent.BlocksToFade.AddRange(opponent.BlocksToRemoveList);
                        opponent.BlocksToRemoveList.Clear();
                    }

                    foreach (Block block in opponent.BlocksToFade)
                    {
                        Color newColor = block.Color;
                        newColor.A = (byte)MathHelper.Clamp(block.Color.A - 4, GameState.MIN_FADE, GameState.MAX_FADE);
                        block.Color = newColor;

                        if (block.Color.A <= 0)
                        {
                            opponent.RemovingBlocks = false;
                        }
                    }
                }
                else
                {
                    if (opponent.BlocksToFade.Count > 0 && !_gameState.TwoPlayerMode)
                    {
                        opponent.BlocksToFade.Clear();
                    }
                }

                // The base interval is 500 ms at speed 1, 250 at speed 2 and about 167 at speed 3.
                double dropTime = (500 / _speed);

                // In the demo the gamepad neither moves nor speeds up the piece, so the scripted
                // drops run undisturbed.
                if (!_gameState.Demo)
                {
                    #region Horizontal Movement

                    // Left and right repeat at most every 125 ms while held; the d-pad or the
                    // stick pushed past 0.25 either way counts. Left is tested first, so holding
                    // both moves left.
                    if (player.DPadPressTime > 125)
                    {
                        if ((GamePad.GetState(playerIndex).DPad.Left == ButtonState.Pressed ||
                            GamePad.GetState(playerIndex).ThumbSticks.Left.X <= -.25f) &&
                            player.CurrentPositionRectangle.X > leftBounds)
                        {
                            // A move is cancelled when the target cell holds a landed block, but
                            // the repeat timer restarts either way.
                            player.DPadPressTime = 0;
                            Rectangle rectangle = player.CurrentPositionRectangle;
                            rectangle.X -= 25;
                            bool canMove = true;

                            foreach (Block block in player.DroppedBlocks)
                            {
                                if (rectangle.Intersects(block.Rectangle))
                                {
                                    canMove = false;
                                    break;
                                }
                            }

                            if (canMove)
                            {
                                player.CurrentPositionRectangle = rectangle;
                            }
                        }
                        else if ((GamePad.GetState(playerIndex).DPad.Right == ButtonState.Pressed ||
                            GamePad.GetState(playerIndex).ThumbSticks.Left.X >= .25f) &&
                            player.CurrentPositionRectangle.X < rightBounds)
                        {
                            player.DPadPressTime = 0;
                            Rectangle rectangle = player.CurrentPositionRectangle;
                            rectangle.X += 25;
                            bool canMove = true;

                            foreach (Block block in player.DroppedBlocks)
                            {
                                if (rectangle.Intersects(block.Rectangle))
                                {
                                    canMove = false;
                                    break;
                                }
                            }

                            if (canMove)
                            {
                                player.CurrentPositionRectangle = rectangle;
                            }
                        }
                    }
                    else
                    {
                        player.DPadPressTime += gameTime.ElapsedGameTime.TotalMilliseconds;
                    }

                    #endregion

                    // Down, or the stick pulled below -0.25, divides the interval by six for this
                    // frame: about 83 ms per row at speed 1.
                    if (GamePad.GetState(playerIndex).DPad.Down == ButtonState.Pressed ||
                        GamePad.GetState(playerIndex).ThumbSticks.Left.Y <= -.25f)
                    {
                        dropTime = (dropTime / 6);
                    }
                }

                // The shared debounce timer also advances here, once for every board handled this
                // frame.
                _gameState.ButtonPressTime += gameTime.ElapsedGameTime.TotalMilliseconds;

                if (_gameState.Demo)
                {
                    if (!_gameState.Paused)
                    {
                        Drop(gameTime, dropTime, player, opponent);
                    }
                    else
                    {
                        // Each A must come more than 500 ms of the timer after the last accepted
                        // press, so a single held A dismisses only one message.
                        if (GamePad.GetState(playerIndex).Buttons.A == ButtonState.Pressed && _gameState.ButtonPressTime > 500)
                        {
                            _gameState.ButtonPressTime = 0;
                            _gameState.Paused = false;

                            // With the four demo messages, dismissing index 3 ends the demo.
                            if (_gameState.NextMessage == _gameState.Messages.Count - 1)
                            {
                                _gameState.Demo = false;
                            }
                        }
                    }
                }

                // The demo drops its piece in the block above, so this runs outside the demo. The
                // last dismissed message ends the demo and lets play resume in this same frame.
                if (!_gameState.Paused && !_gameState.Demo)
                {
                    Drop(gameTime, dropTime, player, opponent);
                }
            }
        }

        /// <summary>
        /// Steps the piece one row when its timer passes dropTime, then lands it, handles special
        /// removal and the opponent's extra blocks, spawns the next piece and checks for a top-out.
        /// The timer grows on every call and goes back to 0 on each step.
        /// </summary>
        private void Drop(GameTime gameTime, double dropTime, Player player, Player opponent)
        {
            // Example: at speed 1 without Down, a step comes once more than 500 ms have built up.
            if (player.CurrentDropTime > dropTime)
            {
                player.CurrentDropTime = 0;
                player.CurrentPositionRectangle.Y += 32;
                bool intersection = false;

                foreach (Block block in player.DroppedBlocks)
                {
                    if (block.Rectangle.Intersects(player.CurrentPositionRectangle))
                    {
                        intersection = true;
                        break;
                    }
                }

                // Y above 342 means the piece left the bottom row. From spawn y 86 the rows run
                // from 86 to 342 in 32-pixel steps, nine rows in all.
                if (player.CurrentPositionRectangle.Y > 342 || intersection)
                {
                    // A landing releases any extra row the opponent has queued for this board;
                    // PlayerControls drops it from the next frame on.
                    if (player.ExtraBlocks > 0) { player.DropExtraBlocks = true; }

                    Rectangle rectangle = player.CurrentPositionRectangle;
                    rectangle.Y -= 32;

                    var block = new Block()
                    {
                        Color = player.CurrentColor,
                        Rectangle = rectangle
                    };

                    if (!player.Special)
                    {
                        block.Shape = player.CurrentShape;
                        player.DroppedBlocks.Add(block);
                        _stage.DropSoundEffect.Play();
                    }
                    else
                    {
                        _stage.RemoveSoundEffect.Play();
                        // The target is the landed block in the cell the piece just moved into,
                        // and it must have the special shape. A landing on the floor finds no
                        // block, so nothing is removed.
                        int selectedBlock = -1;

                        for (int index = 0; index < player.DroppedBlocks.Count; index++)
                        {
                            if (player.DroppedBlocks[index].Rectangle.Intersects(player.CurrentPositionRectangle) &&
                                player.DroppedBlocks[index].Shape == player.SpecialShape)
                            {
                                selectedBlock = index;

                                // In the demo, a special hit while BlocksDropped is above 0 pauses
                                // play and moves to the next message. The clamp stops at the last
                                // index, 3 with the four demo messages.
                                if (player.BlocksDropped > 0 && _gameState.Demo && !_gameState.Paused)
                                {
                                    _gameState.Paused = true;
                                    _gameState.NextMessage = MathHelper.Clamp(_gameState.NextMessage + 1, 0, _gameState.Messages.Count - 1);
                                }
                            }
                        }

                        if (selectedBlock > -1)
                        {
                            // Each landed block is tested against seven cells in turn. The target
                            // itself matches on shape alone, while the other six must also have
                            // the target's colour. A block that matches skips the remaining tests.
                            for (int index = 0; index < player.DroppedBlocks.Count; index++)
                            {
                                Rectangle selectedRectangle = player.DroppedBlocks[selectedBlock].Rectangle;
                                Color currentColor = player.DroppedBlocks[selectedBlock].Color;

                                if (selectedRectangle.Intersects(player.DroppedBlocks[index].Rectangle) &&
                                    player.DroppedBlocks[index].Shape == player.SpecialShape)
                                {
                                    player.BlocksToRemoveList.Add(player.DroppedBlocks[index]);
                                    player.Score++;
                                    continue;
                                }

                                // From the target the offsets run (-25, -32), (+25, -32), (-25,
                                // 0), (+25, 0), (-25, -64), (+25, -64). Example: a target at (170,
                                // 310) tests (145, 278), (195, 278), (145, 310), (195, 310), (145,
                                // 246) and (195, 246).
                                selectedRectangle.Y -= 32;
                                selectedRectangle.X -= 25;

                                if (selectedRectangle.Intersects(player.DroppedBlocks[index].Rectangle) && player.DroppedBlocks[index].Color == currentColor &&
                                    player.DroppedBlocks[index].Shape == player.SpecialShape)
                                {
                                    player.BlocksToRemoveList.Add(player.DroppedBlocks[index]);
                                    player.Score++;
                                    continue;
                                }

                                selectedRectangle.X += 50;

                                if (selectedRectangle.Intersects(player.DroppedBlocks[index].Rectangle) && player.DroppedBlocks[index].Color == currentColor &&
                                    player.DroppedBlocks[index].Shape == player.SpecialShape)
                                {
                                    player.BlocksToRemoveList.Add(player.DroppedBlocks[index]);
                                    player.Score++;
                                    continue;
                                }

                                selectedRectangle.Y += 32;
                                selectedRectangle.X -= 50;

                                if (selectedRectangle.Intersects(player.DroppedBlocks[index].Rectangle) && player.DroppedBlocks[index].Color == currentColor &&
                                    player.DroppedBlocks[index].Shape == player.SpecialShape)
                                {
                                    player.BlocksToRemoveList.Add(player.DroppedBlocks[index]);
                                    player.Score++;
                                    continue;
                                }

                                selectedRectangle.X += 50;

                                if (selectedRectangle.Intersects(player.DroppedBlocks[index].Rectangle) && player.DroppedBlocks[index].Color == currentColor &&
                                    player.DroppedBlocks[index].Shape == player.SpecialShape)
                                {
                                    player.BlocksToRemoveList.Add(player.DroppedBlocks[index]);
                                    player.Score++;
                                    continue;
                                }

                                selectedRectangle.Y -= 64;
                                selectedRectangle.X -= 50;

                                if (selectedRectangle.Intersects(player.DroppedBlocks[index].Rectangle) && player.DroppedBlocks[index].Color == currentColor &&
                                    player.DroppedBlocks[index].Shape == player.SpecialShape)
                                {
                                    player.BlocksToRemoveList.Add(player.DroppedBlocks[index]);
                                    player.Score++;
                                    continue;
                                }

                                selectedRectangle.X += 50;

                                if (selectedRectangle.Intersects(player.DroppedBlocks[index].Rectangle) && player.DroppedBlocks[index].Color == currentColor &&
                                    player.DroppedBlocks[index].Shape == player.SpecialShape)
                                {
                                    player.BlocksToRemoveList.Add(player.DroppedBlocks[index]);
                                    player.Score++;
                                    continue;
                                }
                            }

                            // Blocks found by CheckAllSides are collected in a separate list and
                            // added after the loop. Adding to BlocksToRemoveList while the foreach
                            // enumerates it would throw.
                            if (player.BlocksToRemoveList.Count > 0)
                            {
                                var blocksToSearch = new List<Block>();

                                foreach (Block removedBlock in player.BlocksToRemoveList)
                                {
                                    _stage.CheckAllSides(removedBlock, player.DroppedBlocks, player.BlocksToRemoveList, blocksToSearch);
                                }

                                player.BlocksToRemoveList.AddRange(blocksToSearch);
                                player.Score += blocksToSearch.Count;

                                // The opponent gets min(count, 9) extra blocks, unless its row is
                                // already falling or it already has a larger amount queued.
                                if (!opponent.ExtraBlocksAdded && (opponent.ExtraBlocks == 0 || player.BlocksToRemoveList.Count > opponent.ExtraBlocks))
                                {
                                    opponent.ExtraBlocks = player.BlocksToRemoveList.Count > MAX_EXTRA_BLOCKS ? MAX_EXTRA_BLOCKS : player.BlocksToRemoveList.Count;
                                }
                            }

                            // The target always matches itself, so the list holds at least one
                            // block for PlayerControls to take out and fade.
                            player.RemovingBlocks = true;

                            if (player.ExtraBlocks > 0)
                            {
                                player.DropExtraBlocks = true;
                            }
                        }
                    }

                    // The next piece's colour is one of four, chosen with this board's own
                    // generator.
                    switch (player.Random.Next(0, 4))
                    {
                        case 0:
                            player.CurrentColor = Color.Blue;
                            break;
                        case 1:
                            player.CurrentColor = Color.DarkGray;
                            break;
                        case 2:
                            player.CurrentColor = Color.Orange;
                            break;
                        case 3:
                            player.CurrentColor = Color.White;
                            break;
                    }

                    // The new piece spawns at the top with a new shape; SetRandomShape also
                    // receives the demo flag.
                    player.CurrentPositionRectangle.Y = player.ResetPositionY;
                    player.SetRandomShape(_howManyShapes, _gameState.Demo);

                    // A landed block at the spawn spot means this board has topped out. The
                    // opponent wins and gets 200 points, and the game ends without any stage
                    // change.
                    foreach (Block block2 in player.DroppedBlocks)
                    {
                        if (block2.Rectangle.Intersects(player.CurrentPositionRectangle))
                        {
                            MediaPlayer.Play(_stage.VictorySong);
                            _gameState.Alpha = 0;
                            _playerWinAgainstComp = false;
                            _gameState.GameOver = true;
                            opponent.Score += 200;
                            break;
                        }
                    }

                    #region Demo gameplay

                    // Demo script, keyed by message index and BlocksDropped: the piece is made
                    // special at counts 1, 5 and 10, and at count 8 it is made normal and spawned
                    // one column right. These tests come before the one-in-six roll. At counts 5
                    // and 10 the previous SpecialShape is reused.
                    if (_gameState.Demo && !_gameState.Paused && player.BlocksDropped == 10 && _gameState.NextMessage == 2)
                    {
                        player.Special = true;
                    }
                    else if (_gameState.Demo && !_gameState.Paused && player.BlocksDropped == 8 && _gameState.NextMessage == 2)
                    {
                        player.Special = false;
                        var startPosition = player.CurrentPositionRectangle;
                        startPosition.X += 25;
                        player.CurrentPositionRectangle = startPosition;
                    }
                    else if (_gameState.Demo && !_gameState.Paused && player.BlocksDropped == 5 && _gameState.NextMessage == 1)
                    {
                        player.Special = true;
                    }
                    else if (player.Random.Next(0, 6) == 0 ||
                        _gameState.Demo && !_gameState.Paused && player.BlocksDropped == 1 && _gameState.NextMessage == 0)
                    {
                        player.Special = true;

                        switch (player.Random.Next(0, _howManyShapes))
                        {
                            case 0:
                                player.SpecialShape = Shapes.Square;
                                break;
                            case 1:
                                player.SpecialShape = Shapes.Polygon;
                                break;
                            case 2:
                                player.SpecialShape = Shapes.Star;
                                break;
                            default:
                                break;
                        }
                    }
                    else
                    {
                        player.Special = false;
                    }

                    #endregion
                }
            }

            player.CurrentDropTime += gameTime.ElapsedGameTime.TotalMilliseconds;
        }

        /// <summary>
        /// Draws a block texture matching the given shape.
        /// </summary>
        private void DrawShape(Shapes shape, Rectangle rectangle, Color color)
        {
            // A shape outside the three draws nothing.
            switch (shape)
            {
                case Shapes.Square:
                    _spriteBatch.Draw(_stage.BlockTexture, rectangle, color);
                    break;
                case Shapes.Polygon:
                    _spriteBatch.Draw(_stage.PolygonTexture, rectangle, color);
                    break;
                case Shapes.Star:
                    _spriteBatch.Draw(_stage.StarTexture, rectangle, color);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Draws the falling shape of a player, flashing when it is special.
        /// </summary>
        private void DrawCurrentShape(Player player, Random flashRandom)
        {
            // While an extra row is falling, the piece is frozen and not drawn.
            if (player.DropExtraBlocks)
            {
                return;
            }

            // A special piece is drawn in its special shape with new random red, green and blue
            // each frame, each from 0 to 254, so it flashes. Alpha stays at Color.White's opaque
            // value.
            if (player.Special)
            {
                Color flashColor = Color.White;
                flashColor.R = (byte)flashRandom.Next(0, 255);
                flashColor.G = (byte)flashRandom.Next(0, 255);
                flashColor.B = (byte)flashRandom.Next(0, 255);
                DrawShape(player.SpecialShape, player.CurrentPositionRectangle, flashColor);
            }
            else
            {
                DrawShape(player.CurrentShape, player.CurrentPositionRectangle, player.CurrentColor);
            }
        }

        /// <summary>
        /// This is called when the game should draw itself.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Draw(GameTime gameTime)
        {
            GraphicsDevice.Clear(Color.Black);

            // finalColor carries the fade alpha. With BlendState.NonPremultiplied the A channel
            // alone sets the transparency, so lowering Alpha fades the textures.
            Color finalColor = Color.White;
            finalColor.A = _gameState.Alpha;

            if (_gameState.Title)
            {
                // Draws background.
                _spriteBatch.Begin(SpriteSortMode.BackToFront, BlendState.NonPremultiplied);
                _spriteBatch.Draw(_stage.TitleTexture, _backgroundRectangle, finalColor);
                _spriteBatch.End();

                // The title art and the press-start prompt share the fade. The prompt is drawn
                // only in the second half of each second, so it blinks once a second.
                _spriteBatch.Begin(SpriteSortMode.BackToFront, BlendState.NonPremultiplied);
                _spriteBatch.Draw(_stage.MatchFrenzyTexture, _backgroundRectangle, finalColor);

                if (gameTime.TotalGameTime.TotalMilliseconds % 1000 > 500)
                {
                    _spriteBatch.Draw(_stage.PressStartTexture, _backgroundRectangle, finalColor);
                }
                _spriteBatch.End();
            }
            else
            {
                if (_gameState.GameStart)
                {
                    _spriteBatch.Begin(SpriteSortMode.BackToFront, BlendState.NonPremultiplied);
                    _spriteBatch.Draw(_stage.StageTexture, _backgroundRectangle, finalColor);
                    _spriteBatch.End();

                    _spriteBatch.Begin(SpriteSortMode.BackToFront, BlendState.NonPremultiplied);

                    // Both pieces flash using the left board's generator, so drawing advances the
                    // same generator that Drop uses for that board's colours and special rolls.
                    DrawCurrentShape(_player, _player.Random);
                    DrawCurrentShape(_player2, _player.Random);

                    // Within this batch come the pieces, then both stacks, then the falling extra
                    // rows (always in the Square texture), then the blocks still fading.
                    foreach (Block block in _player.DroppedBlocks)
                    {
                        DrawShape(block.Shape, block.Rectangle, block.Color);
                    }

                    foreach (Block block in _player2.DroppedBlocks)
                    {
                        DrawShape(block.Shape, block.Rectangle, block.Color);
                    }

                    foreach (Block block in _player.ExtraBlocksToDrop)
                    {
                        _spriteBatch.Draw(_stage.BlockTexture, block.Rectangle, block.Color);
                    }

                    foreach (Block block in _player2.ExtraBlocksToDrop)
                    {
                        _spriteBatch.Draw(_stage.BlockTexture, block.Rectangle, block.Color);
                    }

                    foreach (Block block in _player.BlocksToFade)
                    {
                        DrawShape(block.Shape, block.Rectangle, block.Color);
                    }

                    foreach (Block block in _player2.BlocksToFade)
                    {
                        DrawShape(block.Shape, block.Rectangle, block.Color);
                    }

                    // The scores and stage sit along the top of the safe area: the left score at x
                    // + 30, the stage 200 to its right and the right board's score 139 further on.
                    Vector2 position = new Vector2(GraphicsDevice.Viewport.TitleSafeArea.X + 30, GraphicsDevice.Viewport.TitleSafeArea.Y);
                    Vector2 size = _gameState.MainFont.MeasureString(string.Format(CultureInfo.InvariantCulture, "Score: {0}", _player.Score));
                    _spriteBatch.DrawString(_gameState.MainFont, string.Format(CultureInfo.InvariantCulture, "Score: {0}", _player.Score), position, Color.White);
                    position.X += 200;
                    _spriteBatch.DrawString(_gameState.MainFont, string.Format(CultureInfo.InvariantCulture, "Stage {0}", _currentStage), position, Color.Yellow);
                    position.X += 139;
                    _spriteBatch.DrawString(_gameState.MainFont, string.Format(CultureInfo.InvariantCulture, "Score: {0}", _player2.Score), position, Color.White);

                    if (!_gameState.GameFirstStarted)
                    {
                        // The hint mirrors the top margin: its top edge sits as far above the safe
                        // area's bottom as the scores sit below its top, for example y 432 for a
                        // safe area from 24 to 456. It is centred by subtracting half the measured
                        // width from the middle.
                        position.Y = GraphicsDevice.Viewport.TitleSafeArea.Bottom - position.Y;
                        size = _gameState.MainFont.MeasureString(string.Format(CultureInfo.InvariantCulture, "Press Y for controls", _player.Score));
                        position.X = GraphicsDevice.Viewport.TitleSafeArea.Left + GraphicsDevice.Viewport.TitleSafeArea.Width / 2 - size.X / 2;
                        _spriteBatch.DrawString(_gameState.MainFont, string.Format(CultureInfo.InvariantCulture, "Press Y for controls", _player2.Score), position, Color.White);
                    }

                    _spriteBatch.End();

                    // Prompts go into a second batch with default settings, drawn over the board
                    // in yellow with the fade alpha.
                    _spriteBatch.Begin();
                    finalColor = Color.Yellow;
                    finalColor.A = _gameState.Alpha;
                    // All prompts share one spot, 175 right and 100 down within the safe area; the
                    // demo message is re-centred below.
                    position.X = GraphicsDevice.Viewport.TitleSafeArea.X + 175;
                    position.Y = GraphicsDevice.Viewport.TitleSafeArea.Y + 100;
                    string messageToDisplay = string.Empty;

                    // Draw pixel for reuse, made on the first frame only.
                    if (_gameState.BackgroundTexture == null)
                    {
                        _gameState.BackgroundTexture = new Texture2D(GraphicsDevice, 1, 1);
                        _gameState.BackgroundTexture.SetData(new[] { Color.White });
                    }

                    // Each prompt sits on a black box the size of its measured text, made from the
                    // 1x1 white texture tinted black.
                    if (_gameState.AwaitingForPlayerTwo)
                    {
                        messageToDisplay = string.Format(CultureInfo.InvariantCulture, "Press start on second controller.");
                        size = _gameState.MainFont.MeasureString(string.Format(CultureInfo.InvariantCulture, messageToDisplay));
                        _spriteBatch.Draw(_gameState.BackgroundTexture, new Rectangle((int)position.X, (int)position.Y, (int)size.X, (int)size.Y), Color.Black);
                        _spriteBatch.DrawString(_gameState.MainFont, messageToDisplay, position, finalColor);
                    }

                    if (_gameState.GameOver)
                    {
                        if (_playerWinAgainstComp)
                        {
                            // The finish time appears only after the win that took the stage past
                            // 25, because GameEndedAt is set at that win.
                            if (_currentStage > 25)
                            {
                                // The finish time shows the whole minutes of the span, hours
                                // included, and its Seconds part.
                                TimeSpan gameCompletedTime = _gameState.GameEndedAt - _gameState.GameStartedAt;
                                messageToDisplay = string.Format(CultureInfo.InvariantCulture, "Congratulations you won\nFinish time:\n{0} Minutes, {1} Seconds\nPress A to begin new game.\nPress Back to exit.", (int)gameCompletedTime.TotalMinutes, gameCompletedTime.Seconds);
                                size = _gameState.MainFont.MeasureString(string.Format(CultureInfo.InvariantCulture, messageToDisplay));
                            }
                            else
                            {
                                messageToDisplay = string.Format(CultureInfo.InvariantCulture, "Press A to go to next stage.");
                                size = _gameState.MainFont.MeasureString(string.Format(CultureInfo.InvariantCulture, messageToDisplay));
                            }
                        }
                        else
                        {
                            // After a loss, two-player mode offers B to quit, matching the B check
                            // in Update's game-over branch.
                            if (_gameState.TwoPlayerMode)
                            {
                                messageToDisplay = string.Format(CultureInfo.InvariantCulture, "Press A to play again.\nPress B to exit.");
                            }
                            else
                            {
                                messageToDisplay = string.Format(CultureInfo.InvariantCulture, "Press A to try again.");
                            }

                            size = _gameState.MainFont.MeasureString(messageToDisplay);
                        }

                        // The game-over text is hidden while the exit prompt is open, because both
                        // are drawn at the same spot.
                        if (!_gameState.GameExiting)
                        {
                            _spriteBatch.Draw(_gameState.BackgroundTexture, new Rectangle((int)position.X, (int)position.Y, (int)size.X, (int)size.Y), Color.Black);
                            _spriteBatch.DrawString(_gameState.MainFont, messageToDisplay, position, finalColor);
                        }
                    }

                    // On the start menu a second X unlocks and A plays the trial. After stage 3
                    // only X or Back are offered, since play no longer runs.
                    if (_gameState.UnlockingTrial)
                    {
                        if (Guide.IsTrialMode && _gameState.GameFirstStarted)
                        {
                            messageToDisplay = string.Format(CultureInfo.InvariantCulture, "Would you like to unlock this game?\nPress X again to unlock.\nPress A to start game with trial.");
                        }
                        else if (Guide.IsTrialMode && !_gameState.GameFirstStarted)
                        {
                            messageToDisplay = string.Format(CultureInfo.InvariantCulture, "Would you like to unlock this game?\nPress X to unlock\nPress back to exit.");
                        }

                        size = _gameState.MainFont.MeasureString(messageToDisplay);
                        _spriteBatch.Draw(_gameState.BackgroundTexture, new Rectangle((int)position.X, (int)position.Y, (int)size.X, (int)size.Y), Color.Black);
                        _spriteBatch.DrawString(_gameState.MainFont, messageToDisplay, position, finalColor);
                    }
                    else
                    {
                        // The start menu's text drops the unlock line in the full game.
                        if (_gameState.GameFirstStarted)
                        {
                            string showControlsInfo = "\nPress X to unlock trial.";

                            if (!Guide.IsTrialMode)
                            {
                                showControlsInfo = string.Empty;
                            }

                            messageToDisplay = string.Format(CultureInfo.InvariantCulture, "Press A to start game." + showControlsInfo + "\nPress B to show demo.\nPress Start for two player mode.");
                            size = _gameState.MainFont.MeasureString(messageToDisplay);
                            _spriteBatch.Draw(_gameState.BackgroundTexture, new Rectangle((int)position.X, (int)position.Y, (int)size.X, (int)size.Y), Color.Black);
                            _spriteBatch.DrawString(_gameState.MainFont, messageToDisplay, position, finalColor);
                        }
                        else
                        {
                            if (_gameState.ShowControlsInfo)
                            {
                                messageToDisplay = string.Format(CultureInfo.InvariantCulture, "Left, Right - Moves Current Shape.\nDown - Increases drop speed.\nBack - Exits the game.");
                                size = _gameState.MainFont.MeasureString(messageToDisplay);
                                _spriteBatch.Draw(_gameState.BackgroundTexture, new Rectangle((int)position.X, (int)position.Y, (int)size.X, (int)size.Y), Color.Black);
                                _spriteBatch.DrawString(_gameState.MainFont, messageToDisplay, position, finalColor);
                            }
                        }

                        // The exit prompt is not drawn while the controls panel is open.
                        if (_gameState.GameExiting && !_gameState.ShowControlsInfo)
                        {
                            messageToDisplay = string.Format(CultureInfo.InvariantCulture, "Would you like to exit this game?\nPress A to exit.\nPress B to cancel.");
                            size = _gameState.MainFont.MeasureString(messageToDisplay);
                            _spriteBatch.Draw(_gameState.BackgroundTexture, new Rectangle((int)position.X, (int)position.Y, (int)size.X, (int)size.Y), Color.Black);
                            _spriteBatch.DrawString(_gameState.MainFont, messageToDisplay, position, finalColor);
                        }
                    }

                    if (_gameState.Demo)
                    {
                        if (_gameState.Paused)
                        {
                            // The current demo message is centred across the full viewport width
                            // rather than the safe area, at the same height as the other prompts.
                            size = _gameState.MainFont.MeasureString(string.Format(CultureInfo.InvariantCulture, _gameState.Messages[_gameState.NextMessage], string.Empty));
                            position.X = GraphicsDevice.Viewport.Width / 2 - size.X / 2;
                            _spriteBatch.Draw(_gameState.BackgroundTexture, new Rectangle((int)position.X, (int)position.Y, (int)size.X, (int)size.Y), Color.Black);
                            _spriteBatch.DrawString(_gameState.MainFont, _gameState.Messages[_gameState.NextMessage], position, finalColor);
                        }
                    }

                    _spriteBatch.End();
                }
            }

            base.Draw(gameTime);
        }
    }
}
