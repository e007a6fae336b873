using HarmonyLib;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using VC.Common.PlayerShip;
using Gameplay.DataTables;
using CG;
using CG.Ship.Hull;
using CG.Game.SpaceObjects.Controllers;
using Gameplay.Atmosphere;
using Gameplay.Defects;

namespace StrikerExtraModules
{
	// An object came out of the pool: if it carries a build socket controller, the extra slots are added to it.
	[HarmonyPatch(typeof(CustomObjectPool), nameof(CustomObjectPool.Instantiate))]
	internal static class ShipSpawnPatch
	{
		static void Postfix(GameObject __result)
		{
			// only objects with a build socket controller can be a ship
			if (__result == null || __result.GetComponent<BuildSocketController>() == null)
				return;
			try
			{
				ExtraSlots.AddTo(__result);
			}
			catch (System.Exception e)
			{
				Plugin.Log.LogError($"Adding the extra slots failed: {e}");
			}
		}
	}

	internal static class ExtraCells
	{
		static readonly Vector3 Half = new Vector3(2.1f, 2.4f, 1.95f);
		static readonly Vector3 Middle = new Vector3(0f, 1.9f, 0f);

		// each copied cell with the cell it was copied from
		static readonly List<(Transform Copy, Transform Cell)> Cells = new List<(Transform, Transform)>();

		// put a Copy/Cell pair into the list, clearing any pairs whose objects are gone
		internal static void Add(Transform copy, Transform source)
		{
			// Pairs whose objects were destroyed, such as from a ship that has been despawned, are
			// dropped here, so the list never grows with each spawn.
			Cells.RemoveAll(c => c.Copy == null || c.Cell == null);
			Cells.Add((copy, source));
		}

		// the matching position in the source cell for a position inside a copied cell, or the same position otherwise
		internal static bool TryMap(Vector3 position, out Vector3 mapped)
		{
			// The first pair whose box holds the point wins, so overlapping copies resolve in the
			// order they were added.
			foreach (var entry in Cells)
			{
				var copy = entry.Copy;
				var cell = entry.Cell;
				if (copy == null || cell == null)
					continue;
				// The point is turned into the copy's own frame, so a copy at any turn maps
				// correctly.
				var local = Quaternion.Inverse(copy.rotation) * (position - copy.position);
				// The test box is centered 1.9 up from the copy's origin, so a point at floor
				// level (local y 0) is still inside as long as Half.y is 2.4.
				var offset = local - Middle;
				if (Mathf.Abs(offset.x) > Half.x || Mathf.Abs(offset.y) > Half.y || Mathf.Abs(offset.z) > Half.z)
					continue;
				// The same local offset is applied in the source's frame: a point 1 unit right of
				// the copy's origin maps to 1 unit right of the source's origin.
				mapped = cell.position + cell.rotation * local;
				return true;
			}
			mapped = position;
			return false;
		}
	}

	internal static class ExtraSlots
	{
		internal const float SlotSize = 4f;
		const int WalkingLayer = 27;

		// whether this object is the Striker
		internal static bool IsStriker(GameObject ship)
		{
			var copy = ship.GetComponent<CG.AbstractCloneStarObject>();
			var table = DataTable<OrbitObjectRuntimeVisualsTable>.Instance;
			PlayerShipType type;
			return copy != null && table != null && table.TryGetShipType(copy.ContainerGuid, out type) && type == PlayerShipType.Striker1;
		}

