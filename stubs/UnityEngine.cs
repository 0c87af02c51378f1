// Stand-in for the Unity engine (UnityEngine, its SceneManagement, HDRP's HDAdditionalLightData and
// Unity.Collections' Allocator): only the members Verdant calls, doing their plain work on plain objects.
// It is not Unity: no renderer, no assets, no physics but rays against live box colliders.
// Engine.Frame is the engine's frame: it advances Time and calls Start once, then Update, on each live MonoBehaviour.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        private bool _destroyed;
        private string _name;

        public Object() { Live.Add(this); }

        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }

        // Unity's null: a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || (Dead(a) && Dead(b));
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other && this == other;
        public override int GetHashCode() => base.GetHashCode();
        private static bool Dead(Object o) => o is null || o._destroyed;

        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject go) return (T)(Object)CloneTree(go);
            Object copy = (Object)original.MemberwiseClone();
            Live.Add(copy);
            return (T)copy;
        }

        public static GameObject Instantiate(GameObject original, Transform parent, bool instantiateInWorldSpace)
        {
            GameObject copy = CloneTree(original);
            copy.transform.SetParent(parent, instantiateInWorldSpace);
            return copy;
        }

        /// <summary>
        /// rotation is ignored, as this Transform has none; Unity sets the copy's rotation from it.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent)
        {
            GameObject copy = CloneTree(original);
            copy.transform.SetParent(parent, false);
            copy.transform.position = position;
            return copy;
        }

        // Copies the GameObject with its children and components; references inside the copy point at the copy.
        private static GameObject CloneTree(GameObject original)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CloneNode(original, map);
            foreach (Component c in map.Values.OfType<Component>())
                for (Type t = c.GetType(); t != typeof(Object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.GetValue(c) is Object o && map.TryGetValue(o, out Object to))
                            f.SetValue(c, to);
            return copy;
        }

        private static GameObject CloneNode(GameObject original, Dictionary<Object, Object> map)
        {
            var go = new GameObject(original.name) { layer = original.layer, tag = original.tag, hideFlags = original.hideFlags };
            go.activeSelf = original.activeSelf;
            go.transform.localPosition = original.transform.localPosition;
            go.transform.forward = original.transform.forward;
            map[original] = go;
            map[original.transform] = go.transform;
            foreach (Component c in original.Components.Where(c => !(c is Transform)))
            {
                // Copied MonoBehaviours get no Awake call here; Unity's Instantiate calls Awake on
                // the copy's active components.
                Component copy = (Component)c.MemberwiseClone();
                copy.gameObject = go;
                go.Components.Add(copy);
                Live.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in original.transform.Children)
                CloneNode(child.gameObject, map).transform.SetParent(go.transform, false);
            return go;
        }

        public static void Destroy(Object obj)
        {
            // Destruction is immediate: the object compares equal to null at once, while Unity
            // destroys it after the current Update loop.
            if (Dead(obj)) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.Children.ToArray()) Destroy(child.gameObject);
                go.transform.SetParent(null, true);
                foreach (Component c in go.Components.ToArray()) Forget(c);
            }
            else if (obj is Component c)
                c.gameObject.Components.Remove(c);
            Forget(obj);
        }

        private static void Forget(Object obj)
        {
            obj._destroyed = true;
            Live.Remove(obj);
        }

        // Objects live until destroyed: this stand-in loads no scene that would unload them.
        public static void DontDestroyOnLoad(Object target) { }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        /// <summary>
        /// When T is GameObject or another non-Component type, inactive objects are returned too;
        /// Unity's FindObjectsOfType leaves out inactive objects.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Live.OfType<T>().Where(o => !(o is Component c) || c.gameObject.activeInHierarchy).ToArray();

        internal static void DestroyAll()
        {
            foreach (Object o in Live.ToArray()) o._destroyed = true;
            Live.Clear();
        }
    }

    public static class Engine
    {
        private static readonly HashSet<MonoBehaviour> Started = new HashSet<MonoBehaviour>();

        // One frame of dt seconds.
        public static void Frame(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.unscaledTime += dt;
            foreach (MonoBehaviour b in Object.Live.OfType<MonoBehaviour>().ToArray())
            {
                if (b == null || !b.enabled || !b.gameObject.activeInHierarchy) continue;
                if (Started.Add(b)) b.Call("Start");
                if (b != null) b.Call("Update");
            }
        }

        // Destroys every object and forgets who listens to scene loads (time goes on).
        public static void Reset()
        {
            Object.DestroyAll();
            Started.Clear();
            SceneManagement.SceneManager.Clear();
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)AddComponent(typeof(Transform));
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes: no OnEnable or OnDisable is called, as Unity would call them.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // Unity calls Awake as the component is added.
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            Components.Add(c);
            // Awake runs even on an inactive GameObject, such as the PlasticFish prefab; Unity
            // holds Awake back until the object is first activated.
            if (c is MonoBehaviour b) b.Call("Awake");
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.Components.OfType<T>());
            foreach (Transform child in go.transform.Children) Collect(child.gameObject, includeInactive, found);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
    }

    // No rotation or scale: a child sits at its parent's position plus its local position.
    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Vector3 forward { get; set; } = Vector3.forward;

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 world = position;
            parent?.Children.Remove(this);
            parent = p;
            p?.Children.Add(this);
            if (worldPositionStays) position = world;
        }
    }

    public class MonoBehaviour : Component
    {
        public bool enabled { get; set; } = true;

        internal void Call(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
    }

    public class ScriptableObject : Object { }
    public class Sprite : Object { }
    public class Mesh : Object { }
    public class Material : Object { }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public override string ToString() => FormattableString.Invariant($"({x:0.0}, {y:0.0}, {z:0.0})");
    }

    public struct Quaternion
    {
        public static Quaternion identity => default;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) { this.r = r; this.g = g; this.b = b; a = 1f; }
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }

        public void Encapsulate(Bounds other)
        {
            Vector3 lo = center - size * 0.5f, hi = center + size * 0.5f;
            Vector3 olo = other.center - other.size * 0.5f, ohi = other.center + other.size * 0.5f;
            lo = new Vector3(Math.Min(lo.x, olo.x), Math.Min(lo.y, olo.y), Math.Min(lo.z, olo.z));
            hi = new Vector3(Math.Max(hi.x, ohi.x), Math.Max(hi.y, ohi.y), Math.Max(hi.z, ohi.z));
            center = (lo + hi) * 0.5f;
            size = hi - lo;
        }
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public static class Random
    {
        private static readonly System.Random Rng = new System.Random();
        public static int Range(int minInclusive, int maxExclusive) => Rng.Next(minInclusive, maxExclusive);
        /// <summary>
        /// Never returns maxInclusive, since NextDouble stays below 1; Unity's float Range can
        /// return it.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)Rng.NextDouble() * (maxInclusive - minInclusive);
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.WriteLine("[Warning: Unity Log] " + message);
    }

    // The placeholder bundle is a text file naming one asset a line; each loads as an empty asset of that name.
    public class AssetBundle
    {
        private HashSet<string> _names;

        /// <summary>
        /// A missing file throws here; Unity's LoadFromFile returns null.
        /// </summary>
        public static AssetBundle LoadFromFile(string path) =>
            new AssetBundle { _names = new HashSet<string>(File.ReadAllLines(path).Select(l => l.Trim())) };

        public T LoadAsset<T>(string name) where T : Object
        {
            if (!_names.Contains(name)) return null;
            T asset = (T)Activator.CreateInstance(typeof(T), true);
            asset.name = name;
            return asset;
        }
    }

    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.Live.Where(type.IsInstanceOfType).ToArray();
    }

    public enum AudioRolloffMode { Logarithmic, Linear }

    public class AudioSource : Component
    {
        public bool playOnAwake = true;
        public float spatialBlend, minDistance = 1f, maxDistance = 500f;
        public AudioRolloffMode rolloffMode;
        public Object outputAudioMixerGroup;
    }

    public class Renderer : Component { public Bounds bounds; }
    public class MeshRenderer : Renderer { }
    public class Collider : Component { }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = new Vector3(1f, 1f, 1f);
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Component
    {
        public LightType type;
        public Color color;
        public float range = 10f, intensity = 1f;
        public LightShadows shadows;
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit { public Vector3 point; }

    public static class Physics
    {
        // The nearest live BoxCollider (an axis-aligned box at its transform) on the mask's layers; a ray starting inside a box does not hit it.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // queryTriggerInteraction is not read, and only BoxColliders count; Unity's Raycast
            // also tests other collider shapes and can skip trigger colliders.
            hitInfo = default;
            Vector3 dir = direction.normalized;
            float best = float.MaxValue;
            foreach (BoxCollider box in Object.FindObjectsOfType<BoxCollider>())
            {
                if ((layerMask & (1 << box.gameObject.layer)) == 0) continue;
                Vector3 lo = box.transform.position + box.center - box.size * 0.5f, hi = lo + box.size;
                float[] o = { origin.x, origin.y, origin.z }, d = { dir.x, dir.y, dir.z }, min = { lo.x, lo.y, lo.z }, max = { hi.x, hi.y, hi.z };
                float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
                for (int i = 0; i < 3; i++)
                {
                    if (Math.Abs(d[i]) < 1e-8f)
                    {
                        if (o[i] < min[i] || o[i] > max[i]) exit = float.NegativeInfinity;
                        continue;
                    }
                    float t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i];
                    enter = Math.Max(enter, Math.Min(t1, t2));
                    exit = Math.Min(exit, Math.Max(t1, t2));
                }
                if (enter >= 0f && enter <= exit && enter <= maxDistance && enter < best) best = enter;
            }
            if (best == float.MaxValue) return false;
            hitInfo.point = origin + dir * best;
            return true;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; internal set; }
        public bool IsValid() => name != null;
    }

    public static class SceneManager
    {
        /// <summary>
        /// LoadScene raises this at once and unloads nothing in either mode; Unity finishes the
        /// load in a later frame, and a Single load first unloads the open scenes.
        /// </summary>
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        // The scene's objects are the caller's to build first: this raises sceneLoaded for them.
        public static void LoadScene(string sceneName, LoadSceneMode mode) => sceneLoaded?.Invoke(new Scene { name = sceneName }, mode);

        internal static void Clear() => sceneLoaded = null;
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum LightUnit { Lumen, Candela, Lux }

    // HDRP's light settings, handed on to the Light beside it.
    public class HDAdditionalLightData : MonoBehaviour
    {
        public LightUnit lightUnit;
        private Light Light => GetComponent<Light>();
        public void SetIntensity(float intensity, LightUnit unit) { Light.intensity = intensity; lightUnit = unit; }
        public void SetRange(float range) => Light.range = range;
        public void SetColor(Color color) => Light.color = color;
        public void EnableShadows(bool enabled) => Light.shadows = enabled ? LightShadows.Soft : LightShadows.None;
    }
}

namespace Unity.Collections
{
    public enum Allocator { Temp, Persistent }
}
