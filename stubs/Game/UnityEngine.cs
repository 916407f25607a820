// Stand-in for the parts of the Unity engine (UnityEngine with its SceneManagement and UI) that the
// plug-in and the store scene call. Objects hold their values and each method does the plain thing
// its name says: there is no physics simulation, rendering or sound.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        // Every game object of the loaded scene and of those kept across loads.
        internal static readonly List<GameObject> m_objects = new();
        internal bool m_destroyed;

        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }

        public string name { get; set; }

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => base.Equals(other);
        public override int GetHashCode() => base.GetHashCode();
        private static bool Dead(Object o) => o is null || o.m_destroyed;

        public static Object FindObjectOfType(Il2CppSystem.Type type, bool includeInactive) =>
            Search(type.m_type, includeInactive).FirstOrDefault();

        public static Il2CppReferenceArray<Object> FindObjectsOfType(Il2CppSystem.Type type, bool includeInactive) =>
            new(Search(type.m_type, includeInactive));

        public static T FindObjectOfType<T>(bool includeInactive = false) where T : Object =>
            (T)FindObjectOfType(Il2CppType.Of<T>(), includeInactive);

        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object =>
            Search(typeof(T), includeInactive).Cast<T>().ToArray();

        // The live components of that type; inactive objects only when asked for.
        private static IEnumerable<Object> Search(Type type, bool includeInactive) =>
            m_objects.Where(go => includeInactive || go.activeInHierarchy)
                .SelectMany(go => go.m_components).Where(type.IsInstanceOfType).ToList();

        // Copies the component's whole object, as a new root object; the copy's fields keep pointing
        // where the original's do.
        public static T Instantiate<T>(T original) where T : Component
        {
            var source = original.gameObject;
            var copy = new GameObject(source.name + "(Clone)");
            copy.SetActive(source.activeSelf);
            copy.transform.position = source.transform.position;
            copy.transform.localScale = source.transform.localScale;
            // Children are not copied, and no Awake runs on the copies. Unity's Instantiate clones
            // the whole hierarchy, points references inside it at the clones and wakes each active
            // copy.
            foreach (var component in source.m_components.Skip(1))
                copy.Attach(component.Copy());
            return (T)copy.m_components[source.m_components.IndexOf(original)];
        }

        public static void DontDestroyOnLoad(Object target) =>
            (target as GameObject ?? ((Component)target).gameObject).m_kept = true;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new();
        // Kept across scene loads (DontDestroyOnLoad).
        internal bool m_kept;

        public GameObject(string name)
        {
            this.name = name;
            m_objects.Add(this);
            AddComponent<Transform>();
        }

        public Transform transform => (Transform)m_components[0];
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => activeSelf = value;

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

        public T AddComponent<T>() where T : Component
        {
            // A class that Il2CppInterop wraps is made through its (IntPtr) constructor.
            var component = typeof(T).GetConstructor(Type.EmptyTypes) != null
                ? Activator.CreateInstance<T>()
                : (T)Activator.CreateInstance(typeof(T), IntPtr.Zero);
            // Awake runs here even on an inactive object, and OnEnable never runs. Unity holds
            // back Awake on an inactive object until it is activated, and it calls OnEnable right
            // after Awake.
            Attach(component);
            // Unity wakes a component as it is added.
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(component, null);
            return component;
        }

        internal void Attach(Component component)
        {
            component.gameObject = this;
            m_components.Add(component);
        }
    }

    public class Component : Object
    {
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal Component Copy()
        {
            var copy = (Component)MemberwiseClone();
            copy.Renew();
            return copy;
        }
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }

        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    // Positions are kept in world space, so a change of parent always keeps the world position.
    public class Transform : Component
    {
        /// <summary>
        /// Moving a parent leaves its children where they were, since each position stands alone;
        /// in Unity, children move with their parent.
        /// </summary>
        public Vector3 position;
        public Vector3 localScale = new(1f, 1f, 1f);
        public Vector3 forward = Vector3.forward;
        public Transform parent { get; private set; }

        public void SetParent(Transform parent, bool worldPositionStays) => this.parent = parent;
    }

    public enum ForceMode { Impulse }

    public class Rigidbody : Component
    {
        public bool isKinematic;
        public bool useGravity = true;
        public float mass = 1f;
        /// <summary>
        /// This is kept apart from the transform's position, so setting one leaves the other
        /// unchanged; in Unity, a body's position and its transform's describe the same pose.
        /// </summary>
        public Vector3 position;
        public Vector3 linearVelocity;
        public Vector3 angularVelocity;

        // With no physics step a body never falls asleep, so there is nothing to wake.
        public void WakeUp() { }

        // An impulse changes the velocity at once, by force over mass.
        public void AddForce(Vector3 force, ForceMode mode) => linearVelocity += force / mass;

        /// <summary>
        /// Unity's impulse torque changes angular velocity through the inverse inertia tensor, not
        /// by dividing by mass as this stub does.
        /// </summary>
        public void AddTorque(Vector3 torque, ForceMode mode) => angularVelocity += torque / mass;
    }

    public class Collider : Component
    {
        public bool enabled = true;
    }

    public struct LayerMask
    {
        public int value;
    }

    public struct RaycastHit
    {
        public Vector3 point;
    }

    public static class Physics
    {
        // The store's floor is the plane y = 0; nothing else is hit.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask)
        {
            hit = default;
            var dir = direction.normalized;
            if (dir.y >= 0f || origin.y < 0f) return false;
            var distance = origin.y / -dir.y;
            if (distance > maxDistance) return false;
            hit.point = origin + dir * distance;
            return true;
        }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 operator *(Vector2 v, float d) => new(v.x * d, v.y * d);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 down => new(0f, -1f, 0f);
        public static Vector3 forward => new(0f, 0f, 1f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 v, float d) => new(v.x * d, v.y * d, v.z * d);
        public static Vector3 operator /(Vector3 v, float d) => new(v.x / d, v.y / d, v.z / d);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color operator *(Color c, float d) => new(c.r * d, c.g * d, c.b * d, c.a * d);

        public static Color HSVToRGB(float H, float S, float V)
        {
            var h = (H % 1f + 1f) % 1f * 6f;
            var i = (int)h;
            var f = h - i;
            var p = V * (1f - S);
            var q = V * (1f - S * f);
            var t = V * (1f - S * (1f - f));
            return (i % 6) switch
            {
                0 => new(V, t, p),
                1 => new(q, V, p),
                2 => new(p, V, t),
                3 => new(p, q, V),
                4 => new(t, p, V),
                _ => new(V, p, q),
            };
        }

        public override string ToString() => $"({r:0.00}, {g:0.00}, {b:0.00}, {a:0.00})";
    }

    public static class Mathf
    {
        public const float PI = MathF.PI;
        public const float Deg2Rad = MathF.PI / 180f;

        public static float Max(float a, float b) => MathF.Max(a, b);
        /// <summary>
        /// Math.Clamp throws when min is above max, while Unity's Mathf.Clamp returns a value in
        /// that case.
        /// </summary>
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
    }

    public static class Random
    {
        private static readonly System.Random m_random = new();

        public static float value => (float)m_random.NextDouble();

        // The upper bound is excluded; an empty range gives its lower bound.
        public static int Range(int minInclusive, int maxExclusive) =>
            maxExclusive <= minInclusive ? minInclusive : m_random.Next(minInclusive, maxExclusive);

        /// <summary>
        /// value stays below 1, so maxInclusive itself is never returned, while Unity's float Range
        /// can return it.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + value * (maxInclusive - minInclusive);

        public static Vector2 insideUnitCircle
        {
            get
            {
                Vector2 v;
                do v = new Vector2(Range(-1f, 1f), Range(-1f, 1f)); while (v.x * v.x + v.y * v.y > 1f);
                return v;
            }
        }

        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 v;
                do v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1f);
                return v;
            }
        }
    }

    public static class Time
    {
        public static float timeScale = 1f;
        // Seconds of the last frame, scaled by timeScale.
        public static float deltaTime;
        // Seconds of the last frame as the clock ran.
        public static float unscaledDeltaTime;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState;
        public static bool visible = true;
    }

    public static class RenderSettings
    {
        public static Color ambientLight;
    }

    public class Light : Behaviour
    {
        public float intensity = 1f;
        public Color color = new(1f, 1f, 1f);
    }

    public enum RenderMode { ScreenSpaceOverlay }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        private static Scene m_active;

        public static Scene GetActiveScene() => m_active;

        // Every object not kept across loads goes with the old scene.
        public static void LoadScene(string sceneName)
        {
            // The old scene goes at once here. Unity's LoadScene completes on the next frame and
            // calls OnDestroy on what it removes, and neither happens in this stub.
            foreach (var go in Object.m_objects.ToList())
            {
                var root = go.transform;
                while (root.parent != null) root = root.parent;
                if (root.gameObject.m_kept) continue;
                go.m_destroyed = true;
                go.m_components.ForEach(c => c.m_destroyed = true);
                Object.m_objects.Remove(go);
            }
            m_active = new Scene { name = sceneName };
        }
    }
}

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public Color color;
        public bool raycastTarget = true;
    }
}
