// Stand-in for the console's pads: starts the game as src/Program.cs does, with the two virtual
// pads added, so that it can be played from this machine's keyboard.
namespace MatchingFrenzy.Controllers
{
    static class Program
    {
        static void Main(string[] args)
        {
            using (Game1 game = new Game1())
            {
                game.Components.Add(new Pads(game));
                game.Run();
            }
        }
    }
}
