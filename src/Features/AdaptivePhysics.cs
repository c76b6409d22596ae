/*
 * Lowers the physics tick rate while the smoothed frame rate stays low, and puts the game's rate
 * back once it recovers. Apply keeps the config and logger in static fields and attaches a Runner
 * to the shared host, enabled according to the config. The setting's change handler toggles that
 * component, which drives OnEnable and OnDisable. The Runner smooths the per-frame FPS, judges it
 * once per second of measured frame time, and moves between a normal and a degraded state through
 * Degrade, WhileDegraded and Restore. Each write to Time.fixedDeltaTime is checked later against
 * the value last written, so a change made elsewhere ends the episode instead of being
 * overwritten.
 */
using BepInEx.Logging;
using REPOPerformance.Config;
using UnityEngine;

namespace REPOPerformance.Features
{
    // Only ever *lowers* the physics rate from what the game chose, and the
    // original value is put back the moment FPS recovers.
    internal static class AdaptivePhysics
    {
        // The gap between degrading and recovering can never be configured below
        // this, so a misconfigured pair of thresholds cannot make it flap.
        private const float MinimumGapFps = 5f;

        // fixedDeltaTime round-trips through a float, so comparisons need slack.
        private const float Tolerance = 0.00005f;

        // A frame longer than this was a load hitch or a debugger pause, not a
        // measurement of steady-state cost.
        private const float HitchSeconds = 0.5f;

        private static PerformanceConfig _cfg;
        private static ManualLogSource _log;
        private static Runner _runner;

        public static void Apply(PerformanceConfig cfg, ManualLogSource log)
        {
            _cfg = cfg;
            _log = log;

            // Example: a step of 0.0200 is logged as 50 Hz. The value is only reported here; the
            // value to put back is captured later, in Degrade.
            log.LogInfo($"Time.fixedDeltaTime is {Time.fixedDeltaTime:F4}s ({1f / Time.fixedDeltaTime:F0} Hz) in this game build.");

            _runner = RuntimeHost.Add<Runner>(cfg.EnableAdaptivePhysics.Value);

            if (cfg.EnableAdaptivePhysics.Value)
            {
                log.LogInfo("Adaptive physics is on.");
            }

            // Toggling enabled is what runs the Runner's OnEnable or OnDisable. So turning the
            // setting off puts a lowered rate back at once, through Restore.
            cfg.EnableAdaptivePhysics.SettingChanged += (_, _) =>
            {
                if (_runner != null)
                {
                    _runner.enabled = _cfg.EnableAdaptivePhysics.Value;
                    _log.LogInfo(_runner.enabled ? "Adaptive physics is on." : "Adaptive physics is off.");
                }
            };
        }

        private sealed class Runner : MonoBehaviour
        {
            private float _smoothedFps;
            private float _sampleTimer;
            private bool _degraded;
            private bool _warnedNoRoom;

            // The rate the game chose, and the rate last written, kept per degraded
            // episode: OnEnable can run again mid-episode and must not forget them.
            private float _original;
            private float _applied;

            /// <summary>
            /// Restarts smoothing from the next measured frame and re-arms the one-time "nothing to
            /// lower" notice. The degraded state itself is not reset here.
            /// </summary>
            private void OnEnable()
            {
                _smoothedFps = 0f;
                _sampleTimer = 0f;
                _warnedNoRoom = false;
            }

            private void OnDisable()
            {
                Restore("turned off");
            }

            private void Update()
            {
                // Unscaled, so the game's time scale does not distort the measured frame rate.
                var dt = Time.unscaledDeltaTime;

                // Skipped frames add nothing to the sample timer either, so a window only counts
                // frames that were measured.
                if (dt <= 0f || dt > HitchSeconds)
                {
                    return;
                }

                var instant = 1f / dt;
                // Exponential smoothing at 5% per frame. With 40 smoothed and a 20 FPS frame, the
                // result is 40 + 0.05 × (20 − 40) = 39. The first frame after a reset seeds the
                // value directly.
                _smoothedFps = _smoothedFps <= 0f
                    ? instant
                    : Mathf.Lerp(_smoothedFps, instant, 0.05f);

                _sampleTimer += dt;

                // Decisions are made once per second of accumulated frame time, not on every
                // frame.
                if (_sampleTimer < 1f)
                {
                    return;
                }

                _sampleTimer = 0f;

                var degradeBelow = AdaptivePhysics._cfg.DegradeBelowFps.Value;
                // Example: DegradeBelowFps 40 with RecoverAboveFps 42 gives a recovery threshold
                // of max(42, 45) = 45.
                var recoverAbove = Mathf.Max(
                    AdaptivePhysics._cfg.RecoverAboveFps.Value,
                    degradeBelow + MinimumGapFps);

                // Once degraded, Degrade is not called again. WhileDegraded handles every window
                // until Restore or an outside change clears the flag.
                if (_degraded)
                {
                    WhileDegraded(recoverAbove);
                }
                else if (_smoothedFps < degradeBelow)
                {
                    Degrade();
                }
            }

