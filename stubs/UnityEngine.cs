// Stand-in for the Unity engine: objects, components, a plain 2-D transform model, the audio output and
// the engine's own calls (Awake, OnEnable, Update, OnAudioFilterRead). No rendering, no rotation, no
// scenes: a world point is the parent's world point plus the parent's scale times the local one.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        /// <summary>Clones the whole hierarchy under parent, then enables it when it is active there.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            // Unity also sends Awake to each component of an active clone; this stub sends only
            // OnEnable, so Awake never runs on clones.
            GameObject copy = GameObject.Copy(original, parent);
            if (copy.activeInHierarchy)
                copy.Enable();
            return copy;
        }

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            GameObject.Live
                .Where(g => includeInactive || g.activeInHierarchy)
                .SelectMany(g => g.Components.OfType<T>())
                .ToArray();

        /// <summary>Scenes are not modelled, so every object already outlives a scene load.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        /// <summary>Takes the object and everything under it out of the live objects at once.</summary>
        public static void DestroyImmediate(GameObject obj)
        {
            // Unity sends OnDisable and OnDestroy to the removed components; this stub sends
            // neither.
            obj.transform.SetParent(null);
            foreach (Transform t in obj.GetComponentsInChildren<Transform>(true))
                GameObject.Live.Remove(t.gameObject);
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        private GameObject()
        {
            Live.Add(this);
        }

        /// <summary>typeof(RectTransform) among the types makes a UI object.</summary>
        public GameObject(string name, params Type[] components) : this()
        {
            this.name = name;
            // Unity adds a component of each listed type; here every type other than RectTransform
            // is ignored.
            Add(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
        }

        public Transform transform => (Transform)Components[0];

        public bool activeSelf { get; private set; } = true;

        public bool activeInHierarchy =>
            activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Unity sends OnDisable when an object leaves the active hierarchy; this stub sends
        /// nothing on deactivation, only OnEnable on activation.
        /// </summary>
        public void SetActive(bool value)
        {
            bool was = activeInHierarchy;
            activeSelf = value;
            if (!was && activeInHierarchy)
                Enable();
        }

        public T AddComponent<T>() where T : Component, new() => (T)Add(new T());

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive) =>
            GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        /// <summary>Unity's order: this object's components first, then each child's, depth-first.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy)
                return;
            found.AddRange(go.Components.OfType<T>());
            foreach (Transform child in go.transform)
                Collect(child.gameObject, includeInactive, found);
        }

        private Component Add(Component component)
        {
            component.gameObject = this;
            Components.Add(component);
            // Unity holds back Awake until an inactive object is first activated; this stub sends
            // Awake at once, active or not.
            EngineLoop.Send(component, "Awake");
            if (activeInHierarchy)
                EngineLoop.Send(component, "OnEnable");
            return component;
        }

        /// <summary>OnEnable on every component of this object and its active children.</summary>
        internal void Enable()
        {
            foreach (Component component in GetComponentsInChildren<Component>(false))
                EngineLoop.Send(component, "OnEnable");
        }

        internal static GameObject Copy(GameObject original, Transform parent)
        {
            var copy = new GameObject { name = original.name, activeSelf = original.activeSelf };
            foreach (Component component in original.Components)
            {
                Component clone = component.Clone();
                clone.gameObject = copy;
                copy.Components.Add(clone);
            }
            copy.transform.SetParent(parent);
            foreach (Transform child in original.transform)
                Copy(child.gameObject, copy.transform);
            return copy;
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

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        /// <summary>Copies every field; serialised events are copied with their persistent listeners only.</summary>
        internal virtual Component Clone()
        {
            // Unity's Instantiate copies only serialised fields, deep for lists and arrays, and
            // gives unserialised private fields their initial values; this shallow copy carries
            // every field and shares lists, arrays and other references with the original, events
            // aside.
            var copy = (Component)MemberwiseClone();
            for (Type type = GetType(); type != typeof(Component); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public |
                                                           BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (field.GetValue(this) is UnityEventBase e)
                        field.SetValue(copy, e.Clone());
            return copy;
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component, IEnumerable
    {
        private Transform _parent;
        private List<Transform> _children = new List<Transform>();

        public Vector3 localPosition { get; set; }

        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => _parent;

        public Transform root => _parent == null ? this : _parent.root;

        /// <summary>Local position and scale are kept.</summary>
        public void SetParent(Transform parent)
        {
            // Unity's one-argument SetParent keeps the world position and changes the local one;
            // this stub leaves the local values as they were.
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
        }

        /// <summary>
        /// Unity's Find also takes slash-separated paths to deeper children; this stub matches only
        /// a direct child's exact name.
        /// </summary>
        public Transform Find(string n) => _children.FirstOrDefault(c => c.name == n);

        /// <summary>True for the transform itself and for any transform below parent.</summary>
        public bool IsChildOf(Transform parent) => this == parent || (_parent != null && _parent.IsChildOf(parent));

        public void SetAsFirstSibling()
        {
            _parent._children.Remove(this);
            _parent._children.Insert(0, this);
        }

        public IEnumerator GetEnumerator() => _children.GetEnumerator();

        private Vector3 WorldScale => _parent == null ? localScale : Scale(_parent.WorldScale, localScale);

        private Vector3 WorldPosition => _parent == null ? localPosition : _parent.TransformPoint(localPosition);

        internal Vector3 TransformPoint(Vector3 local) => WorldPosition + Scale(WorldScale, local);

        public Vector3 InverseTransformPoint(Vector3 world)
        {
            Vector3 d = world - WorldPosition, s = WorldScale;
            return new Vector3(d.x / s.x, d.y / s.y, d.z / s.z);
        }

        private static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

        internal override Component Clone()
        {
            var copy = (Transform)base.Clone();
            copy._parent = null;
            copy._children = new List<Transform>();
            return copy;
        }
    }

    /// <summary>
    /// The plain model: anchors are not applied, the rect comes from sizeDelta and pivot, and
    /// anchoredPosition is the same point as localPosition.
    /// </summary>
    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 sizeDelta { get; set; }

        public Vector2 anchoredPosition
        {
            get => localPosition;
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }

        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

        /// <summary>Bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.x, r.y, 0f));
            corners[1] = TransformPoint(new Vector3(r.x, r.y + r.height, 0f));
            corners[2] = TransformPoint(new Vector3(r.x + r.width, r.y + r.height, 0f));
            corners[3] = TransformPoint(new Vector3(r.x + r.width, r.y, 0f));
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size) =>
            sizeDelta = axis == Axis.Horizontal ? new Vector2(size, sizeDelta.y) : new Vector2(sizeDelta.x, size);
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

        public Vector2 size => new Vector2(width, height);
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => default;

        public static Vector2 Min(Vector2 a, Vector2 b) => new Vector2(Math.Min(a.x, b.x), Math.Min(a.y, b.y));

        public static Vector2 Max(Vector2 a, Vector2 b) => new Vector2(Math.Max(a.x, b.x), Math.Max(a.y, b.y));

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);

        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);

        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);

        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2})");
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 one => new Vector3(1f, 1f, 1f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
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
    }

    public static class Mathf
    {
        public static float Max(params float[] values) => values.Max();

        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public static class AudioSettings
    {
        /// <summary>The output device's rate; the host's part may set another.</summary>
        public static int outputSampleRate { get; set; } = 48000;
    }

    /// <summary>A clip holds no samples here: every clip is silent.</summary>
    public class AudioClip : Object
    {
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name };
    }

    public class AudioSource : Component
    {
        public AudioClip clip;
        public bool loop;
        public float spatialBlend;
        public bool playOnAwake;
        public bool ignoreListenerPause;

        public bool isPlaying { get; private set; }

        public void Play() => isPlaying = true;
    }

    /// <summary>
    /// The engine loop's calls, which the host's part makes where Unity would: a frame's Update on the
    /// active behaviours, and the audio thread's pull of one output buffer.
    /// </summary>
    public static class EngineLoop
    {
        public static void RunFrame()
        {
            // Unity sends Start before a behaviour's first Update; this stub never sends Start.
            foreach (MonoBehaviour behaviour in Object.FindObjectsOfType<MonoBehaviour>(false))
                Send(behaviour, "Update");
        }

        /// <summary>
        /// Each active object with a playing AudioSource renders its silent clip through its
        /// OnAudioFilterRead filters; the results are mixed into one interleaved buffer.
        /// </summary>
        public static float[] PullAudio(int frames, int channels)
        {
            var mix = new float[frames * channels];
            foreach (AudioSource source in Object.FindObjectsOfType<AudioSource>(false).Where(s => s.isPlaying))
            {
                var buffer = new float[mix.Length];
                foreach (MonoBehaviour filter in source.gameObject.Components.OfType<MonoBehaviour>())
                    Send(filter, "OnAudioFilterRead", buffer, channels);
                for (int i = 0; i < mix.Length; i++)
                    mix[i] += buffer[i];
            }
            return mix;
        }

        /// <summary>Calls a message method by name, as Unity does, when the component has one.</summary>
        internal static void Send(Component component, string message, params object[] args) =>
            component.GetType()
                .GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(component, BindingFlags.DoNotWrapExceptions, null, args, null);
    }
}
