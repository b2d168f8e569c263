// Stand-in for the console's gamer services: the Guide, which tells trial from full copies and
// opens the marketplace. This copy is unpaid and no purchase can be made here.
using System;

namespace Microsoft.Xna.Framework.GamerServices
{
    public static class Guide
    {
        /// <summary>
        /// True: this copy is a trial. Only a test's own call sets it.
        /// </summary>
        public static bool IsTrialMode { get; set; } = true;

        /// <summary>
        /// False: the stand-in never shows anything over the game.
        /// </summary>
        public static bool IsVisible
        {
            get { return false; }
        }

        /// <summary>
        /// Says that the marketplace was asked for; nothing is bought, so the game stays a trial.
        /// </summary>
        public static void ShowMarketplace(PlayerIndex player)
        {
            Console.WriteLine("Marketplace asked for by pad {0}: no purchase can be made here, nothing was bought.", player);
        }
    }
}
