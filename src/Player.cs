/*
 * Holds one player's game state as public fields: the current and special shapes, color, position,
 * score, drop timing, and lists of blocks to drop, remove or fade. SetRandomShape picks the next
 * shape and counts it in BlocksDropped.
 */
#region NameSpaces
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using MatchingFrenzy.Objects;
#endregion

namespace MatchingFrenzy
{
    public class Player
    {
        #region Declarations

        public Color CurrentColor = Color.White;
        /// <summary>
        /// Seeded from the clock's tick count cast to int, so players created in the same tick get
        /// the same sequence.
        /// </summary>
        public Random Random = new Random((int)DateTime.Now.Ticks);
        public Rectangle CurrentPositionRectangle;
        public bool Special = false;
        public int ExtraBlocks = 0;
        public bool ExtraBlocksAdded = false;
        public bool DropExtraBlocks = false;
        public List<Block> ExtraBlocksToDrop = new List<Block>();
        public bool RemovingBlocks = false;
        public Shapes CurrentShape = Shapes.Square;
        public Shapes SpecialShape = Shapes.Square;
        public int ResetPositionY = 86;
        public List<Block> BlocksToRemoveList = new List<Block>();
        public List<Block> BlocksToFade = new List<Block>();
        public double DPadPressTime = 0;
        public List<Block> DroppedBlocks = new List<Block>();
        public int BlocksDropped = 0;
        public int Score = 0;
        public double CurrentDropTime = 0;

        #endregion

        #region Public Methods
        public void SetRandomShape(int howManyShapes, bool demo)
        {
            // Only demo mode resets the color to white; otherwise CurrentColor keeps its value.
            if (demo)
            {
                CurrentColor = Color.White;
            }
            // The upper bound is exclusive, so howManyShapes 2 yields only Square or Polygon.
            CurrentShape = (Shapes)Random.Next(0, howManyShapes);
            BlocksDropped++;
        }
        #endregion
    }
}
