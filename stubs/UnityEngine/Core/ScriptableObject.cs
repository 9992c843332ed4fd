// Stand-in for the engine (UnityEngine): ScriptableObject, a script-defined data object.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        internal static readonly List<ScriptableObject> s_All = new List<ScriptableObject>();

        public static T CreateInstance<T>() where T : ScriptableObject { return (T)CreateInstance(typeof(T)); }

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            s_All.Add(so);
            var awake = EngineLoop.FindMethod(type, "Awake");
            if (awake != null) awake.Invoke(so, null);
            var enable = EngineLoop.FindMethod(type, "OnEnable");
            if (enable != null) enable.Invoke(so, null);
            return so;
        }

        internal override void DestroyNow()
        {
            var m = EngineLoop.FindMethod(GetType(), "OnDestroy");
            if (m != null) m.Invoke(this, null);
            m_Destroyed = true;
            s_All.Remove(this);
        }
    }
}