		// puts the extra slots in, if this is the Striker
		internal static void AddTo(GameObject ship)
		{
			if (!IsStriker(ship))
				return;
			var controller = ship.GetComponent<BuildSocketController>();
			// Indices are renumbered from 0 in child order, so the configured SourceSocket numbers
			// refer to that order.
			if (controller.Sockets == null || controller.Sockets.Count == 0) // the pool clone doesn't get its socket list filled in, so it is found in its children
			{
				var found = ship.GetComponentsInChildren<BuildSocket>(true);
				controller.Sockets = new List<BuildSocket>(found);
				for (int i = 0; i < found.Length; i++)
					found[i].Index = i;
			}
			// This is taken before the loop, so a slot can only copy one of the ship's own sockets
			// and never an extra socket added earlier in the loop.
			var sourceCount = controller.Sockets.Count;
			for (int i = 0; i < Plugin.Slots.Length; i++)
			{
				var slot = Plugin.Slots[i];
				if (slot.SourceSocket >= sourceCount)
				{
					Plugin.Log.LogWarning($"Extra slot {i + 1}: source slot {slot.SourceSocket} doesn't exist (the Striker has {sourceCount})");
					continue;
				}
				var source = controller.Sockets[slot.SourceSocket];
				Transform workshop;
				var socket = AddSlot(controller, source, slot, i + 1, out workshop);
				ConnectPower(socket, i + 1);
				// Registered before walls are cut or cleared, so room lookups inside the copy
				// already resolve to the source.
				ExtraCells.Add(socket.transform, source.transform);
				Remove(ship.transform, slot.Remove, i + 1);
				if (workshop != socket.transform) // only a copied workshop needs floor and walls
					GiveFloorAndWalls(ship.transform, source, socket, workshop, i + 1);
				// The cut string is only for the log line below.
				var cut = WallCut.Cut(ship.transform, slot, socket.transform, workshop);
				cut += ", " + ClearCell(ship.transform, socket.transform, workshop, i + 1);
				Plugin.Log.LogInfo($"Extra slot {i + 1}: added as slot {socket.Index} ({socket.Size}), copied from slot {slot.SourceSocket} " +
					$"({(workshop != socket.transform ? "with its workshop " + workshop.name : "slot only")}), {cut}");
			}
		}

		// the socket's parent if the socket is in a room of its own, null otherwise
		internal static Transform OwnWorkshop(BuildSocket socket)
		{
			var group = socket.transform.parent;
			// The parent counts as the socket's own room only when it is not the controller itself
			// and holds exactly one socket; otherwise copying it would duplicate other sockets.
			if (group != null && group.GetComponent<BuildSocketController>() == null && group.GetComponentsInChildren<BuildSocket>(true).Length == 1)
				return group;
			return null;
		}

		// the place and turn a copy of the source's socket should be put at
		internal static void TargetPose(BuildSocket source, SlotDef slot, out Vector3 position, out Quaternion rotation)
		{
			position = source.transform.position + source.transform.rotation * slot.Offset;
			rotation = source.transform.rotation;
		}

		// ';'-separated scene paths from a config box
		internal static List<string> Paths(string value) =>
			(value ?? "").Split(new[] {';'}, System.StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).Where(p => p.Length > 0).ToList();

		// copies the source's socket (or its whole room), puts it at the slot's place and registers it with the ship's build controller
		static BuildSocket AddSlot(BuildSocketController controller, BuildSocket source, SlotDef slot, int number, out Transform copied)
		{
			TargetPose(source, slot, out var position, out var rotation);
			var workshop = OwnWorkshop(source);
			BuildSocket copy;
			if (workshop != null)
			{
				// a copy of the whole room
				var offset = rotation * Quaternion.Inverse(source.transform.rotation);
				copied = GameObject.Instantiate(workshop.gameObject, workshop.parent).transform;
				copied.SetPositionAndRotation(position + offset * (workshop.position - source.transform.position), offset * workshop.rotation);
				copied.localScale = workshop.localScale;
				copied.name = $"{workshop.name} (Extra {number})";
				copy = copied.GetComponentInChildren<BuildSocket>(true);
			}
			else
			{
				// no room of its own, only the socket part is copied
				copy = GameObject.Instantiate(source, source.transform.parent);
				copy.transform.SetPositionAndRotation(position, rotation);
				copy.transform.localScale = source.transform.localScale;
				copied = copy.transform;
			}
			copy.name = $"{source.name} (Extra {number})";
			// The new index equals the list count before the Add below, so it matches the socket's
			// position in the list.
			copy.Index = controller.Sockets.Count;
			// The copy starts without neighbours, so it is not linked to the source's neighbours.
			copy.BuildSocketNeighbors = new List<BuildSocket>();
			copy.DisableWhenOccupied = KeepOwn(copied, copy.DisableWhenOccupied, "DisableWhenOccupied", number);
			copy.ConnectedColliders = KeepOwn(copied, copy.ConnectedColliders, "ConnectedColliders", number);
			controller.Sockets.Add(copy);
			return copy;
		}

