// Stand-in for the console's gamer services: the profiles signed in on each pad. One local
// profile is signed in on every pad, allowed to purchase content; a test may sign one out by
// setting its entry to null, or take that privilege away.
namespace Microsoft.Xna.Framework.GamerServices
{
    public abstract class Gamer
    {
        public static SignedInGamerCollection SignedInGamers { get; } = new SignedInGamerCollection();
    }

    public class SignedInGamer : Gamer
    {
        public GamerPrivileges Privileges { get; } = new GamerPrivileges();
    }

    public class GamerPrivileges
    {
        public bool AllowPurchaseContent { get; set; } = true;
    }

    public class SignedInGamerCollection
    {
        SignedInGamer[] _gamers = { new SignedInGamer(), new SignedInGamer(), new SignedInGamer(), new SignedInGamer() };

        public SignedInGamer this[PlayerIndex index]
        {
            get { return _gamers[(int)index]; }
            set { _gamers[(int)index] = value; }
        }
    }
}
