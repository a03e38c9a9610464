// Stand-in only, no Unity counterpart: the engine's frame loop. Step() runs one frame: Start,
// FixedUpdate and physics, Update, awaited continuations, UI schedules, LateUpdate, then the
// destroys of the frame. Messages are found by name on each MonoBehaviour, as Unity does.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class Engine
    {
        public const float FrameTime = 1f / 60f;

        private static readonly List<GameObject> s_Objects = new List<GameObject>();
        private static readonly List<(Object target, float time)> s_Doomed = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_Messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly FrameContext s_Context = new FrameContext();
        private static GameObject s_PrefabHolder;
        private static List<TaskWaiter> s_NextFrame = new List<TaskWaiter>();

        /// The inactive holder that prefabs are kept under; their clones are active.
        public static Transform Prefabs
        {
            get
            {
                if (s_PrefabHolder == null)
                {
                    s_PrefabHolder = new GameObject("Prefabs");
                    s_PrefabHolder.SetActive(false);
                }
                return s_PrefabHolder.transform;
            }
        }

        /// True once Application.Quit was called.
        public static bool QuitRequested { get; internal set; }

        /// The context async code continues on, pumped once a frame, as in Unity.
        public static SynchronizationContext Context => s_Context;

        internal static bool IsPrefab(GameObject go)
            => s_PrefabHolder != null && go.transform.root == s_PrefabHolder.transform && go != s_PrefabHolder;

        internal static IEnumerable<GameObject> AllObjects() => s_Objects.ToArray();

        internal static void Register(GameObject go) => s_Objects.Add(go);

        /// Runs one frame of the game.
        public static void Step()
        {
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(s_Context);
            try
            {
                Time.Advance(FrameTime);
                List<Behaviour> live = LiveBehaviours();
                foreach (Behaviour b in live)
                    StartIfDue(b);
                foreach (Behaviour b in live)
                    Send(b, "FixedUpdate");
                Physics.Simulate(Time.fixedDeltaTime);
                live = LiveBehaviours();
                foreach (Behaviour b in live)
                    StartIfDue(b);
                foreach (Behaviour b in live)
                    Send(b, "Update");
                List<TaskWaiter> waiters = s_NextFrame;
                s_NextFrame = new List<TaskWaiter>();
                foreach (TaskWaiter waiter in waiters)
                    waiter.Complete();
                s_Context.Pump();
                UIElements.Scheduler.Tick();
                foreach (Behaviour b in LiveBehaviours())
                {
                    if (b.m_Started)
                        Send(b, "LateUpdate");
                }
                DestroyDue();
                InputSystem.InputState.EndFrame();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        /// Runs the game for the given seconds of game time.
        public static void Run(float seconds)
        {
            int frames = Mathf.Max(1, Mathf.RoundToInt(seconds / FrameTime));
            for (int i = 0; i < frames && !QuitRequested; i++)
                Step();
        }

        /// Destroys every object and starts the clock again: a fresh, empty scene.
        public static void Reset()
        {
            foreach (GameObject go in s_Objects.ToArray())
            {
                if (go.transform.parent == null)
                    DestroyNow(go);
            }
            s_Objects.Clear();
            s_Doomed.Clear();
            s_NextFrame.Clear();
            s_PrefabHolder = null;
            QuitRequested = false;
            Time.Restart();
            Random.InitState(12345);
            InputSystem.InputState.Clear();
            s_Context.Clear();
            RunLoadMethods();
        }

        /// <summary>What Unity does as the game loads: the [RuntimeInitializeOnLoadMethod] statics run.</summary>
        private static void RunLoadMethods()
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.IsDynamic || !ReferencesEngine(assembly))
                    continue;
                foreach (Type type in assembly.GetTypes())
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (method.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute)))
                        method.Invoke(null, null);
                }
            }
        }

        private static bool ReferencesEngine(Assembly assembly)
        {
            string engine = typeof(Engine).Assembly.GetName().Name;
            foreach (AssemblyName reference in assembly.GetReferencedAssemblies())
            {
                if (reference.Name == engine)
                    return true;
            }
            return false;
        }

        /// Completes on the next frame: Awaitable.NextFrameAsync.
        internal static System.Threading.Tasks.Task NextFrame()
        {
            var waiter = new TaskWaiter();
            s_NextFrame.Add(waiter);
            return waiter.Source.Task;
        }

        private static List<Behaviour> LiveBehaviours()
        {
            var list = new List<Behaviour>();
            foreach (GameObject go in s_Objects)
            {
                if (go.m_Destroyed || !go.activeInHierarchy)
                    continue;
                foreach (Component c in go.Components)
                {
                    if (c is Behaviour b && b.enabled && !b.m_Destroyed)
                        list.Add(b);
                }
            }
            return list;
        }

        private static void StartIfDue(Behaviour b)
        {
            if (b.m_Started || !b.isActiveAndEnabled)
                return;
            b.m_Started = true;
            Send(b, "Start");
        }

        /// Sends a message to every live behaviour of the object: OnTriggerEnter and the like.
        internal static void SendToObject(GameObject go, string message, object argument)
        {
            if (go == null || !go.activeInHierarchy)
                return;
            foreach (Component c in go.Components.ToArray())
            {
                if (c is Behaviour b && b.isActiveAndEnabled)
                    Send(b, message, argument);
            }
        }

        internal static bool Send(Behaviour target, string message, object argument = null)
        {
            MethodInfo method = Find(target.GetType(), message);
            if (method == null || target.m_Destroyed)
                return false;
            if (!(target is MonoBehaviour) && method.DeclaringType.Assembly != typeof(Engine).Assembly)
                return false;
            try
            {
                object[] args = method.GetParameters().Length == 0 ? null : new[] { argument };
                object result = method.Invoke(target, args);
                if (result is System.Threading.Tasks.Task task && task.IsFaulted)
                    Debug.LogException(task.Exception.InnerException);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException, target);
            }
            return true;
        }

        private static MethodInfo Find(Type type, string message)
        {
            if (s_Messages.TryGetValue((type, message), out MethodInfo found))
                return found;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(Behaviour); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(flags))
                {
                    if (m.Name == message && m.GetParameters().Length <= 1 && !m.IsAbstract)
                    {
                        found = m;
                        break;
                    }
                }
                if (found != null)
                    break;
            }
            s_Messages[(type, message)] = found;
            return found;
        }

        /// Awake, then OnEnable, for a component whose object has become active.
        internal static void Wake(Component component)
        {
            if (!(component is Behaviour b) || b.m_Destroyed)
                return;
            if (!b.m_Awoken)
            {
                b.m_Awoken = true;
                Send(b, "Awake");
            }
            if (b.enabled && !b.m_EnableCalled && b.gameObject.activeInHierarchy && !b.m_Destroyed)
            {
                b.m_EnableCalled = true;
                Send(b, "OnEnable");
            }
        }

        private static void Sleep(Component component)
        {
            if (component is Behaviour b && b.m_EnableCalled)
            {
                b.m_EnableCalled = false;
                Send(b, "OnDisable");
            }
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (!b.gameObject.activeInHierarchy)
                return;
            if (b.enabled)
                Wake(b);
            else
                Sleep(b);
        }

        /// Wakes or puts to sleep the components of the object and its children after its active
        /// state in the hierarchy may have changed.
        internal static void ActiveChanged(GameObject go, bool wasActive)
        {
            bool active = go.activeInHierarchy;
            if (active == wasActive)
                return;
            foreach (Component c in Subtree(go))
            {
                if (c.m_Destroyed || c.gameObject.activeInHierarchy != active)
                    continue;
                if (active)
                    Wake(c);
                else
                    Sleep(c);
            }
        }

        private static List<Component> Subtree(GameObject go)
        {
            var list = new List<Component>();
            var stack = new Stack<Transform>();
            stack.Push(go.transform);
            while (stack.Count > 0)
            {
                Transform t = stack.Pop();
                list.AddRange(t.gameObject.Components);
                for (int i = t.childCount - 1; i >= 0; i--)
                    stack.Push(t.GetChild(i));
            }
            return list;
        }

        internal static void Destroy(Object target, float delay)
        {
            if (!Object.IsNull(target))
                s_Doomed.Add((target, Time.time + delay));
        }

        private static void DestroyDue()
        {
            for (int i = 0; i < s_Doomed.Count; i++)
            {
                if (s_Doomed[i].time <= Time.time)
                {
                    Object target = s_Doomed[i].target;
                    s_Doomed.RemoveAt(i--);
                    DestroyNow(target);
                }
            }
        }

        internal static void DestroyNow(Object target)
        {
            if (Object.IsNull(target))
                return;
            if (target is GameObject go)
            {
                List<Component> all = Subtree(go);
                foreach (Component c in all)
                    Sleep(c);
                foreach (Component c in all)
                {
                    if (c is Behaviour b && b.m_Awoken)
                        Send(b, "OnDestroy");
                }
                foreach (Component c in all)
                {
                    c.m_Destroyed = true;
                    c.gameObject.m_Destroyed = true;
                    c.Detached();
                }
                go.transform.m_Parent?.m_Children.Remove(go.transform);
                go.transform.m_Parent = null;
                foreach (Component c in all)
                    s_Objects.Remove(c.gameObject);
            }
            else if (target is Transform t)
            {
                DestroyNow(t.gameObject);
            }
            else if (target is Component c)
            {
                Sleep(c);
                if (c is Behaviour b && b.m_Awoken)
                    Send(b, "OnDestroy");
                c.m_Destroyed = true;
                c.Detached();
                c.gameObject.Components.Remove(c);
            }
            else
            {
                target.m_Destroyed = true;
            }
        }

        private sealed class TaskWaiter
        {
            public readonly System.Threading.Tasks.TaskCompletionSource<bool> Source =
                new System.Threading.Tasks.TaskCompletionSource<bool>();

            public void Complete() => Source.TrySetResult(true);
        }

        /// Queues continuations posted from any thread and runs them on the frame loop.
        private sealed class FrameContext : SynchronizationContext
        {
            private readonly Queue<(SendOrPostCallback callback, object state)> m_Queue =
                new Queue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state)
            {
                lock (m_Queue)
                    m_Queue.Enqueue((d, state));
            }

            public override void Send(SendOrPostCallback d, object state) => d(state);

            public override SynchronizationContext CreateCopy() => this;

            public void Pump()
            {
                // Runs what is queued now and what those continuations queue in turn, with a cap so
                // a loop that posts itself cannot hang a frame.
                for (int i = 0; i < 10000; i++)
                {
                    (SendOrPostCallback callback, object state) item;
                    lock (m_Queue)
                    {
                        if (m_Queue.Count == 0)
                            return;
                        item = m_Queue.Dequeue();
                    }
                    try
                    {
                        item.callback(item.state);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }

            public void Clear()
            {
                lock (m_Queue)
                    m_Queue.Clear();
            }
        }
    }

    /// Unity 6's awaitable helpers; the game awaits the next frame.
    public class Awaitable
    {
        public static System.Threading.Tasks.Task NextFrameAsync() => Engine.NextFrame();
    }
}
