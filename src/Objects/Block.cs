/*
 * Holds one block's screen rectangle, color and shape. Stage.CheckAllSides compares Color and
 * Shape for equality and tests Rectangle for overlap.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace MatchingFrenzy.Objects
{
    public class Block
    {
        /// <summary>
        /// Rectangle is a struct, so the getter hands out a copy, and changing that copy does not
        /// move the block.
        /// </summary>
        Rectangle rectangle;
        public Rectangle Rectangle
        {
            get { return rectangle; }
            set { rectangle = value; }
        }

        Color color;
        public Color Color
        {
            get { return color; }
            set { color = value; }
        }

        Shapes shape;
        public Shapes Shape
        {
            get { return shape; }
            set { shape = value; }
        }
    }
}
