// The start: does the hosts' part for the plug-in, and no more. BepInEx loads it, VoidManager lists
// it, and the game spawns ships from its pool, builds the Striker's walking scene and looks rooms up.
using System;
using System.Collections.Generic;
using System.Linq;
using CG;
using CG.Game.SpaceObjects.Controllers;
using CG.Ship.Hull;
using Gameplay.Atmosphere;
using Gameplay.DataTables;
using Gameplay.Defects;
using Gameplay.Power;
using Gameplay.SpacePlatforms;
using HarmonyLib;
using StrikerExtraModules;
using UnityEngine;
using VC.Common.PlayerShip;
using VoidManager;

public static class Host
{
    const int WalkingLayer = 27;
    const string Hallway = "MTM_Striker_Interior_01/Graphics/";

    // BepInEx: the plug-in's class added to a GameObject, which runs its Awake.
    public static Plugin LoadPlugin() => new GameObject("BepInEx_Manager").AddComponent<Plugin>();

    // VoidManager: each VoidPlugin in the plug-in's assembly.
    public static VoidPlugin[] VoidPlugins() => typeof(Plugin).Assembly.GetTypes()
        .Where(t => t.IsSubclassOf(typeof(VoidPlugin)) && !t.IsAbstract)
        .Select(t => (VoidPlugin)Activator.CreateInstance(t)).ToArray();

    // The game: builds a ship's walking scene.
    public static void BuildWalkingScene(GameObject ship) =>
        AccessTools.Method(typeof(MovingSpacePlatform), "SetUpSimulationScene").Invoke(ship.GetComponent<MovingSpacePlatform>(), null);

    public static List<SpaceObjectDefectController.DefectCluster> Clusters(GameObject ship) =>
        Traverse.Create(ship.GetComponent<SpaceObjectDefectController>()).Field("defectClusters").GetValue<List<SpaceObjectDefectController.DefectCluster>>();

