/*
 * Checks what loading the plug-in leaves behind: the load line in the log, the static instance,
 * the Harmony patches it owns, and the entry VoidManager finds with its multiplayer type, author
 * and description.
 */
using CG;
using Gameplay.Atmosphere;
using Gameplay.SpacePlatforms;
using HarmonyLib;
using StrikerExtraModules;
using UnityEngine;
using VoidManager.MPModChecks;
using Xunit;

public class PluginTests
{
    [Fact]
    public void AwakeAppliesEveryPatchUnderItsIdAndLogsTheLoad()
    {
        // Reading Loaded.LoadLog runs Loaded's static initializers, so the plug-in has been loaded
        // before the captured log is searched.
        Assert.Contains("[Info   :Striker Extra Modules] Striker Extra Modules 1.0.0 loaded", Loaded.LoadLog);
        Assert.NotNull(Plugin.Instance);
        // Each patched method must list exactly one owner, the id StrikerExtraModules; the two
        // FindRoomAtPoint overloads are picked apart by their parameter types.
        foreach (var method in new[]
        {
            AccessTools.Method(typeof(CustomObjectPool), nameof(CustomObjectPool.Instantiate)),
            AccessTools.Method(typeof(MovingSpacePlatform), "SetUpSimulationScene"),
            AccessTools.Method(typeof(RoomCollection), nameof(RoomCollection.FindRoomAtPoint), new[] { typeof(Vector3), typeof(float) }),
            AccessTools.Method(typeof(RoomCollection), nameof(RoomCollection.FindRoomAtPoint), new[] { typeof(RoomPoint), typeof(float) }),
        })
            Assert.Equal(new[] { "StrikerExtraModules" }, Harmony.GetPatchInfo(method).Owners);
    }

    [Fact]
    public void VoidManagerFindsTheEntry()
    {
        // Assert.Single fails if no plug-in or more than one is found.
        var mod = Assert.Single(Host.VoidPlugins());
        Assert.Equal(MultiplayerType.All, mod.MPType);
        Assert.Equal("ExampleAuthor", mod.Author);
        Assert.Equal("Two extra module slots at the rear of the Striker.", mod.Description);
    }
}
