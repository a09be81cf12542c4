// Stand-in for the engine's scene: objects, game objects, components, transforms, life cycle and the frame loop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool _destroyed, _dying;

        public virtual string name { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a._destroyed, bn = b is null || b._destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => base.Equals(o);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name + " (" + GetType().FullName + ")";

        /// <summary>
        /// Destroys at once in this stub, whereas Unity delays destruction until the end of the
        /// current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!(obj is null))
            {
                obj.DestroyNow();
            }
        }

        public static void DestroyImmediate(Object obj) => Destroy(obj);
        /// <summary>
        /// Does nothing here, since the stub loads no scenes; in Unity the object survives a scene
        /// load.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj) { }
        internal virtual void DestroyNow() => _destroyed = true;
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> _components = new List<Component>();
        private bool _active = true;

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            _components.Add(transform);
            All.Add(this);
        }

        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public Transform transform { get; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => !_destroyed && _active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_active != value)
            {
                _active = value;
                Refresh();
            }
        }

        internal void Refresh()
        {
            foreach (var c in _components.ToArray())
            {
                c.Sync();
            }
            foreach (var t in transform._children.ToArray())
            {
                t.gameObject.Refresh();
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (GetComponent(r.m_Type0) == null)
                {
                    AddComponent(r.m_Type0);
                }
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            _components.Add(c);
            c.Sync();
            return c;
        }

        public Component GetComponent(Type type) => _components.FirstOrDefault(c => !c._destroyed && type.IsInstanceOfType(c));
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(list, includeInactive);
            return list.ToArray();
        }

        private void Collect<T>(List<T> list, bool includeInactive)
        {
            if (includeInactive || activeInHierarchy)
            {
                list.AddRange(_components.Where(c => !c._destroyed).OfType<T>());
                foreach (var t in transform._children)
                {
                    t.gameObject.Collect(list, includeInactive);
                }
            }
        }

        /// <summary>
        /// Compares the whole name only; Unity also accepts a path with slashes through the
        /// hierarchy.
        /// </summary>
        public static GameObject Find(string name) => All.FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        public void SendMessage(string methodName, object value = null)
        {
            bool received = false;
            foreach (var c in _components.ToArray())
            {
                var m = Component.FindMethod(c.GetType(), methodName, 1) ?? Component.FindMethod(c.GetType(), methodName, 0);
                if (m != null && !c._destroyed)
                {
                    received = true;
                    Component.Run(m, c, m.GetParameters().Length == 1 ? new[] { value } : null);
                }
            }
            if (!received)
            {
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
            }
        }

        internal override void DestroyNow()
        {
            if (_dying)
            {
                return;
            }
            _dying = true;
            foreach (var c in _components.ToArray())
            {
                c.Kill();
            }
            foreach (var t in transform._children.ToArray())
            {
                t.gameObject.DestroyNow();
            }
            transform.parent?._children.Remove(transform);
            All.Remove(this);
            _destroyed = true;
        }
    }

    public class Component : Object
    {
        private static readonly Dictionary<string, MethodInfo> _methods = new Dictionary<string, MethodInfo>();
        private bool _awake, _live;
        internal bool _started;

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        internal virtual bool IsEnabled => true;
        internal bool IsRunning => !_destroyed && !_dying && _awake && IsEnabled && gameObject.activeInHierarchy;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        // Calls Awake once and OnEnable/OnDisable so that they follow the object's state.
        internal void Sync()
        {
            if (_dying || _destroyed || gameObject is null)
            {
                return;
            }
            if (!_awake && gameObject.activeInHierarchy)
            {
                _awake = true;
                Send("Awake");
            }
            bool on = IsRunning;
            if (on != _live)
            {
                _live = on;
                Send(on ? "OnEnable" : "OnDisable");
            }
        }

        internal void Kill()
        {
            if (_dying)
            {
                return;
            }
            _dying = true;
            if (_live)
            {
                _live = false;
                Send("OnDisable");
            }
            if (_awake)
            {
                Send("OnDestroy");
            }
            _destroyed = true;
        }

        internal override void DestroyNow()
        {
            Kill();
            gameObject._components.Remove(this);
        }

        internal void Send(string method)
        {
            var m = FindMethod(GetType(), method, 0);
            if (m != null)
            {
                Run(m, this, null);
            }
        }

        internal static MethodInfo FindMethod(Type type, string name, int argc)
        {
            string key = type.AssemblyQualifiedName + ":" + name + ":" + argc;
            lock (_methods)
            {
                if (!_methods.TryGetValue(key, out var m))
                {
                    for (var t = type; t != null && m == null; t = t.BaseType)
                    {
                        m = t.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                            .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == argc);
                    }
                    _methods[key] = m;
                }
                return m;
            }
        }

        // As in the engine, an exception thrown by a message is logged and the caller goes on.
        internal static void Run(MethodInfo m, object target, object[] args)
        {
            try
            {
                m.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled != value)
                {
                    _enabled = value;
                    Sync();
                }
            }
        }

        public bool isActiveAndEnabled => _enabled && !_destroyed && gameObject.activeInHierarchy;
        internal override bool IsEnabled => _enabled;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        internal readonly List<Transform> _children = new List<Transform>();

        public Vector3 position { get; set; }
        /// <summary>
        /// Stored apart from any rotation, unlike Unity, where forward is derived from the rotation
        /// and setting it turns the transform.
        /// </summary>
        public Vector3 forward { get; set; } = new Vector3(0, 0, 1);
        public Transform parent { get; private set; }
        public int childCount => _children.Count;
        /// <summary>
        /// Translation only, unlike Unity's matrix, which also undoes rotation and scale.
        /// </summary>
        public Matrix4x4 worldToLocalMatrix => Matrix4x4.Translate(-position);

        public Transform GetChild(int index) => _children[index];

        public void SetParent(Transform p)
        {
            if (!ReferenceEquals(p, parent))
            {
                parent?._children.Remove(this);
                parent = p;
                p?._children.Add(this);
                gameObject.Refresh();
            }
        }
    }

    // Stand-in only: plays the engine's frame loop.
    public static class Engine
    {
        public static void RunFrame()
        {
            var list = GameObject.All.ToArray().Where(g => g.activeInHierarchy).SelectMany(g => g._components).ToArray();
            foreach (var c in list)
            {
                if (!c._started && c.IsRunning)
                {
                    c._started = true;
                    c.Send("Start");
                }
            }
            foreach (string method in new[] { "Update", "LateUpdate" })
            {
                foreach (var c in list)
                {
                    if (c._started && c.IsRunning)
                    {
                        c.Send(method);
                    }
                }
            }
        }
    }
}
