using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using MatchingFrenzy.Controllers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MatchingFrenzy.Tests
{
    /// <summary>
    /// Runs a real Game1, made as src/Program.cs makes it, with the stand-in pads, and plays a
    /// script on it: each step is a wait that is asked once a frame, after the game's own update,
    /// until it is true. The game exits when the script ends.
    /// A process holds one game at a time, so tests run one after another, and no game is
    /// disposed (a second game after a disposed one crashes in the GL driver).
    /// </summary>
    public sealed class GameRun : GameComponent
    {
        /// <summary>
        /// Ten seconds at 60 frames a second for any one step.
        /// </summary>
        const int MAX_FRAMES = 600;

        /// <summary>
        /// Every game stays referenced, so that no finalizer disposes one.
        /// </summary>
        static List<Game1> _games = new List<Game1>();

        /// <summary>
        /// Buttons held down by the script, let go when its game ends so none stays down for the
        /// next game.
        /// </summary>
        static HashSet<(PlayerIndex, Buttons)> _held = new HashSet<(PlayerIndex, Buttons)>();

        IEnumerator<Func<bool>> _steps;
        Exception _failure;
        int _frames;
        int _step;

        GameRun(Game game, IEnumerable<Func<bool>> steps)
            : base(game)
        {
            _steps = steps.GetEnumerator();
        }

        /// <summary>
        /// Plays the script on a new game, after the steps of start, such as ToMenu, where given.
        /// </summary>
        public static void Play(Func<Game1, IEnumerable<Func<bool>>> script, Func<GameState, IEnumerable<Func<bool>>> start = null)
        {
            Game1 game = NewGame();
            IEnumerable<Func<bool>> steps = script(game);

            if (start != null)
                steps = start(Field<GameState>(game, "_gameState")).Concat(steps);

            GameRun run = new GameRun(game, steps);
            game.Components.Add(new Pads(game));
            game.Components.Add(run);
            game.Run();

            foreach (var (pad, button) in _held)
                Pads.Release(pad, button);

            _held.Clear();

            if (run._failure != null)
                ExceptionDispatchInfo.Throw(run._failure);
        }

        public static Game1 NewGame()
        {
            Game1 game = new Game1();
            _games.Add(game);
            return game;
        }

        public override void Update(GameTime gameTime)
        {
            try
            {
                while (_steps.Current == null || _steps.Current())
                {
                    _frames = 0;
                    _step++;

                    if (!_steps.MoveNext())
                    {
                        Game.Exit();
                        return;
                    }
                }

                if (++_frames > MAX_FRAMES)
                    throw new TimeoutException("Step " + _step + " of the script waited for over ten seconds.");
            }
            catch (Exception exception)
            {
                _failure = exception;
                Game.Exit();
            }
        }

        public static T Field<T>(Game1 game, string name)
        {
            return (T)typeof(Game1).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(game);
        }

        public static void SetField(Game1 game, string name, object value)
        {
            typeof(Game1).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(game, value);
        }

        public static Func<bool> Do(Action action)
        {
            return () =>
            {
                action();
                return true;
            };
        }

        public static Func<bool> Press(PlayerIndex pad, Buttons button)
        {
            return Do(() =>
            {
                Pads.Press(pad, button);
                _held.Add((pad, button));
            });
        }

        public static Func<bool> Release(PlayerIndex pad, Buttons button)
        {
            return Do(() =>
            {
                Pads.Release(pad, button);
                _held.Remove((pad, button));
            });
        }

        public static Func<bool> Wait(int frames)
        {
            int count = 0;
            return () => count++ >= frames;
        }

        /// <summary>
        /// Holds a button for six frames, about 100 ms: long enough to be read, short enough to
        /// be read once where a 500 ms lockout guards it.
        /// </summary>
        public static Func<bool> Tap(PlayerIndex pad, Buttons button)
        {
            int count = 0;
            return () =>
            {
                if (count++ == 0)
                    Press(pad, button)();

                return count > 6 && Release(pad, button)();
            };
        }

        /// <summary>
        /// From the title to the start menu, with Start on pad one.
        /// </summary>
        public static IEnumerable<Func<bool>> ToMenu(GameState state)
        {
            yield return () => state.Alpha == 255;
            yield return Tap(PlayerIndex.One, Buttons.Start);
            yield return () => state.GameFirstStarted;
        }

        /// <summary>
        /// From the title into a single-player match, with A on the start menu.
        /// </summary>
        public static IEnumerable<Func<bool>> ToMatch(GameState state)
        {
            return ToMenu(state).Append(Tap(PlayerIndex.One, Buttons.A));
        }
    }
}
