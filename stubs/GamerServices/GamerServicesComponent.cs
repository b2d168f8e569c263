// Stand-in for the console's gamer services: the component the game adds to reach them. Here it
// only has to exist, since sign-in and the marketplace below need no running service.
namespace Microsoft.Xna.Framework.GamerServices
{
    public class GamerServicesComponent : GameComponent
    {
        public GamerServicesComponent(Game game)
            : base(game)
        {
        }
    }
}