		// joins the copied slot's power propagator to the power system it points at
		static void ConnectPower(BuildSocket copy, int number)
		{
			var propagator = copy.PowerProp;
			var system = propagator != null ? propagator.ConnectedToSystem : null;
			if (system == null)
			{
				Plugin.Log.LogWarning($"Extra slot {number}: the slot has no power system to join");
				return;
			}
			// The check keeps a propagator that is already linked from being connected to the
			// system twice.
			if (!system.Propagators.Contains(propagator))
				system.ConnectPropagator(propagator);
			Plugin.Log.LogInfo($"Extra slot {number}: joined power system {system.name} ({system.Propagators.Count} links)");
		}

		// switches on the copied room's inactive colliders and copies the walking colliders around the source cell into it
		static void GiveFloorAndWalls(Transform ship, BuildSocket source, BuildSocket copy, Transform copied, int number)
		{
			var added = new List<string>();
			foreach (var collider in copied.GetComponentsInChildren<Collider>(true))
			{
				// Only hidden, solid colliders outside any socket are switched on and moved to the
				// walking layer; colliders under the copied socket keep their own state.
				if (!collider.isTrigger && !collider.gameObject.activeSelf && collider.GetComponentInParent<BuildSocket>(true) == null)
				{
					collider.gameObject.SetActive(true);
					collider.gameObject.layer = WalkingLayer;
					added.Add(collider.name);
				}
			}
			var shipWorkshop = OwnWorkshop(source);
			var frame = source.transform;
			var otherFrame = copy.transform;
			var rotation = otherFrame.rotation * Quaternion.Inverse(frame.rotation);
			// The source cell's frame, raised by 1.6, is used with a reach of 2 on each axis, so
			// only colliders centered within about one cell around the source are copied.
			var toCell = Matrix4x4.TRS(frame.position + frame.rotation * new Vector3(0, 1.6f, 0), frame.rotation, Vector3.one).inverse;
			var reach = new Vector3(2f, 2f, 2f);
			foreach (var collider in ship.GetComponentsInChildren<Collider>(true))
			{
				if (collider.isTrigger || !collider.enabled || !ActiveUnder(ship, collider.transform) || collider.gameObject.layer != WalkingLayer)
					continue;
				if (shipWorkshop != null && collider.transform.IsChildOf(shipWorkshop))
					continue; // the source's own workshop was copied whole already
				if (collider.transform.IsChildOf(copied) || collider.GetComponentInParent<BuildSocket>(true) != null || collider.GetComponentInParent<CG.Ship.Modules.CellModule>(true) != null)
					continue; // the copied room's own parts, the sockets' and the modules' own colliders
				if (!WorldBox(collider, out var min, out var max))
					continue;
				var size = max - min;
				// A side over 7 units is larger than one cell of SlotSize 4 plus its walls, so
				// such colliders are taken to be shared hull pieces.
				if (size.x > 7f || size.y > 7f || size.z > 7f)
					continue; // too big to be a floor or a wall of one room
				var middle = toCell.MultiplyPoint3x4((min + max) * 0.5f);
				if (Mathf.Abs(middle.x) > reach.x || Mathf.Abs(middle.y) > reach.y || Mathf.Abs(middle.z) > reach.z)
					continue; // belongs to a room further out
				var floor = new GameObject($"{collider.name} (Extra {number})") { layer = WalkingLayer };
				floor.transform.SetParent(copied, false);
				floor.transform.SetPositionAndRotation(otherFrame.position + rotation * (collider.transform.position - frame.position), rotation * collider.transform.rotation);
				// Dividing by the room's lossy scale keeps the copy at the same world size as the
				// original collider, because the new object is parented under the room.
				floor.transform.localScale = Vector3.Scale(collider.transform.lossyScale, new Vector3(1f / copied.lossyScale.x, 1f / copied.lossyScale.y, 1f / copied.lossyScale.z));
				CopyShape(collider, floor);
				added.Add(PathFrom(ship, collider.transform));
			}
			Plugin.Log.LogInfo($"Extra slot {number}: floor and walls: {(added.Count > 0 ? string.Join("; ", added) : "none found")}");
		}

