/*
 * Holds shared, mutable game-session state as public fields: flow flags, timers, start and end
 * times, the fade alpha, player indices, a font, a background and a message list. It has no
 * methods, so every change comes from code outside it.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;

namespace MatchingFrenzy
{
    public class GameState
    {
        /// <summary>
        /// MAX_FADE equals the largest byte value, so the two constants span every value Alpha can
        /// hold.
        /// </summary>
        public const float MIN_FADE = 0.0f;
        public const float MAX_FADE = 255.0f;
        
        public bool GameOver = false;
        public bool Title = true;
        public bool GameStart = false;

        public byte Alpha = 0;

        public PlayerIndex PlayerIndex = PlayerIndex.Four;
        public PlayerIndex PlayerTwoIndex = PlayerIndex.Two;
        
        public DateTime GameStartedAt;
        public DateTime GameEndedAt;

        public SpriteFont MainFont;

        public Texture2D BackgroundTexture;

        public bool GameExiting;
        public double GameExitingTime;

        public int NextMove = -1;

        public bool ShowControlsInfo;

        public bool GameFirstStarted;

        public bool UnlockingTrial;
        public double UnlockingTrialTime;

        public bool Demo;

        public bool GamePressStart = false;
        public double ButtonPressTime = 0.0;

        public bool Paused;

        public bool TwoPlayerMode;
        public bool TwoPlayerModeFirstStarted;

        public bool AwaitingForPlayerTwo;
        public double AwaitingTime = 0.0;

        public int NextMessage;
        /// <summary>
        /// Messages starts null and must be assigned before use.
        /// </summary>
        public List<String> Messages;
    }
}
