// Stand-in for the engine (UnityEngine): coroutine scheduling, yield instructions and Invoke.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Runs each coroutine as a stack of enumerators: Start advances it at once to its first yield,
    /// a yielded IEnumerator is pushed and run in place, and any other yield is stored as the wait,
    /// which Resume checks in each phase before advancing again. Invokes holds delayed calls and
    /// makes them through EngineLoop once scaled time reaches them.
    /// </summary>
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current { get { return null; } }
        public bool MoveNext() { return keepWaiting; }
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_WaitUntil = -1f;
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
        public override void Reset() { m_WaitUntil = -1f; }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting { get { return !m_Predicate(); } }
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitWhile(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting { get { return m_Predicate(); } }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal IEnumerator m_Routine;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal object m_Wait;
        internal float m_ResumeTime;
        internal int m_YieldFrame;
        internal bool m_Done;
        internal Coroutine() { }
    }

    internal enum CoroutinePhase { Update, FixedUpdate, EndOfFrame }

    internal static class Coroutines
    {
        internal static readonly List<Coroutine> s_Running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { m_Owner = owner, m_Routine = routine };
            co.m_Stack.Push(routine);
            s_Running.Add(co);
            Advance(co);
            return co;
        }

        // Runs the coroutine until its next yield; records what it waits for.
        static void Advance(Coroutine co)
        {
            while (!co.m_Done)
            {
                var top = co.m_Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Finish(co);
                    return;
                }
                if (co.m_Done) return; // stopped from inside
                if (!moved)
                {
                    co.m_Stack.Pop();
                    if (co.m_Stack.Count == 0)
                    {
                        Finish(co);
                        // whoever waits on this coroutine goes on at once
                        foreach (var waiter in s_Running.ToArray())
                            if (waiter.m_Wait == co && !waiter.m_Done && Object.IsAlive(waiter.m_Owner) && waiter.m_Owner.gameObject.activeInHierarchy) Advance(waiter);
                        return;
                    }
                    continue;
                }
                object cur = top.Current;
                if (cur is IEnumerator nested)
                {
                    co.m_Stack.Push(nested);
                    continue;
                }
                co.m_Wait = cur;
                co.m_YieldFrame = Time.frameCount;
                if (cur is WaitForSeconds w) co.m_ResumeTime = Time.time + w.m_Seconds;
                return;
            }
        }

        static void Finish(Coroutine co)
        {
            co.m_Done = true;
            co.m_Stack.Clear();
            s_Running.Remove(co);
        }

        static bool Ready(Coroutine co, CoroutinePhase phase)
        {
            object w = co.m_Wait;
            if (w is WaitForFixedUpdate) return phase == CoroutinePhase.FixedUpdate;
            if (w is WaitForEndOfFrame) return phase == CoroutinePhase.EndOfFrame;
            if (phase != CoroutinePhase.Update) return false;
            if (w is Coroutine other) return other.m_Done;
            if (Time.frameCount <= co.m_YieldFrame) return false;
            if (w is WaitForSeconds) return Time.time >= co.m_ResumeTime;
            // A yielded value of any other type resumes on the next frame here, while Unity keeps
            // a coroutine that yields an AsyncOperation waiting until the operation is done.
            return true; // null, numbers and anything else: next frame
        }

        internal static void Resume(CoroutinePhase phase)
        {
            foreach (var co in s_Running.ToArray())
            {
                if (co.m_Done) continue;
                if (!Object.IsAlive(co.m_Owner) || co.m_Owner.gameObject == null || !co.m_Owner.gameObject.activeInHierarchy)
                {
                    Finish(co);
                    continue;
                }
                if (Ready(co, phase)) Advance(co);
            }
        }

        internal static void Stop(MonoBehaviour owner, Coroutine co)
        {
            if (co != null && co.m_Owner == owner) Finish(co);
        }

        internal static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var co in s_Running.ToArray())
                if (co.m_Owner == owner && (co.m_Routine == routine || co.m_Stack.Contains(routine))) Finish(co);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (var co in s_Running.ToArray())
                if (co.m_Owner == owner) Finish(co);
        }

        internal static void Clear()
        {
            foreach (var co in s_Running.ToArray()) co.m_Done = true;
            s_Running.Clear();
        }
    }

    // MonoBehaviour.Invoke, in scaled time.
    internal static class Invokes
    {
        class Entry
        {
            public MonoBehaviour owner;
            public string method;
            public float at;
        }

        static readonly List<Entry> s_Entries = new List<Entry>();

        internal static void Add(MonoBehaviour owner, string method, float delay)
        {
            s_Entries.Add(new Entry { owner = owner, method = method, at = Time.time + delay });
        }

        internal static void Cancel(MonoBehaviour owner, string method)
        {
            s_Entries.RemoveAll(e => e.owner == owner && (method == null || e.method == method));
        }

        internal static void Run()
        {
            foreach (var e in s_Entries.ToArray())
            {
                if (!Object.IsAlive(e.owner)) { s_Entries.Remove(e); continue; }
                if (Time.time < e.at || !e.owner.gameObject.activeInHierarchy) continue;
                s_Entries.Remove(e);
                EngineLoop.Call(e.owner, e.method);
            }
        }

        internal static void Clear() { s_Entries.Clear(); }
    }
}
