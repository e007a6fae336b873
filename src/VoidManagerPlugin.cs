/*
 * Registers the mod with VoidManager, reporting MultiplayerType.All as its multiplayer type, plus
 * an author and a description.
 */
using VoidManager.MPModChecks;

namespace StrikerExtraModules
{
    public class VoidManagerPlugin : VoidManager.VoidPlugin
    {
        public override MultiplayerType MPType => MultiplayerType.All;
        public override string Author => "ExampleAuthor";
        public override string Description => "Two extra module slots at the rear of the Striker.";
    }
}
