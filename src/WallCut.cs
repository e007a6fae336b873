/*
 * Cuts a box-shaped gap out of the ship's hallway meshes and mesh colliders. Cut places the box
 * from the slot's pose and CutCenter, then walks every MeshFilter and MeshCollider under the ship
 * whose path starts with a Plugin.CutMeshes prefix and whose bounds reach the box. Meshes that
 * can't be read on the CPU are rebuilt from their GPU buffers by ReadBack, which retries once
 * after asking for raw buffer access. CutMesh drops the triangles in the gap and gives that part a
 * new mesh, so other parts sharing the mesh keep the whole one. The result is a one-line summary,
 * with per-mesh details logged.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace StrikerExtraModules
{
    static class WallCut
    {
        /// <summary>Cuts the slot's gap out of every mesh in the ship that overlaps it.</summary>
        internal static string Cut(Transform ship, SlotDef slot, Transform at, Transform exclude) =>
            Cut(ship, slot, at.position, at.rotation, exclude);

        /// <summary>
        /// The box is centred on the gap, so half is CutSize / 2 along each of the slot's own axes.
        /// </summary>
        internal static string Cut(Transform ship, SlotDef slot, Vector3 position, Quaternion rotation, Transform exclude)
        {
            // Unit scale and the inverse map a world point into a frame where the gap sits at the
            // origin, axis-aligned. For example, with the pose at (10, 0, 0), no rotation and
            // CutCenter (0.1, 1.5, -2), the world point (10.1, 1.5, -2) maps to (0, 0, 0), and the
            // inside test becomes a per-axis comparison against half.
            var worldToBox = Matrix4x4.TRS(position + rotation * slot.CutCenter, rotation, Vector3.one).inverse;
            var half = slot.CutSize * 0.5f;

            int meshesCut = 0, trianglesRemoved = 0;
            var unreadable = new List<string>();
            // Both rendered meshes and collision meshes are gathered, inactive ones included, so a
            // wall's look and its collision are cut by the same box.
            foreach (var part in ship.GetComponentsInChildren<MeshFilter>(true).Cast<Component>()
                .Concat(ship.GetComponentsInChildren<MeshCollider>(true)))
            {
                // Everything under exclude is left whole. Null excludes nothing.
                if (exclude != null && part.transform.IsChildOf(exclude))
                    continue;

                string path = ExtraSlots.PathFrom(ship, part.transform);
                // Paths are relative to the ship, so a part is cut only when it lies under one of
                // the listed hallway prefixes.
                if (!Plugin.CutMeshes.Any(p => path.StartsWith(p)))
                    continue;

                var original = MeshOf(part);
                if (original == null)
                    continue;

                // Works inside the mesh's own space - the part's local space, whatever its transform is.
                var meshToBox = worldToBox * part.transform.localToWorldMatrix;
                // A cheap test against the bounds that skips the per-triangle work for meshes
                // clearly away from the gap.
                if (!Overlaps(original.bounds, meshToBox, half))
                    continue;

                // A GPU read-back yields a new mesh. CutMesh either reuses it as the cut result or
                // destroys it.
                var readable = original.isReadable ? original : ReadBack(original, path, true);
                if (readable == null)
                {
                    unreadable.Add(path);
                    continue;
                }

                // Zero means the part keeps its mesh unchanged and isn't counted.
                int removed = CutMesh(part, original, readable, meshToBox, half, slot.WholeTriangles);
                if (removed > 0)
                {
                    meshesCut++;
                    trianglesRemoved += removed;
                    Plugin.Log.LogInfo($"Wall cut: {removed} triangles out of {path} ({(part is MeshCollider ? "collider" : "mesh")})");
                }
            }

            string result = $"wall cut: {trianglesRemoved} triangles from {meshesCut} mesh(es)";
            // Unreadable meshes are listed in both the returned line and a warning, because they
            // stay uncut.
            if (unreadable.Count > 0)
            {
                result += $", {unreadable.Count} mesh(es) can't be read: {string.Join("; ", unreadable)}";
                Plugin.Log.LogWarning("Wall cut: these meshes aren't readable, so they can't be cut: " + string.Join("; ", unreadable));
            }
            return result;
        }

        static Mesh MeshOf(Component part)
        {
            if (part is MeshFilter filter) return filter.sharedMesh;
            if (part is MeshCollider collider) return collider.sharedMesh;
            return null;
        }

        static void SetMesh(Component part, Mesh mesh)
        {
            if (part is MeshFilter filter) filter.sharedMesh = mesh;
            else if (part is MeshCollider collider) collider.sharedMesh = mesh;
        }

        /// <summary>
        /// Rebuilds a mesh from the GPU. The fallback for the meshes that can't be read from
        /// main memory.
        /// </summary>
        static Mesh ReadBack(Mesh mesh, string path, bool retry)
        {
            var result = ReadBack(mesh, path);

            // If the read above comes back empty, ask for raw buffer access and try again.
            if (result == null && retry && (mesh.vertexBufferTarget & GraphicsBuffer.Target.Raw) == 0)
            {
                try
                {
                    mesh.vertexBufferTarget |= GraphicsBuffer.Target.Raw;
                    mesh.indexBufferTarget |= GraphicsBuffer.Target.Raw;
                    result = ReadBack(mesh, path);
                }
                catch (System.Exception e) { Fail(path, "raw buffer access: " + e.Message); }
            }

            if (result != null)
                Plugin.Log.LogInfo($"Wall cut: read {path} back from the GPU ({result.vertexCount} vertices)");
            return result;
        }

        static Mesh ReadBack(Mesh mesh, string path)
        {
            Mesh copy = null;
            try
            {
                // The index format is copied so that meshes with 32-bit indices keep them.
                copy = new Mesh { name = mesh.name, indexFormat = mesh.indexFormat };
                // Copying the vertex layout lets the raw bytes of each stream land in a buffer of
                // identical shape.
                copy.SetVertexBufferParams(mesh.vertexCount, mesh.GetVertexAttributes());
                for (int s = 0; s < mesh.vertexBufferCount; s++)
                {
                    using (var buffer = mesh.GetVertexBuffer(s))
                    {
                        if (buffer == null) { Object.Destroy(copy); return Fail(path, $"no vertex buffer {s}"); }
                        // The size is the whole stream in bytes: element count times stride.
                        var data = new byte[buffer.count * buffer.stride];
                        buffer.GetData(data);
                        // Bounds are assigned from the source further down, so they aren't
                        // recalculated here.
                        copy.SetVertexBufferData(data, 0, 0, data.Length, s,
                            MeshUpdateFlags.DontRecalculateBounds | MeshUpdateFlags.DontNotifyMeshUsers | MeshUpdateFlags.DontValidateIndices);
                    }
                }
                using (var buffer = mesh.GetIndexBuffer())
                {
                    if (buffer == null) { Object.Destroy(copy); return Fail(path, "no index buffer"); }
                    copy.SetIndexBufferParams(buffer.count, mesh.indexFormat);
                    // The array's element type has to match the index width for GetData to read
                    // the buffer correctly.
                    if (mesh.indexFormat == IndexFormat.UInt16)
                    {
                        var indices = new ushort[buffer.count];
                        buffer.GetData(indices);
                        copy.SetIndexBufferData(indices, 0, 0, indices.Length, MeshUpdateFlags.DontRecalculateBounds | MeshUpdateFlags.DontNotifyMeshUsers | MeshUpdateFlags.DontValidateIndices);
                    }
                    else
                    {
                        var indices = new int[buffer.count];
                        buffer.GetData(indices);
                        copy.SetIndexBufferData(indices, 0, 0, indices.Length, MeshUpdateFlags.DontRecalculateBounds | MeshUpdateFlags.DontNotifyMeshUsers | MeshUpdateFlags.DontValidateIndices);
                    }
                }
                // Submesh descriptors are copied so that GetTriangles per submesh sees the same
                // index ranges as the source.
                copy.subMeshCount = mesh.subMeshCount;
                for (int s = 0; s < mesh.subMeshCount; s++)
                    copy.SetSubMesh(s, mesh.GetSubMesh(s), MeshUpdateFlags.DontRecalculateBounds | MeshUpdateFlags.DontNotifyMeshUsers | MeshUpdateFlags.DontValidateIndices);
                copy.bounds = mesh.bounds;

                // Vertices that are all zero count as a failed read. A mesh with no vertices also
                // lands here, since All is true on an empty array.
                if (copy.vertices.All(v => v == Vector3.zero))
                {
                    Object.Destroy(copy);
                    return Fail(path, "the vertex data read back empty");
                }
                return copy;
            }
            catch (System.Exception e)
            {
                // A partly built copy is destroyed so a failure leaves nothing behind.
                if (copy != null) Object.Destroy(copy);
                return Fail(path, e.Message);
            }
        }

        /// <summary>
        /// Returns null so callers can write return Fail(...) from a method that returns a Mesh.
        /// </summary>
        static Mesh Fail(string path, string why)
        {
            Plugin.Log.LogWarning($"Wall cut: couldn't read {path} back from the GPU ({why})");
            return null;
        }

        /// <summary>
        /// Takes out the triangles that are inside the gap, and gives the part a copy
        /// that is missing them. The original mesh is never changed.
        /// </summary>
        static int CutMesh(Component part, Mesh mesh, Mesh readable, Matrix4x4 meshToBox, Vector3 half, bool whole)
        {
            var vertices = readable.vertices;
            var kept = new List<int[]>();
            int removed = 0;

            // One kept list per submesh, in order, so kept[s] is later written back to submesh s.
            for (int s = 0; s < readable.subMeshCount; s++)
            {
                var triangles = readable.GetTriangles(s);
                var keep = new List<int>(triangles.Length);
                // The i + 2 bound stops before a trailing group of fewer than three indices.
                for (int i = 0; i + 2 < triangles.Length; i += 3)
                {
                    var a = vertices[triangles[i]];
                    var b = vertices[triangles[i + 1]];
                    var c = vertices[triangles[i + 2]];
                    // Either all three corners must be inside the gap, or just the centre.
                    bool inGap = whole
                        ? Inside(meshToBox.MultiplyPoint3x4(a), half) && Inside(meshToBox.MultiplyPoint3x4(b), half) && Inside(meshToBox.MultiplyPoint3x4(c), half)
                        : Inside(meshToBox.MultiplyPoint3x4((a + b + c) / 3f), half);
                    // With half (1, 1, 1) and corners (0, 0, 0), (0, 0.5, 0), (2, 0, 0), the
                    // centre is about (0.67, 0.17, 0), which is inside, so the centre test removes
                    // the triangle. The all-corners test keeps it, because (2, 0, 0) lies outside
                    // on x.
                    if (inGap) { removed++; continue; }
                    keep.Add(triangles[i]); keep.Add(triangles[i + 1]); keep.Add(triangles[i + 2]);
                }
                kept.Add(keep.ToArray());
            }

            // Nothing was cut, so an unused read-back copy is destroyed and the part is left
            // alone.
            if (removed == 0)
            {
                if (readable != mesh) Object.Destroy(readable);
                return 0;
            }

            // A read-back copy is already this part's own mesh. Otherwise the source is
            // instantiated, so its triangles never change.
            var cut = readable != mesh ? readable : Object.Instantiate(mesh);
            cut.name = mesh.name + " (extra slots cut)";
            // Only the index lists change. Vertices used solely by removed triangles stay in the
            // vertex buffer.
            for (int s = 0; s < kept.Count; s++)
                cut.SetTriangles(kept[s], s);
            // Only this component gets the cut mesh.
            SetMesh(part, cut);
            return removed;
        }

        /// <summary>
        /// The test is inclusive, so a point exactly on a face of the box counts as inside.
        /// </summary>
        static bool Inside(Vector3 p, Vector3 half) =>
            Mathf.Abs(p.x) <= half.x && Mathf.Abs(p.y) <= half.y && Mathf.Abs(p.z) <= half.z;

        /// <summary>Whether the mesh's bounds, taken into the gap's space, touch it at all.</summary>
        static bool Overlaps(Bounds bounds, Matrix4x4 meshToBox, Vector3 half)
        {
            // The eight corners of the bounds are taken into box space, and the box around them is
            // compared with the gap. The test errs towards overlap, since that enclosing box can
            // touch the gap when the mesh doesn't.
            var min = Vector3.positiveInfinity;
            var max = Vector3.negativeInfinity;
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i pick the sign on x, y and z. For example, i = 5 gives (+,
                // -, +).
                var corner = bounds.center + Vector3.Scale(bounds.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                var p = meshToBox.MultiplyPoint3x4(corner);
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }
            // Each axis is an inclusive interval test, and all three must overlap.
            return min.x <= half.x && max.x >= -half.x && min.y <= half.y && max.y >= -half.y && min.z <= half.z && max.z >= -half.z;
        }
    }
}
