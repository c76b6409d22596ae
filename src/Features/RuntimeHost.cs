/*
 * Provides the one hidden, persistent GameObject that every feature's component is added to,
 * creating it on first use.
 */
using UnityEngine;

namespace REPOPerformance.Features
{
    // All features that need a running component share one GameObject; each
    // component is switched on and off on its own.
    internal static class RuntimeHost
    {
        private static GameObject _host;

        public static T Add<T>(bool enabled) where T : MonoBehaviour
        {
            // Unity's null check is also true after destruction, so a destroyed host is created
            // again.
            if (_host == null)
            {
                _host = new GameObject("REPOPerformance");

                // Kept across scene loads, so the features keep running.
                Object.DontDestroyOnLoad(_host);

                // Hidden from the hierarchy and never saved.
                _host.hideFlags = HideFlags.HideAndDontSave;
            }

            var component = _host.AddComponent<T>();
            // On an active object, AddComponent has already run Awake and OnEnable, so a component
            // created disabled also gets OnDisable. The OnDisable methods here return early when
            // nothing has been changed.
            component.enabled = enabled;
            return component;
        }
    }
}
