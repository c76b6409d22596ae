/*
 * Reports the engine's incremental GC state once and, when the setting is on, forces a full
 * collection after each settled scene change. Apply logs the GC state, then subscribes
 * OnSceneSettled to SceneWatcher's Settled event and starts the watcher, guarded so this happens
 * only once. The setting is read each time the event arrives, so toggling it needs no resubscribe.
 */
using BepInEx.Logging;
using REPOPerformance.Config;
using UnityEngine.Scripting;

namespace REPOPerformance.Features
{
    internal static class GCTuner
    {
        private static PerformanceConfig _cfg;
        private static ManualLogSource _log;
        /// <summary>
        /// Guards the subscription, so a second Apply does not add a second handler and run every
        /// collection twice.
        /// </summary>
        private static bool _hooked;

        public static void Apply(PerformanceConfig cfg, ManualLogSource log)
        {
            _cfg = cfg;
            _log = log;

            try
            {
                ReportIncrementalGc(log);
            }
            catch (System.Exception e)
            {
                // The GC pass after a scene change below does not depend on it.
                log.LogDebug($"Could not read the incremental GC state: {e.Message}");
            }

            if (!_hooked)
            {
                SceneWatcher.Settled += OnSceneSettled;
                SceneWatcher.Start();
                _hooked = true;
            }

            if (cfg.CollectGCOnSceneLoad.Value)
            {
                log.LogInfo("GC.Collect will run after each scene change.");
            }
        }

        private static void ReportIncrementalGc(ManualLogSource log)
        {
            var enabled = GarbageCollector.isIncremental;
            // Nanoseconds divided by a million give milliseconds, so 3,000,000 ns is logged as 3.0
            // ms.
            var detail = enabled
                ? $"on (time slice {GarbageCollector.incrementalTimeSliceNanoseconds / 1_000_000.0:F1} ms)"
                : "off";

            log.LogInfo($"Incremental GC is {detail} in this game build. This plugin does not change it.");
        }

        private static void OnSceneSettled(string sceneName)
        {
            // Checked per event, so turning the setting off stops the collections from the next
            // scene change on.
            if (!_cfg.CollectGCOnSceneLoad.Value)
            {
                return;
            }

            // Two passes: the first collection's finalizers release managed
            // references, so a second pass is what actually reclaims that garbage.
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
            System.GC.Collect();

            _log.LogInfo($"GC pass after the scene change to '{sceneName}'.");
        }
    }
}