    // The Striker's prefab: seven sockets, socket 3 in a room of its own and socket 6 straight
    // under the controller, with what each job needs around them. Built in the ship's own space,
    // then turned and moved.
    public static GameObject BuildStriker()
    {
        var ship = Ship("Striker", PlayerShipType.Striker1);
        var power = At(ship, "Power", 0, 0, 0).AddComponent<PowerSystem>();
        Socket(ship, power, "Socket0", -2, 4);
        Socket(ship, power, "Socket1", 2, 4);
        Socket(ship, power, "Socket2", -2, 0);
        At(ship, "Room3", 6, 0, -8);
        var socket3 = Socket(ship, power, "Room3/Socket3", 6, -8);
        Socket(ship, power, "Socket4", 2, 0);
        Socket(ship, power, "Socket5", 0, 8);
        var socket6 = Socket(ship, power, "Socket6", -6, -8);

        // Socket 3's room: a door the socket hides, a wall that starts hidden, and a shell that
        // crosses the hallway wall where its copy goes.
        var wall = Wall();
        socket3.DisableWhenOccupied = new[] { At(ship, "Room3/Door", 6, 1, -10) };
        var panel = Box(ship, "Room3/WallPanel", 8, 1.5f, -8, 0.2f, 3, 4).gameObject;
        panel.layer = 0;
        panel.SetActive(false);
        At(ship, "Room3/Shell", 6, 0, -8).AddComponent<MeshFilter>().sharedMesh = wall;

        // Walking colliders: the floor and a wall around socket 3's cell, one in each new cell,
        // and one that reaches into the first.
        Box(ship, "Walking/Floor_R3", 6, 0, -8, 4, 0.2f, 4);
        socket3.ConnectedColliders = new Collider[] { Box(ship, "Walking/Wall_R3", 6, 1.5f, -6.2f, 4, 3, 0.2f) };
        Box(ship, "Walking/Block_R", 10, 1.5f, -8, 1, 3, 1);
        Box(ship, "Walking/Pillar_R", 12.3f, 1.5f, -8, 1.6f, 3, 1);
        var blockL = Box(ship, "Walking/Block_L", -10, 1.5f, -8, 1, 3, 1);
        socket6.DisableWhenOccupied = new[] { At(ship, "Socket6/Cover", -6, 1, -8), blockL.gameObject };
        var frame = Box(ship, "Socket6/Frame", -6, 1.9f, -8, 1, 1, 1);
        socket6.ConnectedColliders = new Collider[] { frame, frame.gameObject.AddComponent<SphereCollider>() };

        // The hallway walls where the new cells go, one that can be read and one that can't.
        At(ship, Hallway + "RightWing_Hallway/MTM_Striker_Interior_RightWing_Hallway/Wall_R", 10, 0, -8).AddComponent<MeshFilter>().sharedMesh = wall;
        var unreadable = Wall();
        unreadable.UploadMeshData(true);
        At(ship, Hallway + "LeftWing_Hallway/MTM_Striker_Interior_LeftWing_Hallway/Wall_L", -10, 0, -8).AddComponent<MeshFilter>().sharedMesh = unreadable;

        // What the slots take off: all but Defect_WallBox_07, with a defect in Defect_Tube_06.
        At(ship, Hallway + "RightWing_Hallway/Colliders/MTM_Striker_Interior_RightWing_Hallway_Colliders/Striker_Interior_R_Wing_RearWallBlock_Collider", 10, 1.5f, -10);
        At(ship, Hallway + "LeftWing_Hallway/Colliders/MTM_Striker_Interior_LeftWing_Hallway_Colliders/Striker_Interior_L_Wing_RearWallBlock_Collider", -10, 1.5f, -10);
        At(ship, "Defects_Striker/Defect Pipes/Defect_WallBox_06", 12, 1, -10);
        At(ship, "Defects_Striker/DefectTubes/Defect_Tube_05", -10, 2, -10);
        var tube = At(ship, "Defects_Striker/DefectTubes/Defect_Tube_06", 10, 2, -10).AddComponent<Defect>();
        var other = At(ship, "Defects_Striker/DefectTubes/Defect_Tube_01", 0, 2, 4).AddComponent<Defect>();
        ship.AddComponent<DefectSystem>().AvailableDefects.AddRange(new[] { tube, other });
        ship.AddComponent<SpaceObjectDefectController>();
        Clusters(ship).Add(new SpaceObjectDefectController.DefectCluster { Defects = { tube, other } });

        // Rooms for the source cells, and open space around the ship.
        var rooms = ship.AddComponent<RoomCollection>().Rooms;
        rooms.Add(Room(ship, "Rooms/Room_R3", 6, -8, 4, false));
        rooms.Add(Room(ship, "Rooms/Room_L6", -6, -8, 4, false));
        rooms.Add(Room(ship, "Rooms/Space", 0, 0, 500, true));

        ship.transform.SetPositionAndRotation(new Vector3(20, 0, 10), Quaternion.Euler(0, 90, 0));
        return ship;
    }

    // A ship of another type, with one socket.
    public static GameObject BuildOtherShip()
    {
        var ship = Ship("Frigate", PlayerShipType.Frigate1);
        At(ship, "Socket0", 0, 0, 0).AddComponent<BuildSocket>();
        return ship;
    }

    // A ship prefab, with its type in the data table.
    static GameObject Ship(string name, PlayerShipType type)
    {
        var ship = new GameObject(name);
        var guid = Guid.NewGuid();
        ship.AddComponent<AbstractCloneStarObject>().ContainerGuid = guid;
        (DataTable<OrbitObjectRuntimeVisualsTable>.Instance ??= new OrbitObjectRuntimeVisualsTable()).ShipTypes[guid] = type;
        ship.AddComponent<BuildSocketController>();
        ship.AddComponent<MovingSpacePlatform>();
        return ship;
    }

    // The object at a path under the ship, made with each level that isn't there yet, put at a
    // point in the ship's space.
    static GameObject At(GameObject ship, string path, float x, float y, float z)
    {
        var t = ship.transform;
        foreach (var name in path.Split('/'))
        {
            var next = t.Find(name);
            if (next == null)
                (next = new GameObject(name).transform).SetParent(t, false);
            t = next;
        }
        t.position = new Vector3(x, y, z);
        return t.gameObject;
    }

