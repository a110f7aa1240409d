// Stand-in for the engine's frame loop: the life cycle of components, Time, coroutines,
// Invoke timers and deferred Destroy. A frame is 1/60 s of game time; frames run back to back.
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        internal static double s_Time, s_FixedTime;
        internal static long s_FixedSteps;
        internal static bool s_InFixed;
        /// <summary>
        /// Each frame moves game time on by exactly this 1/60 s, however long it really took. In
        /// Unity, time and deltaTime follow the real length of each frame, scaled by
        /// Time.timeScale.
        /// </summary>
        internal const float FrameDelta = 1f / 60f;
        public static float time => (float)(s_InFixed ? s_FixedTime : s_Time);
        public static float deltaTime => s_InFixed ? fixedDeltaTime : FrameDelta;
        public static float unscaledTime => (float)s_Time;
        public static float unscaledDeltaTime => FrameDelta;
        /// <summary>
        /// Here this counts from the start of the run and never resets, unlike Unity, where it
        /// starts again from zero when a scene loads.
        /// </summary>
        public static float timeSinceLevelLoad => (float)s_Time;
        /// <summary>
        /// Here this is fixed at 0.02 and has no setter, unlike Unity, where fixedDeltaTime is 0.02
        /// by default but can be set.
        /// </summary>
        public static float fixedDeltaTime => 0.02f;
        public static int frameCount { get; internal set; }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal double m_WaitUntil = double.NegativeInfinity;
        internal Coroutine m_WaitFor;
        internal bool m_Done;
        internal int m_Frame = -1;   // the frame it last ran in
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { m_Owner = owner; m_Stack.Push(routine); }
    }

    /// <summary>The frame loop the stand-in player runs.</summary>
    public static class PlayerLoop
    {
        internal static readonly List<Component> s_Components = new List<Component>();
        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static readonly List<(MonoBehaviour owner, string method, double due, long seq)> s_Invokes =
            new List<(MonoBehaviour, string, double, long)>();
        static readonly List<(Object obj, double due)> s_Destroys = new List<(Object, double)>();
        static long s_InvokeSeq;
        static bool s_QuitRequested, s_Quitting;
        static int s_FrameIndex;

        /// <summary>A template ("prefab") object: its components don't run until it is Instantiated.
        /// With a parent, the new object is made under it (children of a template don't run either).</summary>
        public static GameObject Template(string name, Transform parent = null)
        {
            var go = new GameObject(name, parent == null);
            if (parent != null) go.transform.SetParentNoSync(parent, false);
            return go;
        }

        /// <summary>Runs frames until Application.Quit; beforeFrame(i) runs before frame i.</summary>
        public static void Run(Action<int> beforeFrame = null)
        {
            while (!s_QuitRequested)
            {
                beforeFrame?.Invoke(s_FrameIndex);
                Step();
            }
            Shutdown();
        }

        /// <summary>One frame: fixed steps and physics, Update, coroutines, Invoke, LateUpdate, OnGUI, destroys.</summary>
        public static void Step()
        {
            s_FrameIndex++;
            Time.frameCount++;
            Time.s_Time = Time.frameCount / 60.0;
            StartPass();

            while ((Time.s_FixedSteps + 1) * 0.02 <= Time.s_Time + 1e-9)
            {
                Time.s_FixedTime = ++Time.s_FixedSteps * 0.02;
                Time.s_InFixed = true;
                try
                {
                    ForEach(m => m.FixedUpdate);
                    Physics.Step(Time.fixedDeltaTime);
                }
                finally { Time.s_InFixed = false; }
            }

            StartPass();
            ForEach(m => m.Update);
            RunCoroutines();
            RunInvokes();
            ForEach(m => m.LateUpdate);
            GuiDriver.Frame(DrawAll);
            RunDestroys(false);
            Input.EndFrame();
        }

        // Application.Quit: OnApplicationQuit, then the loop ends after the current frame.
        internal static void RequestQuit() => s_QuitRequested = true;

        static void Shutdown()
        {
            if (s_Quitting) return;
            s_Quitting = true;
            foreach (var b in s_Behaviours.ToArray())
                if (!b.m_Destroyed && b.m_Awoken && b.m_GameObject.activeInHierarchy) Call(b, Messages.Of(b).OnApplicationQuit);
            // Everything is torn down, like the engine does when it quits.
            var roots = new HashSet<GameObject>();
            foreach (var c in s_Components)
                if (!c.m_Destroyed && c.m_GameObject.transform.m_Parent == null && roots.Add(c.m_GameObject)) QueueDestroy(c.m_GameObject, 0f);
            RunDestroys(true);
            PlayerPrefs.Save();
        }

        // The GUI.depth each script last set: a lower depth draws later, on top.
        static readonly Dictionary<MonoBehaviour, int> s_Depth = new Dictionary<MonoBehaviour, int>();

        static void DrawAll()
        {
            var drawing = new List<MonoBehaviour>();
            foreach (var b in s_Behaviours)
                if (Messages.Of(b).OnGUI != null && b.m_Started && b.m_EnableSent && !b.m_Destroyed) drawing.Add(b);
            foreach (var b in drawing.OrderByDescending(b => s_Depth.TryGetValue(b, out var d) ? d : 0).ToList())
            {
                if (b.m_Destroyed) continue;
                GUI.depth = 0;
                Call(b, Messages.Of(b).OnGUI);
                s_Depth[b] = GUI.depth;
            }
        }

        static void ForEach(Func<Messages, MethodInfo> pick)
        {
            int n = s_Behaviours.Count;
            for (int i = 0; i < n && i < s_Behaviours.Count; i++)
            {
                var b = s_Behaviours[i];
                var m = pick(Messages.Of(b));
                if (m != null && b.m_Started && b.m_EnableSent && !b.m_Destroyed) Call(b, m);
            }
        }

        static void StartPass()
        {
            for (int i = 0; i < s_Behaviours.Count; i++)
            {
                var b = s_Behaviours[i];
                if (b.m_Started || !b.m_EnableSent || b.m_Destroyed) continue;
                b.m_Started = true;
                Call(b, Messages.Of(b).Start);
            }
        }

        // ---- the life cycle ----

        internal static void Register(Component c)
        {
            s_Components.Add(c);
            if (c is MonoBehaviour b) s_Behaviours.Add(b);
            else if (c is Collider col) Physics.s_Colliders.Add(col);
            else if (c is Rigidbody rb) Physics.s_Bodies.Add(rb);
        }

        // Sends Awake / OnEnable / OnDisable as the component's state asks.
        internal static void Sync(Component c)
        {
            if (c.m_Destroyed || c.m_GameObject == null) return;
            bool live = c.m_GameObject.activeInHierarchy;
            if (live && !c.m_Awoken)
            {
                c.m_Awoken = true;
                if (c is MonoBehaviour b) Call(b, Messages.Of(b).Awake);
                if (c.m_Destroyed) return;
                live = c.m_GameObject.activeInHierarchy;
            }
            bool want = live && c.m_Awoken && c.WantsEnabled;
            if (want == c.m_EnableSent) return;
            c.m_EnableSent = want;
            if (c is MonoBehaviour mb) Call(mb, want ? Messages.Of(mb).OnEnable : Messages.Of(mb).OnDisable);
        }

        internal static void SyncTree(GameObject go)
        {
            var comps = new List<Component>();
            Gather(go.transform, comps);
            foreach (var c in comps) Sync(c);
        }

        static void Gather(Transform t, List<Component> into)
        {
            into.AddRange(t.m_GameObject.m_Components);
            foreach (var ch in t.m_Children.ToArray()) Gather(ch, into);
        }

        internal static void QueueDestroy(Object obj, float t) => s_Destroys.Add((obj, Time.s_Time + Math.Max(0f, t)));

        static void RunDestroys(bool all)
        {
            while (true)
            {
                int i = s_Destroys.FindIndex(d => all || d.due <= Time.s_Time + 1e-9);
                if (i < 0) break;
                var obj = s_Destroys[i].obj;
                s_Destroys.RemoveAt(i);
                if (obj.m_Destroyed) continue;
                if (obj is GameObject go) DestroyTree(go);
                else if (obj is Transform tr) DestroyTree(tr.m_GameObject);
                else if (obj is Component c) DestroyComponent(c);
                else obj.m_Destroyed = true;
            }
            s_Components.RemoveAll(c => c.m_Destroyed);
            s_Behaviours.RemoveAll(c => c.m_Destroyed);
            Physics.s_Colliders.RemoveAll(c => c.m_Destroyed);
            Physics.s_Bodies.RemoveAll(c => c.m_Destroyed);
            s_Coroutines.RemoveAll(c => c.m_Owner.m_Destroyed);
            s_Invokes.RemoveAll(v => v.owner.m_Destroyed);
        }

        static void DestroyTree(GameObject go)
        {
            var comps = new List<Component>();
            Gather(go.transform, comps);
            foreach (var c in comps)
                if (c.m_EnableSent && c is MonoBehaviour b) { c.m_EnableSent = false; Call(b, Messages.Of(b).OnDisable); }
            foreach (var c in comps)
                if (c.m_Awoken && c is MonoBehaviour b) Call(b, Messages.Of(b).OnDestroy);
            foreach (var c in comps) { c.m_Destroyed = true; c.m_EnableSent = false; }
            var t = go.transform;
            t.m_Parent?.m_Children.Remove(t);
            t.m_Parent = null;
            MarkDestroyed(t);
        }

        static void MarkDestroyed(Transform t)
        {
            t.m_GameObject.m_Destroyed = true;
            foreach (var ch in t.m_Children) MarkDestroyed(ch);
        }

        static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour b)
            {
                if (c.m_EnableSent) { c.m_EnableSent = false; Call(b, Messages.Of(b).OnDisable); }
                if (c.m_Awoken) Call(b, Messages.Of(b).OnDestroy);
            }
            c.m_Destroyed = true;
            c.m_EnableSent = false;
            c.m_GameObject.m_Components.Remove(c);
        }

        // ---- coroutines and Invoke ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            if (!owner.m_GameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{owner.name}' is inactive!");
                return null;
            }
            var co = new Coroutine(owner, routine);
            s_Coroutines.Add(co);
            Advance(co);   // runs up to its first yield now, like the engine
            return co;
        }


        static void RunCoroutines()
        {
            int n = s_Coroutines.Count;
            for (int i = 0; i < n; i++)
            {
                var co = s_Coroutines[i];
                if (co.m_Done) continue;
                if (co.m_Owner.m_Destroyed || !co.m_Owner.m_GameObject.activeInHierarchy) { co.m_Done = true; continue; }
                if (co.m_Frame == Time.frameCount || Time.s_Time + 1e-9 < co.m_WaitUntil) continue;
                if (co.m_WaitFor != null && !co.m_WaitFor.m_Done) continue;
                Advance(co);
            }
            s_Coroutines.RemoveAll(c => c.m_Done);
        }

        static void Advance(Coroutine co)
        {
            co.m_WaitUntil = double.NegativeInfinity;
            co.m_WaitFor = null;
            co.m_Frame = Time.frameCount;
            while (co.m_Stack.Count > 0)
            {
                var top = co.m_Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e, co.m_Owner); co.m_Done = true; return; }
                if (!more) { co.m_Stack.Pop(); continue; }
                switch (top.Current)
                {
                    case IEnumerator nested: co.m_Stack.Push(nested); continue;
                    case WaitForSeconds w: co.m_WaitUntil = Time.s_Time + w.m_Seconds; return;
                    case Coroutine other: co.m_WaitFor = other; return;
                    // Unity's WaitForEndOfFrame and WaitForFixedUpdate fall here and only wait one
                    // frame. In Unity, the first resumes at the end of the same frame and the
                    // second after the next fixed step.
                    default: return;   // null and anything else: the next frame
                }
            }
            co.m_Done = true;
        }

        internal static void Invoke(MonoBehaviour owner, string method, float time) =>
            s_Invokes.Add((owner, method, Time.s_Time + Math.Max(0f, time), ++s_InvokeSeq));


        static void RunInvokes()
        {
            while (true)
            {
                int best = -1;
                for (int i = 0; i < s_Invokes.Count; i++)
                {
                    var v = s_Invokes[i];
                    if (v.due > Time.s_Time + 1e-9) continue;
                    if (best < 0 || v.due < s_Invokes[best].due || (v.due == s_Invokes[best].due && v.seq < s_Invokes[best].seq)) best = i;
                }
                if (best < 0) return;
                var (owner, method, _, _) = s_Invokes[best];
                s_Invokes.RemoveAt(best);
                if (owner.m_Destroyed) continue;
                var mi = Messages.Find(owner.GetType(), method);
                if (mi == null) { Debug.LogError($"Trying to Invoke method: {owner.GetType().Name}.{method} couldn't be called."); continue; }
                Call(owner, mi);
            }
        }

        // ---- calling the scripts ----

        static void Call(MonoBehaviour b, MethodInfo m)
        {
            if (m == null) return;
            try
            {
                object r = m.Invoke(b, BindingFlags.DoNotWrapExceptions, null, null, null);
                if (r is IEnumerator e && m.Name == "Start") StartCoroutine(b, e);
            }
            catch (Exception e) { Debug.LogException(e, b); }
        }

        sealed class Messages
        {
            static readonly Dictionary<Type, Messages> s_Cache = new Dictionary<Type, Messages>();
            public MethodInfo Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnGUI, OnDisable, OnDestroy, OnApplicationQuit;

            public static Messages Of(MonoBehaviour b)
            {
                var t = b.GetType();
                if (s_Cache.TryGetValue(t, out var m)) return m;
                m = new Messages
                {
                    Awake = Find(t, "Awake"), OnEnable = Find(t, "OnEnable"), Start = Find(t, "Start"),
                    FixedUpdate = Find(t, "FixedUpdate"), Update = Find(t, "Update"), LateUpdate = Find(t, "LateUpdate"),
                    OnGUI = Find(t, "OnGUI"), OnDisable = Find(t, "OnDisable"), OnDestroy = Find(t, "OnDestroy"),
                    OnApplicationQuit = Find(t, "OnApplicationQuit"),
                };
                return s_Cache[t] = m;
            }

            // A parameterless method of that name on any access level, the most derived first.
            public static MethodInfo Find(Type type, string name)
            {
                for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    var mi = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                    if (mi != null) return mi;
                }
                return null;
            }
        }
    }
}
