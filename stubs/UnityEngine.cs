// Stand-in for the Unity engine (UnityEngine), which cannot be had here. It holds the objects,
// components, transforms, math and clock that src/ and the game's stand-ins use, and the frame
// loop (EngineLoop) that a host drives. Nothing is rendered and no physics runs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using N = System.Numerics;

namespace UnityEngine
{
    /// <summary>An engine object; a destroyed one compares equal to null and converts to false.</summary>
    public class Object
    {
        private string ownName;
        internal bool destroyed;

        public virtual string name { get => ownName; set => ownName = value; }

        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => a ? b && ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        /// <summary>A game object goes with its components and children; their OnDestroy runs.</summary>
        public static void Destroy(Object o)
        {
            // Destruction here is immediate and OnDestroy runs inside the call. Unity only marks
            // the object and destroys it after the current frame's update loop.
            if (o is GameObject gameObject) gameObject.DestroyAll();
            else if (o is Component component && component) component.gameObject.Detach(component);
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public Transform transform { get; private set; }
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes. Unity would also send OnEnable or OnDisable to the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => active = value;

        /// <summary>Attaches a new component and runs its Awake; a Transform type replaces the transform.</summary>
        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            if (component is Transform replacement)
            {
                var old = transform;
                replacement.localPosition = old.localPosition;
                replacement.localRotation = old.localRotation;
                replacement.localScale = old.localScale;
                replacement.parent = old.parent;
                old.parent = null;
                foreach (var child in old.children.ToArray()) child.parent = replacement;
                components.Remove(old);
                transform = replacement;
            }
            Attach(component);
            if (component is MonoBehaviour behaviour)
            {
                // Awake is sent even when the object or a parent is inactive. Unity holds Awake
                // back until the object becomes active.
                EngineLoop.Live.Add(behaviour);
                EngineLoop.Send(behaviour, "Awake");
            }
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        /// <summary>
        /// Inactive objects on the way up are searched too. Unity's default call only returns
        /// components from active objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var at = transform; at != null; at = at.parent)
            {
                var found = at.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            if (includeInactive || activeInHierarchy) found.AddRange(GetComponents<T>());
            foreach (var child in transform.children) found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            return found.ToArray();
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        internal void Detach(Component component)
        {
            components.Remove(component);
            component.destroyed = true;
            if (component is MonoBehaviour behaviour)
            {
                EngineLoop.Live.Remove(behaviour);
                EngineLoop.Send(behaviour, "OnDestroy");
            }
        }

        internal void DestroyAll()
        {
            if (destroyed) return;
            destroyed = true;
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyAll();
            transform.parent = null;
            foreach (var component in components.ToArray()) Detach(component);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object { }

    /// <summary>Where an object sits: local position, rotation and scale in its parent's space.</summary>
    public class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        /// <summary>Setting it keeps the local values, so they are then read in the new parent's space.</summary>
        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var own = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parent == null ? own : parent.localToWorldMatrix * own;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => TransformPoint(Vector3.zero);
            set => localPosition = parent == null ? value : parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);
    }

    /// <summary>A UI object's transform: its position is in screen pixels, the centre of a box of this size.</summary>
    public class RectTransform : Transform
    {
        public Vector2 size { get; set; }
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint)
        {
            var centre = rect.position;
            var scale = rect.lossyScale;
            return Math.Abs(screenPoint.x - centre.x) <= rect.size.x * scale.x / 2f
                && Math.Abs(screenPoint.y - centre.y) <= rect.size.y * scale.y / 2f;
        }
    }

    public record struct Vector2(float x, float y)
    {
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
    }

    public record struct Vector3(float x, float y, float z)
    {
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);

        public float this[int index]
        {
            get => index == 0 ? x : index == 1 ? y : index == 2 ? z : throw new IndexOutOfRangeException();
            set
            {
                if (index == 0) x = value;
                else if (index == 1) y = value;
                else if (index == 2) z = value;
                else throw new IndexOutOfRangeException();
            }
        }

        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        internal N.Vector3 Numeric => new N.Vector3(x, y, z);
    }

    /// <summary>A rotation; Euler angles are in degrees, applied z, then x, then y.</summary>
    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x; this.y = y; this.z = z; this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion Euler(float x, float y, float z) =>
            From(Axis(N.Vector3.UnitY, y) * Axis(N.Vector3.UnitX, x) * Axis(N.Vector3.UnitZ, z));

