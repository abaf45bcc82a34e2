// Stand-in for UnityEngine.SceneManagement: one active scene, "main" unless the host loads another.
namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        private static Scene _active = new Scene { name = "main" };

        public static Scene GetActiveScene() => _active;

        // Nothing to load here: the named scene just becomes the active one.
        public static void LoadScene(string sceneName) => _active = new Scene { name = sceneName };
    }

    public struct Scene
    {
        public string name { get; internal set; }
    }
}
