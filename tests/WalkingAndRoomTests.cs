/*
 * Checks the walking and room patches on the spawned Striker: building the walking scene turns off
 * walking colliders inside each new cell, and RoomCollection.FindRoomAtPoint answers for a point
 * in a new cell as for the matching spot in its source cell, using ExtraCells.TryMap.
 */
using System.Linq;
using CG;
using CG.Ship.Hull;
using Gameplay.Atmosphere;
using Gameplay.SpacePlatforms;
using StrikerExtraModules;
using UnityEngine;
using Xunit;

public class WalkingAndRoomTests
{
    static readonly GameObject Striker = Loaded.Striker;
    static Transform Socket(int index) => Striker.GetComponent<BuildSocketController>().Sockets[index].transform;
    /// <summary>
    /// The point is (2, 1, 0) in the socket's own frame, so it lands at the same relative spot in
    /// every cell.
    /// </summary>
    static Vector3 InCell(Transform socket) => socket.position + socket.rotation * new Vector3(2, 1, 0);

    [Fact]
    public void BuildingTheWalkingSceneClearsTheNewCells()
    {
        // Each copy's cell holds two walking colliders; in Socket3's copy one is turned off, in
        // Socket6's copy none.
        var log = Loaded.Log(() => Host.BuildWalkingScene(Striker));
        Assert.Contains("Walking colliders: Socket3 (Extra 1): 2 walking collider(s) in the cell, 1 turned off; " +
            "Socket6 (Extra 2): 2 walking collider(s) in the cell, 0 turned off", log);
    }

    [Fact]
    public void ACellsOwnColliderIsKeptAnotherSwitchedOffAndAShipWithoutCopiesIsLeftAlone()
    {
        Host.BuildWalkingScene(Striker);
        // PassiveColliders maps a ship collider to its walking-scene counterpart; the copied
        // room's wall and the copy socket's Frame stay on as the cell's own.
        var walking = Striker.GetComponent<MovingSpacePlatform>().PassiveColliders;
        Assert.False(walking[Striker.transform.Find("Walking/Pillar_R").GetComponent<Collider>()].enabled);
        Assert.True(walking[Striker.transform.Find("Room3 (Extra 1)/Wall_R3 (Extra 1)").GetComponent<Collider>()].enabled);
        Assert.True(walking[Striker.transform.Find("Socket6 (Extra 2)/Frame").GetComponent<Collider>()].enabled);

        var other = CustomObjectPool.Instantiate(Host.BuildOtherShip());
        // A ship without copied sockets makes the walking-scene build log nothing.
        Assert.Equal("", Loaded.Log(() => Host.BuildWalkingScene(other)));
    }

    [Fact]
    public void LookUpsInANewCellAnswerAsInItsSourceCell()
    {
        var rooms = Striker.GetComponent<RoomCollection>();
        var point = new GameObject("Point").AddComponent<RoomPoint>();
        // Copies 7 and 8 answer with the rooms of their sources, through both overloads.
        foreach (var (copy, room) in new[] { (7, "Room_R3"), (8, "Room_L6") })
        {
            point.transform.position = InCell(Socket(copy));
            Assert.Equal(room, rooms.FindRoomAtPoint(point.transform.position, 0.1f).name);
            Assert.Equal(room, rooms.FindRoomAtPoint(point, 0.1f).name);
        }
        // A point outside every cell still gets the ordinary answer.
        Assert.Equal("Space", rooms.FindRoomAtPoint(Striker.transform.position + new Vector3(0, 1, 30), 0.1f).name);
    }

    [Fact]
    public void APointInATurnedCellMapsToTheSameSpotInTheSourceAndAFoundRoomIsKept()
    {
        // Socket 7 is the copy of socket 3, so its cell point maps onto socket 3's.
        Assert.True(ExtraCells.TryMap(InCell(Socket(7)), out var mapped));
        Loaded.Near(InCell(Socket(3)), mapped);

        // A room that really lies at the point is returned as found, without remapping.
        var bay = new GameObject("Bay").AddComponent<Room>();
        bay.transform.position = InCell(Socket(7));
        bay.Size = Vector3.one;
        var rooms = new GameObject("Rooms").AddComponent<RoomCollection>();
        rooms.Rooms.AddRange(new[] { bay, Striker.GetComponent<RoomCollection>().Rooms.First() });
        Assert.Same(bay, rooms.FindRoomAtPoint(InCell(Socket(7)), 0.1f));
    }
}
