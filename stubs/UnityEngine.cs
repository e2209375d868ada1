// Stand-in for the Unity engine (UnityEngine), which cannot run here: a plain in-process object model
// (GameObject/Transform/Component hierarchy, Instantiate copies, Destroy), the maths types the mod uses,
// and an immediate-mode GUI that records what it draws so the example host can print it and press its
// buttons. The example host plays the engine's frame loop (Time, Input, Update, OnGUI).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<Object> All = new List<Object>();
        private string _name = "";
        internal bool m_destroyed;

        public Object() => Track();
        internal void Track() { lock (All) All.Add(this); }
        public virtual string name { get => _name; set => _name = value; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed, bNull = b is null || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;

        public static T[] FindObjectsOfType<T>() where T : Component
        {
            lock (All) return All.OfType<T>().Where(c => c != null && c.gameObject.activeInHierarchy).ToArray();
        }

        /// <summary>
        /// Unlike Unity, which defers destruction to the end of the current frame, this stub tears
        /// the object down at once: children and components go first, only MonoBehaviours get
        /// OnDestroy, and the object compares equal to null straight away.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.Cast<Transform>().ToList()) Destroy(child.gameObject);
                foreach (var c in go.Components.ToList()) Destroy(c);
                go.transform.SetParent(null, false);
            }
            else if (obj is Component c && !(c is Transform))
            {
                c.gameObject.Components.Remove(c);
                if (c is MonoBehaviour) Invoke(c, "OnDestroy");
            }
            obj.m_destroyed = true;
            lock (All) All.Remove(obj);
        }

        /// <summary>
        /// The worldPositionStays argument is ignored, and the clone always takes the original's
        /// local position, rotation and scale under the new parent, whereas Unity with true keeps
        /// the world placement. Only Awake is called, never OnEnable.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            var copy = Copy(original.transform, parent);
            copy.name = original.name + "(Clone)";
            foreach (var c in copy.GetComponentsInChildren<MonoBehaviour>(true)) if (copy.activeInHierarchy) Invoke(c, "Awake");
            return copy;
        }
        public static T Instantiate<T>(T original) where T : Object
            => (T)(Object)Instantiate((original as GameObject) ?? ((Component)(Object)original).gameObject, null, false);

        private static GameObject Copy(Transform source, Transform parent)
        {
            var go = new GameObject(source.name) { m_active = source.gameObject.m_active };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = source.localPosition;
            go.transform.localRotation = source.localRotation;
            go.transform.localScale = source.localScale;
            foreach (var c in source.gameObject.Components) go.Components.Add(c.CloneFor(go));
            foreach (Transform child in source) Copy(child, go.transform);
            return go;
        }

        internal static void Invoke(object target, string method)
        {
            var m = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m != null && m.GetParameters().Length == 0) m.Invoke(target, null);
        }

        public override bool Equals(object other) => other is Object o ? this == o : other == null && this == null;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        internal bool m_active = true;
        public Transform transform { get; }
        public GameObject gameObject => this;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { m_gameObject = this };
        }

        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && !m_destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only flips the flag. Unity would also call OnEnable or OnDisable, and Awake on first
        /// activation; none of these happens here.
        /// </summary>
        public void SetActive(bool value) => m_active = value;

        /// <summary>
        /// Unity also calls OnEnable on an enabled behaviour. This stub calls only Awake, and only
        /// when the object is active in the hierarchy.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            c.m_gameObject = this;
            Components.Add(c);
            if (c is MonoBehaviour && activeInHierarchy) Invoke(c, "Awake");
            return c;
        }

        public T GetComponent<T>() where T : class
            => typeof(T) == typeof(Transform) ? transform as T : Components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }
        private static void Collect<T>(Transform node, bool includeInactive, List<T> found) where T : class
        {
            if (!includeInactive && !node.gameObject.activeInHierarchy) return;
            if (typeof(T) == typeof(Transform)) found.Add(node as T);
            found.AddRange(node.gameObject.Components.OfType<T>());
            foreach (Transform child in node) Collect(child, includeInactive, found);
        }

        /// <summary>
        /// Every primitive gets a BoxCollider here. Unity gives spheres a SphereCollider, capsules
        /// and cylinders a CapsuleCollider, and planes and quads a MeshCollider.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            go.AddComponent<BoxCollider>();
            return go;
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }
        public T GetComponent<T>() where T : class => m_gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class => m_gameObject.GetComponentsInChildren<T>(includeInactive);

        internal virtual Component CloneFor(GameObject owner)
        {
            var copy = (Component)MemberwiseClone();
            copy.m_gameObject = owner;
            copy.m_destroyed = false;
            copy.Track();
            return copy;
        }
    }

    public class Behaviour : Component { public bool enabled = true; }
    public class MonoBehaviour : Behaviour { }
    public class Animator : Behaviour { }

    public class Transform : Component, IEnumerable
    {
        private Transform _parent;
        private readonly List<Transform> _children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent => _parent;
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            _parent?._children.Remove(this);
            _parent = newParent;
            newParent?._children.Add(this);
            if (worldPositionStays) position = world;
        }

        public Transform Find(string path)
        {
            Transform node = this;
            foreach (var part in path.Split('/'))
            {
                node = node._children.FirstOrDefault(c => c.name == part);
                if (node == null) return null;
            }
            return node;
        }

        /// <summary>
        /// Read-only in this stub, whereas Unity's rotation can also be set.
        /// </summary>
        public Quaternion rotation => _parent == null ? localRotation : _parent.rotation * localRotation;
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.position + _parent.rotation * Vector3.Scale(_parent.lossyScale, localPosition);
            set
            {
                if (_parent == null) { localPosition = value; return; }
                Vector3 local = Quaternion.Inverse(_parent.rotation) * (value - _parent.position), s = _parent.lossyScale;
                localPosition = new Vector3(local.x / s.x, local.y / s.y, local.z / s.z);
            }
        }
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        public bool enabled = true;
        public Material sharedMaterial { get => _materials.Length > 0 ? _materials[0] : null; set => _materials = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])value.Clone(); }
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }
    public class MeshFilter : Component { public Mesh sharedMesh; }
    public class Collider : Component { public bool enabled = true; }
    public class BoxCollider : Collider { public Vector3 center; public Vector3 size = Vector3.one; }
    public class Rigidbody : Component { public bool isKinematic; }

    public class Mesh : Object { }
    public class Texture : Object { }
    public class Texture2D : Texture { public static Texture2D whiteTexture { get; } = new Texture2D { name = "white" }; }
    public class Sprite : Object { }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Shaders = new Dictionary<string, Shader>();
        /// <summary>
        /// Every shader reports these same two properties, so HasProperty answers alike for all
        /// materials, unlike Unity, where the answer depends on the actual shader.
        /// </summary>
        public string[] properties = { "_MainTex", "_Color" };
        public static Shader Find(string name)
        {
            // Any name yields a shader, created and cached on first request, while Unity returns
            // null for a shader it cannot find.
            lock (Shaders) { if (!Shaders.TryGetValue(name, out var s)) Shaders[name] = s = new Shader { name = name }; return s; }
        }
    }

    public class Material : Object
    {
        public Shader shader;
        public Texture mainTexture;
        public Color color = Color.white;
        public string[] shaderKeywords = new string[0];
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            name = source.name; shader = source.shader; mainTexture = source.mainTexture; color = source.color;
            shaderKeywords = (string[])source.shaderKeywords.Clone();
        }
        public bool HasProperty(string property) => shader != null && Array.IndexOf(shader.properties, property) >= 0;
        public bool IsKeywordEnabled(string keyword) => Array.IndexOf(shaderKeywords, keyword) >= 0;
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
        private static Quaternion Axis(Vector3 axis, float degrees)
        {
            double half = degrees * Math.PI / 360.0, s = Math.Sin(half);
            return new Quaternion((float)(axis.x * s), (float)(axis.y * s), (float)(axis.z * s), (float)Math.Cos(half));
        }
        // Unity applies Z first, then X, then Y.
        public static Quaternion Euler(float x, float y, float z) => Axis(Vector3.up, y) * Axis(new Vector3(1, 0, 0), x) * Axis(Vector3.forward, z);
        public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);
        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var r = q * new Quaternion(v.x, v.y, v.z, 0) * Inverse(q);
            return new Vector3(r.x, r.y, r.z);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1, 1);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "[{0:0}, {1:0}, {2:0}, {3:0}]", x, y, width, height);
    }

    /// <summary>Only scaling matrices are used by the mod, so this stand-in keeps the diagonal.</summary>
    public struct Matrix4x4
    {
        public Vector3 scale;
        public static Matrix4x4 identity => new Matrix4x4 { scale = Vector3.one };
        public static Matrix4x4 Scale(Vector3 v) => new Matrix4x4 { scale = v };
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new Matrix4x4 { scale = Vector3.Scale(a.scale, b.scale) };
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        /// <summary>
        /// On an empty argument list LINQ's Min throws, where Unity's Mathf.Min returns zero.
        /// </summary>
        public static float Min(params float[] values) => values.Min();
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public static class Time { public static float unscaledTime; }
    /// <summary>
    /// Fixed values that follow no real display, unlike Unity.
    /// </summary>
    public static class Screen { public static int width = 1920, height = 1080; }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor { public static CursorLockMode lockState = CursorLockMode.Locked; public static bool visible; }

    public enum KeyCode { None, Escape = 27, E = 101 }
    public static class Input
    {
        /// <summary>Keys pressed in the current frame; the host fills and clears it.</summary>
        public static readonly HashSet<KeyCode> KeysDown = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => KeysDown.Contains(key);
    }

    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { MiddleLeft, MiddleCenter }
    public enum TextClipping { Overflow, Clip }
    public class GUIStyleState { public Color textColor; }
    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public GUIStyleState normal = new GUIStyleState();
        public TextAnchor alignment;
        public bool wordWrap;
        public TextClipping clipping;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; normal = new GUIStyleState { textColor = other.normal.textColor };
            alignment = other.alignment; wordWrap = other.wordWrap; clipping = other.clipping;
        }
    }
    public class GUISkin { public GUIStyle label = new GUIStyle(); }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static Color color = Color.white;
        public static int depth;
        public static bool enabled = true;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static GUISkin skin = new GUISkin();
        /// <summary>What was drawn since the host last cleared it, one line each, in screen coordinates.</summary>
        public static readonly List<string> Drawn = new List<string>();
        /// <summary>Caption of the button the host presses; the first enabled button drawn with it returns true.</summary>
        public static string PendingClick;
        private static Vector3 _origin;

        private static Rect ToScreen(Rect r) => new Rect((_origin.x + r.x) * matrix.scale.x, (_origin.y + r.y) * matrix.scale.y, r.width * matrix.scale.x, r.height * matrix.scale.y);

        /// <summary>
        /// Draws nothing and adds no line to Drawn, unlike Label and Button, whereas Unity would
        /// draw the texture.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add("label \"" + text.Replace("\n", " | ") + "\" " + ToScreen(position));

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Drawn.Add("button \"" + text.Trim() + "\" " + ToScreen(position) + (enabled ? "" : " disabled"));
            if (!enabled || PendingClick == null || PendingClick != text.Trim()) return false;
            PendingClick = null;
            return true;
        }

        /// <summary>
        /// The title text is not recorded, and the rect comes back unchanged since DragWindow does
        /// nothing. Unity returns the moved rect after a drag.
        /// </summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            Drawn.Add("window " + id + " " + ToScreen(clientRect));
            _origin = new Vector3(clientRect.x, clientRect.y, 0);
            try { func(id); } finally { _origin = Vector3.zero; }
            return clientRect;
        }

        public static void DragWindow(Rect position) { }
    }

    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);
        /// <summary>
        /// Serialization goes through Newtonsoft.Json, which also writes public properties, while
        /// Unity's JsonUtility writes only serializable fields.
        /// </summary>
        public static string ToJson(object obj, bool prettyPrint)
            => Newtonsoft.Json.JsonConvert.SerializeObject(obj, prettyPrint ? Newtonsoft.Json.Formatting.Indented : Newtonsoft.Json.Formatting.None);
        public static T FromJson<T>(string json) => Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json);
    }
}
