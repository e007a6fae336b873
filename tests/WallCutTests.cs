/*
 * Checks WallCut, which removes the triangles in each extra slot's gap from the hallway walls: the
 * spawn cuts 21 of 42 triangles from each wall, reading one mesh back from the GPU first, and
 * gives each cut wall a mesh of its own so the prefab's shared mesh stays whole.
 */
using StrikerExtraModules;
using UnityEngine;
using Xunit;

public class WallCutTests
{
    const string Hallway = "MTM_Striker_Interior_01/Graphics/";
    const string WallR = Hallway + "RightWing_Hallway/MTM_Striker_Interior_RightWing_Hallway/Wall_R";
    const string WallL = Hallway + "LeftWing_Hallway/MTM_Striker_Interior_LeftWing_Hallway/Wall_L";

    static Mesh MeshAt(GameObject ship, string path) => ship.transform.Find(path).GetComponent<MeshFilter>().sharedMesh;

    [Fact]
    public void SpawnCutsTheGapOutOfBothHallwayWallsReadingTheUnreadableOneBack()
    {
        // Splitting on the message and subtracting one counts its occurrences: exactly two cuts.
        Assert.Equal(2, Loaded.SpawnLog.Split("wall cut: 21 triangles from 1 mesh(es)").Length - 1);
        Assert.Contains($"Wall cut: read {WallL} back from the GPU (32 vertices)", Loaded.SpawnLog);
        foreach (var path in new[] { WallR, WallL })
        {
            var cut = MeshAt(Loaded.Striker, path);
            Assert.Equal("Hallway wall (extra slots cut)", cut.name);
            // 42 triangles less the 21 cut leaves 21, at three indices each: 63.
            Assert.Equal((42 - 21) * 3, cut.GetTriangles(0).Length);
        }
    }

    [Fact]
    public void WholeTrianglesTakesOnlyThoseWithEveryCornerInTheGap()
    {
        var ship = Object.Instantiate(Loaded.StrikerPrefab);
        var source = ship.transform.Find("Room3/Socket3");
        // With WholeTriangles a triangle goes only if all three corners lie in the gap, so 12 go
        // here instead of 21.
        var slot = new SlotDef { CutCenter = Plugin.Slots[0].CutCenter, WholeTriangles = true };
        var result = WallCut.Cut(ship.transform, slot, source.position + source.rotation * Plugin.Slots[0].Offset, source.rotation, null);
        Assert.Equal("wall cut: 12 triangles from 1 mesh(es)", result);
    }

    [Fact]
    public void MeshesOutsideTheHallwayAndTheSharedOriginalStayWhole()
    {
        // Room shells still point at the original mesh, which keeps its 42 triangles (126
        // indices).
        var original = MeshAt(Loaded.StrikerPrefab, WallR);
        Assert.Same(original, MeshAt(Loaded.Striker, "Room3 (Extra 1)/Shell"));
        Assert.Same(original, MeshAt(Loaded.Striker, "Room3/Shell"));
        Assert.Equal(42 * 3, original.GetTriangles(0).Length);
    }
}
