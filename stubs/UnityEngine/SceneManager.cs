// Stand-in for the engine's scene management: one always-loaded scene holding every root object.
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int m_Handle;
        /// <summary>
        /// Every scene is named "main" in this stub, unlike Unity, which gives the scene's own
        /// name.
        /// </summary>
        public string name => "main";
        public string path => "Assets/main.unity";
        public int handle => m_Handle;
        public bool IsValid() => m_Handle != 0;
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public override bool Equals(object other) => other is Scene s && s.m_Handle == m_Handle;
        public override int GetHashCode() => m_Handle;
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene { m_Handle = 1 };
    }
}
