// Stand-in for the engine (UnityEngine): the frame driver (EngineLoop.Step/Run/Reset) and the MonoBehaviour lifecycle.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        public const float DefaultDeltaTime = 1f / 60f;

        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static readonly List<KeyValuePair<Object, float>> s_PendingDestroys = new List<KeyValuePair<Object, float>>();
        static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo> s_Methods = new Dictionary<KeyValuePair<Type, string>, MethodInfo>();
        static float s_FixedAccumulator;

        /// <summary>Advances one frame of dt seconds (unscaled) and runs every live script through it.</summary>
        public static void Step(float dt = DefaultDeltaTime)
        {
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            // Unity caps deltaTime at Time.maximumDeltaTime, but here dt passes through unclamped,
            // so one large dt can run many FixedUpdate calls in a single Step.
            Time.deltaTime = dt * Time.timeScale;
            Time.time += Time.deltaTime;
            Time.frameCount++;

            CallStarts();

            s_FixedAccumulator += Time.deltaTime;
            float saved = Time.deltaTime;
            while (Time.fixedDeltaTime > 0f && s_FixedAccumulator >= Time.fixedDeltaTime)
            {
                s_FixedAccumulator -= Time.fixedDeltaTime;
                // Only deltaTime switches to the fixed step. In Unity, Time.time also reads as
                // Time.fixedTime inside FixedUpdate, but this loop leaves it at the frame's time.
                Time.deltaTime = Time.fixedDeltaTime;
                CallAll("FixedUpdate");
                Coroutines.Resume(CoroutinePhase.FixedUpdate);
            }
            Time.deltaTime = saved;

            CallAll("Update");
            Invokes.Run();
            Coroutines.Resume(CoroutinePhase.Update);
            CallAll("LateUpdate");

            GUI.BeginFrame();
            CallAll("OnGUI");
            GUI.EndFrame();

            Coroutines.Resume(CoroutinePhase.EndOfFrame);
            RunPendingDestroys();
        }

        /// <summary>Steps frames of dt seconds until the given unscaled time has passed.</summary>
        public static void Run(float seconds, float dt = DefaultDeltaTime)
        {
            int frames = Mathf.Max(1, Mathf.RoundToInt(seconds / dt));
            for (int i = 0; i < frames; i++) Step(dt);
        }

        /// <summary>Destroys every object (OnDisable/OnDestroy run) and puts Time back to 0.</summary>
        public static void Reset()
        {
            // OnDestroy handlers may make new objects; those go too (a few rounds at most).
            for (int round = 0; round < 10 && GameObject.s_All.Count > 0; round++)
                foreach (var go in GameObject.s_All.ToArray())
                    if (Object.IsAlive(go) && go.transform.parent == null) DestroyGameObject(go);
            foreach (var go in GameObject.s_All.ToArray()) go.m_Destroyed = true;
            GameObject.s_All.Clear();
            s_Behaviours.Clear();
            s_PendingDestroys.Clear();
            ScriptableObject.s_All.Clear();
            Coroutines.Clear();
            Invokes.Clear();
            s_FixedAccumulator = 0f;
            Time.Reset();
        }

        // ---- lifecycle ----
        internal static void ComponentAdded(Component c)
        {
            var mb = c as MonoBehaviour;
            if (mb == null) return;
            s_Behaviours.Add(mb);
            if (c.gameObject.activeInHierarchy) Activate(mb);
        }

        internal static void RegisterWithoutActivation(MonoBehaviour mb) { s_Behaviours.Add(mb); }

        static void Activate(MonoBehaviour mb)
        {
            if (!mb.m_Awoken)
            {
                mb.m_Awoken = true;
                Call(mb, "Awake");
            }
            if (!mb.m_OnEnableCalled && mb.isActiveAndEnabled)
            {
                mb.m_OnEnableCalled = true;
                Call(mb, "OnEnable");
            }
        }

        static void Deactivate(MonoBehaviour mb)
        {
            if (mb.m_OnEnableCalled)
            {
                mb.m_OnEnableCalled = false;
                Call(mb, "OnDisable");
            }
        }

        internal static void EnabledChanged(Behaviour b)
        {
            var mb = b as MonoBehaviour;
            if (mb == null || mb.m_Destroyed || mb.gameObject == null || !mb.gameObject.activeInHierarchy) return;
            if (mb.m_Enabled) Activate(mb); else Deactivate(mb);
        }

        internal static void HierarchyActiveChanged(GameObject go)
        {
            bool active = go.activeInHierarchy;
            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb.m_Destroyed) continue;
                if (active)
                {
                    if (mb.gameObject.activeInHierarchy) Activate(mb);
                }
                else
                {
                    Deactivate(mb);
                    Coroutines.StopAll(mb);
                }
            }
        }

        static void CallStarts()
        {
            foreach (var mb in s_Behaviours.ToArray())
            {
                if (mb.m_Started || !mb.isActiveAndEnabled) continue;
                mb.m_Started = true;
                Call(mb, "Start");
            }
        }

        static void CallAll(string message)
        {
            foreach (var mb in s_Behaviours.ToArray())
            {
                if (!mb.m_Started || !mb.isActiveAndEnabled) continue;
                Call(mb, message);
            }
        }

        // ---- destroy ----
        internal static void ScheduleDestroy(Object obj, float delay)
        {
            s_PendingDestroys.Add(new KeyValuePair<Object, float>(obj, Time.time + Mathf.Max(0f, delay)));
        }

        static void RunPendingDestroys()
        {
            foreach (var entry in s_PendingDestroys.ToArray())
            {
                if (entry.Value > Time.time) continue;
                s_PendingDestroys.Remove(entry);
                if (Object.IsAlive(entry.Key)) entry.Key.DestroyNow();
            }
        }

        internal static void DestroyGameObject(GameObject go)
        {
            if (go.m_Destroyed || go.m_BeingDestroyed) return;
            go.m_BeingDestroyed = true;
            var t = go.transform;
            foreach (var child in t.m_Children.ToArray())
                DestroyGameObject(child.gameObject);
            foreach (var c in go.m_Components.ToArray())
                if (c is MonoBehaviour mb) EndBehaviour(mb);
            foreach (var c in go.m_Components) c.m_Destroyed = true;
            go.m_Destroyed = true;
            if (t.m_Parent != null) t.m_Parent.m_Children.Remove(t);
            t.m_Parent = null;
            GameObject.s_All.Remove(go);
        }

        internal static void DestroyComponent(Component c)
        {
            if (c.m_Destroyed || c.gameObject.m_BeingDestroyed) return;
            if (c is Transform) { Debug.LogError("Can't destroy Transform component of '" + c.name + "'."); return; }
            if (c is MonoBehaviour mb) EndBehaviour(mb);
            c.m_Destroyed = true;
            c.gameObject.m_Components.Remove(c);
        }

        static void EndBehaviour(MonoBehaviour mb)
        {
            Deactivate(mb);
            Coroutines.StopAll(mb);
            Invokes.Cancel(mb, null);
            if (mb.m_Awoken) Call(mb, "OnDestroy");
            mb.m_Destroyed = true;
            s_Behaviours.Remove(mb);
        }

        // ---- messages ----
        internal static MethodInfo FindMethod(Type type, string name)
        {
            var key = new KeyValuePair<Type, string>(type, name);
            if (s_Methods.TryGetValue(key, out var cached)) return cached;
            MethodInfo found = null;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
            {
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // A method with parameters is never matched. Unity also calls message methods
                    // declared with their usual argument, such as OnCollisionEnter(Collision).
                    if (m.Name != name || m.IsGenericMethodDefinition || m.GetParameters().Length != 0) continue;
                    found = m;
                    break;
                }
            }
            s_Methods[key] = found;
            return found;
        }

        internal static void Call(MonoBehaviour mb, string message)
        {
            var m = FindMethod(mb.GetType(), message);
            if (m == null) return;
            object result = Invoke(mb, m);
            if (message == "Start" && result is IEnumerator routine && mb.gameObject.activeInHierarchy)
                Coroutines.Start(mb, routine);
        }

        static object Invoke(MonoBehaviour mb, MethodInfo m)
        {
            try
            {
                return m.Invoke(mb, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }
    }
}