    static BuildSocket Socket(GameObject ship, PowerSystem power, string path, float x, float z)
    {
        var socket = At(ship, path, x, 0, z).AddComponent<BuildSocket>();
        socket.Size = SocketSize.Large;
        power.ConnectPropagator(socket.PowerProp = socket.gameObject.AddComponent<PowerPropagator>());
        return socket;
    }

    static BoxCollider Box(GameObject ship, string path, float x, float y, float z, float width, float height, float depth)
    {
        var box = At(ship, path, x, y, z).AddComponent<BoxCollider>();
        box.gameObject.layer = WalkingLayer;
        box.size = new Vector3(width, height, depth);
        return box;
    }

    static Room Room(GameObject ship, string path, float x, float z, float size, bool inSpace)
    {
        var room = At(ship, path, x, 1.9f, z).AddComponent<Room>();
        room.Size = Vector3.one * size;
        room.InSpace = inSpace;
        return room;
    }

    // A hallway wall in a cell's own space, at z -2: 7 by 3 squares of two triangles each.
    static Mesh Wall()
    {
        var vertices = new Vector3[32];
        var triangles = new List<int>();
        for (int c = 0; c < 8; c++)
            for (int r = 0; r < 4; r++)
            {
                vertices[c * 4 + r] = new Vector3(c - 3.5f, r + 0.25f, -2);
                int v = c * 4 + r;
                if (c < 7 && r < 3)
                    triangles.AddRange(new[] { v, v + 1, v + 5, v, v + 5, v + 4 });
            }
        var mesh = new Mesh { name = "Hallway wall", vertices = vertices };
        mesh.SetTriangles(triangles.ToArray(), 0);
        return mesh;
    }
}

public static class Program
{
    public static void Main()
    {
        Host.LoadPlugin();
        foreach (var mod in Host.VoidPlugins())
            Console.WriteLine($"VoidManager: {mod.GetType().Name}, {mod.MPType}, by {mod.Author}: {mod.Description}");

        var striker = CustomObjectPool.Instantiate(Host.BuildStriker());
        var sockets = striker.GetComponent<BuildSocketController>().Sockets;
        Console.WriteLine($"{striker.name}: sockets {string.Join(", ", sockets.Select(s => s.Index))}");
        foreach (var socket in sockets.Skip(7))
            Console.WriteLine($"{socket.name}: slot {socket.Index} at {socket.transform.position} under {socket.transform.parent.name}, " +
                $"{socket.BuildSocketNeighbors.Count} neighbour(s), power {socket.PowerProp.ConnectedToSystem.name}");
        Console.WriteLine($"Defects left: {string.Join(", ", striker.GetComponent<DefectSystem>().AvailableDefects.Select(d => d.name))} in the DefectSystem, " +
            $"{string.Join(", ", Host.Clusters(striker).SelectMany(c => c.Defects).Select(d => d.name))} in the clusters");

        var other = CustomObjectPool.Instantiate(Host.BuildOtherShip());
        Console.WriteLine($"{other.name}: {other.GetComponent<BuildSocketController>().Sockets.Count} socket(s) in its list, untouched");

        Host.BuildWalkingScene(striker);
        Host.BuildWalkingScene(other);

        var rooms = striker.GetComponent<RoomCollection>();
        foreach (var socket in sockets.Skip(7))
        {
            var point = new GameObject("RoomPoint").AddComponent<RoomPoint>();
            point.transform.position = socket.transform.position + socket.transform.rotation * new Vector3(0, 1, 0);
            Console.WriteLine($"Room at {point.transform.position} in {socket.name}: {rooms.FindRoomAtPoint(point.transform.position, 0.1f).name} by position, " +
                $"{rooms.FindRoomAtPoint(point, 0.1f).name} by RoomPoint");
        }
        var outside = striker.transform.position + new Vector3(0, 1, 30);
        Console.WriteLine($"Room at {outside} outside the new cells: {rooms.FindRoomAtPoint(outside, 0.1f).name}");
    }
}
