/*
 * Applies the texture-streaming config to Unity's QualitySettings and keeps it applied as the
 * settings change. Apply stores the config and log, starts SceneWatcher, adds a Reporter and runs
 * Refresh, then hooks both streaming entries so that each edit runs Refresh again. Refresh saves
 * the game's five streaming values the first time it switches streaming on and writes them back
 * when the option goes off. It enables the Reporter only while the plugin's values are in effect.
 * The Reporter logs texture counts ten seconds after it is enabled and after each settled scene.
 */
using System;
using BepInEx.Logging;
using REPOPerformance.Config;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace REPOPerformance.Features
{
    /// <summary>
    /// Turns on Unity's mipmap streaming. Only textures the game imported with streaming
    /// mipmaps take part - after each scene change the log says how many there are, which
    /// is how to tell whether a scene is really getting the benefit.
    /// </summary>
    internal static class TextureStreamingTuner
    {
        // Unity's "Max Level Reduction" - how many mip levels the budget may drop.
        private const int MaxLevelReduction = 2;

        /// <summary>
        /// Written on every Refresh while streaming is enabled, so a change the game makes to this
        /// value is overwritten on the next config edit.
        /// </summary>
        private const int MaxFileIoRequests = 256;

        /// <summary>
        /// Delay between a trigger (Reporter enabled or scene settled) and the log line. A new
        /// trigger inside this window pushes the report back instead of adding a second one.
        /// </summary>
        private const float ReportDelaySeconds = 10f;

        /// <summary>
        /// Set by Apply and read by Refresh and Reporter, so Apply has to run before either of
        /// them.
        /// </summary>
        private static PerformanceConfig _cfg;
        private static ManualLogSource _log;
        private static Reporter _reporter;

        // The settings the game had before this plugin changed them, remembered so turning
        // the setting off puts things back as they were found.
        private static bool _applied;
        private static bool _originalActive;
        private static float _originalBudget;
        private static int _originalLevelReduction;
        private static int _originalFileIoRequests;
        private static bool _originalAddAllCameras;

        public static void Apply(PerformanceConfig cfg, ManualLogSource log)
        {
            _cfg = cfg;
            _log = log;

            SceneWatcher.Start();
            _reporter = RuntimeHost.Add<Reporter>(false);

            // Runs once now, so the current config takes effect before any change event arrives.
            Refresh();

            // A change to either entry reruns all of Refresh, which rewrites all five quality
            // values from the current config.
            cfg.EnableTextureStreaming.SettingChanged += (_, __) => Refresh();
            cfg.StreamingMipmapsMemoryBudget.SettingChanged += (_, __) => Refresh();
        }

        /// <summary>
        /// Reads the config and puts the quality settings in line with it.
        /// </summary>
        private static void Refresh()
        {
            try
            {
                if (_cfg.EnableTextureStreaming.Value)
                {
                    // Saving only on the first enable matters: later budget edits call Refresh
                    // with streaming already on, and saving then would record the plugin's own
                    // values as the game's.
                    if (!_applied)
                    {
                        // Only keep what we are about to change - everything else stays as it was.
                        _originalActive = QualitySettings.streamingMipmapsActive;
                        _originalBudget = QualitySettings.streamingMipmapsMemoryBudget;
                        _originalLevelReduction = QualitySettings.streamingMipmapsMaxLevelReduction;
                        _originalFileIoRequests = QualitySettings.streamingMipmapsMaxFileIORequests;
                        _originalAddAllCameras = QualitySettings.streamingMipmapsAddAllCameras;
                        _applied = true;
                    }

                    // Clamped to the same range the config entry declares. For example, 50 becomes
                    // 128 and 10000 becomes 8192.
                    int budget = Mathf.Clamp(_cfg.StreamingMipmapsMemoryBudget.Value, 128, 8192);
                    QualitySettings.streamingMipmapsActive = true;
                    QualitySettings.streamingMipmapsMemoryBudget = budget;
                    QualitySettings.streamingMipmapsMaxLevelReduction = MaxLevelReduction;
                    QualitySettings.streamingMipmapsMaxFileIORequests = MaxFileIoRequests;

                    // Request mips for every camera, not only the main one.
                    QualitySettings.streamingMipmapsAddAllCameras = true;

                    _log.LogInfo($"Texture streaming enabled (budget={budget}MB).");
                }
                else if (_applied)
                {
                    // Reached only when the plugin itself switched streaming on. If the option is
                    // off and was never applied, nothing is touched and the game's values stay as
                    // they were found.
                    QualitySettings.streamingMipmapsActive = _originalActive;
                    QualitySettings.streamingMipmapsMemoryBudget = _originalBudget;
                    QualitySettings.streamingMipmapsMaxLevelReduction = _originalLevelReduction;
                    QualitySettings.streamingMipmapsMaxFileIORequests = _originalFileIoRequests;
                    QualitySettings.streamingMipmapsAddAllCameras = _originalAddAllCameras;
                    _applied = false;

                    _log.LogInfo("Texture streaming turned off; the game's own streaming settings were restored.");
                }

                // The report only runs while streaming is switched on by this plugin.
                if (_reporter != null)
                {
                    // Enabling the Reporter re-arms its timer through OnEnable, so each switch-on
                    // produces a report ReportDelaySeconds later.
                    _reporter.enabled = _applied;
                }
            }
            catch (Exception ex)
            {
                // Catching here keeps a failed quality-settings write from escaping into the
                // SettingChanged event that called Refresh.
                _log.LogWarning("Could not change texture streaming: " + ex.Message);
            }
        }

        /// <summary>
        /// After every scene change, once the scene has had a moment to finish loading,
        /// says how many textures there are that streaming actually applies to.
        /// </summary>
        private sealed class Reporter : MonoBehaviour
        {
            /// <summary>
            /// Negative means no report is pending; otherwise this is the unscaled time at which
            /// the report is due.
            /// </summary>
            private float _reportAt = -1f;

            private void OnEnable()
            {
                SceneWatcher.Settled += OnSceneSettled;
                // Arms a first report on enable, since no Settled may arrive for the scene that is
                // already loaded.
                _reportAt = Time.unscaledTime + ReportDelaySeconds;
            }

            private void OnDisable()
            {
                SceneWatcher.Settled -= OnSceneSettled;
                // Disabling drops a pending report, so none is logged after streaming has been
                // turned off.
                _reportAt = -1f;
            }

            private void OnSceneSettled(string sceneName)
            {
                // Each settled scene restarts the 10 s wait. Two scenes settling 4 s apart give
                // one report, 10 s after the second.
                _reportAt = Time.unscaledTime + ReportDelaySeconds;
            }

            private void Update()
            {
                if (_reportAt < 0f || Time.unscaledTime < _reportAt)
                {
                    return;
                }

                _reportAt = -1f;

                string scene = SceneManager.GetActiveScene().name;
                ulong streaming = Texture.streamingTextureCount;
                ulong nonStreaming = Texture.nonStreamingTextureCount;
                // Integer division turns bytes into whole MB and drops any fraction. For example,
                // 1,610,612,736 bytes gives 1536.
                ulong memoryMb = Texture.currentTextureMemory / (1024UL * 1024UL);

                // Streaming only affects textures imported with streaming mipmaps. If a scene
                // has none, the setting above effectively does nothing there, and the log says so.
                string note = streaming == 0
                    ? " No texture here was imported with streaming mipmaps, so this setting changes nothing in this scene."
                    : string.Empty;

                _log.LogInfo(
                    $"Texture streaming in scene '{scene}': {streaming} streaming and {nonStreaming} non-streaming " +
                    $"textures, {memoryMb} MB of textures loaded.{note}");
            }
        }
    }
}
