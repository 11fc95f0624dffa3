// Stand-in for the Unity engine (UnityEngine): objects, components and transforms in plain lists, with
// the vector and rotation maths done by System.Numerics. Only what the plug-in and the host use; no rendering.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using N = System.Numerics;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        // A destroyed object reads as null, as in Unity.
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);

        // Gone at once for every check; a foreach over the children it left still runs on its own copy.
        public static void Destroy(Object o)
        {
            if (!o) return;
            if (o is GameObject g)
            {
                foreach (var c in g.GetComponentsInChildren<Component>(true)) c.destroyed = c.gameObject.destroyed = true;
                g.transform.SetParent(null, false);
            }
            else if (o is Component c) c.gameObject.components.Remove(c);
            o.destroyed = true;
        }

        // Copies the hierarchy with its components; references inside it point at the copies.
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            var copies = new Dictionary<Object, Object>();
            // The copies come from MemberwiseClone, so no Awake runs on them, whereas Unity calls
            // Awake on the components of an instantiated active object.
            var copy = Copy(original, copies);
            copy.name = original.name + "(Clone)";
            foreach (var c in copies.Values.OfType<Component>())
                for (var type = c.GetType(); type != typeof(Object); type = type.BaseType)
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (field.GetValue(c) is Object o && copies.TryGetValue(o, out var to)) field.SetValue(c, to);
            copy.transform.SetParent(parent, worldPositionStays);
            return copy;
        }

        private static GameObject Copy(GameObject original, Dictionary<Object, Object> copies)
        {
            var copy = (GameObject)original.MemberwiseClone();
            copies[original] = copy;
            copy.components = original.components.Select(c => (Component)(copies[c] = (Component)c.MemberwiseClone())).ToList();
            copy.transform.children = original.transform.children.Select(child => Copy(child.gameObject, copies).transform).ToList();
            copy.transform.children.ForEach(child => child.parentTransform = copy.transform);
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (var type in components.Where(type => type != typeof(RectTransform))) AddComponent(type);
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        /// <summary>
        /// Only the flag changes: no OnEnable or OnDisable runs, as Unity would run on its
        /// components.
        /// </summary>
        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() => (T)(object)AddComponent(typeof(T));

        // Awake runs as the component is added, as Unity does for an active object.
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            // Awake is invoked even when the object is inactive, where Unity holds it back until
            // the object is activated.
            type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            Tree(includeInactive).SelectMany(g => g.components.OfType<T>()).ToArray();

        private IEnumerable<GameObject> Tree(bool includeInactive) => !includeInactive && !active
            ? Enumerable.Empty<GameObject>()
            : transform.children.SelectMany(child => child.gameObject.Tree(includeInactive)).Prepend(this);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>()
        {
            // Objects are searched whether active or not, whereas Unity's GetComponentInParent
            // skips inactive ones by default.
            for (var t = transform; t; t = t.parent)
            {
                var found = t.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    // No scale: the project's objects are never scaled.
    public class Transform : Component, IEnumerable
    {
        internal Transform parentTransform;
        internal List<Transform> children = new List<Transform>();

        public virtual Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Transform parent => parentTransform;
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 position => parent ? parent.TransformPoint(localPosition) : localPosition;
        public Quaternion rotation => parent ? parent.rotation * localRotation : localRotation;
        public Vector3 up => rotation * new Vector3(0f, 1f, 0f);
        public Vector3 right => rotation * new Vector3(1f, 0f, 0f);
        public Vector3 forward => rotation * new Vector3(0f, 0f, 1f);

        public Vector3 TransformPoint(Vector3 point) => position + rotation * point;
        public Vector3 TransformVector(Vector3 vector) => rotation * vector;
        public Vector3 InverseTransformVector(Vector3 vector) => Quaternion.Inverse(rotation) * vector;
        public Vector3 InverseTransformPoint(Vector3 point) => Quaternion.Inverse(rotation) * (point - position);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var (wasAt, wasTurned) = (position, rotation);
            parent?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (!worldPositionStays) return;
            localRotation = newParent ? Quaternion.Inverse(newParent.rotation) * wasTurned : wasTurned;
            localPosition = newParent ? newParent.InverseTransformPoint(wasAt) : wasAt;
        }

        public void SetAsFirstSibling()
        {
            // A root transform has no parent here, so this throws, while Unity reorders the
            // scene's root objects.
            parent.children.Remove(this);
            parent.children.Insert(0, this);
        }

        public bool IsChildOf(Transform other)
        {
            for (var t = this; t; t = t.parent)
                if (t == other) return true;
            return false;
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    // Lays itself out in its parent's rect from anchors, pivot, anchoredPosition and sizeDelta, as Unity does.
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition, sizeDelta = new Vector2(100f, 100f);

        private Rect Outer => parent is RectTransform rect ? rect.rect : default;

        public Rect rect
        {
            get
            {
                var size = sizeDelta + (anchorMax - anchorMin) * Outer.size;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                // The z here is always 0 and a z that is set is dropped, whereas a Unity
                // RectTransform keeps its own local z.
                var outer = Outer;
                var at = new Vector2(outer.x, outer.y) + (anchorMin + (anchorMax - anchorMin) * pivot) * outer.size + anchoredPosition;
                return new Vector3(at.x, at.y, 0f);
            }
            set
            {
                var move = value - localPosition;
                anchoredPosition += new Vector2(move.x, move.y);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - sizeDelta * pivot;
            set
            {
                var move = value - offsetMin;
                sizeDelta -= move;
                anchoredPosition += move * (new Vector2(1f, 1f) - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + sizeDelta * (new Vector2(1f, 1f) - pivot);
            set
            {
                var move = value - offsetMax;
                sizeDelta += move;
                anchoredPosition += move * pivot;
            }
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }

    public sealed class Canvas : Behaviour
    {
        public Canvas rootCanvas
        {
            get
            {
                var root = this;
                for (var t = transform.parent; t; t = t.parent) root = t.GetComponent<Canvas>() ?? root;
                return root;
            }
        }

        // Layout here is worked out whenever it is read, so there is nothing to bring up to date.
        public static void ForceUpdateCanvases() { }
    }

    public struct Vector2
    {
        internal N.Vector2 v;
        private Vector2(N.Vector2 v) => this.v = v;
        public Vector2(float x, float y) => v = new N.Vector2(x, y);
        public float x => v.X;
        public float y => v.Y;
        public static Vector2 zero => default;
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.v + b.v);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.v - b.v);
        public static Vector2 operator *(Vector2 a, Vector2 b) => new Vector2(a.v * b.v);
    }

    public struct Vector3
    {
        internal N.Vector3 v;
        internal Vector3(N.Vector3 v) => this.v = v;
        public Vector3(float x, float y, float z) => v = new N.Vector3(x, y, z);
        public float x => v.X;
        public float y => v.Y;
        public float z => v.Z;
        public static Vector3 zero => default;
        /// <summary>
        /// A zero vector gives NaN components here, while Unity returns a zero vector when the
        /// length is too small to normalize.
        /// </summary>
        public Vector3 normalized => new Vector3(N.Vector3.Normalize(v));
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(N.Vector3.Cross(a.v, b.v));
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.v + b.v);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.v - b.v);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.v);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.v * d);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F3}, {1:F3}, {2:F3})", x, y, z);
    }

    public struct Quaternion
    {
        private const float Radians = MathF.PI / 180f;
        internal N.Quaternion q;
        private Quaternion(N.Quaternion q) => this.q = q;

        public static Quaternion identity => new Quaternion(N.Quaternion.Identity);

        // Unity's order: z degrees about z, then x about x, then y about y.
        public static Quaternion Euler(float x, float y, float z) =>
            new Quaternion(N.Quaternion.CreateFromYawPitchRoll(y * Radians, x * Radians, z * Radians));
        public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);
        public static Quaternion AngleAxis(float angle, Vector3 axis) =>
            new Quaternion(N.Quaternion.CreateFromAxisAngle(N.Vector3.Normalize(axis.v), angle * Radians));
        public static Quaternion Inverse(Quaternion rotation) => new Quaternion(N.Quaternion.Inverse(rotation.q));
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(a.q * b.q);
        public static Vector3 operator *(Quaternion rotation, Vector3 point) => new Vector3(N.Vector3.Transform(point.v, rotation.q));

        // The angles Euler takes back, each in [0, 360).
        public Vector3 eulerAngles
        {
            get
            {
                var (x, y, z, w) = (q.X, q.Y, q.Z, q.W);
                var pitch = MathF.Asin(Math.Clamp(2f * (w * x - y * z), -1f, 1f));
                var yaw = MathF.Atan2(2f * (w * y + x * z), 1f - 2f * (x * x + y * y));
                var roll = MathF.Atan2(2f * (w * z + x * y), 1f - 2f * (x * x + z * z));
                return new Vector3(Degrees(pitch), Degrees(yaw), Degrees(roll));
            }
        }

        private static float Degrees(float radians) => (radians / Radians % 360f + 360f) % 360f;
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color operator *(Color x, Color y) => new Color(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a);

        public static void RGBToHSV(Color rgb, out float H, out float S, out float V)
        {
            var max = Math.Max(rgb.r, Math.Max(rgb.g, rgb.b));
            var spread = max - Math.Min(rgb.r, Math.Min(rgb.g, rgb.b));
            V = max;
            S = max > 0f ? spread / max : 0f;
            var sector = spread == 0f ? 0f
                : max == rgb.r ? (rgb.g - rgb.b) / spread
                : max == rgb.g ? 2f + (rgb.b - rgb.r) / spread
                : 4f + (rgb.r - rgb.g) / spread;
            H = (sector / 6f + 1f) % 1f;
        }

        public static Color HSVToRGB(float H, float S, float V)
        {
            float Channel(float n)
            {
                var k = (n + H * 6f) % 6f;
                return V - V * S * Math.Clamp(Math.Min(k, 4f - k), 0f, 1f);
            }

            return new Color(Channel(5f), Channel(3f), Channel(1f), 1f);
        }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public static class Mathf
    {
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float xMin => x;
        public float xMax => x + width;
        public float yMin => y;
        public float yMax => y + height;
        public Vector2 size => new Vector2(width, height);
    }

    // The host moves the clock on every frame.
    public static class Time
    {
        /// <summary>
        /// Unity's Time.time has no setter; here anything may set it.
        /// </summary>
        public static float time { get; set; }
    }

    // The host holds keys here; Down holds those that went down in this frame.
    public static class Input
    {
        public static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>(), Down = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    }

    /// <summary>
    /// The members are numbered from 0 here, whereas Unity's KeyCode gives these keys values from
    /// 273 to 305, so casts to and from int differ.
    /// </summary>
    public enum KeyCode { None, UpArrow, DownArrow, RightArrow, LeftArrow, Home, End, PageUp, PageDown, RightShift, RightControl }

    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }

    public sealed class Texture2D : Object
    {
        private readonly Color[] pixels;
        private readonly int width;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            pixels = new Color[width * height];
        }

        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;

        // There is no graphics card here to send the pixels to.
        public void Apply(bool updateMipmaps) { }
    }

    public sealed class Sprite : Object
    {
        /// <summary>
        /// The texture, rect and pivot are ignored and the sprite holds no image, unlike Unity,
        /// which builds the sprite from that part of the texture.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite();
    }

    public static class Shader
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        public static int PropertyToID(string name) => Ids.TryGetValue(name, out var id) ? id : Ids[name] = Ids.Count + 1;
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        /// <summary>
        /// A property exists here only once SetColor has stored it, whereas Unity's HasProperty
        /// asks the material's shader.
        /// </summary>
        public bool HasProperty(int nameID) => colors.ContainsKey(nameID);
        public Color GetColor(int nameID) => colors[nameID];
        public void SetColor(int nameID, Color value) => colors[nameID] = value;
    }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
    }
}
