// Stand-in for the game's own classes that the plug-in uses: not the game, only what the plug-in
// calls, in the namespaces it imports, doing that work on the stand-in engine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using CG.Ship.Hull;
using Gameplay.Defects;
using Gameplay.Power;
using UnityEngine;
using VC.Common.PlayerShip;

namespace CG
{
    // Hands out copies of prefabs.
    public static class CustomObjectPool
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject Instantiate(GameObject prefab) => UnityEngine.Object.Instantiate(prefab, null);
    }

    // What a spawned space object was cloned from; its ContainerGuid says which kind of ship it is.
    public class AbstractCloneStarObject : MonoBehaviour
    {
        public Guid ContainerGuid;
    }
}

namespace CG.Ship.Hull
{
    public class BuildSocketController : MonoBehaviour
    {
        public List<BuildSocket> Sockets = new List<BuildSocket>();
    }

    public enum SocketSize
    {
        Large,
    }

    // A place on the ship that a module can be built in.
    public class BuildSocket : MonoBehaviour
    {
        public int Index;
        public SocketSize Size;
        public List<BuildSocket> BuildSocketNeighbors = new List<BuildSocket>();
        // Hidden while a module stands in the socket.
        public GameObject[] DisableWhenOccupied = new GameObject[0];
        public Collider[] ConnectedColliders = new Collider[0];
        public PowerPropagator PowerProp;
    }
}

namespace CG.Ship.Modules
{
    // Marks a module's own parts.
    public class CellModule : MonoBehaviour { }
}

namespace CG.Game.SpaceObjects.Controllers
{
    public class SpaceObjectDefectController : MonoBehaviour
    {
        List<DefectCluster> defectClusters = new List<DefectCluster>();

        [Serializable]
        public class DefectCluster
        {
            public List<Defect> Defects = new List<Defect>();
        }
    }
}

namespace Gameplay.Power
{
    // Carries power from the system it is joined to.
    public class PowerPropagator : MonoBehaviour
    {
        public PowerSystem ConnectedToSystem;
    }

    public class PowerSystem : MonoBehaviour
    {
        public List<PowerPropagator> Propagators = new List<PowerPropagator>();

        public void ConnectPropagator(PowerPropagator propagator)
        {
            Propagators.Add(propagator);
            propagator.ConnectedToSystem = this;
        }
    }
}

namespace Gameplay.DataTables
{
    // The game's loaded table of each kind.
    public static class DataTable<T>
    {
        public static T Instance;
    }

    public class OrbitObjectRuntimeVisualsTable
    {
        // Each ship's ContainerGuid with its type.
        public readonly Dictionary<Guid, PlayerShipType> ShipTypes = new Dictionary<Guid, PlayerShipType>();

        public bool TryGetShipType(Guid guid, out PlayerShipType type) => ShipTypes.TryGetValue(guid, out type);
    }
}

namespace VC.Common.PlayerShip
{
    public enum PlayerShipType
    {
        Striker1,
        Frigate1,
    }
}

namespace Gameplay.Defects
{
    // Something on the ship that can break.
    public class Defect : MonoBehaviour { }

    public class DefectSystem : MonoBehaviour
    {
        public List<Defect> AvailableDefects = new List<Defect>();
    }
}

namespace Gameplay.SpacePlatforms
{
    // A ship that moves, with a walking scene of its own for those aboard.
    public class MovingSpacePlatform : MonoBehaviour
    {
        PhysicsScene physicsScene;

        public Dictionary<Collider, Collider> PassiveColliders { get; private set; } = new Dictionary<Collider, Collider>();
        // Colliders on moving parts; nothing moves on its own here.
        public Dictionary<Collider, Collider> ActiveColliders { get; private set; } = new Dictionary<Collider, Collider>();

        // Builds the walking scene: a copy of each active, enabled, solid collider of the ship,
        // placed in the ship root's space.
        [MethodImpl(MethodImplOptions.NoInlining)]
        void SetUpSimulationScene()
        {
            var root = transform.root;
            var scene = new GameObject("Walking scene");
            PassiveColliders = new Dictionary<Collider, Collider>();
            ActiveColliders = new Dictionary<Collider, Collider>();
            foreach (var collider in root.GetComponentsInChildren<Collider>(false).Where(c => c.enabled && !c.isTrigger))
            {
                var copy = new GameObject(collider.name) { layer = collider.gameObject.layer };
                copy.transform.SetParent(scene.transform, false);
                copy.transform.SetPositionAndRotation(root.InverseTransformPoint(collider.transform.position), Quaternion.Inverse(root.rotation) * collider.transform.rotation);
                copy.transform.localScale = collider.transform.lossyScale;
                PassiveColliders[collider] = UnityEngine.Object.CopyTo(collider, copy);
            }
            physicsScene = new PhysicsScene(PassiveColliders.Values.ToList());
        }
    }
}

namespace Gameplay.Atmosphere
{
    public class RoomCollection : MonoBehaviour
    {
        public List<Room> Rooms = new List<Room>();

        // The first room whose box holds the point, within the radius.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Room FindRoomAtPoint(Vector3 position, float searchRadius) =>
            Rooms.FirstOrDefault(room => room.Holds(position, searchRadius));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Room FindRoomAtPoint(RoomPoint roomPoint, float searchRadius) =>
            Rooms.FirstOrDefault(room => room.Holds(roomPoint.transform.position, searchRadius));
    }

    // A room: a box of the given size around its own place.
    public class Room : MonoBehaviour
    {
        public bool InSpace;
        public Vector3 Size;

        internal bool Holds(Vector3 point, float radius)
        {
            var local = transform.InverseTransformPoint(point);
            for (int i = 0; i < 3; i++)
                if (Mathf.Abs(local[i]) > Size[i] / 2 + radius)
                    return false;
            return true;
        }
    }

    // A point whose room is looked up.
    public class RoomPoint : MonoBehaviour { }
}
