/*
 * Groups the assets a stage uses and finds which dropped blocks join a match. The textures, songs
 * and sound effects are slots that other code fills and reads; the class itself only sets the
 * current song to Stage1 on construction. CheckAllSides tests eight probe rectangles around one
 * block against every dropped block. It repeats recursively from each same-color, same-shape block
 * it finds, so a whole connected group ends up in the caller's additionalBlocksToRemove. The
 * caller owns all three lists, and only additionalBlocksToRemove is written.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using MatchingFrenzy.Objects;

namespace MatchingFrenzy
{
    public class Stage
    {
        /// <summary>
        /// These are plain fields, unlike the property-backed members below; nothing in this class
        /// reads or assigns the four block textures.
        /// </summary>
        public Texture2D BlockTexture;

        public Texture2D SpecialTexture;

        public Texture2D PolygonTexture;

        public Texture2D StarTexture;

        /// <summary>
        /// Starts at Stage1 from the constructor; this class never changes it again.
        /// </summary>
        SongSelection currentSong;
        public SongSelection CurrentSong
        {
            get { return currentSong; }
            set { currentSong = value; }
        }

        /// <summary>
        /// The songs and textures below sit behind pass-through properties with no checks, so each
        /// stays null until something assigns it.
        /// </summary>
        Song stageSong;
        public Song StageSong
        {
            get { return stageSong; }
            set { stageSong = value; }
        }

        Song stage2Song;
        public Song Stage2Song
        {
            get { return stage2Song; }
            set { stage2Song = value; }
        }
        Song stage3Song;
        public Song Stage3Song
        {
            get { return stage3Song; }
            set { stage3Song = value; }
        }

        Song titleSong;
        public Song TitleSong
        {
            get { return titleSong; }
            set { titleSong = value; }
        }

        Song victorySong;
        public Song VictorySong
        {
            get { return victorySong; }
            set { victorySong = value; }
        }

        Texture2D stageTexture;
        public Texture2D StageTexture
        {
            get { return stageTexture; }
            set { stageTexture = value; }
        }

        Texture2D titleTexture;
        public Texture2D TitleTexture
        {
            get { return titleTexture; }
            set { titleTexture = value; }
        }
        
        Texture2D matchFrenzyTexture;
        public Texture2D MatchFrenzyTexture
        {
            get { return matchFrenzyTexture; }
            set { matchFrenzyTexture = value; }
        }

        Texture2D pressStartTexture;
        public Texture2D PressStartTexture
        {
            get { return pressStartTexture; }
            set { pressStartTexture = value; }
        }

        /// <summary>
        /// Sound effects are held here but never played by this class.
        /// </summary>
        SoundEffect dropSoundEffect;
        public SoundEffect DropSoundEffect
        {
            get { return dropSoundEffect; }
            set { dropSoundEffect = value; }
        }

        SoundEffect removeSoundEffect;
        public SoundEffect RemoveSoundEffect
        {
            get { return removeSoundEffect; }
            set { removeSoundEffect = value; }
        }

        public Stage()
        {
            this.CurrentSong = SongSelection.Stage1;
        }

        /// <summary>
        /// Flood-fills the match group around middleBlock. Each of eight directions copies
        /// middleBlock's rectangle and shifts it 25 pixels on X, 32 on Y, or both. It then scans
        /// droppedBlocks for a block that overlaps the shifted rectangle, is not covered by either
        /// removal list, and has the same Color and Shape. Each hit is appended and becomes the
        /// middle block of a recursive call, so the search is depth-first. Nothing adds middleBlock
        /// directly; it enters the list only if it is in droppedBlocks and some probe finds it.
        /// </summary>
        public void CheckAllSides(Block middleBlock, List<Block> droppedBlocks, List<Block> blocksToRemove, 
                                                List<Block> additionalBlocksToRemove)
        {
            // Check left side.
            Rectangle tempLeftRectangle = middleBlock.Rectangle;
            // The copy taken from the property can be shifted without moving middleBlock. For
            // example, a middle block at X 100 gives a left probe at X 75, and any dropped block
            // overlapping that shifted area is a candidate.
            tempLeftRectangle.X = tempLeftRectangle.X - 25;

            foreach (Block droppedBlock in droppedBlocks)
            {
                // isToBeRemoved stays true only while the dropped block overlaps nothing already
                // marked. The test uses rectangle overlap, not identity, so a listed block with a
                // non-empty rectangle is skipped because it meets itself, and so is any block
                // overlapping a marked one.
                bool isToBeRemoved = true;
                // Maybe it's already marked for removal
                foreach (Block toBeRemoved in blocksToRemove)
                {
                    if (toBeRemoved.Rectangle.Intersects(droppedBlock.Rectangle))
                        isToBeRemoved = false;
                }
                // Rechecked on every pass because deeper recursive calls may have appended to this
                // list since the outer loop began. With non-empty rectangles, each dropped block
                // is added at most once, which bounds the recursion by the number of dropped
                // blocks.
                foreach (Block toBeRemoved in additionalBlocksToRemove)
                {
                    if (toBeRemoved.Rectangle.Intersects(droppedBlock.Rectangle))
                        isToBeRemoved = false;
                }

                if (isToBeRemoved)
                {
                    // All three conditions must hold, so a same-color block of another shape does
                    // not join the group.
                    if (tempLeftRectangle.Intersects(droppedBlock.Rectangle) && middleBlock.Color == droppedBlock.Color
                            && middleBlock.Shape == droppedBlock.Shape)
                    {
                        // Appending before recursing lets the deeper call skip this block instead
                        // of finding it again from its neighbour and looping back.
                        additionalBlocksToRemove.Add(droppedBlock);
                        // additionalBlocksToRemove grows while droppedBlocks is being enumerated,
                        // so callers must pass two distinct lists, or the enumeration would throw.
                        CheckAllSides(droppedBlock, droppedBlocks, blocksToRemove, additionalBlocksToRemove);
                    }
                }
            }

            // Check right side.
            Rectangle tempRightRectangle = middleBlock.Rectangle;
            // Mirrors the left probe, so from X 100 it checks X 125. A block already found on the
            // left, or by that recursion, is filtered out here.
            tempRightRectangle.X = tempRightRectangle.X + 25;

            foreach (Block droppedBlock in droppedBlocks)
            {
                bool isToBeRemoved = true;
                // Maybe it's already marked for removal
                foreach (Block toBeRemoved in blocksToRemove)
                {
                    if (toBeRemoved.Rectangle.Intersects(droppedBlock.Rectangle))
                        isToBeRemoved = false;
                }

                foreach (Block toBeRemoved in additionalBlocksToRemove)
                {
                    if (toBeRemoved.Rectangle.Intersects(droppedBlock.Rectangle))
                        isToBeRemoved = false;
                }

                if (isToBeRemoved)
                {
                    if (tempRightRectangle.Intersects(droppedBlock.Rectangle) && middleBlock.Color == droppedBlock.Color
                            && middleBlock.Shape == droppedBlock.Shape)
                    {
                        additionalBlocksToRemove.Add(droppedBlock);
                        CheckAllSides(droppedBlock, droppedBlocks, blocksToRemove, additionalBlocksToRemove);
                    }
                }
            }

            // Check top 
            Rectangle tempTopRectangle = middleBlock.Rectangle;
            // Vertical probes move 32 pixels rather than 25: for a middle block at Y 64, the top
            // probe sits at Y 32.
            tempTopRectangle.Y = tempTopRectangle.Y - 32;

            foreach (Block droppedBlock in droppedBlocks)
            {
                bool isToBeRemoved = true;
                // Maybe it's already marked for removal
                foreach (Block toBeRemoved in blocksToRemove)
                {
                    if (toBeRemoved.Rectangle.Intersects(droppedBlock.Rectangle))
                        isToBeRemoved = false;
                }
                foreach (Block toBeRemoved in additionalBlocksToRemove)
                {
                    if (toBeRemoved.Rectangle.Intersects(droppedBlock.Rectangle))
                        isToBeRemoved = false;
                }

                if (isToBeRemoved)
                {
                    if (tempTopRectangle.Intersects(droppedBlock.Rectangle) && middleBlock.Color == droppedBlock.Color
                            && middleBlock.Shape == droppedBlock.Shape)
                    {
                        additionalBlocksToRemove.Add(droppedBlock);
                        CheckAllSides(droppedBlock, droppedBlocks, blocksToRemove, additionalBlocksToRemove);
                    }
                }
            }

            // Check bottom 
            Rectangle tempBottomRectangle = middleBlock.Rectangle;
            // From Y 64, the bottom probe sits at Y 96; together with the top check, it links
            // vertical runs of matching blocks.
            tempBottomRectangle.Y = tempBottomRectangle.Y + 32;

            foreach (Block droppedBlock in droppedBlocks)
            {
                bool isToBeRemoved = true;
                // Maybe it's already marked for removal
                foreach (Block toBeRemoved in blocksToRemove)
                {
                    if (toBeRemoved.Rectangle.Intersects(droppedBlock.Rectangle))
                        isToBeRemoved = false;
                }

                foreach (Block toBeRemoved in additionalBlocksToRemove)
                {
                    if (toBeRemoved.Rectangle.Intersects(droppedBlock.Rectangle))
                        isToBeRemoved = false;
                }


                if (isToBeRemoved)
                {
                    if (tempBottomRectangle.Intersects(droppedBlock.Rectangle) && middleBlock.Color == droppedBlock.Color
                            && middleBlock.Shape == droppedBlock.Shape)
                    {
                        additionalBlocksToRemove.Add(droppedBlock);
                        CheckAllSides(droppedBlock, droppedBlocks, blocksToRemove, additionalBlocksToRemove);
                    }
                }
            }

            // Check top left
            Rectangle tempTopLeftRectangle = middleBlock.Rectangle;
            // Diagonal probes combine both offsets, so blocks meeting only at a corner count as
            // neighbours; from (100, 64), the top-left probe sits at (75, 32).
            tempTopLeftRectangle.Y = tempTopLeftRectangle.Y - 32;
            tempTopLeftRectangle.X = tempTopLeftRectangle.X - 25;

            foreach (Block droppedBlock in droppedBlocks)
            {
                bool isToBeRemoved = true;
                // Maybe it's already marked for removal
                foreach (Block toBeRemoved in blocksToRemove)
                {
                    if (toBeRemoved.Rectangle.Intersects(droppedBlock.Rectangle))
                        isToBeRemoved = false;
                }

                foreach (Block toBeRemoved in additionalBlocksToRemove)
                {
                    if (toBeRemoved.Rectangle.Intersects(droppedBlock.Rectangle))
                        isToBeRemoved = false;
                }

                if (isToBeRemoved)
                {
                    if (tempTopLeftRectangle.Intersects(droppedBlock.Rectangle) && middleBlock.Color == droppedBlock.Color
                            && middleBlock.Shape == droppedBlock.Shape)
                    {
                        additionalBlocksToRemove.Add(droppedBlock);
                        CheckAllSides(droppedBlock, droppedBlocks, blocksToRemove, additionalBlocksToRemove);
                    }
                }
            }

            // Check top right
            Rectangle tempTopRightRectangle = middleBlock.Rectangle;
            // From (100, 64), the top-right probe sits at (125, 32).
            tempTopRightRectangle.Y = tempTopRightRectangle.Y - 32;
            tempTopRightRectangle.X = tempTopRightRectangle.X + 25;

            foreach (Block droppedBlock in droppedBlocks)
            {
                bool isToBeRemoved = true;
                // Maybe it's already marked for removal
                foreach (Block toBeRemoved in blocksToRemove)
                {
                    if (toBeRemoved.Rectangle.Intersects(droppedBlock.Rectangle))
                        isToBeRemoved = false;
                }

                foreach (Block toBeRemoved in additionalBlocksToRemove)
                {
                    if (toBeRemoved.Rectangle.Intersects(droppedBlock.Rectangle))
                        isToBeRemoved = false;
                }


                if (isToBeRemoved)
                {
                    // The diagonals run after the four straight directions, so a block already
                    // reached those ways is marked and skipped here.
                    if (tempTopRightRectangle.Intersects(droppedBlock.Rectangle) && middleBlock.Color == droppedBlock.Color
                            && middleBlock.Shape == droppedBlock.Shape)
                    {
                        additionalBlocksToRemove.Add(droppedBlock);
                        CheckAllSides(droppedBlock, droppedBlocks, blocksToRemove, additionalBlocksToRemove);
                    }
                }
            }

            // Check bottom left
            Rectangle tempBottomLeftRectangle = middleBlock.Rectangle;
            // From (100, 64), the bottom-left probe sits at (75, 96).
            tempBottomLeftRectangle.Y = tempBottomLeftRectangle.Y + 32;
            tempBottomLeftRectangle.X = tempBottomLeftRectangle.X - 25;

            foreach (Block droppedBlock in droppedBlocks)
            {
                bool isToBeRemoved = true;
                // Maybe it's already marked for removal
                foreach (Block toBeRemoved in blocksToRemove)
                {
                    if (toBeRemoved.Rectangle.Intersects(droppedBlock.Rectangle))
                        isToBeRemoved = false;
                }

                foreach (Block toBeRemoved in additionalBlocksToRemove)
                {
                    if (toBeRemoved.Rectangle.Intersects(droppedBlock.Rectangle))
                        isToBeRemoved = false;
                }


                if (isToBeRemoved)
                {
                    if (tempBottomLeftRectangle.Intersects(droppedBlock.Rectangle) && middleBlock.Color == droppedBlock.Color
                            && middleBlock.Shape == droppedBlock.Shape)
                    {
                        additionalBlocksToRemove.Add(droppedBlock);
                        CheckAllSides(droppedBlock, droppedBlocks, blocksToRemove, additionalBlocksToRemove);
                    }
                }
            }

            // Check bottom right
            Rectangle tempBottomRightRectangle = middleBlock.Rectangle;
            // This is the last of the eight probes, moving (100, 64) to (125, 96). Once it
            // returns, every matching block reachable from middleBlock is in
            // additionalBlocksToRemove, except those reached only through blocks already in
            // blocksToRemove.
            tempBottomRightRectangle.Y = tempBottomRightRectangle.Y + 32;
            tempBottomRightRectangle.X = tempBottomRightRectangle.X + 25;

            foreach (Block droppedBlock in droppedBlocks)
            {
                bool isToBeRemoved = true;
                // Maybe it's already marked for removal
                foreach (Block toBeRemoved in blocksToRemove)
                {
                    if (toBeRemoved.Rectangle.Intersects(droppedBlock.Rectangle))
                        isToBeRemoved = false;
                }

                foreach (Block toBeRemoved in additionalBlocksToRemove)
                {
                    if (toBeRemoved.Rectangle.Intersects(droppedBlock.Rectangle))
                        isToBeRemoved = false;
                }


                if (isToBeRemoved)
                {
                    if (tempBottomRightRectangle.Intersects(droppedBlock.Rectangle) && middleBlock.Color == droppedBlock.Color
                            && middleBlock.Shape == droppedBlock.Shape)
                    {
                        additionalBlocksToRemove.Add(droppedBlock);
                        // Each hit nests one call deeper before the loop moves on, so recursion
                        // depth can reach the length of a chain of matching blocks.
                        CheckAllSides(droppedBlock, droppedBlocks, blocksToRemove, additionalBlocksToRemove);
                    }
                }
            }
        }
    }
}
