// Stand-in for VoidManager, the mod framework: the base class a mod registers itself with. Nothing
// here finds plug-ins; the host does that part.
using VoidManager.MPModChecks;

namespace VoidManager
{
    public abstract class VoidPlugin
    {
        public abstract MultiplayerType MPType { get; }
        public abstract string Author { get; }
        public abstract string Description { get; }
    }
}

namespace VoidManager.MPModChecks
{
    // Who in a multiplayer session must have the mod.
    public enum MultiplayerType
    {
        All,
    }
}