        /// <summary>Each angle from 0 up to 360; y is the heading, 0 along +z and 90 along +x.</summary>
        public Vector3 eulerAngles
        {
            get
            {
                float ax = MathF.Asin(Math.Clamp(-2f * (y * z - x * w), -1f, 1f));
                float ay = MathF.Atan2(2f * (x * z + y * w), 1f - 2f * (x * x + y * y));
                float az = MathF.Atan2(2f * (x * y + z * w), 1f - 2f * (x * x + z * z));
                return new Vector3(Degrees(ax), Degrees(ay), Degrees(az));
            }
        }

        public static Quaternion Inverse(Quaternion q) => From(N.Quaternion.Inverse(q.Numeric));
        public static Quaternion operator *(Quaternion a, Quaternion b) => From(a.Numeric * b.Numeric);

        internal N.Quaternion Numeric => new N.Quaternion(x, y, z, w);
        private static Quaternion From(N.Quaternion q) => new Quaternion(q.X, q.Y, q.Z, q.W);
        private static N.Quaternion Axis(N.Vector3 axis, float degrees) => N.Quaternion.CreateFromAxisAngle(axis, degrees * Mathf.Deg2Rad);
        private static float Degrees(float radians) => ((radians * Mathf.Rad2Deg) % 360f + 360f) % 360f;
    }

    /// <summary>A transform matrix; <c>a * b</c> applies b first.</summary>
    public struct Matrix4x4
    {
        // Held in System.Numerics' row-vector form: a point p goes to Transform(p, m).
        private N.Matrix4x4 m;

        public static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale) => new Matrix4x4
        {
            m = N.Matrix4x4.CreateScale(scale.Numeric) * N.Matrix4x4.CreateFromQuaternion(rotation.Numeric)
                * N.Matrix4x4.CreateTranslation(position.Numeric),
        };

        public Matrix4x4 inverse => N.Matrix4x4.Invert(m, out var inverted) ? new Matrix4x4 { m = inverted } : default;

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new Matrix4x4 { m = b.m * a.m };

        public Vector3 MultiplyPoint3x4(Vector3 point) => From(N.Vector3.Transform(point.Numeric, m));

        private static Vector3 From(N.Vector3 v) => new Vector3(v.X, v.Y, v.Z);
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
        public Vector3 extents => size * 0.5f;
    }

    public class Collider : Component
    {
        public bool isTrigger { get; set; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>The long axis: 0 for x, 1 for y, 2 for z.</summary>
        public int direction { get; set; } = 1;
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public bool isReadable { get; set; } = true;

        /// <summary>The box around the vertices.</summary>
        public Bounds bounds
        {
            get
            {
                if (vertices.Length == 0) return default;
                var min = new Vector3(vertices.Min(v => v.x), vertices.Min(v => v.y), vertices.Min(v => v.z));
                var max = new Vector3(vertices.Max(v => v.x), vertices.Max(v => v.y), vertices.Max(v => v.z));
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }
    }

    /// <summary>Draws nothing here; its bounds are the world-space box the host gives it.</summary>
    public class Renderer : Component
    {
        public Bounds bounds { get; set; }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer { }

    public static class Mathf
    {
        public const float Rad2Deg = 180f / MathF.PI;
        public const float Deg2Rad = MathF.PI / 180f;

        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static float Abs(float f) => Math.Abs(f);
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Max(params float[] values) => values.Max();
    }

    /// <summary>The engine's clock, advanced by <see cref="EngineLoop.Frame"/>.</summary>
    public static class Time
    {
        public static float unscaledTime { get; set; }
        public static float unscaledDeltaTime { get; set; }
    }

    /// <summary>
    /// The engine's frame loop, driven by the host: each frame advances the clock and sends Update
    /// to every live MonoBehaviour. Awake and OnDestroy are sent as components come and go.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();

        /// <summary>
        /// Update goes to every live behaviour, whether or not its object is active, and Start is
        /// never sent. Unity sends Start before the first Update and skips inactive objects.
        /// </summary>
        public static void Frame(float deltaTime)
        {
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            foreach (var behaviour in Live.ToArray())
            {
                if (behaviour) Send(behaviour, "Update");
            }
        }

        /// <summary>Calls the message's method where the behaviour has one; what it throws is logged, as the engine does.</summary>
        internal static void Send(MonoBehaviour behaviour, string message)
        {
            for (var type = behaviour.GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try { method.Invoke(behaviour, null); }
                catch (TargetInvocationException exception) { System.Console.Error.WriteLine(exception.InnerException); }
                return;
            }
        }
    }

    public enum KeyCode
    {
        None,
        Backspace, Tab, Return, Escape, Space, Delete,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0, Mouse1, Mouse2,
    }
}
