// Stand-in for UnityEngine (Unity engine): Time, Input and the player loop (the stand-in `Frames`). Not the real engine.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Game time, advanced by the stand-in frame loop.</summary>
    public partial class Time
    {
        internal static double s_time;
        public static float time { get { return (float)s_time; } }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    /// <summary>Stand-in only: the player loop. Each Step is one frame of fixedDeltaTime seconds.</summary>
    public static partial class Frames
    {
        /// <summary>True while a frame is being run (Object.Destroy then waits for the end of the frame).</summary>
        public static bool IsRunning { get; private set; }

        /// <summary>One frame: Starts, FixedUpdate, Physics.Simulate, due Invokes, Update, LateUpdate, OnAnimatorIK,
        /// then the end of the frame (keys pressed this frame cleared, deferred destroys done).</summary>
        public static void Step()
        {
            if (IsRunning) throw new InvalidOperationException("Frames.Step called from inside a frame.");
            IsRunning = true;
            try
            {
                Time.frameCount++;
                Time.deltaTime = Time.fixedDeltaTime * Time.timeScale;
                Time.s_time += Time.deltaTime;
                foreach (MonoBehaviour mb in Live()) Ready(mb);
                Phase(Object.Msg.FixedUpdate);
                Physics.Simulate(Time.fixedDeltaTime);
                MonoBehaviour.FireTimers();
                Phase(Object.Msg.Update);
                Phase(Object.Msg.LateUpdate);
                foreach (MonoBehaviour mb in Live())
                    if (Object.MessageOf(mb.GetType(), Object.Msg.OnAnimatorIK) != null && mb.gameObject.GetComponent<Animator>() != null)
                        Object.Send(mb, Object.Msg.OnAnimatorIK);
                Input.EndFrame();
                Object.FlushDestroyQueue();
            }
            finally { IsRunning = false; }
        }

        public static void Run(int frames) { for (int i = 0; i < frames; i++) Step(); }

        /// <summary>Runs as many frames as cover <paramref name="seconds"/> of game time.</summary>
        public static void RunSeconds(float seconds)
        {
            Run((int)Math.Ceiling(seconds / (Time.fixedDeltaTime * Time.timeScale) - 1e-4));
        }

        /// <summary>A snapshot of the behaviours that get per-frame messages now (enabled, active in hierarchy).</summary>
        private static List<MonoBehaviour> Live()
        {
            var list = new List<MonoBehaviour>();
            foreach (Component c in Object.s_components)
                if (c is MonoBehaviour mb) list.Add(mb);
            return list;
        }

        private static bool Eligible(MonoBehaviour mb) { return !mb.m_destroyed && mb.m_awake && mb.m_enabled && mb.gameObject.activeInHierarchy; }

        /// <summary>Runs Start once, before the behaviour's first FixedUpdate/Update/LateUpdate.</summary>
        private static bool Ready(MonoBehaviour mb)
        {
            if (!Eligible(mb)) return false;
            if (!mb.m_started)
            {
                mb.m_started = true;
                Object.Send(mb, Object.Msg.Start);
            }
            return Eligible(mb);
        }

        private static void Phase(Object.Msg msg)
        {
            foreach (MonoBehaviour mb in Live())
                if (Object.MessageOf(mb.GetType(), msg) != null && Ready(mb)) Object.Send(mb, msg);
        }
    }

    /// <summary>Keyboard state, driven by the stand-in controls Press / SetHeld.</summary>
    public partial class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>(), s_down = new HashSet<KeyCode>(),
            s_once = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) { return s_held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return s_down.Contains(key); }

        /// <summary>Stand-in: the key goes down and is held for the next frame only.</summary>
        public static void Press(KeyCode key)
        {
            s_down.Add(key);
            s_held.Add(key);
            s_once.Add(key);
        }

        /// <summary>Stand-in: the key is held until released; down on the first frame after it is set.</summary>
        public static void SetHeld(KeyCode key, bool held)
        {
            s_once.Remove(key);
            if (held) { if (s_held.Add(key)) s_down.Add(key); }
            else s_held.Remove(key);
        }

        internal static void EndFrame()
        {
            s_down.Clear();
            foreach (KeyCode k in s_once) s_held.Remove(k);
            s_once.Clear();
        }
    }
}
