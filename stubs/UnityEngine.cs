// Stand-in for the Unity engine (UnityEngine.dll): not the real thing. Objects, game objects, components and a
// player loop the host runs frame by frame, the maths types the plugin uses, and plain sprites, textures,
// shaders and materials. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        private bool _destroyed;

        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a._destroyed, bNull = b is null || b._destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        // Immediate, unlike Unity's end-of-frame destroy: OnDestroy runs and the object reads as null after.
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                for (int i = go.transform.childCount - 1; i >= 0; i--) Destroy(go.transform.GetChild(i).gameObject);
                foreach (var component in go.Components.ToArray()) Destroy(component);
                go.transform.parent = null;
            }
            else if (obj is Component component)
            {
                component.gameObject.Components.Remove(component);
                if (component is MonoBehaviour behaviour)
                {
                    PlayerLoop.Live.Remove(behaviour);
                    if (behaviour.Awoken) PlayerLoop.Send(behaviour, "OnDestroy");
                }
            }
            obj._destroyed = true;
        }

        // A member-wise copy, as Unity copies a ScriptableObject.
        public static T Instantiate<T>(T original) where T : Object
        {
            var copy = (T)original.MemberwiseClone();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        /// <summary>
        /// Only a bare object with the original's name, position and rotation is made here; Unity's
        /// Instantiate copies the whole object with its components and children.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var copy = new GameObject(original.name + "(Clone)");
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            Components.Add(component);
            // Awake is the only start-up message here; Unity also calls OnEnable at this point and
            // Start before the first Update, and neither message is ever sent in this stub.
            if (activeSelf && component is MonoBehaviour behaviour) PlayerLoop.Wake(behaviour);
            return component;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var component in Components)
                if (component is T found) return found;
            return null;
        }

        // Awake runs for components added while the object was inactive, in the order they were added.
        public void SetActive(bool value)
        {
            activeSelf = value;
            // Deactivating only clears the flag here; Unity also sends OnDisable to the object's
            // behaviours.
            if (!value) return;
            foreach (var component in Components.ToArray())
                if (component is MonoBehaviour behaviour && !behaviour.Awoken) PlayerLoop.Wake(behaviour);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    }

    public sealed class Transform : Component
    {
        private readonly List<Transform> _children = new List<Transform>();
        private Transform _parent;

        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];

        public Transform parent
        {
            get => _parent;
            set
            {
                _parent?._children.Remove(this);
                _parent = value;
                value?._children.Add(this);
            }
        }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        internal bool Awoken;
    }

    public class Collider : Component { }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    // The host's side of Unity: it runs one frame at a time.
    public static class PlayerLoop
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        // Advances the clock, then calls every live behaviour's Update, then every LateUpdate.
        public static void RunFrame(float deltaTime)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            // Only Update and LateUpdate run per frame here; Unity's frame also runs FixedUpdate
            // steps, coroutines and rendering.
            foreach (var behaviour in Live.ToArray())
                if (behaviour != null && behaviour.gameObject.activeSelf) Send(behaviour, "Update");
            foreach (var behaviour in Live.ToArray())
                if (behaviour != null && behaviour.gameObject.activeSelf) Send(behaviour, "LateUpdate");
        }

        public static void Run(float seconds, float deltaTime = 0.05f)
        {
            for (float run = 0f; run < seconds - deltaTime / 2f; run += deltaTime) RunFrame(deltaTime);
        }

        internal static void Wake(MonoBehaviour behaviour)
        {
            behaviour.Awoken = true;
            Live.Add(behaviour);
            Send(behaviour, "Awake");
        }

        internal static void Send(MonoBehaviour behaviour, string message)
        {
            var key = (behaviour.GetType(), message);
            if (!Messages.TryGetValue(key, out var method))
            {
                for (var type = key.Item1; method == null && type != null; type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[key] = method;
            }
            try
            {
                method?.Invoke(behaviour, null);
            }
            catch (TargetInvocationException ex)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static bool Approximately(float a, float b) =>
            Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        /// <summary>
        /// The comparison is exact here; Unity's Vector3 == treats vectors less than 1e-5 apart as
        /// equal.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b) => a.Equals(b);
        public static bool operator !=(Vector3 a, Vector3 b) => !a.Equals(b);
        public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
        public bool Equals(Vector3 other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object other) => other is Vector3 v && Equals(v);
        public override int GetHashCode() => (x, y, z).GetHashCode();
        /// <summary>
        /// Trailing zeros are dropped here, so the player's position prints as (2, 0, 0); Unity
        /// prints each component with a fixed number of decimals.
        /// </summary>
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##}, {2:0.##})", x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public enum SpritePackingMode { Tight, Rectangle }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }
        // Set by the host for a sprite packed into an atlas.
        public bool packed { get; set; }
        public SpritePackingMode packingMode { get; set; } = SpritePackingMode.Rectangle;

        /// <summary>
        /// The pivot is ignored here, and the sprite keeps only its texture and rect; Unity stores
        /// the pivot with the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, textureRect = rect };
    }

    public sealed class Shader : Object
    {
        // Names the host took out of the build; every other name finds a shader.
        public static readonly HashSet<string> Removed = new HashSet<string>();

        /// <summary>
        /// A new Shader comes back for each call here, so two finds of one name are not ==; Unity
        /// returns the same loaded shader.
        /// </summary>
        public static Shader Find(string name) => Removed.Contains(name) ? null : new Shader { name = name };
    }

    public class Material : Object
    {
        public Material(Shader shader) => this.shader = shader;
        public Shader shader { get; }
        public Texture mainTexture { get; set; }
    }
}

namespace UnityEngine.TextCore
{
    public struct GlyphMetrics
    {
        public GlyphMetrics(float width, float height, float bearingX, float bearingY, float advance)
        {
            this.width = width;
            this.height = height;
            horizontalBearingX = bearingX;
            horizontalBearingY = bearingY;
            horizontalAdvance = advance;
        }

        public float width, height, horizontalBearingX, horizontalBearingY, horizontalAdvance;
    }

    public struct GlyphRect
    {
        public GlyphRect(int x, int y, int width, int height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public int x, y, width, height;
    }
}
