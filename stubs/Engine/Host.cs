// Stand-in for the engine's player loop, Time, Input and coroutines. The host drives frames with
// EngineHost.RunFrame and sets input state with Input.SetKey / SetMouseButton / mousePosition.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class EngineHost
    {
        internal static readonly LinkedList<Object> Live = new LinkedList<Object>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal static readonly List<(Object obj, float at)> DelayedDestroys = new List<(Object, float)>();
        private static readonly List<Graphic> DirtyList = new List<Graphic>();
        private static readonly HashSet<Graphic> DirtySet = new HashSet<Graphic>();

        // Exceptions thrown by messages (Awake, Update, ...): logged and kept, and the frame goes on.
        public static readonly List<Exception> Errors = new List<Exception>();

        internal static void Report(Exception e) { Errors.Add(e); Debug.LogException(e); }

        internal static void MarkDirty(Graphic g) { if (DirtySet.Add(g)) DirtyList.Add(g); }

        public static void RunFrames(int count, float deltaTime = 1f / 60f) { for (var i = 0; i < count; i++) RunFrame(deltaTime); }

        public static void RunFrame(float deltaTime = 1f / 60f)
        {
            Time.Advance(deltaTime);

            foreach (var (obj, at) in DelayedDestroys.ToArray())
                if (Time.time >= at) { DelayedDestroys.Remove((obj, at)); Object.DestroyImmediate(obj); }

            var behaviours = Live.OfType<MonoBehaviour>().ToArray();
            foreach (var b in behaviours)
                if (!b.started && b.awoken && b.isActiveAndEnabled) { b.started = true; Messages.Send(b, "Start"); }

            // Coroutines resume here, before every Update of the frame; Unity resumes coroutines
            // that yielded null or a WaitForSeconds after all Update calls and before LateUpdate.
            foreach (var co in Coroutines.ToArray())
                if (!co.done && co.lastFrame < Time.frameCount && co.Ready()) co.Step();
            Coroutines.RemoveAll(c => c.done);

            foreach (var b in behaviours)
                if (b.started && b.isActiveAndEnabled) Messages.Send(b, "Update");
            foreach (var b in behaviours)
                if (b.started && b.isActiveAndEnabled) Messages.Send(b, "LateUpdate");

            RebuildGraphics();
            Input.Roll();
        }

        internal static void RebuildGraphics()
        {
            var dirty = DirtyList.ToArray();
            DirtyList.Clear();
            DirtySet.Clear();
            foreach (var g in dirty)
                if (g != null && g.isActiveAndEnabled)
                    try { g.Rebuild(); } catch (Exception e) { Report(e); }
        }

        // Destroys every live scene object (assets such as textures and sprites stay) and clears Time,
        // Input, coroutines and the registries.
        public static void Reset()
        {
            foreach (var go in Live.OfType<GameObject>().Where(g => g.transform.parentT == null).ToArray())
                Object.DestroyImmediate(go);
            foreach (var o in Live.Where(o => o is GameObject || o is Component).ToArray()) o.MarkDestroyed();
            Coroutines.Clear();
            DelayedDestroys.Clear();
            DirtyList.Clear();
            DirtySet.Clear();
            Errors.Clear();
            Time.Clear();
            Input.Clear();
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        /// <summary>
        /// Follows the frames that are run, so it stands still between RunFrame calls; Unity's
        /// realtimeSinceStartup is wall-clock time and keeps moving without frames, so
        /// WaitForSecondsRealtime here counts only RunFrame steps.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static float timeSinceLevelLoad => time;
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
        }
        internal static void Clear() { time = unscaledTime = deltaTime = unscaledDeltaTime = 0f; frameCount = 0; timeScale = 1f; }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Quote = 39, Comma = 44, Minus = 45,
        Period = 46, Slash = 47, Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    // Input is state set by the host. "Down" holds for the first frame run after the press.
    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>(), Pressed = new HashSet<KeyCode>();

        public static Vector3 mousePosition { get; set; }

        public static void SetKey(KeyCode key, bool down)
        {
            if (down && Held.Add(key)) Pressed.Add(key);
            else if (!down) Held.Remove(key);
        }
        public static void SetMouseButton(int button, bool down) => SetKey(KeyCode.Mouse0 + button, down);

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);

        internal static void Roll() => Pressed.Clear();
        internal static void Clear() { Held.Clear(); Roll(); mousePosition = Vector3.zero; }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public abstract class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float _until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        // The wait starts when first asked, which is when the coroutine yields it.
        public override bool keepWaiting
        {
            get
            {
                if (_until < 0f) _until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < _until) return true;
                _until = -1f;
                return false;
            }
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private object _wait;
        private float _until;
        internal bool done;
        internal int lastFrame = -1;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; root = routine; _stack.Push(routine); }

        internal bool Ready()
        {
            // Here a coroutine only waits while its owner is destroyed or its object is inactive,
            // and it stays in the list; Unity stops a MonoBehaviour's coroutines for good when the
            // behaviour is destroyed or its GameObject is deactivated.
            if (owner == null || !owner.gameObject.activeInHierarchy) return false;
            switch (_wait)
            {
                case WaitForSeconds _: return Time.time >= _until;
                case CustomYieldInstruction c: return !c.keepWaiting;
                case Coroutine other: return other.done;
                default: return true;
            }
        }

        internal void Step()
        {
            lastFrame = Time.frameCount;
            _wait = null;
            while (!done)
            {
                var top = _stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { done = true; EngineHost.Report(e); return; }
                if (!moved)
                {
                    _stack.Pop();
                    if (_stack.Count == 0) done = true;
                    continue;
                }
                var current = top.Current;
                if (current is IEnumerator nested && !(current is CustomYieldInstruction)) { _stack.Push(nested); continue; }
                _wait = current;
                if (current is WaitForSeconds w) _until = Time.time + w.seconds;
                if (current is CustomYieldInstruction c) { var _ = c.keepWaiting; }
                return;
            }
        }
    }
}