            private void Degrade()
            {
                // Example: a game step of 0.0200 (50 Hz) with 0.0333 configured passes the check
                // below. A configured step of 0.0200 or less does not.
                var game = Time.fixedDeltaTime;
                var degraded = AdaptivePhysics._cfg.DegradedFixedDeltaTime.Value;

                // Only lower the rate. If the configured step is not longer than
                // what the game set, there is no accuracy to give up.
                if (degraded <= game + Tolerance)
                {
                    if (!_warnedNoRoom)
                    {
                        _warnedNoRoom = true;
                        AdaptivePhysics._log.LogInfo(
                            $"Adaptive physics: DegradedFixedDeltaTime ({degraded:F4}) is not above the game's " +
                            $"fixedDeltaTime ({game:F4}), so there is nothing to lower.");
                    }

                    return;
                }

                // The game's value is captured at the start of every episode, so if the game
                // changed its rate between episodes, the new rate is the one put back.
                _original = game;
                Time.fixedDeltaTime = degraded;
                // Read back from the engine rather than taken from the config, so later
                // comparisons use the value the engine actually holds.
                _applied = Time.fixedDeltaTime;
                _degraded = true;

                AdaptivePhysics._log.LogInfo(
                    $"Adaptive physics: degraded -> fixedDeltaTime={_applied:F4} (fps {_smoothedFps:F1}).");
            }

            // Runs each sample window for as long as the episode lasts, so it must
            // not rewrite the tick needlessly. Anything the game or another plugin
            // did to the rate wins, and this one backs off rather than fighting it.
            private void WhileDegraded(float recoverAbove)
            {
                // Only the degraded flag is cleared here. _original is not read again until the
                // next Degrade overwrites it.
                if (Mathf.Abs(Time.fixedDeltaTime - _applied) > Tolerance)
                {
                    _degraded = false;
                    AdaptivePhysics._log.LogInfo(
                        $"Adaptive physics: fixedDeltaTime was changed elsewhere to {Time.fixedDeltaTime:F4}, leaving it alone.");
                    return;
                }

                if (_smoothedFps > recoverAbove)
                {
                    Restore("recovered");
                    return;
                }

                // Re-read every window, so a config change during an episode takes effect without
                // ending the episode.
                var degraded = AdaptivePhysics._cfg.DegradedFixedDeltaTime.Value;

                if (Mathf.Abs(degraded - _applied) <= Tolerance)
                {
                    return;
                }

                // Example: _original is 0.0200 and the config moved from 0.0333 to 0.0250. The new
                // step is still longer than the game's, so it is written and logged.
                if (degraded > _original + Tolerance)
                {
                    Time.fixedDeltaTime = degraded;
                    _applied = Time.fixedDeltaTime;
                    AdaptivePhysics._log.LogInfo(
                        $"Adaptive physics: degraded -> fixedDeltaTime={_applied:F4} (fps {_smoothedFps:F1}).");
                }
                else
                {
                    // Configured back down to the game's rate or below: the episode
                    // is over, not merely different.
                    Restore("recovered");
                }
            }

            /// <summary>
            /// Called from OnDisable and from WhileDegraded. It does nothing outside an episode, so
            /// disabling a Runner that never degraded changes nothing.
            /// </summary>
            private void Restore(string reason)
            {
                if (!_degraded)
                {
                    return;
                }

                // Cleared before the check below, so the episode ends whether or not the rate is
                // written back.
                _degraded = false;

                if (Mathf.Abs(Time.fixedDeltaTime - _applied) > Tolerance)
                {
                    AdaptivePhysics._log.LogInfo(
                        $"Adaptive physics: fixedDeltaTime was changed elsewhere to {Time.fixedDeltaTime:F4}, leaving it alone.");
                    return;
                }

                Time.fixedDeltaTime = _original;
                AdaptivePhysics._log.LogInfo(
                    $"Adaptive physics: {reason} -> fixedDeltaTime={Time.fixedDeltaTime:F4} (fps {_smoothedFps:F1}).");
            }
        }
    }
}
