// Stand-in for Unity's object model and player loop (Object, GameObject, Component, Transform,
// Behaviour, MonoBehaviour with coroutines and Invoke, Time, Debug, CanvasGroup, Animator,
// SceneManager). Time is a simulated clock; Loop.Frame, which Unity itself has no call for, runs
// one frame of it. Written from the plug-in's and the game stand-in's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None,
        InstanceID,
    }

    public class Object
    {
        // Every live object, in creation order; Update runs in this order.
        internal static readonly LinkedList<Object> Live = new LinkedList<Object>();

        private readonly LinkedListNode<Object> _node;
        private bool _destroyed;
        private string _name;
        internal bool KeepOnLoad;

        protected Object()
        {
            _node = Live.AddLast(this);
        }

        public virtual string name
        {
            get => _name;
            set => _name = value;
        }

        internal bool Destroyed => _destroyed;

        private static bool Gone(Object o) => ReferenceEquals(o, null) || o._destroyed;

        public static bool operator ==(Object a, Object b) =>
            Gone(a) || Gone(b) ? Gone(a) && Gone(b) : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !Gone(o);

        public override bool Equals(object obj) => ReferenceEquals(this, obj);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destroys at once and calls OnDestroy right away, whereas Unity defers destruction to the
        /// end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (Gone(obj))
                return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.Children.ToList())
                    Destroy(child.gameObject);
                foreach (var component in go.Components.ToList())
                    Destroy(component);
            }
            else if (obj is Component component)
            {
                Loop.Call(component, "OnDestroy");
                component.gameObject?.Components.Remove(component);
            }
            obj._destroyed = true;
            Live.Remove(obj._node);
        }

        /// <summary>
        /// Marks only this object and the components it has now, so LoadScene still destroys its
        /// children, whereas Unity keeps the whole hierarchy of a root object.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj)
        {
            var go = obj is Component c ? c.gameObject : obj as GameObject;
            go.KeepOnLoad = true;
            foreach (var component in go.Components)
                component.KeepOnLoad = true;
        }

        /// <summary>
        /// sortMode is ignored in this stub; results come in creation order, and no object counts
        /// as inactive.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            Live.OfType<T>().Where(o => !(o is Component c) || c.gameObject != null).ToArray();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public Transform transform { get; }

        private void Attach(Component component)
        {
            component.gameObject = this;
            component.KeepOnLoad = KeepOnLoad;
            Components.Add(component);
        }

        public T AddComponent<T>() where T : Component, new() => (T)AddComponent(typeof(T));

        /// <summary>
        /// Only Awake is called here; Unity also calls OnEnable on the new component.
        /// </summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            Loop.Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>() where T : class =>
            GetComponent<T>() ?? transform.Children.Select(c => c.gameObject.GetComponentInChildren<T>()).FirstOrDefault(c => c != null);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject?.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>() where T : class => gameObject.GetComponentInChildren<T>();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;

        /// <summary>
        /// A plain stored world position: moving a parent does not move its children here, unlike
        /// Unity.
        /// </summary>
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;

        public Transform parent
        {
            get => _parent;
            set
            {
                _parent?.Children.Remove(this);
                _parent = value;
                _parent?.Children.Add(this);
            }
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Changing this calls neither OnEnable nor OnDisable in this stub, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public sealed class Coroutine
    {
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private float _until = float.MinValue;
        private Coroutine _waitFor;
        internal readonly MonoBehaviour Owner;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            StartFrame = Time.frameCount;
            _stack.Push(routine);
        }

        internal bool Done { get; private set; }
        internal readonly int StartFrame;

        // Runs the routine up to its next yield; a yielded routine runs nested in this one.
        internal void Step()
        {
            while (_stack.Count > 0)
            {
                if (Time.time < _until || _waitFor != null && !_waitFor.Done)
                    return;
                _until = float.MinValue;
                _waitFor = null;
                var top = _stack.Peek();
                if (!top.MoveNext())
                {
                    _stack.Pop();
                    continue;
                }
                switch (top.Current)
                {
                    case WaitForSeconds wait:
                        _until = Time.time + wait.Seconds;
                        return;
                    case IEnumerator nested:
                        _stack.Push(nested);
                        continue;
                    case Coroutine other:
                        _waitFor = other;
                        return;
                    default:
                        return;
                }
            }
            Done = true;
        }

        internal void Stop()
        {
            Done = true;
            while (_stack.Count > 0)
                (_stack.Pop() as IDisposable)?.Dispose();
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            Loop.Coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        public void Invoke(string methodName, float time) =>
            Loop.Invokes.Add((this, methodName, Time.time + time));

        public bool IsInvoking(string methodName) =>
            Loop.Invokes.Any(i => ReferenceEquals(i.Target, this) && i.Method == methodName);

        public void CancelInvoke(string methodName) =>
            Loop.Invokes.RemoveAll(i => ReferenceEquals(i.Target, this) && i.Method == methodName);
    }

    // The simulated clock; only Loop.Frame moves it.
    public static class Time
    {
        public static float time { get; internal set; }
        /// <summary>
        /// Advances only with simulated frames here, not with the real clock as in Unity.
        /// </summary>
        public static float realtimeSinceStartup { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    // The player loop; not Unity's API: the host calls Frame to run one frame.
    public static class Loop
    {
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal static readonly List<(MonoBehaviour Target, string Method, float Due)> Invokes =
            new List<(MonoBehaviour, string, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Call(Object target, string method)
        {
            var type = target.GetType();
            if (!Methods.TryGetValue((type, method), out var info))
            {
                for (var t = type; t != null && info == null; t = t.BaseType)
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                                               BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[(type, method)] = info;
            }
            try
            {
                info?.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(type.Name + "." + method + " threw: " + e.InnerException);
            }
        }

        // Advances the clock by seconds, then runs Start and Update of the live behaviours in creation
        // order, the animators, the Invokes that are due and the coroutines.
        public static void Frame(float seconds)
        {
            Time.deltaTime = Time.unscaledDeltaTime = seconds;
            Time.time += seconds;
            Time.realtimeSinceStartup += seconds;
            Time.frameCount++;
            var live = Object.Live.OfType<MonoBehaviour>().ToList();
            foreach (var behaviour in live)
            {
                if (behaviour.Destroyed || !behaviour.enabled || behaviour.Started)
                    continue;
                behaviour.Started = true;
                Call(behaviour, "Start");
            }
            foreach (var behaviour in live)
            {
                if (!behaviour.Destroyed && behaviour.enabled && behaviour.Started)
                    Call(behaviour, "Update");
            }
            foreach (var animator in Object.Live.OfType<Animator>().ToList())
                animator.Tick(seconds);
            foreach (var due in Invokes.Where(i => i.Due <= Time.time).ToList())
            {
                Invokes.Remove(due);
                if (!due.Target.Destroyed)
                    Call(due.Target, due.Method);
            }
            foreach (var coroutine in Coroutines.ToList())
            {
                if (coroutine.Owner.Destroyed)
                    coroutine.Stop();
                else if (coroutine.StartFrame != Time.frameCount)
                    coroutine.Step();
            }
            Coroutines.RemoveAll(c => c.Done);
        }
    }

    public static class Debug
    {
        /// <summary>
        /// Writes to the console in this stub rather than to Unity's log.
        /// </summary>
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    public class CanvasGroup : Component
    {
        /// <summary>
        /// Starts at 0 in this stub, whereas Unity's CanvasGroup starts fully opaque at 1.
        /// </summary>
        public float alpha { get; set; }
    }

    public struct AnimatorStateInfo
    {
        public string name;
        public float length;
        public float normalizedTime;

        public bool IsName(string stateName) => name == stateName;
    }

    // States with a length; the current state's normalizedTime advances with frames x speed.
    public class Animator : Behaviour
    {
        private readonly Dictionary<string, float> _lengths = new Dictionary<string, float>();
        private AnimatorStateInfo _current;

        public float speed { get; set; } = 1f;

        // Not Unity's API: the scene sets its states up with this, as Unity's controller asset does.
        public void AddState(string state, float length) => _lengths[state] = length;

        /// <summary>
        /// An unknown state throws KeyNotFoundException in this stub, whereas Unity only logs a
        /// warning.
        /// </summary>
        public void Play(string state)
        {
            _current = new AnimatorStateInfo { name = state, length = _lengths[state] };
        }

        /// <summary>
        /// Always false in this stub, and the next state is always empty, so blends between states,
        /// which Unity reports, never show.
        /// </summary>
        public bool IsInTransition(int layerIndex) => false;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => _current;

        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;

        internal void Tick(float seconds)
        {
            if (enabled && _current.length > 0)
                _current.normalizedTime += seconds * speed / _current.length;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        private static readonly Dictionary<string, Action> Scenes = new Dictionary<string, Action>();

        // Not Unity's API: the game stand-in says here what each of its scenes holds.
        public static void Register(string sceneName, Action build) => Scenes[sceneName] = build;

        // Destroys every object not kept on load, then creates the scene's objects.
        public static void LoadScene(string sceneName)
        {
            // Loading completes at once here, whereas Unity finishes loading a scene in the next
            // frame; an unregistered name throws here, while Unity logs an error.
            foreach (var obj in Object.Live.ToList())
            {
                if (!obj.KeepOnLoad && obj is GameObject)
                    Object.Destroy(obj);
            }
            Scenes[sceneName]();
        }
    }
}
