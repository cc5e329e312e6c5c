// Stand-in for the Unity engine (UnityEngine), which can't be had outside the game: only the members
// that the plug-in, the other stand-ins, the example and the tests call. Objects, components, cloning
// and transform math are done for real (System.Numerics does the math); nothing is rendered.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using N = System.Numerics;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        public static GameObject Instantiate(GameObject original, Transform parent) => Instantiate(original, parent, false);

        // Clones the whole hierarchy with each component and its field values. References into the
        // cloned hierarchy point at the clones, plain [Serializable] data is copied, assets are shared.
        public static GameObject Instantiate(GameObject original, Transform parent, bool instantiateInWorldSpace)
        {
            var map = new Dictionary<object, object>();
            var components = new List<Component>();
            GameObject clone = CloneTree(original, map, components);
            clone.name = original.name + "(Clone)";
            foreach (var c in components) CopyFields(c, map[c], c.GetType(), typeof(Component), map);
            clone.transform.SetParent(parent, false);
            if (instantiateInWorldSpace)
            {
                clone.transform.position = original.transform.position;
                clone.transform.rotation = original.transform.rotation;
            }
            return clone;
        }

        private static GameObject CloneTree(GameObject source, Dictionary<object, object> map, List<Component> components)
        {
            var copy = new GameObject(source.name) { layer = source.layer };
            copy.SetActive(source.activeSelf);
            Transform from = source.transform, to = copy.transform;
            to.localPosition = from.localPosition;
            to.localRotation = from.localRotation;
            to.localScale = from.localScale;
            map[source] = copy;
            map[from] = to;
            foreach (var c in source.components)
            {
                if (c is Transform) continue;
                // Made by Activator without running Awake, unlike Unity, which calls Awake on each
                // MonoBehaviour of an active clone. CopyFields then copies every instance field,
                // private ones too, where Unity copies only serialized fields.
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(cc);
                map[c] = cc;
                components.Add(c);
            }
            foreach (var child in from.children) CloneTree(child.gameObject, map, components).transform.SetParent(to, false);
            return copy;
        }

        private static void CopyFields(object source, object target, Type type, Type stop, Dictionary<object, object> map)
        {
            for (; type != null && type != stop; type = type.BaseType)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(target, CloneValue(f.GetValue(source), map));
        }

        private static object CloneValue(object value, Dictionary<object, object> map)
        {
            if (value == null || value.GetType().IsValueType) return value;
            if (map.TryGetValue(value, out var mapped)) return mapped;
            if (value is Array array)
            {
                var copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(CloneValue(array.GetValue(i), map), i);
                return copy;
            }
            Type type = value.GetType();
            if (value is string || value is Object || !type.IsSerializable) return value;
            object data = Activator.CreateInstance(type, true);
            map[value] = data;
            CopyFields(value, data, type, null, map);
            return data;
        }

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            // This stub only unhooks the object: a component leaves its GameObject's list and a
            // GameObject leaves its parent, and the object stays usable and unequal to null. Unity
            // destroys it, so afterwards it compares equal to null. A Transform is left untouched
            // here, where Unity refuses to destroy it.
            if (obj is Component c && !(c is Transform)) c.gameObject.components.Remove(c);
            if (obj is GameObject g) g.transform.SetParent(null, false);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)Attach(new Transform());
        }

        public void SetActive(bool value) => activeSelf = value;

        internal Component Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // As in Unity, a MonoBehaviour's Awake runs as it is added.
        public Component AddComponent(Type type)
        {
            var c = Attach((Component)Activator.CreateInstance(type, true));
            // Awake runs here even when the GameObject is inactive, unlike Unity, which waits
            // until it becomes active in the hierarchy. No other message, such as OnEnable, is
            // sent.
            if (c is MonoBehaviour) type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components) if (c is T t) return t;
            return default;
        }

        // The object itself first, then its children depth first; inactive ones only when asked.
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go.components) if (c is T t) found.Add(t);
            foreach (var child in go.transform.children) Collect(child.gameObject, includeInactive, found);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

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
        public Vector3 up => rotation * Vector3.up;
        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parent == null ? local : parent.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);
        public Vector3 InverseTransformPoint(Vector3 point) => worldToLocalMatrix.MultiplyPoint3x4(point);
        /// <summary>
        /// Matches only a direct child's exact name, so a path such as "a/b" gives null in this
        /// stub, unlike Unity, which follows the path down the hierarchy.
        /// </summary>
        public Transform Find(string n) => children.Find(c => c.name == n);

        public bool IsChildOf(Transform ancestor)
        {
            for (var t = this; t != null; t = t.parent) if (t == ancestor) return true;
            return false;
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            Vector3 p = newParent == null ? Vector3.one : newParent.lossyScale;
            localScale = new Vector3(scale.x / p.x, scale.y / p.y, scale.z / p.z);
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        private Material[] materials = new Material[0];
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }
        public Material sharedMaterial { get => materials.Length > 0 ? materials[0] : null; set => materials = new[] { value }; }

        // World bounds of the mesh on the same GameObject.
        public Bounds bounds
        {
            get
            {
                Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 lo = mesh.bounds.min, hi = mesh.bounds.max;
                var world = new Bounds(m.MultiplyPoint3x4(lo), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    world.Encapsulate(m.MultiplyPoint3x4(new Vector3(i % 2 == 1 ? hi.x : lo.x, i / 2 % 2 == 1 ? hi.y : lo.y, i / 4 == 1 ? hi.z : lo.z)));
                return world;
            }
        }
    }

    public class MeshFilter : Component { public Mesh sharedMesh; }
    public class Mesh : Object { public Bounds bounds; }
    public class Collider : Component { public bool isTrigger; }
    public class BoxCollider : Collider { public Vector3 center; public Vector3 size = Vector3.one; }
    public class LODGroup : Component { }
    public class Shader : Object { public Shader(string name) { this.name = name; } }
    public class Texture : Object { }
    public class Sprite : Object { }

    // Holds its textures and colours by property name; HasProperty tells whether it holds that one.
    public class Material : Object
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        public Shader shader;
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            properties = new Dictionary<string, object>(source.properties);
        }
        /// <summary>
        /// True only for properties set on this material or copied from its source, unlike Unity,
        /// where HasProperty tells whether the material's shader declares the property, set or not.
        /// </summary>
        public bool HasProperty(string property) => properties.ContainsKey(property);
        public Texture GetTexture(string property) => properties.TryGetValue(property, out var v) ? v as Texture : null;
        public void SetTexture(string property, Texture value) => properties[property] = value;
        public void SetColor(string property, Color value) => properties[property] = value;
    }

    // The placeholder bundle is a text file naming its assets, one a line ('#' starts a comment). A listed
    // model loads as a blank unit cube, a listed icon as a blank sprite, an unlisted name as null.
    public class AssetBundle : Object
    {
        private HashSet<string> names;
        private readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var lines = File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#"));
            return new AssetBundle { name = Path.GetFileName(path), names = new HashSet<string>(lines) };
        }

        public T LoadAsset<T>(string assetName) where T : Object
        {
            if (!names.Contains(assetName)) return null;
            string key = typeof(T).Name + "/" + assetName;
            if (!loaded.TryGetValue(key, out var asset))
                loaded[key] = asset = typeof(T) == typeof(Sprite) ? new Sprite { name = assetName } : typeof(T) == typeof(GameObject) ? (Object)BlankModel(assetName) : null;
            return asset as T;
        }

        private static GameObject BlankModel(string assetName)
        {
            var model = new GameObject(assetName);
            model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = assetName, bounds = new Bounds(Vector3.zero, Vector3.one) };
            var material = new Material(new Shader("Standard")) { name = assetName };
            material.SetTexture("_MainTex", new Texture { name = assetName });
            material.SetColor("_Color", Color.white);
            model.AddComponent<Renderer>().sharedMaterial = material;
            return model;
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        internal Vector3(N.Vector3 v) : this(v.X, v.Y, v.Z) { }
        internal N.Vector3 Numeric => new N.Vector3(x, y, z);
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        internal N.Quaternion q;
        internal Quaternion(N.Quaternion q) { this.q = q; }
        public static Quaternion identity => new Quaternion(N.Quaternion.Identity);
        internal static Quaternion Inverse(Quaternion r) => new Quaternion(N.Quaternion.Inverse(r.q));

        // Degrees; z first, then x, then y, as in Unity.
        public static Quaternion Euler(Vector3 euler)
        {
            const float rad = (float)(Math.PI / 180.0);
            return new Quaternion(N.Quaternion.CreateFromYawPitchRoll(euler.y * rad, euler.x * rad, euler.z * rad));
        }

        public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
        {
            N.Vector3 a = N.Vector3.Normalize(fromDirection.Numeric), b = N.Vector3.Normalize(toDirection.Numeric);
            float dot = N.Vector3.Dot(a, b);
            if (dot > -0.99999f) return new Quaternion(N.Quaternion.Normalize(new N.Quaternion(N.Vector3.Cross(a, b), 1f + dot)));
            // Opposite directions: half a turn about any axis square to them.
            N.Vector3 axis = N.Vector3.Cross(N.Vector3.UnitX, a);
            if (axis.LengthSquared() < 1e-6f) axis = N.Vector3.Cross(N.Vector3.UnitY, a);
            return new Quaternion(N.Quaternion.CreateFromAxisAngle(N.Vector3.Normalize(axis), (float)Math.PI));
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(a.q * b.q);
        public static Vector3 operator *(Quaternion r, Vector3 v) => new Vector3(N.Vector3.Transform(v.Numeric, r.q));
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2}, {3:F2})", q.X, q.Y, q.Z, q.W);
    }

    // Unity's column-vector convention, held as a System.Numerics (row-vector) matrix.
    public struct Matrix4x4
    {
        private N.Matrix4x4 m;
        private Matrix4x4(N.Matrix4x4 m) { this.m = m; }
        internal static Matrix4x4 TRS(Vector3 pos, Quaternion rot, Vector3 scale) =>
            new Matrix4x4(N.Matrix4x4.CreateScale(scale.Numeric) * N.Matrix4x4.CreateFromQuaternion(rot.q) * N.Matrix4x4.CreateTranslation(pos.Numeric));
        internal Matrix4x4 inverse { get { N.Matrix4x4.Invert(m, out var inv); return new Matrix4x4(inv); } }
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new Matrix4x4(b.m * a.m);
        public Vector3 MultiplyPoint3x4(Vector3 point) => new Vector3(N.Vector3.Transform(point.Numeric, m));
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 extents => size * 0.5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public void Encapsulate(Vector3 point)
        {
            N.Vector3 lo = N.Vector3.Min(min.Numeric, point.Numeric), hi = N.Vector3.Max(max.Numeric, point.Numeric);
            center = new Vector3((lo + hi) * 0.5f);
            size = new Vector3(hi - lo);
        }

        public void Encapsulate(Bounds bounds)
        {
            Encapsulate(bounds.min);
            Encapsulate(bounds.max);
        }
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
    }

    public struct LayerMask
    {
        private static readonly string[] BuiltinLayers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        /// <summary>
        /// Knows only Unity's built-in layer names, so a layer the game defines in its project
        /// settings gives -1 in this stub, where Unity returns that layer's index.
        /// </summary>
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(BuiltinLayers, layerName);
    }
}
