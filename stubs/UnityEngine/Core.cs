// Stand-in for the Unity engine's object model and frame loop: objects, GameObjects, components,
// their life cycle (Awake, Start, Update, coroutines, OnGUI, OnDestroy) and Time. Nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; } = "";
        internal bool destroyed;

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aGone = a is null || a.destroyed;
            bool bGone = b is null || b.destroyed;
            return aGone || bGone ? aGone && bGone : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Unlike Unity, which destroys at the end of the frame, this stub removes the object and
        /// its components at once, calling OnDestroy on awakened scripts.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (var component in go.components.ToList())
                    Destroy(component);
                PlayerLoop.Scene.Remove(go);
            }
            else if (obj is Component component)
            {
                if (component is MonoBehaviour behaviour && behaviour.awoken)
                    behaviour.Send("OnDestroy");
                component.gameObject.components.Remove(component);
            }
            obj.destroyed = true;
        }

        /// <summary>
        /// Empty in this stub; Unity keeps such an object when a new scene loads, while
        /// PlayerLoop.Clear here destroys it like any other.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj)
        {
        }

        /// <summary>
        /// Puts a copy of a GameObject in the scene: its components with their public fields, then
        /// Awake on each copied behaviour.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            // Unity copies any Object, with its children and serialized private fields too; this
            // stub takes only a GameObject, copies just public fields by assignment, and throws
            // NotSupportedException otherwise.
            var source = original as GameObject ?? throw new NotSupportedException("Only GameObjects are instantiated");
            var copy = new GameObject(source.name + "(Clone)");
            foreach (var component in source.components)
            {
                var clone = copy.Attach(component.GetType());
                foreach (var field in component.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                    field.SetValue(clone, field.GetValue(component));
            }
            foreach (var behaviour in copy.components.OfType<MonoBehaviour>().ToList())
                behaviour.RunAwake();
            return copy as T;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal readonly bool inScene;

        public GameObject(string name) : this(name, true)
        {
        }

        internal GameObject(string name, bool inScene)
        {
            this.name = name;
            this.inScene = inScene;
            if (inScene) PlayerLoop.Scene.Add(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Awake runs at once on a GameObject in the scene, not on an asset's.</summary>
        public Component AddComponent(Type type)
        {
            var component = Attach(type);
            if (inScene && component is MonoBehaviour behaviour)
                behaviour.RunAwake();
            return component;
        }

        internal Component Attach(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        /// <summary>
        /// Unlike Unity, this looks only at the object's own components, as GameObjects here have
        /// no children.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.components.OfType<T>().ToArray();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        /// <summary>
        /// Unity also requires the GameObject to be active; here only destruction counts.
        /// </summary>
        public bool isActiveAndEnabled => enabled && !destroyed;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal bool awoken;
        internal bool started;
        private readonly List<Coroutine> coroutines = new List<Coroutine>();

        internal void RunAwake()
        {
            awoken = true;
            Send("Awake");
        }

        /// <summary>Calls a Unity message such as Update if the script declares it.</summary>
        internal void Send(string message)
        {
            var key = (GetType(), message);
            if (!messages.TryGetValue(key, out var method))
            {
                for (var type = GetType(); method == null && type != typeof(MonoBehaviour); type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = method;
            }
            try
            {
                method?.Invoke(this, null);
            }
            catch (TargetInvocationException ex)
            {
                Console.Error.WriteLine($"{GetType().Name}.{message}: {ex.InnerException}");
            }
        }

        /// <summary>The first step runs here, as in Unity.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            coroutines.Add(coroutine);
            coroutine.Advance();
            return coroutine;
        }

        internal void RunCoroutines()
        {
            foreach (var coroutine in coroutines.ToList())
            {
                if (destroyed) return;
                if (!coroutine.done && coroutine.Ready)
                    coroutine.Advance();
            }
            coroutines.RemoveAll(c => c.done);
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; protected set; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly IEnumerator routine;
        private object waitingOn;
        private int frame;
        private double until;
        internal bool done;

        internal Coroutine(IEnumerator routine)
        {
            this.routine = routine;
        }

        internal bool Ready => waitingOn switch
        {
            WaitForSeconds => Time.timeAsDouble >= until,
            Coroutine inner => inner.done,
            AsyncOperation operation => operation.isDone,
            _ => Time.frameCount > frame,
        };

        internal void Advance()
        {
            if (!routine.MoveNext())
            {
                done = true;
                return;
            }
            waitingOn = routine.Current;
            frame = Time.frameCount;
            if (waitingOn is WaitForSeconds wait)
                until = Time.timeAsDouble + wait.seconds;
        }
    }

    /// <summary>Game time; it only goes forward, by a fixed step a frame scaled by timeScale.</summary>
    public static class Time
    {
        public static double timeAsDouble { get; private set; }
        public static float time => (float)timeAsDouble;
        public static float deltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        internal static void Advance(float step)
        {
            deltaTime = step * timeScale;
            timeAsDouble += deltaTime;
            frameCount++;
        }
    }

    /// <summary>
    /// The host's handle on the frame loop: each frame Start for new scripts, Update, the
    /// coroutines, the audio clocks, then OnGUI.
    /// </summary>
    public static class PlayerLoop
    {
        public const float Step = 0.02f;
        internal static readonly List<GameObject> Scene = new List<GameObject>();

        public static void Frame()
        {
            Time.Advance(Step);
            Input.NextFrame();
            var behaviours = Scene.ToList().SelectMany(go => go.components.ToList()).OfType<MonoBehaviour>().ToList();
            foreach (var behaviour in behaviours.Where(b => !b.started && b.isActiveAndEnabled))
            {
                behaviour.started = true;
                behaviour.Send("Start");
            }
            foreach (var behaviour in behaviours.Where(b => b.started && b.isActiveAndEnabled))
                behaviour.Send("Update");
            foreach (var behaviour in behaviours.Where(b => !b.destroyed))
                behaviour.RunCoroutines();
            foreach (var source in Scene.SelectMany(go => go.components).OfType<AudioSource>())
                source.Advance(Step);
            GUI.BeginFrame();
            foreach (var behaviour in behaviours.Where(b => b.started && b.isActiveAndEnabled))
                behaviour.Send("OnGUI");
        }

        public static void Run(double seconds)
        {
            for (int i = (int)Math.Round(seconds / Step); i > 0; i--)
                Frame();
        }

        /// <summary>Destroys every object in the scene, as leaving to the main menu would.</summary>
        public static void Clear()
        {
            foreach (var go in Scene.ToList())
                Object.Destroy(go);
        }
    }
}
