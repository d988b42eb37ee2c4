// Stand-in for the game's mod loader (a host program, not rebuilt here): the base class a mod derives from.
namespace MioModLoader
{
    public abstract class Mod
    {
        public virtual void Initialize() { }

        public void LogMessage(string message) => Console.WriteLine(message);
    }
}
