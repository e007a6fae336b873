using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CG.Ship.Hull;
using HarmonyLib;
using UnityEngine;

namespace StrikerExtraModules
{
    /// <summary>
    /// The game builds a walkable area, with its own colliders, every time a room is set up:
    /// when the ship is loaded, and when any part of it changes. So once the copied rooms exist,
    /// the colliders it wove into them are switched off again.
    /// </summary>
    [HarmonyPatch(typeof(Gameplay.SpacePlatforms.MovingSpacePlatform), "SetUpSimulationScene")]
    static class WalkingSceneBuiltPatch
    {
        /// <summary>
        /// Runs every time the game rebuilds the walkable scene, so the clearing runs again on each
        /// rebuild.
        /// </summary>
        static void Postfix(Gameplay.SpacePlatforms.MovingSpacePlatform __instance)
        {
            // Returns early on ships without copied sockets, and when the plugin has not started
            // yet, because the coroutine needs a MonoBehaviour to run on.
            if (!__instance.GetComponentsInChildren<BuildSocket>(true).Any(s => s.name.Contains("(Extra ")) || Plugin.Instance == null)
                return;

            // After the cells have been spawned and wired.
            Plugin.Instance.StartCoroutine(ClearLater(__instance));
        }

        /// <summary>
        /// Waits one frame and then one physics step, so the cells and their colliders exist before
        /// the query.
        /// </summary>
        static IEnumerator ClearLater(Gameplay.SpacePlatforms.MovingSpacePlatform platform)
        {
            yield return null;
            yield return new WaitForFixedUpdate();
            // The platform may be destroyed during the wait; Unity's null check catches that.
            if (platform != null)
                WalkingClear.Run(platform, true);
        }
    }

    static class WalkingClear
    {
        /// <summary>
        /// Query box centre in socket space: 1.9 up from the socket's origin.
        /// </summary>
        static readonly Vector3 Middle = new Vector3(0f, 1.9f, 0f);
        /// <summary>
        /// Half-extents, so the box is 3.2 x 3.0 x 3.6 and reaches from 0.4 to 3.4 in height.
        /// </summary>
        static readonly Vector3 Half = new Vector3(1.6f, 1.5f, 1.8f);

        /// <summary>
        /// Switches off the walking colliders that the game wove into the copied cells
        /// and leaves everything else alone. Returns a line describing what was found.
        /// </summary>
        internal static string Run(Gameplay.SpacePlatforms.MovingSpacePlatform platform, bool clear)
        {
            // Reads the game's private walking physics scene by name; if the field is missing or
            // not yet built, the scene is not valid.
            UnityEngine.PhysicsScene physics = Traverse.Create(platform).Field("physicsScene").GetValue<UnityEngine.PhysicsScene>();
            if (!physics.IsValid())
                return "the walking physics isn't set up";

            // Colliders the game itself added.
            var added = new Dictionary<Collider, Collider>();
            // Maps each walking collider (Value) back to the ship collider it was made from (Key);
            // a later pair with the same Value overwrites an earlier one.
            foreach (var pair in platform.PassiveColliders.Concat(platform.ActiveColliders))
                if (pair.Value != null)
                    added[pair.Value] = pair.Key;

            var root = platform.transform.root;
            var report = new List<string>();
            // Fixed buffer: OverlapBox fills at most 64 hits, and any more in one cell are not
            // seen.
            var found = new Collider[64];

            foreach (var socket in root.GetComponentsInChildren<BuildSocket>(true).Where(s => s.name.Contains("(Extra ")))
            {
                var copy = CopiedRoot(socket.transform);
                var pose = socket.transform;
                // The walking scene is built in the ship root's space, so the socket's world pose
                // is turned into root-local coordinates.
                Vector3 center = root.InverseTransformPoint(pose.position + pose.rotation * Middle);
                Quaternion rotation = Quaternion.Inverse(root.rotation) * pose.rotation;
                // ~0 queries every layer; trigger colliders are skipped.
                int count = physics.OverlapBox(center, Half, found, rotation, ~0, QueryTriggerInteraction.Ignore);

                int switched = 0;
                for (int i = 0; i < count; i++)
                {
                    var collider = found[i];
                    // original stays null for colliders that have no ship collider behind them;
                    // those are never switched off.
                    added.TryGetValue(collider, out var original);
                    string path = original != null ? ExtraSlots.PathFrom(root, original.transform) : collider.name + " (added by the game, no ship collider)";
                    // A collider counts as the room's own when its source sits under the copied
                    // room, under any socket, or under any cell module; these are kept.
                    bool own = original != null && (original.transform.IsChildOf(copy) || original.GetComponentInParent<BuildSocket>(true) != null || original.GetComponentInParent<CG.Ship.Modules.CellModule>(true) != null);

                    // With clear false this only reports. Colliders that are already off are not
                    // counted again.
                    bool switchOff = clear && original != null && !own && collider.enabled;
                    if (switchOff) { collider.enabled = false; switched++; }

                    Plugin.Log.LogInfo($"{socket.name}: walking collider {path} (layer {collider.gameObject.layer}, size {Size(collider)}) " +
                        (switchOff ? "turned off" : own ? "kept (the cell's own)" : !collider.enabled ? "already off" : "kept"));
                }

                // Colliders that were already off are counted in the total but not among the ones
                // turned off.
                report.Add($"{socket.name}: {count} walking collider(s) in the cell{(clear ? $", {switched} turned off" : "")}");
            }

            string result = report.Count > 0 ? string.Join("; ", report) : "no extra slots on this ship";
            Plugin.Log.LogInfo("Walking colliders: " + result);
            return result;
        }

        /// <summary>The topmost parent of the socket that carries the same copy marker in its name.</summary>
        static Transform CopiedRoot(Transform socket)
        {
            // Everything from "(Extra " to the end of the name, for example "Socket (Extra 1)"
            // gives "(Extra 1)". The caller only passes sockets that contain it, so IndexOf never
            // returns -1.
            string marker = socket.name.Substring(socket.name.IndexOf("(Extra "));
            var top = socket;
            // Climbs while the parent's name ends with the same marker, so the first unmarked
            // parent stops the climb.
            while (top.parent != null && top.parent.name.EndsWith(marker))
                top = top.parent;
            return top;
        }

        static string Size(Collider collider)
        {
            var size = collider.bounds.size;
            return $"{size.x:0.0} {size.y:0.0} {size.z:0.0}";
        }
    }
}
