// Stand-in for the engine (UnityEngine.SceneManagement): one active scene; loading a scene raises sceneLoaded.
using System;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene
    {
        internal string m_Name;
        public string name { get { return m_Name; } }
    }

    public static class SceneManager
    {
        static Scene s_Active = new Scene { m_Name = "Main" };

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        // Loading a scene (single mode) destroys every root object not kept by DontDestroyOnLoad.
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (var go in GameObject.s_All.ToArray())
                    if (go && go.transform.parent == null && !go.m_DontDestroyOnLoad) Object.DestroyImmediate(go);
                s_Active = new Scene { m_Name = sceneName };
            }
            sceneLoaded?.Invoke(s_Active, mode);
        }

        internal static void Reset() { s_Active = new Scene { m_Name = "Main" }; }
    }
}
