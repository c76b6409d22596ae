/*
 * Binds every user setting to a BepInEx config entry in one constructor, then tidies and saves the
 * config file once. While binding, the constructor turns save-on-set off, strips obsolete entries
 * and restores the flag in a finally block. It then writes the file, logging a warning instead of
 * throwing if that write fails. Obsolete entries are removed through reflection on ConfigFile's
 * non-public OrphanedEntries dictionary before the save. The public entry fields are readonly and
 * are set only here; TextureStreamingTuner reads two of them and listens for their changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace REPOPerformance.Config
{
    /// <summary>
    /// Every setting the plugin exposes. Physics cadence and render cull distances
    /// are <b>off</b> out of the box and must be switched on.
    /// </summary>
    internal sealed class PerformanceConfig
    {
        // Entries this version no longer uses. BepInEx keeps writing out whatever it saw
        // on the previous run, so these have to be removed explicitly - otherwise the
        // config file keeps advertising settings that do nothing.
        private static readonly ConfigDefinition[] ObsoleteEntries =
        {
            new ConfigDefinition("FrameRate", "OverrideTargetFrameRate"),
            new ConfigDefinition("FrameRate", "TargetFrameRate"),
            new ConfigDefinition("FrameRate", "VSyncCount"),
            new ConfigDefinition("AdaptivePhysics", "Enable"),
            new ConfigDefinition("AdaptivePhysics", "BaselineFixedDeltaTime"),
            new ConfigDefinition("GC", "EnableIncrementalGC"),
        };

        // --- Logging -------------------------------------------------------------------

        public readonly ConfigEntry<bool> DisableUnityStackTraces;
        public readonly ConfigEntry<bool> SuppressPluginLogSpam;
        public readonly ConfigEntry<string> SuppressedSubstrings;
        public readonly ConfigEntry<bool> DedupeRepeatedLogs;

        // --- Frame / physics -----------------------------------------------------------

        public readonly ConfigEntry<float> MaximumDeltaTime;
        public readonly ConfigEntry<bool> EnableAdaptivePhysics;
        public readonly ConfigEntry<float> DegradedFixedDeltaTime;
        public readonly ConfigEntry<float> DegradeBelowFps;
        public readonly ConfigEntry<float> RecoverAboveFps;

        // --- Rendering -----------------------------------------------------------------

        public readonly ConfigEntry<bool> EnableCullDistanceBoost;
        public readonly ConfigEntry<float> CullDistanceMultiplier;

        // --- Memory --------------------------------------------------------------------

        public readonly ConfigEntry<bool> CollectGCOnSceneLoad;

        // --- Assets --------------------------------------------------------------------

        public readonly ConfigEntry<bool> EnableTextureStreaming;
        public readonly ConfigEntry<int> StreamingMipmapsMemoryBudget;

        // --- Diagnostics ---------------------------------------------------------------

        public readonly ConfigEntry<bool> ShowFpsOverlay;

        /// <summary>
        /// Any exception from a Bind call leaves this constructor, which skips the Save below.
        /// </summary>
        public PerformanceConfig(ConfigFile file, ManualLogSource log)
        {
            // Binding every entry must not write the file to disk each time.
            bool previousSave = file.SaveOnConfigSet;
            file.SaveOnConfigSet = false;
            try
            {
                DisableUnityStackTraces = file.Bind(
                    "Logging", "DisableUnityStackTraces", true,
                    "Turn off Unity's stack-trace capture for Debug.Log and Debug.LogWarning. Errors, exceptions and asserts keep a script stack trace.");

                SuppressPluginLogSpam = file.Bind(
                    "Logging", "SuppressPluginLogSpam", true,
                    "Drop Info, Debug and Message log lines that contain one of SuppressedSubstrings. Warnings, errors and fatals are never dropped.");

                SuppressedSubstrings = file.Bind(
                    "Logging", "SuppressedSubstrings", "Patched method,Applying patch,Harmony.PatchAll",
                    "Comma-separated, case-insensitive substrings used by SuppressPluginLogSpam. Leave empty to drop nothing.");

                DedupeRepeatedLogs = file.Bind(
                    "Logging", "DedupeRepeatedLogs", true,
                    "Collapse identical consecutive Info, Debug and Message lines from the same source into one line plus '(previous message repeated N more times)'. " +
                    "Warnings, errors and fatals are never collapsed.");

                // With the 0.1 s default, a 250 ms hitch advances game time by only 0.1 s in that
                // frame. The allowed range tops out at 0.5.
                MaximumDeltaTime = file.Bind(
                    "FrameRate", "MaximumDeltaTime", 0.1f,
                    new ConfigDescription(
                        "Time.maximumDeltaTime in seconds: the most game time one frame may advance, which caps physics catch-up after a hitch. 0 = leave the game's own value.",
                        new AcceptableValueRange<float>(0f, 0.5f)));

                // Bound under the key EnableAdaptivePhysics. The older AdaptivePhysics/Enable key
                // is on the obsolete list, so a value stored under it is dropped, not carried
                // over.
                EnableAdaptivePhysics = file.Bind(
                    "AdaptivePhysics", "EnableAdaptivePhysics", false,
                    "While the smoothed frame rate is low, run physics at a lower tick rate, and put the game's own tick rate back when the frame rate recovers. " +
                    "Changes how physics behaves, and on a host it affects every player. Off by default.");

                // The range 0.02 to 0.05 s covers 50 Hz down to 20 Hz, and the 0.0333 default is
                // about 30 ticks per second.
                DegradedFixedDeltaTime = file.Bind(
                    "AdaptivePhysics", "DegradedFixedDeltaTime", 0.0333f,
                    new ConfigDescription(
                        "Time.fixedDeltaTime used while the frame rate is low (0.0333 = 30 Hz). Only used when it is larger than the game's own value.",
                        new AcceptableValueRange<float>(0.02f, 0.05f)));

                DegradeBelowFps = file.Bind(
                    "AdaptivePhysics", "DegradeBelowFps", 40f,
                    new ConfigDescription(
                        "Switch to DegradedFixedDeltaTime when the smoothed FPS falls below this.",
                        new AcceptableValueRange<float>(10f, 120f)));

                // Each range is checked on its own (10 to 120 above, 15 to 240 here), so these
                // bindings alone would accept RecoverAboveFps 30 with DegradeBelowFps 40. The +5
                // gap in the description is not enforced here.
                RecoverAboveFps = file.Bind(
                    "AdaptivePhysics", "RecoverAboveFps", 55f,
                    new ConfigDescription(
                        "Put the game's own fixedDeltaTime back when the smoothed FPS rises above this. Treated as at least DegradeBelowFps + 5.",
                        new AcceptableValueRange<float>(15f, 240f)));

                // The key is the generic Enable, so only the Culling section tells it apart from
                // TextureStreaming's Enable.
                EnableCullDistanceBoost = file.Bind(
                    "Culling", "Enable", false,
                    "Give the main camera a shorter cull distance on non-gameplay layers above 7 (far clip plane x Multiplier). " +
                    "Does nothing while Multiplier is 1.0. Player, enemy, grabbable-object and cart layers are never touched.");

                // Worked through the description's rule: with a far clip plane of 1000, a
                // multiplier of 0.5 would put the cutoff for affected layers at 500 units.
                CullDistanceMultiplier = file.Bind(
                    "Culling", "Multiplier", 1.0f,
                    new ConfigDescription(
                        "Cull distance as a fraction of the main camera's far clip plane. 1.0 = unchanged, lower = objects on the affected layers stop rendering sooner.",
                        new AcceptableValueRange<float>(0.25f, 1.0f)));

                CollectGCOnSceneLoad = file.Bind(
                    "GC", "CollectGCOnSceneLoad", true,
                    "Run a full GC.Collect after each scene change (menu, lobby or level), while the loading screen is still up.");

                EnableTextureStreaming = file.Bind(
                    "TextureStreaming", "Enable", true,
                    "Turn on Unity mipmap streaming. Only textures the game imported with streaming mipmaps take part; " +
                    "the log reports how many there are after each scene change.");

                // The 1024 MB default is twice Unity's 512. TextureStreamingTuner clamps to the
                // same 128 to 8192 range when it applies the value.
                StreamingMipmapsMemoryBudget = file.Bind(
                    "TextureStreaming", "MemoryBudgetMB", 1024,
                    new ConfigDescription(
                        "Memory budget for streamed textures in MB (Unity's default is 512).",
                        new AcceptableValueRange<int>(128, 8192)));

                ShowFpsOverlay = file.Bind(
                    "Diagnostics", "ShowFpsOverlay", false,
                    "Draw a small FPS / frame time / physics tick counter in the top-left corner.");

                // Runs while saving is still off, so the binds and the removals reach disk
                // together in the single Save below.
                RemoveObsoleteEntries(file, log);
            }
            finally
            {
                // Restored in finally, so a throwing Bind does not leave the caller's ConfigFile
                // with saving switched off.
                file.SaveOnConfigSet = previousSave;
            }

            try
            {
                // The one write for the whole constructor: it stores newly bound defaults and
                // omits any orphans removed above.
                file.Save();
            }
            catch (Exception ex)
            {
                // A locked or read-only config directory must not cost the player the plugin.
                log.LogWarning($"Could not write the config file ({ex.Message}). The settings still apply for this session.");
            }
        }

        /// <summary>
        /// Entries are remembered from whatever the last run wrote, so values this version no
        /// longer uses would come back on every save. This drops them from the in-memory set,
        /// which makes the next save rewrite the file without them.
        /// </summary>
        private static void RemoveObsoleteEntries(ConfigFile file, ManualLogSource log)
        {
            try
            {
                // The property is looked up by name; if ConfigFile has no such non-public
                // property, the method does nothing.
                PropertyInfo prop = typeof(ConfigFile).GetProperty("OrphanedEntries", BindingFlags.NonPublic | BindingFlags.Instance);
                if (!(prop is null))
                {
                    // Any value that is not a Dictionary<ConfigDefinition, string> is left alone,
                    // so an unexpected internal type means no removals rather than an exception.
                    if (!(prop.GetValue(file, null) is Dictionary<ConfigDefinition, string> orphaned))
                    {
                        return;
                    }

                    int removed = 0;
                    // A listed definition that is not in the file is simply skipped, so removed
                    // counts only the entries actually found, for example 2 of the 6.
                    foreach (ConfigDefinition definition in ObsoleteEntries)
                    {
                        if (orphaned.Remove(definition))
                        {
                            removed++;
                        }
                    }

                    if (removed > 0)
                    {
                        log.LogInfo($"Removed {removed} setting(s) from the config file that this version no longer uses.");
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed cleanup only leaves unused keys in the file; binding and saving go on
                // as normal.
                log.LogDebug("Could not remove obsolete config entries: " + ex.Message);
            }
        }
    }
}
