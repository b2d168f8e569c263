using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Media;
using Xunit;

namespace MatchingFrenzy.Tests
{
    /// <summary>
    /// One test a job of the game, each on a real Game1 under the display.
    /// </summary>
    public class GameTests
    {
        [Fact]
        public void Start_TitleFadesInWithItsSong()
        {
            GameRun.Play(Script);

            IEnumerable<Func<bool>> Script(Game1 game)
            {
                GameState state = GameRun.Field<GameState>(game, "_gameState");
                yield return () => state.Alpha == 255;

                Assert.True(state.Title);
                Assert.Equal(MediaState.Playing, MediaPlayer.State);
                Assert.Same(GameRun.Field<Stage>(game, "_stage").TitleSong, MediaPlayer.Queue.ActiveSong);
            }
        }
    }
}
