/*
 * Entry point that builds the shared configuration once and then starts the seven features. Each
 * feature is started through a guarded call that passes it the same config and logger. If the
 * config cannot be built, nothing starts. Otherwise every feature is tried in turn, failures are
 * counted rather than rethrown, and the last log line reports how many failed.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using REPOPerformance.Config;
using REPOPerformance.Features;
using UnityEngine;

namespace REPOPerformance
{
    [BepInPlugin("com.lordato.repoperformance", PluginInfo.Name, PluginInfo.Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set at the start of Awake, before any feature runs, and read by StartFeature for every
        /// feature call.
        /// </summary>
        internal static ManualLogSource Log;
        internal static PerformanceConfig PerfConfig;

        private void Awake()
        {
            // Assigned first so the config constructor and every feature log through the plugin's
            // own source.
            Log = Logger;
            Log.LogInfo($"REPOPerformance {PluginInfo.Version} loading (Unity {Application.unityVersion}).");

            try
            {
                PerfConfig = new PerformanceConfig(Config, Log);
            }
            catch (Exception e)
            {
                Log.LogError($"Could not set up the config, so no feature was started: {e}");
                return;
            }

            // Has to match the number of StartFeature calls below. It only feeds the warning text,
            // for example "2 of 7".
            const int Features = 7;
            var failed = 0;
            // Log filtering goes first, so its listener is already in place when the later
            // features write their startup lines.
            failed += StartFeature("log filtering", LogSuppressor.Apply);
            failed += StartFeature("maximum delta time", FrameRateTuner.Apply);
            failed += StartFeature("GC", GCTuner.Apply);
            failed += StartFeature("texture streaming", TextureStreamingTuner.Apply);
            failed += StartFeature("adaptive physics", AdaptivePhysics.Apply);
            failed += StartFeature("cull distance", CullDistanceBoost.Apply);
            failed += StartFeature("FPS overlay", FPSCounter.Apply);

            if (failed == 0)
            {
                Log.LogInfo("REPOPerformance ready.");
            }
            else
            {
                Log.LogWarning($"REPOPerformance ready, but {failed} of {Features} features failed to start (see the errors above).");
            }
        }

        // A feature that cannot start is skipped on its own and the rest of the
        // plugin keeps running - one broken tweak must not take down the others.
        private static int StartFeature(string feature, Action<PerformanceConfig, ManualLogSource> apply)
        {
            // Returns 0 or 1 so that Awake can add up the failures.
            try
            {
                apply(PerfConfig, Log);
                return 0;
            }
            catch (Exception e)
            {
                Log.LogError($"The {feature} feature failed to start and was skipped: {e}");
                return 1;
            }
        }
    }
}
