// Stand-in for the Unity engine: objects, components and transforms with real vector and
// rotation math, a frame that runs Update and trigger messages, and renderers, lights and
// rigidbodies that only hold their values (no rendering, no real physics).
using System.Diagnostics;
using System.Reflection;
using GTFO.API.Utilities;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 up => new(0f, 1f, 0f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this * (1f / magnitude) : zero;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new(0f, 0f, 0f, 1f);

        public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var axis = new Vector3(q.x, q.y, q.z);
            var t = Vector3.Cross(axis, v) * 2f;
            return v + t * q.w + Vector3.Cross(axis, t);
        }

        /// <summary>The rotation whose local Z axis points along forward, with its Y axis towards up.</summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            // A zero forward gives the non-unit (0, 0, 0.5, 0) here: f, r and u all come out zero,
            // so the last branch runs with s2 = 2. Unity returns identity and logs that the
            // viewing vector is zero.
            var f = forward.normalized;
            var r = Vector3.Cross(upwards, f);
            if (r.sqrMagnitude < 1e-10f)
            {
                r = Vector3.Cross(MathF.Abs(f.x) < 0.9f ? new Vector3(1f, 0f, 0f) : Vector3.up, f);
            }

            r = r.normalized;
            var u = Vector3.Cross(f, r);
            float trace = r.x + u.y + f.z;
            if (trace > 0f)
            {
                float s = MathF.Sqrt(trace + 1f) * 2f;
                return new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, 0.25f * s);
            }

            if (r.x > u.y && r.x > f.z)
            {
                float s = MathF.Sqrt(1f + r.x - u.y - f.z) * 2f;
                return new Quaternion(0.25f * s, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
            }

            if (u.y > f.z)
            {
                float s = MathF.Sqrt(1f + u.y - r.x - f.z) * 2f;
                return new Quaternion((u.x + r.y) / s, 0.25f * s, (f.y + u.z) / s, (f.x - r.z) / s);
            }

            float s2 = MathF.Sqrt(1f + f.z - r.x - u.y) * 2f;
            return new Quaternion((f.x + r.z) / s2, (f.y + u.z) / s2, 0.25f * s2, (r.y - u.x) / s2);
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => MathF.Max(a, b);
        public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = -2f * t * t * t + 3f * t * t;
            return to * t + from * (1f - t);
        }
    }

    public static class Time
    {
        private static readonly Stopwatch SinceStartup = Stopwatch.StartNew();

        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup => (float)SinceStartup.Elapsed.TotalSeconds;
    }

    public class Object
    {
        private static int _lastInstanceId;
        private readonly int _instanceId = Interlocked.Increment(ref _lastInstanceId);
        internal bool Destroyed;

        public string name { get; set; } = string.Empty;

        public int GetInstanceID() => _instanceId;

        public static void Destroy(Object obj)
        {
            if (obj != null)
            {
                // Destroys at once, so the object compares equal to null right away; Unity delays
                // destruction until after the current Update loop.
                obj.DestroyNow();
            }
        }

        /// <summary>Keeps the object across scene loads; this engine loads no scenes.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        internal virtual void DestroyNow() => Destroyed = true;

        public static bool operator ==(Object a, Object b)
        {
            bool aGone = a is null || a.Destroyed;
            bool bGone = b is null || b.Destroyed;
            return aGone || bGone ? aGone && bGone : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => _instanceId;
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Scene = new();
        private readonly List<Component> _components = new();

        public GameObject(string name)
        {
            this.name = name;
            transform = Attach(new Transform());
            Scene.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        internal IReadOnlyList<Component> Components => _components;

        /// <summary>
        /// Only sets the flag and sends no OnEnable or OnDisable, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        /// <summary>
        /// Sends no Awake or OnEnable, and Start never runs; Unity calls Awake and OnEnable when
        /// the component is added to an active object, and Start before its first Update.
        /// </summary>
        public T AddComponent<T>() where T : Component, new() => Attach(new T());

        public T GetComponent<T>() => _components.Where(c => !c.Destroyed).OfType<T>().FirstOrDefault();

        private T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            _components.Add(component);
            return component;
        }

        internal override void DestroyNow()
        {
            if (Destroyed)
            {
                return;
            }

            foreach (var child in transform.Children.ToArray())
            {
                child.gameObject.DestroyNow();
            }

            foreach (var component in _components)
            {
                // Only OnDestroy is sent; Unity first sends OnDisable to an enabled behaviour on
                // an active object.
                Messages.Send(component, "OnDestroy");
                component.DestroyNow();
            }

            transform.SetParent(null, true);
            Scene.Remove(this);
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            // Inactive objects are searched too; Unity's overload without includeInactive skips
            // components on inactive objects.
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }

            return default;
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new();

        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var worldPosition = position;
            var worldRotation = rotation;
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
        }

        /// <summary>
        /// Ignores scale, which this Transform lacks; Unity's TransformPoint also scales the point
        /// by localScale.
        /// </summary>
        public Vector3 TransformPoint(Vector3 point) => position + rotation * point;
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Renderer : Component
    {
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public Material material { get; set; }
    }

    public enum LineAlignment
    {
        View,
        TransformZ
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] _positions = Array.Empty<Vector3>();

        public bool useWorldSpace { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public float startWidth { get; set; }
        public float endWidth { get; set; }

        public int positionCount
        {
            get => _positions.Length;
            set => Array.Resize(ref _positions, value);
        }

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
    }

    public enum LightType
    {
        Spot,
        Directional,
        Point
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; }
        public Color color { get; set; }
        public float intensity { get; set; }
        public float range { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public sealed class CapsuleCollider : Collider
    {
        public int direction { get; set; } = 1;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public Vector3 center { get; set; }

        /// <summary>Whether a world point lies within radius of the capsule's axis segment.</summary>
        internal bool Contains(Vector3 point)
        {
            var axis = direction == 0 ? new Vector3(1f, 0f, 0f) : direction == 1 ? Vector3.up : new Vector3(0f, 0f, 1f);
            var half = axis * Mathf.Max(0f, height * 0.5f - radius);
            var a = transform.TransformPoint(center - half);
            var ab = transform.TransformPoint(center + half) - a;
            float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(point - a, ab) / ab.sqrMagnitude) : 0f;
            return Vector3.Distance(point, a + ab * t) <= radius;
        }
    }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Gives a new shader for any name; Unity returns null when no shader has that name.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public sealed class Material : Object
    {
        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; }
        public Color color { get; set; }
    }

    /// <summary>Unity's messages: found on a behaviour by name and sent, as the engine does.</summary>
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Cache = new();

        internal static void Send(Component target, string message, params object[] args)
        {
            if (target is not MonoBehaviour)
            {
                return;
            }

            var key = (target.GetType(), message);
            if (!Cache.TryGetValue(key, out var method))
            {
                method = key.Item1.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                Cache[key] = method;
            }

            method?.Invoke(target, args);
        }
    }

    /// <summary>The engine's frame, run by the game's side.</summary>
    internal static class EngineLoop
    {
        internal const float FrameTime = 1f / 60f;

        internal static void RunFrame()
        {
            Time.frameCount++;
            // deltaTime is fixed at 1/60 s (about 0.0167) on every frame; Unity measures the real
            // time since the last frame.
            Time.deltaTime = FrameTime;
            // Update runs before the trigger pass here; Unity runs its physics step, and with it
            // OnTriggerStay, before Update in a frame.
            foreach (var go in GameObject.Scene.ToArray())
            {
                foreach (var component in go.Components.ToArray())
                {
                    if (go.activeInHierarchy && component is Behaviour { enabled: true } && component != null)
                    {
                        Messages.Send(component, "Update");
                    }
                }
            }

            var scene = GameObject.Scene.Where(go => go.activeInHierarchy).ToArray();
            foreach (var go in scene)
            {
                foreach (var trigger in go.Components.OfType<CapsuleCollider>().Where(c => c.enabled && c.isTrigger && c != null).ToArray())
                {
                    // A collider counts as inside when its object's position lies in the capsule,
                    // with no Rigidbody needed, and only the trigger's object is told; Unity tests
                    // collider volumes, needs a Rigidbody on one side and sends OnTriggerStay to
                    // both objects.
                    foreach (var collider in scene.Where(other => other != go).SelectMany(other => other.Components.OfType<Collider>()).ToArray())
                    {
                        if (!collider.enabled || collider == null || !trigger.Contains(collider.transform.position))
                        {
                            continue;
                        }

                        foreach (var behaviour in go.Components.OfType<MonoBehaviour>().ToArray())
                        {
                            if (behaviour.enabled && behaviour != null)
                            {
                                Messages.Send(behaviour, "OnTriggerStay", collider);
                            }
                        }
                    }
                }
            }

            LiveEdit.DispatchPending();
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On
    }
}
