/*
 * Checks what the plug-in does to a Striker spawned through CustomObjectPool.Instantiate: two
 * sockets cloned from source sockets, placed at offsets and joined to power, rooms or bare sockets
 * copied, defects removed or hidden, and walking colliders inside new cells turned off. Most tests
 * only inspect the one Striker that Loaded spawned, so none may change it; the test needing a
 * different ship spawns its own.
 */
using System.Collections.Generic;
using System.Linq;
using CG;
using CG.Ship.Hull;
using Gameplay.Defects;
using Gameplay.Power;
using StrikerExtraModules;
using UnityEngine;
using Xunit;

public class SpawnTests
{
    static readonly GameObject Striker = Loaded.Striker;
    static List<BuildSocket> Sockets(GameObject ship) => ship.GetComponent<BuildSocketController>().Sockets;
    static Collider Walking(string name) => Striker.transform.Find("Walking/" + name).GetComponent<Collider>();

    [Fact]
    public void SpawnedStrikerGetsTwoSlotsAtTheirPlacesJoinedToPower()
    {
        var sockets = Sockets(Striker);
        var power = Striker.transform.Find("Power").GetComponent<PowerSystem>();
        // The prefab has seven sockets, 0 to 6, so the spawn must renumber to nine, with the
        // copies at 7 and 8.
        Assert.Equal(Enumerable.Range(0, 9), sockets.Select(s => s.Index));
        for (int i = 0; i < 2; i++)
        {
            // Copy i is cloned from the socket that Plugin.Slots[i].SourceSocket names.
            var source = sockets[Plugin.Slots[i].SourceSocket].transform;
            var copy = sockets[7 + i];
            Assert.Equal($"{source.name} (Extra {i + 1})", copy.name);
            // The offset is taken in the source socket's frame: with the source turned 90° about
            // y, an offset of (0, 0, -4) lands 4 units along -x from it.
            Loaded.Near(source.position + source.rotation * Plugin.Slots[i].Offset, copy.transform.position);
            // The copy is joined to the ship's power system but to no neighbouring sockets.
            Assert.Empty(copy.BuildSocketNeighbors);
            Assert.Same(power, copy.PowerProp.ConnectedToSystem);
            Assert.Contains(copy.PowerProp, power.Propagators);
        }
    }

    [Fact]
    public void OtherShipsAreLeftAloneAndMissingSourcesSkipped()
    {
        // A ship that is not a Striker gets no sockets from the spawn.
        Assert.Empty(Sockets(CustomObjectPool.Instantiate(Host.BuildOtherShip())));

        // Object.Instantiate does not go through the pool, so this copy is unchanged until the
        // spawn below; DestroyImmediate removes Socket6 at once rather than at frame end.
        var fewer = Object.Instantiate(Loaded.StrikerPrefab);
        Object.DestroyImmediate(fewer.transform.Find("Socket6").gameObject);
        GameObject ship = null;
        var log = Loaded.Log(() => ship = CustomObjectPool.Instantiate(fewer));
        // With six sockets left, slot 2's source index 6 is out of range, so it is skipped with a
        // warning and only slot 1's copy follows index 5.
        Assert.Contains("[Warning:Striker Extra Modules] Extra slot 2: source slot 6 doesn't exist (the Striker has 6)", log);
        Assert.Equal(new[] { "Socket3 (Extra 1)" }, Sockets(ship).Skip(6).Select(s => s.name));
    }

    [Fact]
    public void ARoomOfItsOwnIsCopiedWholeElseTheSocketAloneKeepingOnlyItsOwnEntries()
    {
        // Slot 1's source sits in Room3, so the whole room is copied and the socket copy hangs
        // under it, its references moved to the copied Door.
        var room = Striker.transform.Find("Room3 (Extra 1)");
        Assert.Equal(room, Sockets(Striker)[7].transform.parent);
        Assert.Equal(room.Find("Door").gameObject, Assert.Single(Sockets(Striker)[7].DisableWhenOccupied));
        Assert.Empty(Sockets(Striker)[7].ConnectedColliders);
        Assert.Contains("Extra slot 1: ConnectedColliders entry \"Wall_R3\" belongs to the source slot, left out", Loaded.SpawnLog);
        Assert.True(room.Find("Floor_R3 (Extra 1)").GetComponent<BoxCollider>().enabled && room.Find("Wall_R3 (Extra 1)") != null);
        Assert.True(room.Find("WallPanel").gameObject.activeSelf);
        Assert.Equal(27, room.Find("WallPanel").gameObject.layer);

        // Slot 2's source has no room of its own, so only the socket is copied, under the ship
        // root, keeping just entries that are its own children.
        var alone = Sockets(Striker)[8];
        Assert.Equal(Striker.transform, alone.transform.parent);
        Assert.Equal(new[] { typeof(BoxCollider), typeof(SphereCollider) }, alone.ConnectedColliders.Select(c => c.GetType()));
        Assert.Equal(new[] { alone.transform }, alone.DisableWhenOccupied.Concat(alone.ConnectedColliders.Select(c => c.gameObject)).Select(o => o.transform.parent).Distinct());
        Assert.Contains("Extra slot 2: DisableWhenOccupied entry \"Block_L\" belongs to the source slot, left out", Loaded.SpawnLog);
    }

    [Fact]
    public void RemoveTakesDefectsOffTheListsAndTurnsTheRestOff()
    {
        // Tube_06 is removed from the hierarchy, the DefectSystem and every cluster; WallBox_06
        // and Tube_05 are only deactivated, and a hide path that finds nothing logs a warning.
        Assert.Null(Striker.transform.Find("Defects_Striker/DefectTubes/Defect_Tube_06"));
        Assert.Equal(new[] { "Defect_Tube_01" }, Striker.GetComponent<DefectSystem>().AvailableDefects.Select(d => d.name));
        Assert.Equal(new[] { "Defect_Tube_01" }, Host.Clusters(Striker).SelectMany(c => c.Defects).Select(d => d.name));
        Assert.False(Striker.transform.Find("Defects_Striker/Defect Pipes/Defect_WallBox_06").gameObject.activeSelf);
        Assert.False(Striker.transform.Find("Defects_Striker/DefectTubes/Defect_Tube_05").gameObject.activeSelf);
        Assert.Contains("[Warning:Striker Extra Modules] Extra slot 1: nothing to hide at \"Defects_Striker/Defect Pipes/Defect_WallBox_07\"", Loaded.SpawnLog);
    }

    [Fact]
    public void ClearCellTurnsOffWhatIsInsideANewCellAndKeepsWhatOnlyReachesIn()
    {
        Assert.False(Walking("Block_R").enabled);
        Assert.False(Walking("Block_L").enabled);
        // Pillar_R stays enabled on the ship itself, though its walking-scene counterpart is
        // turned off.
        Assert.True(Walking("Pillar_R").enabled);
        Assert.True(Walking("Floor_R3").enabled);
    }
}
