/*
 * Applies the configured cap to Time.maximumDeltaTime, and puts the game's own value back when the
 * cap is set to zero or below. Apply records the game's value once, applies the config, and reruns
 * Refresh on every change of the setting.
 */
using BepInEx.Logging;
using REPOPerformance.Config;
using UnityEngine;

namespace REPOPerformance.Features
{
    internal static class FrameRateTuner
    {
        private static PerformanceConfig _cfg;
        private static ManualLogSource _log;

        private static float _original;
        /// <summary>
        /// True only while this class's value is in place, so the game's value is written back at
        /// most once per change.
        /// </summary>
        private static bool _changed;
        public static void Apply(PerformanceConfig cfg, ManualLogSource log)
        {
            _cfg = cfg;
            _log = log;

            _original = Time.maximumDeltaTime;
            log.LogInfo($"Time.maximumDeltaTime is {_original:F3}s in this game build.");

            Refresh();

            cfg.MaximumDeltaTime.SettingChanged += (_, _) => Refresh();
        }

        private static void Refresh()
        {
            var value = _cfg.MaximumDeltaTime.Value;

            // Zero or negative means the game's value is left alone. For example, 0 after 0.1 had
            // been applied puts _original back.
            if (value <= 0f)
            {
                if (_changed)
                {
                    Time.maximumDeltaTime = _original;
                    _changed = false;
                    _log.LogInfo($"Time.maximumDeltaTime restored to {Time.maximumDeltaTime:F3}s.");
                }

                return;
            }

            // Written for every positive value, even one equal to the current setting.
            Time.maximumDeltaTime = value;
            _changed = true;
            _log.LogInfo($"Time.maximumDeltaTime set to {Time.maximumDeltaTime:F3}s.");
        }
    }
}
