// Stand-in for the Unity engine (UnityEngine.SceneManagement): Scene and SceneManager (scenes are empty; loading one destroys what isn't kept with DontDestroyOnLoad); only the members the client calls.
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public partial struct Scene
    {
        internal static readonly Scene DontDestroy = new Scene { name = "DontDestroyOnLoad", buildIndex = -1, valid = true };
        internal bool valid;
        public string name { get; internal set; }
        public int buildIndex { get; internal set; }
        public bool isLoaded => valid;
        public bool IsValid() => valid;
    }

    public static partial class SceneManager
    {
        // Build list: index 0 is the boot scene; a scene loaded by name gets the next index.
        static readonly List<string> names = new List<string> { "Boot" };
        static Scene active;

        public static Scene GetActiveScene() => active;

        public static void LoadScene(int sceneBuildIndex) => StandIn.World.RequestLoad(sceneBuildIndex, null, null);
        public static void LoadScene(string sceneName) => StandIn.World.RequestLoad(-1, sceneName, null);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) { var op = new AsyncOperation(); StandIn.World.RequestLoad(sceneBuildIndex, null, op); return op; }
        public static AsyncOperation LoadSceneAsync(string sceneName) { var op = new AsyncOperation(); StandIn.World.RequestLoad(-1, sceneName, op); return op; }

        internal static void SetActive(int index, string name)
        {
            if (name != null) { index = names.IndexOf(name); if (index < 0) { names.Add(name); index = names.Count - 1; } }
            while (names.Count <= index) names.Add("Scene" + names.Count);
            active = new Scene { name = names[index], buildIndex = index };
            active.valid = true;
        }
    }
}
