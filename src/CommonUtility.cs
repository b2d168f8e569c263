/*
 * Extension method on PlayerIndex that reports whether the gamer signed in on that slot may
 * purchase content; an empty slot yields false.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;

namespace MatchingFrenzy
{
    public static class CommonUtility
    {
        public static bool CanBuyGame(this PlayerIndex player)
        {
            SignedInGamer signedInGamer = Gamer.SignedInGamers[player];

            if (signedInGamer == null)
                return false;

            return signedInGamer.Privileges.AllowPurchaseContent;
        }
    }
}
