// Stand-in for the engine: the player loop (FrameDriver, a stand-in-only API), Time, coroutines and yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Time
    {
        internal static float s_Time, s_DeltaTime, s_UnscaledTime, s_UnscaledDeltaTime, s_FixedTime, s_FixedUnscaledTime, s_Realtime;
        internal static int s_FrameCount;
        internal static bool s_InFixed;
        private static float s_TimeScale = 1f, s_FixedDeltaTime = 0.02f;

        public static float time => s_InFixed ? s_FixedTime : s_Time;
        public static float deltaTime => s_InFixed ? s_FixedDeltaTime * (s_TimeScale > 0f ? 1f : 0f) : s_DeltaTime;
        public static float unscaledTime => s_UnscaledTime;
        public static float unscaledDeltaTime => s_UnscaledDeltaTime;
        public static float fixedDeltaTime { get => s_FixedDeltaTime; set => s_FixedDeltaTime = Mathf.Max(0.0001f, value); }
        public static float timeScale { get => s_TimeScale; set => s_TimeScale = Mathf.Max(0f, value); }
        public static int frameCount => s_FrameCount;
        /// <summary>
        /// realtimeSinceStartup advances only by the delta passed to each frame step, so it follows
        /// simulated time; in Unity it follows the real clock.
        /// </summary>
        public static float realtimeSinceStartup => s_Realtime;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float m_WaitUntil = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntil < 0f) m_WaitUntil = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < m_WaitUntil;
                if (!wait) m_WaitUntil = -1f;
                return wait;
            }
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Root;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal object m_Waiting;
        internal float m_ResumeAt;
        internal int m_YieldFrame;
        internal bool m_Done;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { m_Owner = owner; m_Root = routine; m_Stack.Push(routine); }
        internal void Finish()
        {
            if (m_Done) return;
            m_Done = true;
            m_Stack.Clear();
            m_Owner?.m_Coroutines.Remove(this);
        }
    }

    /// <summary>
    /// Stand-in only: drives the engine's player loop. Each <see cref="Step"/> is one frame: time advances, pending
    /// Start calls run, FixedUpdate runs as many fixed steps as fit, then Update, coroutines, LateUpdate, the camera
    /// render events and OnGUI. Scripts run in [DefaultExecutionOrder] order, then creation
    /// order. Input set here is seen by Keyboard.current / Mouse.current / Input during the next frames.
    /// </summary>
    public static class FrameDriver
    {
        private static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        private static readonly List<KeyValuePair<Object, float>> s_PendingDestroy = new List<KeyValuePair<Object, float>>();
        private static long s_Serial;
        private static int s_Depth;


        /// <summary>True while a frame is being run (Destroy is then deferred to the end of the current phase).</summary>
        public static bool InFrame => s_Depth > 0;

        /// <summary>Runs one frame of <paramref name="deltaTime"/> seconds (unscaled).</summary>
        public static void Step(float deltaTime = 1f / 60f)
        {
            s_Depth++;
            try
            {
                Time.s_UnscaledDeltaTime = deltaTime;
                // deltaTime here is the step's delta times timeScale with no upper limit; Unity
                // clamps it to Time.maximumDeltaTime.
                Time.s_DeltaTime = deltaTime * Time.timeScale;
                Time.s_Time += Time.s_DeltaTime;
                Time.s_UnscaledTime += deltaTime;
                Time.s_Realtime += deltaTime;
                Time.s_FrameCount++;

                RunPendingStarts();
                Flush();

                // Runs every fixed step that fits into the elapsed game time, with no cap. Unity
                // limits this catch-up through Time.maximumDeltaTime, so one long step here can
                // run many more FixedUpdate calls than Unity would.
                while (Time.timeScale > 0f && Time.s_FixedTime + Time.fixedDeltaTime <= Time.s_Time + 1E-5f)
                {
                    Time.s_FixedTime += Time.fixedDeltaTime;
                    Time.s_FixedUnscaledTime += Time.fixedDeltaTime;
                    Time.s_InFixed = true;
                    try
                    {
                        CallAll(MessageKind.FixedUpdate);
                        Flush();
                        Physics.SendTriggerStays();
                        Flush();
                    }
                    finally { Time.s_InFixed = false; }
                }

                UnityEngine.AI.NavMeshAgent.TickAll(Time.deltaTime);
                RunPendingStarts();
                Flush();
                CallAll(MessageKind.Update);
                Flush();
                RunCoroutines();
                Flush();
                CallAll(MessageKind.LateUpdate);
                Flush();

                RenderCameras();
                Flush();

                GuiRecord.BeginFrame();
                // OnGUI gets one call per frame, with a single Repaint event. Unity also calls
                // OnGUI for the Layout event and for each input event, so several times per frame.
                Event.s_Current = new Event { type = EventType.Repaint };
                try { CallAll(MessageKind.OnGUI); }
                finally { Event.s_Current = null; GuiRecord.EndFrame(); }
                Flush();
            }
            finally
            {
                s_Depth--;
                InputState.EndFrame();
            }
        }

        /// <summary>Runs <paramref name="frames"/> frames.</summary>
        public static void Steps(int frames, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < frames; i++) Step(deltaTime);
        }

        /// <summary>Runs frames until at least <paramref name="seconds"/> of unscaled time have passed.</summary>
        public static void RunFor(float seconds, float deltaTime = 1f / 60f)
        {
            float end = Time.unscaledTime + seconds - 1E-5f;
            while (Time.unscaledTime < end) Step(deltaTime);
        }

        // ---- input ----
        /// <summary>Holds or releases a key (Keyboard.current and the legacy Input both read it).</summary>
        public static void SetKey(Key key, bool down) => InputState.SetKey(key, down);
        /// <summary>Holds or releases a mouse button: 0 left, 1 right, 2 middle, 3 back, 4 forward.</summary>
        public static void SetMouseButton(int button, bool down) => InputState.SetMouse(button, down);
        /// <summary>Scroll delta reported during the next frame only.</summary>
        public static void SetScroll(Vector2 delta) => InputState.s_Scroll = delta;
        public static void SetMousePosition(Vector2 position) => InputState.s_Position = position;
        /// <summary>Queues a click on the IMGUI button with this text; GUI.Button with that text returns true once.</summary>
        public static void ClickButton(string buttonText) => GuiRecord.QueueClick(buttonText);

        // ---- scene / assets ----
        /// <summary>Renames the active scene (SceneManager.GetActiveScene().name).</summary>
        public static void SetActiveSceneName(string name) => UnityEngine.SceneManagement.SceneManager.RenameActive(name);
        /// <summary>
        /// Turns a GameObject hierarchy into a prefab asset: it leaves the scene (scene invalid, not found by
        /// FindObjectsOfType or GameObject.Find, no updates) but stays visible to Resources.FindObjectsOfTypeAll and
        /// can be instantiated.
        /// </summary>
        public static void MakePrefabAsset(GameObject root)
        {
            if (root == null) return;
            if (root.transform.parent != null) root.transform.SetParent(null, false);
            root.m_IsAsset = true;
            root.SyncSubtree();
        }

        // ---- internals ----
        internal static void Register(MonoBehaviour mb)
        {
            mb.m_Serial = ++s_Serial;
            DefaultExecutionOrder attr = (DefaultExecutionOrder)Attribute.GetCustomAttribute(mb.GetType(), typeof(DefaultExecutionOrder), true);
            mb.m_Order = attr != null ? attr.order : 0;
            // Scripts with equal order keep their creation order here. Unity gives no such
            // guarantee for scripts that share an order.
            int i = s_Behaviours.Count;
            while (i > 0 && s_Behaviours[i - 1].m_Order > mb.m_Order) i--;
            s_Behaviours.Insert(i, mb);
        }

        private enum MessageKind { FixedUpdate, Update, LateUpdate, OnGUI }
        private static readonly string[] s_MessageNames = { "FixedUpdate", "Update", "LateUpdate", "OnGUI" };

        private static MonoBehaviour[] Snapshot()
        {
            s_Behaviours.RemoveAll(b => b.m_Destroyed);
            return s_Behaviours.ToArray();
        }

        private static void RunPendingStarts()
        {
            foreach (MonoBehaviour mb in Snapshot())
            {
                if (mb.m_Destroyed || mb.m_Started || !mb.m_EnabledState) continue;
                mb.m_Started = true;
                if (Messages.Send(mb, "Start") is IEnumerator routine && !mb.m_Destroyed && mb.gameObject.activeInHierarchy) mb.StartCoroutine(routine);
            }
        }

        private static void CallAll(MessageKind kind)
        {
            string message = s_MessageNames[(int)kind];
            foreach (MonoBehaviour mb in Snapshot())
            {
                if (mb.m_Destroyed || !mb.m_Started || !mb.m_EnabledState) continue;
                MethodInfo m = Messages.Find(mb.GetType(), message);
                if (m == null) continue;
                try { m.Invoke(mb, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal static void QueueDestroy(Object obj, float delay)
        {
            s_PendingDestroy.Add(new KeyValuePair<Object, float>(obj, delay > 0f ? Time.s_Time + delay : float.NegativeInfinity));
        }

        private static void Flush()
        {
            for (int guard = 0; guard < 16 && s_PendingDestroy.Count > 0; guard++)
            {
                var due = new List<Object>();
                for (int i = 0; i < s_PendingDestroy.Count; i++)
                {
                    if (s_PendingDestroy[i].Value <= Time.s_Time) { due.Add(s_PendingDestroy[i].Key); s_PendingDestroy.RemoveAt(i); i--; }
                }
                if (due.Count == 0) break;
                foreach (Object o in due) Object.DestroyNow(o);
            }
        }

        // ---- coroutines ----

        internal static void AddCoroutine(Coroutine co) => s_Coroutines.Add(co);

        internal static void Advance(Coroutine co)
        {
            while (!co.m_Done)
            {
                if (co.m_Stack.Count == 0) { co.Finish(); return; }
                IEnumerator top = co.m_Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.Finish(); return; }
                if (co.m_Done) return;
                if (!moved)
                {
                    co.m_Stack.Pop();
                    if (co.m_Stack.Count == 0) { co.Finish(); return; }
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested) { co.m_Stack.Push(nested); continue; }
                co.m_Waiting = y;
                co.m_YieldFrame = Time.frameCount;
                if (y is WaitForSeconds w) co.m_ResumeAt = Time.s_Time + w.m_Seconds;
                return;
            }
        }

        private static void RunCoroutines()
        {
            foreach (Coroutine co in s_Coroutines.ToArray())
            {
                if (co.m_Done) continue;
                if (co.m_Owner == null || co.m_Owner.m_Destroyed || !co.m_Owner.gameObject.activeInHierarchy) { co.Finish(); continue; }
                if (Ready(co)) Advance(co);
            }
            s_Coroutines.RemoveAll(c => c.m_Done);
        }

        private static bool Ready(Coroutine co)
        {
            switch (co.m_Waiting)
            {
                case WaitForSeconds _: return Time.frameCount > co.m_YieldFrame && Time.s_Time >= co.m_ResumeAt;
                case Coroutine other: return other.m_Done;
                default: return Time.frameCount > co.m_YieldFrame;
            }
        }

        // ---- rendering ----
        private static void RenderCameras()
        {
            List<Camera> cams = Camera.ActiveCameras();
            if (cams.Count == 0) return;
            ScriptableRenderContext ctx = new ScriptableRenderContext();
            RenderPipelineManager.RaiseBeginFrame(ctx, cams.ToArray());
            foreach (Camera cam in cams) cam.RenderInternal(ctx);
            RenderPipelineManager.RaiseEndFrame(ctx, cams.ToArray());
        }
    }
}
