// Stand-in for the Unity engine: not the engine, only what the plug-in calls, doing that work for
// real on plain objects. Math goes through System.Numerics; there is no renderer, no frames and no
// physics engine, so a mesh's GPU buffers are a plain copy of its data and a physics scene is a list
// of colliders queried by their bounds.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;
using N = System.Numerics;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public float this[int index]
        {
            // Any index other than 0 or 1 reads z here, and the setter writes z; Unity throws an
            // IndexOutOfRangeException for an index outside 0 to 2.
            get => index == 0 ? x : index == 1 ? y : z;
            set
            {
                if (index == 0) x = value;
                else if (index == 1) y = value;
                else z = value;
            }
        }

        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 positiveInfinity => one * float.PositiveInfinity;
        public static Vector3 negativeInfinity => one * float.NegativeInfinity;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        /// <summary>
        /// Each component is compared exactly here, while Unity's == counts two vectors as equal
        /// when they differ by less than a small tolerance.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object other) => other is Vector3 v && this == v;
        public override int GetHashCode() => (x, y, z).GetHashCode();
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";

        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));

        internal N.Vector3 N => new N.Vector3(x, y, z);
        internal static Vector3 From(N.Vector3 v) => new Vector3(v.X, v.Y, v.Z);
    }

    public struct Quaternion
    {
        internal readonly N.Quaternion q;

        Quaternion(N.Quaternion q) => this.q = q;

        internal static Quaternion identity => new Quaternion(N.Quaternion.Identity);

        // Turns about z, then x, then y, in degrees, as the engine does.
        public static Quaternion Euler(float x, float y, float z) =>
            new Quaternion(N.Quaternion.CreateFromYawPitchRoll(y * Deg, x * Deg, z * Deg));

        public static Quaternion Inverse(Quaternion rotation) => new Quaternion(N.Quaternion.Inverse(rotation.q));
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(a.q * b.q);
        public static Vector3 operator *(Quaternion rotation, Vector3 point) => Vector3.From(N.Vector3.Transform(point.N, rotation.q));

        const float Deg = (float)(Math.PI / 180);
    }

    // Column vectors, as in the engine: A * B applies B first. Held as System.Numerics' row-vector
    // matrix, which takes its factors the other way round.
    public struct Matrix4x4
    {
        readonly N.Matrix4x4 m;

        Matrix4x4(N.Matrix4x4 m) => this.m = m;

        public static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale) =>
            new Matrix4x4(N.Matrix4x4.CreateScale(scale.N) * N.Matrix4x4.CreateFromQuaternion(rotation.q) * N.Matrix4x4.CreateTranslation(position.N));

        public Matrix4x4 inverse => new Matrix4x4(N.Matrix4x4.Invert(m, out var result) ? result : default);

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new Matrix4x4(b.m * a.m);

        public Vector3 MultiplyPoint3x4(Vector3 point) => Vector3.From(N.Vector3.Transform(point.N, m));
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static float Max(float a, float b) => Math.Max(a, b);
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size / 2;
        }

        public Vector3 center { get; }
        public Vector3 extents { get; }
        public Vector3 size => extents * 2;

        // The box around all the points.
        internal static Bounds Around(IEnumerable<Vector3> points)
        {
            var min = Vector3.positiveInfinity;
            var max = Vector3.negativeInfinity;
            foreach (var p in points)
            {
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }
            return min.x > max.x ? default : new Bounds((min + max) / 2, max - min);
        }

        // The eight corners of this box.
        internal IEnumerable<Vector3> Corners()
        {
            var c = center;
            var e = extents;
            return Enumerable.Range(0, 8).Select(i => c + Vector3.Scale(e, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
        }

        internal bool Intersects(Bounds other)
        {
            for (int i = 0; i < 3; i++)
                if (Mathf.Abs(center[i] - other.center[i]) > extents[i] + other.extents[i])
                    return false;
            return true;
        }
    }

    public class Object
    {
        string objectName;
        bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
        static bool IsNull(Object o) => (object)o == null || o.destroyed;

        // There are no frames here, so Destroy works at once, as DestroyImmediate does.
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            obj.destroyed = true;
            // A destroyed component stays in its GameObject's list, so GetComponent and
            // GetComponentsInChildren can still return it, though it then compares equal to null;
            // Unity removes it from the object.
            if (obj is GameObject go)
            {
                go.transform.SetParent(null, false);
                foreach (var part in go.GetComponentsInChildren<Component>(true))
                    part.destroyed = part.gameObject.destroyed = true;
            }
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        // Copies the whole hierarchy under the original: every component's fields, with lists,
        // arrays and plain serializable objects copied deeply, and references into the copied
        // hierarchy pointed at their copies. Anything else, such as a mesh, is copied on its own.
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var map = new Dictionary<Object, Object>();
            var top = (original as Component)?.gameObject ?? original as GameObject;
            if (top == null)
            {
                var copy = (T)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, typeof(Object), map);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var clone = CloneTree(top, map);
            clone.name = top.name + "(Clone)";
            clone.transform.SetParent(parent, false);
            foreach (var pair in map)
                if (pair.Key is Component part && !(part is Transform))
                    CopyFields(part, pair.Value, typeof(Component), map);
            return (T)map[original];
        }

        // Adds a copy of a component, with its fields, to another object.
        internal static T CopyTo<T>(T component, GameObject to) where T : Component
        {
            var copy = to.Add((T)Activator.CreateInstance(component.GetType(), true));
            CopyFields(component, copy, typeof(Component), new Dictionary<Object, Object>());
            return copy;
        }

        static GameObject CloneTree(GameObject original, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(original.name) { layer = original.layer };
            copy.SetActive(original.activeSelf);
            copy.transform.CopyLocal(original.transform);
            map[original] = copy;
            map[original.transform] = copy.transform;
            // Clones get fresh components with their fields copied, but no Awake runs on them
            // here; Unity runs Awake on each script of an active clone as it is made.
            foreach (var part in original.components.Where(c => !(c is Transform)))
                map[part] = copy.Add((Component)Activator.CreateInstance(part.GetType(), true));
            foreach (var child in original.transform.children)
                CloneTree(child.gameObject, map).transform.SetParent(copy.transform, false);
            return copy;
        }

        static void CopyFields(object from, object to, Type upTo, Dictionary<Object, Object> map)
        {
            for (var type = from.GetType(); type != upTo; type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    field.SetValue(to, CopyValue(field.GetValue(from), map));
        }

        static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o:
                    return map.TryGetValue(o, out var copy) ? copy : o;
                case Array array:
                    var items = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++)
                        items.SetValue(CopyValue(array.GetValue(i), map), i);
                    return items;
                case IList list when list.GetType().IsGenericType:
                    var copied = (IList)Activator.CreateInstance(list.GetType());
                    foreach (var item in list)
                        copied.Add(CopyValue(item, map));
                    return copied;
            }
            var type = value?.GetType();
            // Plain serializable objects of the game's own; the runtime's own types stay shared.
            if (type == null || !type.IsClass || !type.IsSerializable || type.Assembly == typeof(object).Assembly)
                return value;
            var plain = Activator.CreateInstance(type, true);
            CopyFields(value, plain, typeof(object), map);
            return plain;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = Add(new Transform());
        }

        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }
        internal bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => activeSelf = value;

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
                return;
            found.AddRange(components.OfType<T>());
            foreach (var child in transform.children)
                child.gameObject.Collect(found, includeInactive);
        }

        // A MonoBehaviour's Awake runs as it is added, as in the engine.
        public T AddComponent<T>() where T : Component, new()
        {
            var part = Add(new T());
            // Awake runs even when the GameObject or a parent is inactive, and no OnEnable
            // follows; Unity holds Awake back until the object becomes active.
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(part, null);
            return part;
        }

        internal T Add<T>(T part) where T : Component
        {
            part.gameObject = this;
            components.Add(part);
            return part;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
                if ((includeInactive || t.gameObject.activeInHierarchy) && t.GetComponent<T>() is T found)
                    return found;
            return default;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        // No frames pass here: the coroutine runs to its end at once, each yield just steps on.
        public void StartCoroutine(IEnumerator routine)
        {
            while (routine.MoveNext())
                if (routine.Current is IEnumerator inner)
                    StartCoroutine(inner);
        }
    }

    public class WaitForFixedUpdate { }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 localPosition;
        Quaternion localRotation = Quaternion.identity;

        public Transform parent { get; private set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform root => parent == null ? this : parent.root;

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parent == null ? local : parent.localToWorldMatrix * local;
            }
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var (p, r) = (position, rotation);
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            // Only position and rotation are kept; localScale stays as it was, while Unity also
            // changes it to keep the world scale under a scaled parent.
            if (worldPositionStays)
                SetPositionAndRotation(p, r);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);
        public Vector3 InverseTransformPoint(Vector3 point) => localToWorldMatrix.inverse.MultiplyPoint3x4(point);

        public bool IsChildOf(Transform ancestor)
        {
            for (var t = this; t != null; t = t.parent)
                if (t == ancestor)
                    return true;
            return false;
        }

        // The descendant at a path of child names, such as "a/b/c".
        public Transform Find(string path)
        {
            var found = this;
            foreach (var part in path.Split('/'))
                if ((found = found?.children.FirstOrDefault(c => c.name == part)) == null)
                    return null;
            return found;
        }

        internal void CopyLocal(Transform from)
        {
            localPosition = from.localPosition;
            localRotation = from.localRotation;
            localScale = from.localScale;
        }
    }

    public class PhysicMaterial : Object { }

    public abstract class Collider : Behaviour
    {
        public bool isTrigger;
        public PhysicMaterial sharedMaterial;

        // The shape's box in its own space.
        internal abstract Bounds LocalBox { get; }

        /// <summary>
        /// Computed even for a disabled collider or an inactive GameObject, where Unity gives an
        /// empty box.
        /// </summary>
        public Bounds bounds => Bounds.Around(LocalBox.Corners().Select(transform.TransformPoint));
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        internal override Bounds LocalBox => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        /// <summary>
        /// The box's corners go through the full transform, so a non-uniform scale stretches it
        /// along each axis; Unity scales a sphere's radius by the largest scale component and keeps
        /// it round.
        /// </summary>
        internal override Bounds LocalBox => new Bounds(center, Vector3.one * radius * 2);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2;
        public int direction = 1;

        internal override Bounds LocalBox
        {
            get
            {
                var size = Vector3.one * radius * 2;
                size[direction] = Mathf.Max(radius * 2, height);
                return new Bounds(center, size);
            }
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;
        internal override Bounds LocalBox => sharedMesh == null ? default : sharedMesh.bounds;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    // A mesh of positions only: one vertex stream with a 12-byte stride, and one index list that
    // holds each submesh's range in turn. A mesh that isn't readable gives no vertices or triangles
    // from main memory, while its GPU buffers still hold the data.
    public class Mesh : Object
    {
        Vector3[] positions = new Vector3[0];
        int[] indices = new int[0];
        SubMeshDescriptor[] subMeshes = { new SubMeshDescriptor() };

        public Bounds bounds { get; set; }
        public bool isReadable { get; private set; } = true;
        public IndexFormat indexFormat { get; set; }
        public GraphicsBuffer.Target vertexBufferTarget { get; set; }
        public GraphicsBuffer.Target indexBufferTarget { get; set; }
        public int vertexCount => positions.Length;
        public int vertexBufferCount => 1;

        public Vector3[] vertices
        {
            get => isReadable ? (Vector3[])positions.Clone() : new Vector3[0];
            set
            {
                positions = (Vector3[])value.Clone();
                bounds = Bounds.Around(positions);
            }
        }

        public int subMeshCount
        {
            get => subMeshes.Length;
            set => Array.Resize(ref subMeshes, value);
        }

        // Uploads the mesh to the GPU; once marked, main memory no longer holds it.
        public void UploadMeshData(bool markNoLongerReadable) => isReadable &= !markNoLongerReadable;

        public int[] GetTriangles(int submesh) => isReadable ? Range(submesh) : new int[0];

        public void SetTriangles(int[] triangles, int submesh)
        {
            // Indices are not checked against the vertex count here; Unity reports indices past
            // the vertices as an error and leaves the triangles unset.
            var all = new List<int>();
            for (int s = 0; s < subMeshes.Length; s++)
            {
                var part = s == submesh ? triangles : Range(s);
                subMeshes[s] = new SubMeshDescriptor { indexStart = all.Count, indexCount = part.Length };
                all.AddRange(part);
            }
            indices = all.ToArray();
        }

        int[] Range(int submesh) => indices.Skip(subMeshes[submesh].indexStart).Take(subMeshes[submesh].indexCount).ToArray();

        public SubMeshDescriptor GetSubMesh(int index) => subMeshes[index];
        /// <summary>
        /// The flags are ignored and the descriptor is stored as given, with no index check and no
        /// bounds update; Unity validates and recalculates bounds unless the flags say not to.
        /// </summary>
        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags) => subMeshes[index] = desc;

        public VertexAttributeDescriptor[] GetVertexAttributes() => new[] { new VertexAttributeDescriptor() };

        /// <summary>
        /// The index is ignored, with no check against vertexBufferCount, and the buffer is a copy
        /// made at the call, so later changes to the mesh don't reach it; Unity's buffer is the
        /// mesh's own GPU data.
        /// </summary>
        public GraphicsBuffer GetVertexBuffer(int index) =>
            new GraphicsBuffer(positions.Length, 12, positions.SelectMany(v => new[] { v.x, v.y, v.z }).ToArray());

        public GraphicsBuffer GetIndexBuffer() => indexFormat == IndexFormat.UInt16
            ? new GraphicsBuffer(indices.Length, 2, indices.Select(i => (ushort)i).ToArray())
            : new GraphicsBuffer(indices.Length, 4, (int[])indices.Clone());

        /// <summary>
        /// The attribute layout is ignored: each vertex here is always three floats of position,
        /// and all positions reset to zero.
        /// </summary>
        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes) =>
            positions = new Vector3[vertexCount];

        // Starts and counts are in elements of the data, as in the engine.
        public void SetVertexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, int stream, MeshUpdateFlags flags) where T : struct
        {
            var floats = positions.SelectMany(v => new[] { v.x, v.y, v.z }).ToArray();
            var size = Buffer.ByteLength(data) / Math.Max(1, data.Length);
            Buffer.BlockCopy(data, dataStart * size, floats, meshBufferStart * size, count * size);
            for (int i = 0; i < positions.Length; i++)
                positions[i] = new Vector3(floats[3 * i], floats[3 * i + 1], floats[3 * i + 2]);
        }

        public void SetIndexBufferParams(int indexCount, IndexFormat format)
        {
            indices = new int[indexCount];
            indexFormat = format;
        }

        public void SetIndexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags) where T : struct
        {
            for (int i = 0; i < count; i++)
                indices[meshBufferStart + i] = Convert.ToInt32(data[dataStart + i]);
        }
    }

    // A GPU buffer: here a copy of the data it was made from.
    public class GraphicsBuffer : IDisposable
    {
        readonly Array data;

        internal GraphicsBuffer(int count, int stride, Array data)
        {
            this.count = count;
            this.stride = stride;
            this.data = data;
        }

        [Flags]
        public enum Target
        {
            Raw = 32,
        }

        public int count { get; }
        public int stride { get; }

        public void GetData(Array target) => Buffer.BlockCopy(data, 0, target, 0, Math.Min(Buffer.ByteLength(data), Buffer.ByteLength(target)));

        /// <summary>
        /// Nothing is released here; Unity frees the GPU buffer on Dispose.
        /// </summary>
        public void Dispose() { }
    }

    public enum QueryTriggerInteraction
    {
        Ignore = 1,
    }

    // A physics scene: the colliders it holds, queried by their bounds.
    public struct PhysicsScene
    {
        readonly List<Collider> colliders;

        internal PhysicsScene(List<Collider> colliders) => this.colliders = colliders;

        public bool IsValid() => colliders != null;

        // The query box's bounds against each enabled collider's, on the layers of the mask.
        public int OverlapBox(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // The query and each collider are reduced to world axis-aligned boxes, so a turned box
            // or a sphere can be reported where Unity's exact shape test finds no contact; a
            // collider on an inactive GameObject still counts here.
            var query = Bounds.Around(new Bounds(Vector3.zero, halfExtents * 2).Corners().Select(c => center + orientation * c));
            int count = 0;
            foreach (var collider in colliders)
                if (count < results.Length && collider != null && collider.enabled && (layerMask & 1 << collider.gameObject.layer) != 0
                    && !(collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) && query.Intersects(collider.bounds))
                    results[count++] = collider;
            return count;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16,
        UInt32,
    }

    [Flags]
    public enum MeshUpdateFlags
    {
        DontValidateIndices = 1,
        DontNotifyMeshUsers = 2,
        DontRecalculateBounds = 4,
    }

    // Every vertex here has one attribute, its position, so a descriptor holds nothing else.
    public struct VertexAttributeDescriptor { }

    public struct SubMeshDescriptor
    {
        internal int indexStart, indexCount;
    }
}
