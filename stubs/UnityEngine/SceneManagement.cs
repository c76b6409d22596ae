/*
 * Stand-in for Unity's scene management (not Unity itself): one active scene at a time. The host
 * loads a scene as the game would; the old scene's objects are destroyed, except those kept with
 * DontDestroyOnLoad, and both scene events are raised.
 */
using System;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        private static Scene _active;

        public static event Action<Scene, Scene> activeSceneChanged;
        public static event Action<Scene> sceneUnloaded;

        public static Scene GetActiveScene() => _active;

        public static void LoadScene(string sceneName)
        {
            var previous = _active;
            _active = new Scene { name = sceneName };
            if (previous.name == null)
            {
                return;
            }

            foreach (var gameObject in GameObject.All.ToArray())
            {
                if (gameObject.SceneName == previous.name && !gameObject.KeptOnLoad)
                {
                    Object.Destroy(gameObject);
                }
            }

            sceneUnloaded?.Invoke(previous);
            activeSceneChanged?.Invoke(previous, _active);
        }
    }
}