		// whether every object from this one up to the ship is active
		static bool ActiveUnder(Transform ship, Transform t)
		{
			for (var c = t; c != null && c != ship; c = c.parent)
			{
				if (!c.gameObject.activeSelf)
					return false;
			}
			return true;
		}

		// adds a collider of the same kind and shape as the given one
		static void CopyShape(Collider source, GameObject to)
		{
			switch (source)
			{
				case BoxCollider box:
				{
					var copy = to.AddComponent<BoxCollider>();
					copy.center = box.center;
					copy.size = box.size;
					copy.sharedMaterial = box.sharedMaterial;
					break;
				}
				case MeshCollider mesh:
				{
					var copy = to.AddComponent<MeshCollider>();
					copy.sharedMesh = mesh.sharedMesh;
					copy.convex = mesh.convex;
					copy.sharedMaterial = mesh.sharedMaterial;
					break;
				}
				case SphereCollider sphere:
				{
					var copy = to.AddComponent<SphereCollider>();
					copy.center = sphere.center;
					copy.radius = sphere.radius;
					copy.sharedMaterial = sphere.sharedMaterial;
					break;
				}
				case CapsuleCollider capsule:
				{
					var copy = to.AddComponent<CapsuleCollider>();
					copy.center = capsule.center;
					copy.radius = capsule.radius;
					copy.height = capsule.height;
					copy.direction = capsule.direction;
					copy.sharedMaterial = capsule.sharedMaterial;
					break;
				}
			}
		}

		// only the entries that point below the copied transform, the rest belong to the source slot itself and would be wrong in the copy
		static T[] KeepOwn<T>(Transform root, T[] items, string field, int number) where T : Component
		{
			// Components are checked through their GameObjects, so entries that fall outside the
			// copy are dropped and null entries are removed.
			var kept = KeepOwn(root, items?.Select(c => c != null ? c.gameObject : null).ToArray(), field, number);
			// Each kept entry stays the component it was, so two on one object are both kept.
			return kept == null ? null : items.Where(c => c != null && kept.Contains(c.gameObject)).ToArray();
		}
		static GameObject[] KeepOwn(Transform root, GameObject[] items, string field, int number)
		{
			if (items == null)
				return null;
			var kept = new List<GameObject>();
			foreach (var item in items)
			{
				if (item != null && item.transform.IsChildOf(root))
					kept.Add(item);
				else if (item != null)
					Plugin.Log.LogInfo($"Extra slot {number}: {field} entry \"{item.name}\" belongs to the source slot, left out");
			}
			return kept.ToArray();
		}

