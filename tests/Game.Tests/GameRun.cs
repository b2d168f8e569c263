using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Microsoft.Xna.Framework;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MatchingFrenzy.Tests
{
    /// <summary>
    /// Runs a real Game1, made as src/Program.cs makes it, and plays a script on it: each step is
    /// a wait that is asked once a frame until it is true. The game exits when the script ends.
    /// A process holds one game at a time, so tests run one after another, and no game is
    /// disposed (a second game after a disposed one crashes in the GL driver).
    /// </summary>
    public sealed class GameRun : GameComponent
    {
        /// <summary>
        /// Ten seconds at 60 frames a second for any one step.
        /// </summary>
        const int MAX_FRAMES = 600;

        IEnumerator<Func<bool>> _steps;
        Exception _failure;
        int _frames;

        GameRun(Game game, IEnumerable<Func<bool>> steps)
            : base(game)
        {
            _steps = steps.GetEnumerator();
        }

        public static void Play(Func<Game1, IEnumerable<Func<bool>>> script)
        {
            Game1 game = new Game1();
            GameRun run = new GameRun(game, script(game));
            game.Components.Add(run);
            game.Run();

            if (run._failure != null)
                ExceptionDispatchInfo.Throw(run._failure);
        }

        public override void Update(GameTime gameTime)
        {
            try
            {
                while (_steps.Current == null || _steps.Current())
                {
                    _frames = 0;

                    if (!_steps.MoveNext())
                    {
                        Game.Exit();
                        return;
                    }
                }

                if (++_frames > MAX_FRAMES)
                    throw new TimeoutException("A step of the script waited for over ten seconds.");
            }
            catch (Exception exception)
            {
                _failure = exception;
                Game.Exit();
            }
        }

        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }
    }
}
