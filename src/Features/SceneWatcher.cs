/*
 * Collapses a burst of Unity scene events into one callback. Each active-scene change or unload
 * moves a deadline half a second into the future, and a hidden MonoBehaviour's Update raises
 * Settled once that deadline passes with no new event. Start creates that component, and each
 * subscriber receives the name of the scene active at that moment.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace REPOPerformance.Features
{
    /// <summary>
    /// Raises <see cref="Settled"/> shortly after a scene change, because there is an
    /// event for the switch but none for it having finished, and the change touches
    /// several scenes at once.
    /// <para>
    /// <b>One instance</b> for everything that needs it.
    /// </para>
    /// </summary>
    internal static class SceneWatcher
    {
        /// <summary>
        /// Each new scene event restarts this wait, so unloads 0.2 s apart give one Settled, 0.5 s
        /// after the last. Unscaled time keeps the wait running while Time.timeScale is 0.
        /// </summary>
        private const float QuietSeconds = 0.5f;

        private static Watcher _watcher;

        /// <summary>Invoked on the main thread. Exceptions from subscribers are caught in here.</summary>
        public static event Action<string> Settled;

        public static void Start()
        {
            // A repeat call reuses the existing component, so a second call adds no second
            // watcher.
            if (_watcher == null)
            {
                _watcher = RuntimeHost.Add<Watcher>(true);
            }
        }

        private sealed class Watcher : MonoBehaviour
        {
            /// <summary>
            /// Negative means nothing is pending; otherwise this is the unscaled time at which
            /// Settled is due.
            /// </summary>
            private float _settleAt = -1f;

            private void OnEnable()
            {
                SceneManager.activeSceneChanged += OnActiveSceneChanged;
                SceneManager.sceneUnloaded += OnSceneUnloaded;
            }

            private void OnDisable()
            {
                SceneManager.activeSceneChanged -= OnActiveSceneChanged;
                SceneManager.sceneUnloaded -= OnSceneUnloaded;
                // Clearing the deadline here stops a stale one from firing as soon as the
                // component is enabled again.
                _settleAt = -1f;
            }

            private void OnActiveSceneChanged(Scene previous, Scene next)
            {
                _settleAt = Time.unscaledTime + QuietSeconds;
            }

            private void OnSceneUnloaded(Scene scene)
            {
                _settleAt = Time.unscaledTime + QuietSeconds;
            }

            private void Update()
            {
                if (_settleAt < 0f || Time.unscaledTime < _settleAt)
                {
                    return;
                }

                // Cleared before the subscriber check, so a quiet period with no subscribers is
                // used up rather than fired later.
                _settleAt = -1f;

                Action<string> handlers = SceneWatcher.Settled;
                if (handlers == null)
                {
                    return;
                }

                string sceneName = SceneManager.GetActiveScene().name;
                // Invoking each delegate on its own lets the catch isolate failures: one throwing
                // subscriber is logged and the rest still run.
                Delegate[] subscribers = handlers.GetInvocationList();
                for (int i = 0; i < subscribers.Length; i++)
                {
                    try
                    {
                        ((Action<string>)subscribers[i])(sceneName);
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning("[REPOPerformance] Scene change handler failed: " + ex.Message);
                    }
                }
            }
        }
    }
}