		// turns off the objects at the given paths, or, where they hold defects, takes those out of the ship's defect lists and destroys them
		static void Remove(Transform ship, string[] paths, int number)
		{
			foreach (var path in paths)
			{
				var target = ship.Find(path);
				if (target == null)
				{
					Plugin.Log.LogWarning($"Extra slot {number}: nothing to hide at \"{path}\"");
					continue;
				}
				// Defects are taken out of every defect list before their object is destroyed, so
				// no system keeps a reference to a destroyed defect.
				var defects = target.GetComponentsInChildren<Defect>(true);
				if (defects.Length == 0)
				{
					target.gameObject.SetActive(false);
					Plugin.Log.LogInfo($"Extra slot {number}: turned off \"{path}\"");
					continue;
				}
				foreach (var defectSystem in ship.GetComponentsInChildren<DefectSystem>(true))
					defectSystem.AvailableDefects.RemoveAll(d => defects.Contains(d));
				foreach (var controller in ship.GetComponentsInChildren<SpaceObjectDefectController>(true))
				{
					var clusters = Traverse.Create(controller).Field("defectClusters").GetValue<List<SpaceObjectDefectController.DefectCluster>>() ?? new List<SpaceObjectDefectController.DefectCluster>();
					foreach (var cluster in clusters)
						cluster.Defects?.RemoveAll(d => defects.Contains(d));
				}
				// The object is destroyed at once rather than at frame end, so later searches in
				// this same spawn no longer find it.
				Object.DestroyImmediate(target.gameObject);
				Plugin.Log.LogInfo($"Extra slot {number}: removed {defects.Length} defect(s) at \"{path}\"");
			}
		}

		// turns off the walking colliders whose middle lies inside the new slot's cell, those that only reach in are kept
		static string ClearCell(Transform ship, Transform slot, Transform exclude, int number)
		{
			// This cell box is raised 1.8 and has a half size of 1.9 by 1.8 by 1.9, a little
			// smaller than a 4-unit slot, so walls on the cell's border are not counted as inside.
			var toCell = Matrix4x4.TRS(slot.position + slot.rotation * new Vector3(0, 1.8f, 0), slot.rotation, Vector3.one).inverse;
			var half = new Vector3(1.9f, 1.8f, 1.9f);
			var cleared = 0;
			foreach (var collider in ship.GetComponentsInChildren<Collider>(true))
			{
				if (collider.isTrigger || !collider.enabled || !ActiveUnder(ship, collider.transform) || collider.gameObject.layer != WalkingLayer)
					continue;
				if (collider.transform.IsChildOf(exclude) || collider.GetComponentInParent<BuildSocket>(true) != null || collider.GetComponentInParent<CG.Ship.Modules.CellModule>(true) != null)
					continue;
				if (!WorldBox(collider, out var min, out var max))
					continue;
				var size = max - min;
				if (size.x > 7f || size.y > 7f || size.z > 7f)
					continue; // too big to be a wall or floor of one cell
				// Colliders that don't overlap the cell at all are skipped without a log line;
				// only those that touch it are reported.
				if (!Reaches(min, max, toCell, half))
					continue;
				var path = PathFrom(ship, collider.transform);
				var middle = toCell.MultiplyPoint3x4((min + max) * 0.5f);
				var inside = Mathf.Abs(middle.x) <= half.x && Mathf.Abs(middle.y) <= half.y && Mathf.Abs(middle.z) <= half.z;
				if (inside)
				{
					collider.enabled = false;
					cleared++;
				}
				Plugin.Log.LogInfo($"Extra slot {number}: walking collider {path} (size {size.x:0.0} {size.y:0.0} {size.z:0.0}) {(inside ? "turned off, it's inside the cell" : "kept, it only reaches in")}");
			}
			return $"{cleared} collider(s) cleared from the cell";
		}

		// a collider's axis-aligned box in world space, made from its eight local corners
		static bool WorldBox(Collider collider, out Vector3 min, out Vector3 max)
		{
			Vector3 center, extents;
			switch (collider)
			{
				case BoxCollider box:
					center = box.center;
					extents = box.size / 2;
					break;
				case MeshCollider mesh when mesh.sharedMesh != null:
					center = mesh.sharedMesh.bounds.center;
					extents = mesh.sharedMesh.bounds.extents;
					break;
				case SphereCollider sphere:
					center = sphere.center;
					extents = Vector3.one * sphere.radius;
					break;
				case CapsuleCollider capsule:
					center = capsule.center;
					extents = Vector3.one * capsule.radius;
					// The capsule's long axis extends to half its height, but never less than its
					// radius: a radius of 0.5 and height 0.6 gives 0.5.
					extents[capsule.direction] = Mathf.Max(capsule.radius, capsule.height / 2);
					break;
				default:
					min = max = Vector3.zero;
					return false;
			}
			min = Vector3.positiveInfinity;
			max = Vector3.negativeInfinity;
			for (int i = 0; i < 8; i++) // the collider's own eight corners, in world space
			{
				// Bits 0, 1 and 2 of i pick the minus or plus side on x, y and z, so 0 through 7
				// cover every corner.
				var local = center + Vector3.Scale(extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
				var world = collider.transform.TransformPoint(local);
				min = Vector3.Min(min, world);
				max = Vector3.Max(max, world);
			}
			return true;
		}

		// whether a world box, turned into the cell's space, overlaps the cell's box of the given half size
		static bool Reaches(Vector3 min, Vector3 max, Matrix4x4 toCell, Vector3 half)
		{
			var cellMin = Vector3.positiveInfinity;
			var cellMax = Vector3.negativeInfinity;
			for (int i = 0; i < 8; i++)
			{
				// The world box's corners are turned into cell space and boxed again, so a cell
				// that is turned still gets a conservative overlap test.
				var local = toCell.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z));
				cellMin = Vector3.Min(cellMin, local);
				cellMax = Vector3.Max(cellMax, local);
			}
			return cellMin.x <= half.x && cellMax.x >= -half.x && cellMin.y <= half.y && cellMax.y >= -half.y && cellMin.z <= half.z && cellMax.z >= -half.z;
		}

