/*
 * Draws a small on-screen label with the smoothed frame rate, the frame time and the physics tick.
 * Apply adds an Overlay component to the shared host, enabled according to the config, and the
 * setting's change handler switches it on or off. Update smooths the frame rate every frame and
 * rebuilds the label text four times a second. OnGUI only draws that cached text, with a black
 * copy under the white one.
 */
using BepInEx.Logging;
using REPOPerformance.Config;
using UnityEngine;

namespace REPOPerformance.Features
{
    internal static class FPSCounter
    {
        private static PerformanceConfig _cfg;
        private static ManualLogSource _log;
        private static Overlay _overlay;

        public static void Apply(PerformanceConfig cfg, ManualLogSource log)
        {
            _cfg = cfg;
            _log = log;

            _overlay = RuntimeHost.Add<Overlay>(cfg.ShowFpsOverlay.Value);

            if (cfg.ShowFpsOverlay.Value)
            {
                log.LogInfo("FPS overlay enabled.");
            }

            cfg.ShowFpsOverlay.SettingChanged += (_, _) =>
            {
                if (_overlay != null)
                {
                    _overlay.enabled = _cfg.ShowFpsOverlay.Value;
                    _log.LogInfo(_overlay.enabled ? "FPS overlay enabled." : "FPS overlay disabled.");
                }
            };
        }

        private sealed class Overlay : MonoBehaviour
        {
            /// <summary>
            /// One pixel right and down from TextRect, so the black copy shows as a drop shadow.
            /// </summary>
            private static readonly Rect ShadowRect = new Rect(11, 11, 400, 20);
            private static readonly Rect TextRect = new Rect(10, 10, 400, 20);

            private float _smoothedFps;
            /// <summary>
            /// Empty until the first Update after enabling. OnGUI draws nothing while it is empty.
            /// </summary>
            private string _text = string.Empty;

            // Update runs every frame, but the label is only rewritten this often, so
            // the overlay cannot itself allocate 60 strings a second and show up as
            // the GC work it is measuring.
            private const float TextIntervalSeconds = 0.25f;
            private float _textTimer;

            private GUIStyle _style;
            private GUIStyle _shadowStyle;

            // No GUILayout is used, so the layout pass is skipped.
            private void Awake()
            {
                useGUILayout = false;
            }

            private void OnEnable()
            {
                // Reset so smoothing reseeds from the next frame instead of carrying over a value
                // from before the overlay was turned off.
                _smoothedFps = 0f;

                // The first frame already writes a label rather than waiting a
                // full interval.
                _textTimer = TextIntervalSeconds;
            }

            // unscaledDeltaTime rather than Time.deltaTime, so a paused time scale
            // does not read as a zero-FPS hang.
            private void Update()
            {
                var dt = Time.unscaledDeltaTime;

                if (dt <= 0f)
                {
                    return;
                }

                // dt was checked to be above zero, so instant and the smoothed value stay positive
                // and the 1000 / fps division below is defined.
                var instant = 1f / dt;

                // Exponential smoothing: a plain average also deflates after a
                // spike, but this keeps the cost to two lines with no buffer.
                _smoothedFps = _smoothedFps <= 0f
                    ? instant
                    : Mathf.Lerp(_smoothedFps, instant, 0.1f);

                _textTimer += dt;

                if (_textTimer < TextIntervalSeconds)
                {
                    return;
                }

                _textTimer = 0f;

                // Example: smoothed 72 and fixedDeltaTime 0.02 give "FPS 72   13.9ms   physTick
                // 50Hz".
                _text =
                    $"FPS {_smoothedFps:F0}   {1000f / _smoothedFps:F1}ms   physTick {1f / Time.fixedDeltaTime:F0}Hz";
            }

            private void OnGUI()
            {
                // OnGUI can run for several event types in one frame. Drawing on Repaint alone
                // draws the label once per frame.
                if (Event.current.type != EventType.Repaint || _text.Length == 0)
                {
                    return;
                }

                // Built lazily here because GUI.skin is only usable inside OnGUI. Both styles are
                // then reused on every frame.
                if (_style == null)
                {
                    _style = new GUIStyle(GUI.skin.label)
                    {
                        fontSize = 14,
                        alignment = TextAnchor.UpperLeft,
                    };
                    _style.normal.textColor = Color.white;

                    _shadowStyle = new GUIStyle(_style);
                    _shadowStyle.normal.textColor = Color.black;
                }

                // The shadow is drawn first, so the white text lands on top of it.
                GUI.Label(ShadowRect, _text, _shadowStyle);
                GUI.Label(TextRect, _text, _style);
            }
        }
    }
}
