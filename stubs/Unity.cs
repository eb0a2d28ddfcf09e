/*
 * Stand-in for the Unity engine (UnityEngine, UnityEngine.Events): game objects with a transform
 * tree and components, Instantiate and Destroy, the frame's Update calls, and the value types the
 * plugin uses. No rendering, physics or rotation: a screen-space-overlay Canvas maps world x/y to
 * screen pixels, and Physics.Raycast hits nothing.
 */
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
        private bool _destroyed;
        // Live components, for FindObjectsByType and the frame loop.
        internal static readonly List<Component> Live = new List<Component>();

        public virtual string name { get; set; }

        public static implicit operator bool(Object o) => !(o is null) && !o._destroyed;
        public static bool operator ==(Object a, Object b) => (a ? 1 : 0) == (b ? 1 : 0) && (!a || ReferenceEquals(a, b));
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Only a GameObject is copied here; Unity also accepts a component and returns the
        /// matching component on the copy.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var copy = GameObject.Clone(original as GameObject);
            copy.transform.SetParent(parent);
            return copy as T;
        }

        /// <summary>
        /// The rotation is ignored in this stub, unlike Unity, which sets the copy's rotation.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = GameObject.Clone(original as GameObject);
            copy.transform.position = position;
            return copy as T;
        }

        // Immediate rather than at the end of the frame; a destroyed object reads as null.
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                go.transform.SetParent(null);
                go.DestroyTree();
            }
            else if (obj is Component c)
            {
                c.gameObject.Components.Remove(c);
                c.Kill();
            }
        }

        internal void MarkDestroyed() => _destroyed = true;

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            Live.OfType<T>().Where(c => c && (c as Component).gameObject.activeInHierarchy).ToArray();

        internal static void Call(object target, string method) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(target, null);
    }

    public enum FindObjectsSortMode { None }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        internal void Kill()
        {
            if (!this) return;
            if (this is MonoBehaviour) Call(this, "OnDestroy");
            MarkDestroyed();
            Live.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting this calls no OnEnable or OnDisable in this stub, unlike Unity, which does for a
        /// behaviour on an active object.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        // One frame: Update on every live, enabled behaviour of an active object.
        public static void RunUpdate()
        {
            foreach (var b in Live.OfType<MonoBehaviour>().ToList())
            {
                if (b && b.enabled && b.gameObject.activeInHierarchy) Call(b, "Update");
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (var type in components.Where(t => t != typeof(RectTransform))) AddComponent(type);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes in this stub; Unity also calls OnEnable or OnDisable on the
        /// behaviours whose active state changes, and Awake on first activation.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // Runs the component's Awake at once, as Unity does for an active object.
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            // This stub runs Awake even when the object is inactive, whereas Unity waits until the
            // object becomes active.
            Call(component, "Awake");
            return component;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            Components.Add(component);
            Live.Add(component);
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.Cast<Transform>().ToList()) child.gameObject.DestroyTree();
            foreach (var c in Components.ToList()) c.Kill();
            MarkDestroyed();
        }

        // Copies the object, its children and components. Fields are copied, and references into
        // the copied tree point at the copies; an event gets its own object without the runtime
        // listeners.
        internal static GameObject Clone(GameObject original)
        {
            var map = new Dictionary<object, object>();
            var copy = CopyTree(original, map);
            copy.name = original.name + "(Clone)";
            foreach (var pair in map.Where(p => p.Key is Component && !(p.Key is Transform)))
            {
                for (var type = pair.Key.GetType(); type != typeof(Component); type = type.BaseType)
                {
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var value = field.GetValue(pair.Key);
                        field.SetValue(pair.Value, value != null && map.TryGetValue(value, out var mapped) ? mapped
                            : value is Events.UnityEventBase e ? e.CopyPersistent() : value);
                    }
                }
            }
            // Awake runs on every copied behaviour, inactive ones too, whereas Unity runs it only
            // on the copies that are active.
            foreach (var c in map.Values.OfType<MonoBehaviour>().ToList()) Call(c, "Awake");
            return copy;
        }

        private static GameObject CopyTree(GameObject source, Dictionary<object, object> map)
        {
            var copy = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : new Type[0]);
            copy.activeSelf = source.activeSelf;
            copy.transform.CopyLayout(source.transform);
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (var c in source.Components.Where(c => !(c is Transform)))
            {
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(cc);
                map[c] = cc;
            }
            foreach (Transform child in source.transform) CopyTree(child.gameObject, map).transform.SetParent(copy.transform);
            return copy;
        }
    }

    public class Transform : Component, IEnumerable
    {
        private readonly List<Transform> _children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        /// <summary>
        /// Always world z here, unlike Unity, where it follows the transform's rotation.
        /// </summary>
        public Vector3 forward => Vector3.forward;
        public Vector3 position
        {
            // Sum of the local positions up the tree; Unity also applies each parent's rotation
            // and scale.
            get => (parent != null ? parent.position : Vector3.zero) + localPosition;
            set => localPosition = value - (parent != null ? parent.position : Vector3.zero);
        }

        public void SetParent(Transform newParent)
        {
            parent?._children.Remove(this);
            parent = newParent;
            newParent?._children.Add(this);
        }

        public Transform Find(string path)
        {
            var node = this;
            foreach (var part in path.Split('/'))
            {
                node = node._children.FirstOrDefault(c => c.name == part);
                if (node == null) return null;
            }
            return node;
        }

        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();

        internal virtual void CopyLayout(Transform source) => localPosition = source.localPosition;
    }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchoredPosition
        {
            // Equal to localPosition in this stub; Unity measures it from the anchors' reference
            // point instead.
            get => new Vector2(localPosition.x, localPosition.y);
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }
        /// <summary>
        /// Size is sizeDelta alone here; Unity adds the parent's size times the anchor spread
        /// (anchorMax minus anchorMin), so the two match only when the anchors coincide.
        /// </summary>
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

        public void SetSizeWithCurrentAnchors(Axis axis, float size) =>
            sizeDelta = axis == Axis.Horizontal ? new Vector2(size, sizeDelta.y) : new Vector2(sizeDelta.x, size);

        // 0 = bottom-left, 1 = top-left, 2 = top-right, 3 = bottom-right.
        public void GetWorldCorners(Vector3[] corners)
        {
            var p = position;
            float x0 = p.x + rect.x, y0 = p.y + rect.y, x1 = x0 + sizeDelta.x, y1 = y0 + sizeDelta.y;
            corners[0] = new Vector3(x0, y0, p.z);
            corners[1] = new Vector3(x0, y1, p.z);
            corners[2] = new Vector3(x1, y1, p.z);
            corners[3] = new Vector3(x1, y0, p.z);
        }

        internal override void CopyLayout(Transform source)
        {
            base.CopyLayout(source);
            var r = (RectTransform)source;
            anchorMin = r.anchorMin;
            anchorMax = r.anchorMax;
            pivot = r.pivot;
            sizeDelta = r.sizeDelta;
        }
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x, y, width, height;
        public Vector2 size => new Vector2(width, height);
    }

    public struct Vector2 : IFormattable
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public override bool Equals(object o) => o is Vector2 v && v == this;
        public override int GetHashCode() => (x, y).GetHashCode();
        public override string ToString() => ToString("F2", CultureInfo.InvariantCulture);
        public string ToString(string format, IFormatProvider provider) =>
            $"({x.ToString(format, CultureInfo.InvariantCulture)}, {y.ToString(format, CultureInfo.InvariantCulture)})";
    }

    public struct Vector3 : IFormattable
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public Vector3 normalized => sqrMagnitude > 0f ? this * (1f / (float)Math.Sqrt(sqrMagnitude)) : zero;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt((a - b).sqrMagnitude);
        public override string ToString() => ToString("F2", CultureInfo.InvariantCulture);
        public string ToString(string format, IFormatProvider provider) =>
            $"({x.ToString(format, CultureInfo.InvariantCulture)}, {y.ToString(format, CultureInfo.InvariantCulture)}, {z.ToString(format, CultureInfo.InvariantCulture)})";
    }

    // No rotation is modelled; a rotation only keeps the direction it looks along.
    public struct Quaternion
    {
        public Vector3 forward;
        public static Quaternion identity => new Quaternion { forward = Vector3.forward };
        public static Quaternion LookRotation(Vector3 forward) => new Quaternion { forward = forward };
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color grey => new Color(0.5f, 0.5f, 0.5f, 1f);
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
    }

    // Set by the frame loop of whoever runs the stand-in world.
    public static class Time
    {
        public static float unscaledTime { get; set; }
    }

    public static class LayerMask
    {
        /// <summary>
        /// Always 0 in this stub, unlike Unity, which sets a bit for each named layer.
        /// </summary>
        public static int GetMask(params string[] layerNames) => 0;
    }

    public struct RaycastHit
    {
        public Vector3 point;
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask)
        {
            hit = default;
            return false;
        }
    }

    public class Sprite : Object { }

    public class Camera : Behaviour { }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public Canvas rootCanvas
        {
            get
            {
                var canvas = this;
                for (var t = transform.parent; t != null; t = t.parent) canvas = t.gameObject.GetComponent<Canvas>() ?? canvas;
                return canvas;
            }
        }
    }

    public static class RectTransformUtility
    {
        // Only overlay canvases are modelled: world x/y are screen pixels.
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => new Vector2(worldPoint.x, worldPoint.y);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public enum UnityEventCallState { Off, EditorAndRuntime, RuntimeOnly }

    public abstract class UnityEventBase
    {
        // Listeners set up in the editor, which a copy keeps.
        private readonly List<(Delegate call, UnityEventCallState state)> _persistent = new List<(Delegate, UnityEventCallState)>();
        private protected readonly List<Delegate> Runtime = new List<Delegate>();

        public int GetPersistentEventCount() => _persistent.Count;
        public void SetPersistentListenerState(int index, UnityEventCallState state) => _persistent[index] = (_persistent[index].call, state);
        public void RemoveAllListeners() => Runtime.Clear();

        internal UnityEventBase CopyPersistent()
        {
            var copy = (UnityEventBase)Activator.CreateInstance(GetType());
            copy._persistent.AddRange(_persistent);
            return copy;
        }

        private protected void Fire(params object[] args)
        {
            foreach (var call in _persistent.Where(p => p.state != UnityEventCallState.Off).Select(p => p.call).Concat(Runtime.ToList()))
                call.DynamicInvoke(args);
        }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Runtime.Add(call);
        public void Invoke() => Fire();
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Runtime.Add(call);
        public void Invoke(T0 arg0) => Fire(arg0);
    }
}