		// a transform's path of names from the given root
		internal static string PathFrom(Transform root, Transform t)
		{
			var parts = new List<string>();
			for (var c = t; c != null && c != root; c = c.parent)
				parts.Add(c.name);
			parts.Reverse();
			return string.Join("/", parts);
		}
	}

	// a room lookup inside a copied cell that found nothing or open space is redone at the matching point of the source cell
	[HarmonyPatch]
	internal static class RoomLookupPatch
	{
		static readonly System.Func<RoomCollection, Vector3, float, Room> FindAt = AccessTools.MethodDelegate<System.Func<RoomCollection, Vector3, float, Room>>(
			AccessTools.Method(typeof(RoomCollection), nameof(RoomCollection.FindRoomAtPoint), new[] { typeof(Vector3), typeof(float) }));

		/// <summary>
		/// Set while FindAt runs, because the inner call goes through this same postfix; the flag
		/// stops it from remapping again and recursing.
		/// </summary>
		static bool looking;

		[HarmonyPatch(typeof(RoomCollection), nameof(RoomCollection.FindRoomAtPoint), new[] { typeof(Vector3), typeof(float) })]
		[HarmonyPostfix]
		static void Postfix(RoomCollection __instance, Vector3 position, float searchRadius, ref Room __result) =>
			Remap(__instance, position, searchRadius, ref __result);

		[HarmonyPatch(typeof(RoomCollection), nameof(RoomCollection.FindRoomAtPoint), new[] { typeof(RoomPoint), typeof(float) })]
		[HarmonyPostfix]
		static void AtPoint(RoomCollection __instance, RoomPoint roomPoint, float searchRadius, ref Room __result)
		{
			// A null RoomPoint has no position to map, so the result is left as it is.
			if (roomPoint != null)
				Remap(__instance, roomPoint.transform.position, searchRadius, ref __result);
		}

		static void Remap(RoomCollection collection, Vector3 position, float radius, ref Room result)
		{
			// Nothing changes when the original lookup already found a room that is not in space,
			// or when the point lies outside every copy.
			if (looking || (result != null && !result.InSpace) || !ExtraCells.TryMap(position, out var mapped))
				return;
			looking = true;
			try
			{
				var home = FindAt(collection, mapped, radius);
				// A space or null result at the source point is discarded, so the original result
				// stays.
				if (home != null && !home.InSpace)
					result = home;
			}
			finally
			{
				looking = false;
			}
		}
	}
}
