// Stand-in for the parts of the Unity engine (UnityEngine.CoreModule) that the mod and the
// example call. The engine can't run here: this keeps Unity's conventions (left-handed axes,
// angles in degrees, a destroyed object equal to null) so that the mod's maths gives the
// same results as in the game. Every object is active, so includeInactive changes nothing,
// and Destroy takes effect at once rather than at the end of the frame.
using System;
using System.Collections.Generic;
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

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 back => new Vector3(0f, 0f, -1f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);

        // Unity hands back zero for a vector too short to have a direction.
        public Vector3 normalized
        {
            get
            {
                var length = magnitude;
                return length > 1e-5f ? this / length : zero;
            }
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        public static Vector3 Cross(Vector3 a, Vector3 b) =>
            new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp(t, 0f, 1f);

        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal)
        {
            var sqr = planeNormal.sqrMagnitude;
            return sqr < 1e-15f ? vector : vector - planeNormal * (Dot(vector, planeNormal) / sqr);
        }

        // The unsigned angle in degrees; 0 when either vector is too short to have a direction.
        public static float Angle(Vector3 from, Vector3 to)
        {
            var denominator = MathF.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
            if (denominator < 1e-15f) return 0f;
            return MathF.Acos(Mathf.Clamp(Dot(from, to) / denominator, -1f, 1f)) * 180f / MathF.PI;
        }

        // Negative when the turn from one to the other runs against the axis.
        public static float SignedAngle(Vector3 from, Vector3 to, Vector3 axis)
        {
            return Dot(axis, Cross(from, to)) < 0f ? -Angle(from, to) : Angle(from, to);
        }

        internal N.Vector3 ToNumerics() => new N.Vector3(x, y, z);

        public override string ToString() => $"({x:F3}, {y:F3}, {z:F3})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        private Quaternion(N.Quaternion q) : this(q.X, q.Y, q.Z, q.W)
        {
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        private N.Quaternion ToNumerics() => new N.Quaternion(x, y, z, w);

        // a * b turns by b first, then by a.
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(a.ToNumerics() * b.ToNumerics());

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var r = N.Vector3.Transform(v.ToNumerics(), q.ToNumerics());
            return new Vector3(r.X, r.Y, r.Z);
        }

        public static Quaternion Inverse(Quaternion q) => new Quaternion(N.Quaternion.Inverse(q.ToNumerics()));

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            var n = axis.normalized;
            if (n.sqrMagnitude < 0.5f) return identity;
            return new Quaternion(N.Quaternion.CreateFromAxisAngle(n.ToNumerics(), angle * MathF.PI / 180f));
        }

        // Turns about z, then x, then y, as Unity does.
        public static Quaternion Euler(Vector3 euler) =>
            AngleAxis(euler.y, Vector3.up) * AngleAxis(euler.x, Vector3.right) * AngleAxis(euler.z, Vector3.forward);

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) =>
            new Quaternion(N.Quaternion.Slerp(a.ToNumerics(), b.ToNumerics(), Mathf.Clamp(t, 0f, 1f)));

        // The angle in degrees of the turn from one rotation to the other.
        public static float Angle(Quaternion a, Quaternion b)
        {
            var dot = MathF.Min(MathF.Abs(N.Quaternion.Dot(a.ToNumerics(), b.ToNumerics())), 1f);
            return dot > 1f - 1e-6f ? 0f : MathF.Acos(dot) * 2f * 180f / MathF.PI;
        }

        // The rotation whose +z is forward and whose +y lies as near up as it can.
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            var z = forward.normalized;
            if (z.sqrMagnitude < 0.5f) return identity;
            var x = Vector3.Cross(upwards, z).normalized;
            if (x.sqrMagnitude < 0.5f) return FromToRotation(Vector3.forward, z);
            var y = Vector3.Cross(z, x);
            var m = new N.Matrix4x4(x.x, x.y, x.z, 0f, y.x, y.y, y.z, 0f, z.x, z.y, z.z, 0f, 0f, 0f, 0f, 1f);
            return new Quaternion(N.Quaternion.Normalize(N.Quaternion.CreateFromRotationMatrix(m)));
        }

        // The shortest turn from one direction to the other; half a turn about any
        // perpendicular when they are opposite.
        public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
        {
            var from = fromDirection.normalized;
            var to = toDirection.normalized;
            if (from.sqrMagnitude < 0.5f || to.sqrMagnitude < 0.5f) return identity;
            var dot = Vector3.Dot(from, to);
            if (dot < -0.999999f)
            {
                var axis = Vector3.Cross(from, Vector3.right);
                if (axis.sqrMagnitude < 1e-6f) axis = Vector3.Cross(from, Vector3.up);
                return AngleAxis(180f, axis);
            }
            var cross = Vector3.Cross(from, to);
            return new Quaternion(N.Quaternion.Normalize(new N.Quaternion(cross.x, cross.y, cross.z, 1f + dot)));
        }
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);

        public static float Sqrt(float f) => MathF.Sqrt(f);

        public static float Min(float a, float b) => Math.Min(a, b);

        public static float Max(params float[] values)
        {
            if (values.Length == 0) return 0f;
            var max = values[0];
            foreach (var v in values) max = Math.Max(max, v);
            return max;
        }

        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    }

    public class Object
    {
        private static int _nextId = 1;
        private readonly int _id = _nextId++;
        private bool _destroyed;

        public virtual string name { get; set; }

        public int GetInstanceID() => _id;

        public static void Destroy(Object obj)
        {
            if (!IsNull(obj)) obj.OnDestroy();
        }

        /// <summary>
        /// This only sets the flag, so a destroyed Component stays in its GameObject's component
        /// list and GetComponentsInChildren still returns it, while Unity removes a destroyed
        /// component from its object.
        /// </summary>
        internal virtual void OnDestroy()
        {
            _destroyed = true;
        }

        private static bool IsNull(Object obj) => ReferenceEquals(obj, null) || obj._destroyed;

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            if (IsNull(a) || IsNull(b)) return IsNull(a) && IsNull(b);
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// A null argument gives false here even when this object is destroyed. Unity's Equals
        /// treats a null argument as == does and returns true for a destroyed object.
        /// </summary>
        public override bool Equals(object other) => other is Object o && this == o;

        public override int GetHashCode() => _id;
    }

    public enum PrimitiveType
    {
        Cylinder,
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        internal IReadOnlyList<Component> Components => _components;

        // A placeholder shape: the object alone, since nothing draws it here.
        public static GameObject CreatePrimitive(PrimitiveType type) => new GameObject(type.ToString());

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T();
            component.gameObject = this;
            _components.Add(component);
            return component;
        }

        // The object goes with its components and its children, and leaves its parent.
        internal override void OnDestroy()
        {
            base.OnDestroy();
            foreach (var component in _components) component.OnDestroy();
            for (var i = transform.childCount - 1; i >= 0; i--) Destroy(transform.GetChild(i).gameObject);
            transform.SetParent(null, false);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        // Self first, then each child's subtree in order, as Unity walks them.
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(transform, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, List<T> found)
        {
            foreach (var component in t.gameObject.Components)
            {
                if (component is T match) found.Add(match);
            }
            for (var i = 0; i < t.childCount; i++) Collect(t.GetChild(i), found);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Changing enabled here calls no OnEnable or OnDisable, which Unity calls on a behaviour
        /// that defines them.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public sealed class Transform : Component
    {
        private readonly List<Transform> _children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public int childCount => _children.Count;

        public Transform GetChild(int index) => _children[index];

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

        // The scale along the object's own axes, leaving out any skew from rotated parents.
        public Vector3 lossyScale => parent == null ? localScale : Scale(parent.lossyScale, localScale);

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 point)
        {
            var local = localPosition + localRotation * Scale(localScale, point);
            return parent == null ? local : parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var local = Quaternion.Inverse(localRotation) * ((parent == null ? point : parent.InverseTransformPoint(point)) - localPosition);
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            var position = this.position;
            var rotation = this.rotation;
            var scale = lossyScale;
            this.parent?._children.Remove(this);
            this.parent = parent;
            parent?._children.Add(this);
            if (!worldPositionStays) return;
            this.position = position;
            this.rotation = rotation;
            localScale = parent == null ? scale : new Vector3(scale.x / parent.lossyScale.x, scale.y / parent.lossyScale.y, scale.z / parent.lossyScale.z);
        }

        private static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
    }
}
