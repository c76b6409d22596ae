/*
 * Cuts the per-layer cull distances of the main camera for user layers whose names do not match
 * the gameplay words, and hands the camera back unchanged when the feature is turned off. Apply
 * attaches a Runner to the shared host, and the setting toggles it, with OnDisable restoring.
 * Every half second, LateUpdate clamps the multiplier, finds Camera.main and scans the layer names
 * once. When the camera changes, it captures that camera's own distances and spherical mode. It
 * rewrites the distance array only when the camera, the multiplier or the far plane has moved.
 * Restore writes the captured values back and clears the per-camera state, so the next check
 * starts over.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using REPOPerformance.Config;
using UnityEngine;

namespace REPOPerformance.Features
{
    // Distant props are the cheapest geometry to drop, and "CullDistanceMultiplier"
    // lets the host trade pop-in against draw cost. What gets written is a single
    // multiplier over the far plane of the main camera, and the game's own
    // distances are put back when the feature is turned off.
    //
    // Only the non-gameplay layers are touched: shortening a player, enemy, item or
    // cart cull distance would be a competitive disadvantage.
    internal static class CullDistanceBoost
    {
        // One slot per representable layer index. The count is fixed by the engine.
        private const int LayerCount = 32;

        // Unity reserves the first eight layers for its own built-in ones.
        private const int FirstUserLayer = 8;

        // How often the main camera is checked; the distances are only written
        // once the camera, the multiplier or the far plane has actually changed.
        private const float CheckIntervalSeconds = 0.5f;

        // A multiplier this close to 1.0 changes nothing, so the game's distances
        // are left as they are.
        private const float InertMultiplier = 0.999f;

        /// <summary>
        /// Matched by IsGameplayLayer as case-insensitive substrings. For example, a layer named
        /// "EnemyTrigger" counts as gameplay through "Enemy".
        /// </summary>
        private static readonly string[] GameplayLayerWords =
        {
            "Player", "Enemy", "PhysGrab", "StaticGrab", "Cart",
        };

        private static PerformanceConfig _cfg;
        private static ManualLogSource _log;
        private static Runner _runner;

        public static void Apply(PerformanceConfig cfg, ManualLogSource log)
        {
            _cfg = cfg;
            _log = log;

            _runner = RuntimeHost.Add<Runner>(cfg.EnableCullDistanceBoost.Value);

            if (cfg.EnableCullDistanceBoost.Value)
            {
                // Logs the raw config value, which LateUpdate later clamps to 0.25..1. For
                // example, 0.1 is logged as 0.10 but applied as 0.25.
                log.LogInfo(cfg.CullDistanceMultiplier.Value < InertMultiplier
                    ? $"Cull distance override is on (multiplier {cfg.CullDistanceMultiplier.Value:F2})."
                    : "Cull distance override is on, but Multiplier is 1.0, so it changes nothing.");
            }

            cfg.EnableCullDistanceBoost.SettingChanged += (_, _) =>
            {
                if (_runner != null)
                {
                    _runner.enabled = _cfg.EnableCullDistanceBoost.Value;
                    _log.LogInfo(_runner.enabled ? "Cull distance override is on." : "Cull distance override is off.");
                }
            };
        }

        private static bool IsGameplayLayer(string layerName)
        {
            // Any overlap is treated as gameplay-relevant and the layer is left
            // alone, so compound names are caught too.
            foreach (var word in GameplayLayerWords)
            {
                if (layerName.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        private sealed class Runner : MonoBehaviour
        {
            // Whether each layer index is affected, and the joined names for the log.
            // Null until a camera is first found.
            private bool[] _affected;
            /// <summary>
            /// An empty string means no layer qualified, and LateUpdate then does nothing.
            /// </summary>
            private string _affectedNames;

            // Counts toward the next check. Starts at the interval so the camera is
            // examined on the first LateUpdate, without waiting a full interval first.
            private float _timer;

            private Camera _camera;
            private float[] _originalDistances;  // what the game had set
            private bool _originalSpherical;     // and the occlusion mode, so it comes back too
            private float _appliedFar;           // what was actually written
            private float _appliedMultiplier;    // likewise, so a Multiplier change is not skipped
            private readonly float[] _distances = new float[LayerCount];

            private void OnEnable()
            {
                // Falls through to the first LateUpdate rather than writing from here.
                _timer = CheckIntervalSeconds;
            }

            private void OnDisable()
            {
                Restore();
            }

            private void LateUpdate()
            {
                // Unscaled time, so the checks keep running while the game's time scale is zero.
                _timer += Time.unscaledDeltaTime;

                if (_timer < CheckIntervalSeconds)
                {
                    return;
                }

                _timer = 0f;

                // Clamped to 0.25..1. A config of 1.5 becomes 1 and counts as inert; a config of
                // 0.1 becomes 0.25.
                var multiplier = Mathf.Clamp(CullDistanceBoost._cfg.CullDistanceMultiplier.Value, 0.25f, 1f);

                // Restore returns at once when nothing was captured, so this branch only writes on
                // the first check after the multiplier became inert.
                if (multiplier >= InertMultiplier)
                {
                    Restore();
                    return;
                }

                var camera = Camera.main;

                // No camera.main between scenes is normal, so this is silent.
                if (camera == null)
                {
                    return;
                }

                // Scans the layer names on its first call only. Every later call returns straight
                // away.
                FindAffectedLayers();

                // Every user layer came back gameplay-relevant, including the case of
                // a game build exposing none at all.
                if (_affectedNames.Length == 0)
                {
                    return;
                }

                // Unity's equality treats a destroyed previous camera as null, so a fresh camera
                // after a scene change counts as changed.
                var changed = camera != _camera;

                // Taken from the camera rather than from a fixed number, so the
                // layers the game never changed keep their original distances.
                if (changed)
                {
                    Restore(); // leave the camera that is being let go as the game had it
                    _camera = camera;
                    // Captured before anything is written, so these are the game's own values for
                    // this camera.
                    _originalDistances = camera.layerCullDistances;
                    _originalSpherical = camera.layerCullSpherical;
                }

                var far = camera.farClipPlane;

                // The far plane can move while the multiplier is held, so the check
                // below compares against what was last applied, not against
                // configuration.
                var multiplierChanged = Mathf.Abs(multiplier - _appliedMultiplier) > 0.001f;

                // Example: with the same camera and multiplier, and far moving from 100 to 100.2,
                // the check is skipped. If far moves to 120, the distances are rewritten from 120.
                if (!changed && !multiplierChanged && Mathf.Abs(far - _appliedFar) < 0.25f)
                {
                    return;
                }

                // Example: far 300 and multiplier 0.5 give 150 for each affected layer. Unaffected
                // layers keep the distance captured from the camera.
                var distance = far * multiplier;

                for (var layer = 0; layer < LayerCount; layer++)
                {
                    // Distances beyond far are clipped regardless, so a multiplier
                    // bigger than one cannot be expressed here.
                    _distances[layer] = _affected[layer] ? distance : _originalDistances[layer];
                }

                // _distances is reused for every write, so no array is allocated per check.
                camera.layerCullDistances = _distances;

                // Culls by distance from the camera rather than along its view axis.
                camera.layerCullSpherical = true;

                // Recorded only after the write, so the skip test above compares against what the
                // camera actually received.
                _appliedFar = far;
                _appliedMultiplier = multiplier;

                // Logged only when the camera or the multiplier changed, not when
                // only the far plane moved.
                if (changed || multiplierChanged)
                {
                    CullDistanceBoost._log.LogInfo(
                        $"Cull distance applied to '{camera.name}' (far={far:F0}, distance={distance:F0}, " +
                        $"layers: {_affectedNames}).");
                }
            }

            /// <summary>
            /// Fills _affected and _affectedNames. The null check makes every later call return
            /// immediately, so the scan happens once per Runner.
            /// </summary>
            private void FindAffectedLayers()
            {
                if (_affected != null)
                {
                    return;
                }

                _affected = new bool[LayerCount];
                var names = new List<string>();

                // Only indices 8 to 31 are considered, so the built-in layers keep the game's
                // distances.
                for (var layer = FirstUserLayer; layer < LayerCount; layer++)
                {
                    var layerName = LayerMask.LayerToName(layer);

                    // Unnamed slots come back as an empty string and are skipped.
                    if (string.IsNullOrEmpty(layerName) || IsGameplayLayer(layerName))
                    {
                        continue;
                    }

                    _affected[layer] = true;
                    names.Add(layerName);
                }

                // Example: qualifying layers "Props" and "Decor" give "Props, Decor". No
                // qualifying layer gives an empty string.
                _affectedNames = string.Join(", ", names);

                if (names.Count == 0)
                {
                    CullDistanceBoost._log.LogInfo(
                        "Cull distance override: this game build has no non-gameplay layers above 7, so nothing is changed.");
                }
            }

            /// <summary>
            /// Undoes the write on the camera held in _camera and clears the per-camera state. It
            /// is called on disable, when the multiplier becomes inert, and before switching to
            /// another camera.
            /// </summary>
            private void Restore()
            {
                if (_originalDistances == null)
                {
                    return;
                }

                // A camera that has already been destroyed fails this check, so only the state is
                // cleared.
                if (_camera != null)
                {
                    _camera.layerCullDistances = _originalDistances;
                    _camera.layerCullSpherical = _originalSpherical;

                    CullDistanceBoost._log.LogInfo(
                        $"Cull distance restored on '{_camera.name}'.");
                }

                _camera = null;
                _originalDistances = null;
                // Zeroed so that the next write, on any camera, is treated as a multiplier change
                // and is logged.
                _appliedFar = 0f;
                _appliedMultiplier = 0f;
                // _affected survives on purpose: it describes layers, which do not
                // change with the camera.
            }
        }
    }
}
