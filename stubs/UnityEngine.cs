// Stand-in for the Unity engine (UnityEngine): objects, the GameObject/Component hierarchy, MonoBehaviour
// messages, coroutines and a frame loop (EngineLoop). There is no renderer: nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        // Every object that has not been destroyed, for Resources.FindObjectsOfTypeAll and the frame loop.
        internal static readonly List<Object> Live = new();

        [NonSerialized] private string _name = string.Empty;
        [NonSerialized] internal bool destroyed;

        public Object()
        {
            Live.Add(this);
        }

        public virtual string name
        {
            get => _name;
            set => _name = value;
        }

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o && this == o;

        public override int GetHashCode() => base.GetHashCode();

        public override string ToString() => name;

        // Takes effect at the end of the current frame (EngineLoop.Step).
        public static void Destroy(Object obj)
        {
            if (obj is not null && !obj.destroyed) EngineLoop.PendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    go.DestroyNow();
                    break;
                case Component c:
                    c.gameObject.RemoveComponent(c);
                    c.MarkDestroyed();
                    break;
                default:
                    obj.MarkDestroyed();
                    break;
            }
        }

        // There is one scene and no scene loading here, so every object already survives.
        public static void DontDestroyOnLoad(Object target)
        {
        }

        // Copies the object with its children and components; references inside the copy that point
        // into the original point to the matching copies. The copy becomes parent's last child.
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = original.CloneTree(map);
            foreach (Object clone in map.Values)
            {
                if (clone is Component c && !(c is Transform)) RemapFields(c, map);
            }
            copy.transform.SetParent(parent, false);
            foreach (MonoBehaviour mb in copy.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Awake runs here on every copied MonoBehaviour, even under an inactive
                // GameObject; Unity defers Awake until the object first becomes active in the
                // hierarchy.
                mb.SendMessageNow("Awake");
                if (mb.isActiveAndEnabled) mb.SendMessageNow("OnEnable");
            }
            return copy;
        }

        internal void MarkDestroyed()
        {
            destroyed = true;
            Live.Remove(this);
            if (this is MonoBehaviour mb) EngineLoop.StopAll(mb);
        }

        internal static IEnumerable<FieldInfo> CopiedFields(Type type)
        {
            for (Type t = type; t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Private fields are copied too unless marked NonSerialized, whereas Unity's
                    // Instantiate copies only public or [SerializeField] fields, so other private
                    // fields keep their defaults in the copy.
                    if (!f.IsNotSerialized && !f.IsInitOnly) yield return f;
                }
            }
        }

        private static void RemapFields(Component c, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in CopiedFields(c.GetType()))
            {
                object value = f.GetValue(c);
                if (value is Object o && map.TryGetValue(o, out Object mapped))
                {
                    f.SetValue(c, mapped);
                }
                else if (value is IList list && !(value is Array) && f.FieldType.IsGenericType)
                {
                    var copy = (IList)Activator.CreateInstance(f.FieldType);
                    foreach (object item in list)
                    {
                        copy.Add(item is Object io && map.TryGetValue(io, out Object m) ? m : item);
                    }
                    f.SetValue(c, copy);
                }
            }
        }
    }

    public class ScriptableObject : Object
    {
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new();
        private bool _activeSelf = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(typeof(Transform));
            foreach (Type type in components)
            {
                AddComponent(type);
            }
        }

        public Transform transform => (Transform)components[0];

        public int layer { get; set; }

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public SceneManagement.Scene scene => new(!destroyed);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component c = Attach(type);
            if (c is MonoBehaviour mb)
            {
                // Awake is sent even when the GameObject is inactive, whereas Unity waits to call
                // Awake until the object becomes active.
                mb.SendMessageNow("Awake");
                if (mb.isActiveAndEnabled) mb.SendMessageNow("OnEnable");
            }
            return c;
        }

        public T GetComponent<T>() => transform.GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool wasActive = activeInHierarchy;
            _activeSelf = value;
            // Only activation sends a message; deactivating calls no OnDisable here, whereas Unity
            // calls OnDisable on each enabled behaviour that leaves the active hierarchy.
            if (!wasActive && activeInHierarchy)
            {
                foreach (MonoBehaviour mb in GetComponentsInChildren<MonoBehaviour>(false))
                {
                    if (mb.enabled) mb.SendMessageNow("OnEnable");
                }
            }
        }

        // A RectTransform takes the place of the plain Transform, keeping its place in the hierarchy.
        private Component Attach(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            if (c is Transform t)
            {
                if (components.Count > 0)
                {
                    if (!(type == typeof(RectTransform) && !(components[0] is RectTransform))) return components[0];
                    var old = (Transform)components[0];
                    t.TakePlaceOf(old);
                    old.MarkDestroyed();
                    components[0] = t;
                    return t;
                }
            }
            components.Add(c);
            return c;
        }

        internal void RemoveComponent(Component c) => components.Remove(c);

        internal void DestroyNow()
        {
            transform.SetParent(null, false);
            DestroyTree();
        }

        private void DestroyTree()
        {
            foreach (Transform child in transform.children.ToList())
            {
                child.gameObject.DestroyTree();
            }
            foreach (Component c in components.ToList())
            {
                c.MarkDestroyed();
            }
            MarkDestroyed();
        }

        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name) { layer = layer, _activeSelf = _activeSelf };
            map[this] = copy;
            foreach (Component c in components)
            {
                Component cc = c is Transform ? copy.Attach(c.GetType()) : (Component)Activator.CreateInstance(c.GetType());
                if (!(c is Transform))
                {
                    cc.gameObject = copy;
                    copy.components.Add(cc);
                }
                foreach (FieldInfo f in CopiedFields(c.GetType()))
                {
                    f.SetValue(cc, f.GetValue(c));
                }
                map[c] = cc;
            }
            foreach (Transform child in transform.children)
            {
                child.gameObject.CloneTree(map).transform.SetParent(copy.transform, false);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        [NonSerialized] private GameObject _gameObject;

        public GameObject gameObject
        {
            get => _gameObject;
            internal set => _gameObject = value;
        }

        public Transform transform => _gameObject.transform;

        public override string name
        {
            get => _gameObject.name;
            set => _gameObject.name = value;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in _gameObject.components)
            {
                if (c is T found) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var result = new List<T>();
            Collect(transform, includeInactive, result);
            return result.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T found = t.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            foreach (Component c in t.gameObject.components)
            {
                if (c is T found) result.Add(found);
            }
            foreach (Transform child in t.children)
            {
                Collect(child, includeInactive, result);
            }
        }
    }

    public class Transform : Component, IEnumerable
    {
        [NonSerialized] private Transform _parent;
        [NonSerialized] internal readonly List<Transform> children = new();

        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent => _parent;

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        /// <summary>
        /// worldPositionStays is ignored and the local position, rotation and scale are kept as
        /// they are, whereas in Unity true changes the local values so the world transform stays
        /// the same.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            _parent?.children.Remove(this);
            _parent = parent;
            parent?.children.Add(this);
        }

        /// <summary>
        /// Matches only a direct child by exact name, whereas Unity's Transform.Find also takes a
        /// slash-separated path to reach deeper descendants.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);

        public void SetAsFirstSibling()
        {
            if (_parent == null) return;
            _parent.children.Remove(this);
            _parent.children.Insert(0, this);
        }

        public void SetAsLastSibling()
        {
            if (_parent == null) return;
            _parent.children.Remove(this);
            _parent.children.Add(this);
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        internal void TakePlaceOf(Transform old)
        {
            localPosition = old.localPosition;
            localScale = old.localScale;
            localRotation = old.localRotation;
            _parent = old._parent;
            if (_parent != null) _parent.children[_parent.children.IndexOf(old)] = this;
            children.AddRange(old.children);
            foreach (Transform child in children)
            {
                child._parent = this;
            }
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new(0.5f, 0.5f);
        public Vector2 anchorMax = new(0.5f, 0.5f);
        public Vector2 offsetMin;
        public Vector2 offsetMax;
        public Vector2 pivot = new(0.5f, 0.5f);
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta = new(100f, 100f);

        // No layout engine: the rect is the size delta around the pivot.
        public Rect rect => new(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                bool wasOn = isActiveAndEnabled;
                _enabled = value;
                // Disabling sends nothing here, whereas Unity calls OnDisable when an active
                // behaviour is disabled.
                if (!wasOn && isActiveAndEnabled && this is MonoBehaviour mb) mb.SendMessageNow("OnEnable");
            }
        }

        public bool isActiveAndEnabled => _enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.Start(routine, this);

        public void StopCoroutine(Coroutine routine) => EngineLoop.Stop(routine);

        // Calls the engine message (Awake, OnEnable, Update) that this behaviour's class declares.
        internal void SendMessageNow(string message)
        {
            for (Type t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    m.Invoke(this, null);
                    return;
                }
            }
        }
    }

    public sealed class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new();
        internal MonoBehaviour owner;
        internal bool done;
    }

    // The engine's player loop: one Step is one frame.
    public static class EngineLoop
    {
        private static readonly List<Coroutine> Running = new();
        internal static readonly List<Object> PendingDestroy = new();

        public const float DefaultStep = 1f / 60f;

        // Advances Time, calls Update on every active, enabled MonoBehaviour, steps every running
        // coroutine, then destroys what Object.Destroy marked during the frame.
        public static void Step(float deltaTime = DefaultStep)
        {
            Time.Advance(deltaTime);
            foreach (MonoBehaviour mb in Object.Live.OfType<MonoBehaviour>().ToList())
            {
                if (!mb.destroyed && mb.isActiveAndEnabled) mb.SendMessageNow("Update");
            }
            foreach (Coroutine c in Running.ToList())
            {
                // Coroutines keep stepping after their owner's GameObject is deactivated, whereas
                // Unity stops a MonoBehaviour's coroutines when its GameObject becomes inactive.
                if (!c.done) Advance(c);
            }
            Running.RemoveAll(c => c.done);
            foreach (Object obj in PendingDestroy.ToList())
            {
                Object.DestroyImmediate(obj);
            }
            PendingDestroy.Clear();
        }

        // Runs a routine (a card effect, for example) to its end, one frame per `yield return null`.
        public static void Run(IEnumerator routine, float deltaTime = DefaultStep)
        {
            Coroutine c = Start(routine, null);
            while (!c.done)
            {
                Step(deltaTime);
            }
        }

        internal static Coroutine Start(IEnumerator routine, MonoBehaviour owner)
        {
            var c = new Coroutine { owner = owner };
            c.stack.Push(routine);
            Running.Add(c);
            Advance(c);
            return c;
        }

        internal static void Stop(Coroutine c)
        {
            if (c != null) c.done = true;
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine c in Running)
            {
                if (ReferenceEquals(c.owner, owner)) c.done = true;
            }
        }

        // Runs the routine until it waits for a frame; a yielded IEnumerator runs to its end first.
        private static void Advance(Coroutine c)
        {
            while (!c.done && c.stack.Count > 0)
            {
                IEnumerator top = c.stack.Peek();
                if (!top.MoveNext())
                {
                    c.stack.Pop();
                    continue;
                }
                if (top.Current is IEnumerator nested)
                {
                    c.stack.Push(nested);
                    continue;
                }
                // Any yielded value that is not an IEnumerator waits exactly one frame here,
                // whereas Unity honours timed and other yield instructions.
                return;
            }
            c.done = true;
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; private set; }

        public static float unscaledDeltaTime { get; private set; }

        internal static void Advance(float deltaTime)
        {
            unscaledDeltaTime = deltaTime;
            unscaledTime += deltaTime;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// A settable field fixed at 1920x1080 here, whereas Unity's Screen.width and Screen.height
        /// are read-only and report the actual window.
        /// </summary>
        public static int width = 1920;
        public static int height = 1080;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace,
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public enum TextureFormat
    {
        RGBA32 = 4,
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear,
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp,
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            // The format and mipChain arguments are ignored and no pixel storage is made; only the
            // size is recorded.
            this.width = width;
            this.height = height;
        }
    }

    public static class ImageConversion
    {
        // Decodes the image; the texture takes the image's own size. Returns false on bad data.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            try
            {
                var image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                // Only the decoded size is kept and the pixels are discarded, whereas Unity's
                // LoadImage also loads them into the texture.
                tex.width = image.Width;
                tex.height = image.Height;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public sealed class Shader : Object
    {
        // No renderer here, so no shader is ever found.
        public static Shader Find(string name) => null;
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new();

        public Material(Shader shader)
        {
        }

        /// <summary>
        /// True only for colours set through SetColor, whereas Unity's HasProperty reports the
        /// properties the material's shader declares.
        /// </summary>
        public bool HasProperty(string property) => _colors.ContainsKey(property);

        public void SetColor(string property, Color color) => _colors[property] = color;
    }
}

namespace UnityEngine.SceneManagement
{
    public readonly struct Scene
    {
        private readonly bool _valid;

        internal Scene(bool valid)
        {
            _valid = valid;
        }

        public bool IsValid() => _valid;
    }
}
