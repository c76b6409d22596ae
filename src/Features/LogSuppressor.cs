/*
 * Lowers logging cost in two independent ways, both driven by config. RefreshStackTraces turns
 * Unity's stack-trace capture off for Log and Warning and to script-only for the other types. It
 * saves the game's settings on first use and puts them back when the setting is cleared.
 * RefreshListener builds the substring list and installs a FilteringListener just once; that
 * listener takes over BepInEx's existing listeners and forwards to them. Later config changes only
 * reconfigure it. Inside the listener, one lock orders deduplication and forwarding across the
 * threads that log.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using REPOPerformance.Config;
using UnityEngine;

namespace REPOPerformance.Features
{
    // Filters configured substrings out of the BepInEx log, collapses repeated
    // lines, and can turn off Unity's stack-trace capture for Log and Warning.
    internal static class LogSuppressor
    {
        private static PerformanceConfig _cfg;
        private static ManualLogSource _log;

        /// <summary>
        /// Its order fixes the index into _originalStackTraces, so capture and restore have to walk
        /// this same array.
        /// </summary>
        private static readonly LogType[] LogTypes =
        {
            LogType.Log,
            LogType.Warning,
            LogType.Error,
            LogType.Exception,
            LogType.Assert,
        };

        /// <summary>
        /// Non-null exactly while the override is in place. It holds the game's settings as they
        /// were before the first override.
        /// </summary>
        private static StackTraceLogType[] _originalStackTraces;
        private static FilteringListener _listener;

        public static void Apply(PerformanceConfig cfg, ManualLogSource log)
        {
            _cfg = cfg;
            _log = log;

            RefreshStackTraces();
            RefreshListener();

            cfg.DisableUnityStackTraces.SettingChanged += (_, _) => RefreshStackTraces();
            cfg.SuppressPluginLogSpam.SettingChanged += (_, _) => RefreshListener();
            cfg.SuppressedSubstrings.SettingChanged += (_, _) => RefreshListener();
            cfg.DedupeRepeatedLogs.SettingChanged += (_, _) => RefreshListener();
        }

        private static void RefreshStackTraces()
        {
            try
            {
                if (_cfg.DisableUnityStackTraces.Value)
                {
                    // Captured only once, so switching the setting on again while already on does
                    // not record the override as the game's value.
                    if (_originalStackTraces == null)
                    {
                        _originalStackTraces = new StackTraceLogType[LogTypes.Length];

                        for (var i = 0; i < LogTypes.Length; i++)
                        {
                            _originalStackTraces[i] = Application.GetStackTraceLogType(LogTypes[i]);
                        }
                    }

                    Application.SetStackTraceLogType(LogType.Log, StackTraceLogType.None);
                    Application.SetStackTraceLogType(LogType.Warning, StackTraceLogType.None);
                    Application.SetStackTraceLogType(LogType.Error, StackTraceLogType.ScriptOnly);
                    Application.SetStackTraceLogType(LogType.Exception, StackTraceLogType.ScriptOnly);
                    Application.SetStackTraceLogType(LogType.Assert, StackTraceLogType.ScriptOnly);

                    _log.LogInfo("Unity stack-trace capture disabled for Log/Warning.");
                }
                else if (_originalStackTraces != null)
                {
                    for (var i = 0; i < LogTypes.Length; i++)
                    {
                        Application.SetStackTraceLogType(LogTypes[i], _originalStackTraces[i]);
                    }

                    // Cleared so that a later enable captures again from whatever the game then
                    // has.
                    _originalStackTraces = null;
                    _log.LogInfo("Unity stack-trace capture restored to the game's own settings.");
                }
            }
            catch (Exception e)
            {
                _log.LogWarning($"Failed to set Unity stack trace log type: {e.Message}");
            }
        }

        /// <summary>
        /// Once installed, the listener is never removed. Turning both options off reconfigures it
        /// with no substrings and no dedupe, so it forwards every line unchanged.
        /// </summary>
        private static void RefreshListener()
        {
            var suppress = _cfg.SuppressPluginLogSpam.Value;
            var dedupe = _cfg.DedupeRepeatedLogs.Value;

            // Parsed once here rather than on every log message.
            var substrings = suppress
                ? ParseSubstrings(_cfg.SuppressedSubstrings.Value)
                : Array.Empty<string>();

            if (_listener == null)
            {
                // Nothing running, and nothing configured that would run it either.
                if (!suppress && !dedupe)
                {
                    return;
                }

                _listener = new FilteringListener();
                _listener.Configure(substrings, dedupe);
                _listener.Install();
                _log.LogInfo($"Installed filtering log listener ({substrings.Length} substring filters, dedupe={dedupe}).");
            }
            else
            {
                _listener.Configure(substrings, dedupe);
                _log.LogInfo($"Filtering log listener updated ({substrings.Length} substring filters, dedupe={dedupe}).");
            }
        }

        /// <summary>
        /// Example: " Foo, ,bar ," gives ["Foo", "bar"]. Null, empty or whitespace-only input gives
        /// an empty array.
        /// </summary>
        private static string[] ParseSubstrings(string raw)
        {
            var parts = new List<string>();

            if (!string.IsNullOrWhiteSpace(raw))
            {
                foreach (var piece in raw.Split(','))
                {
                    var trimmed = piece.Trim();

                    if (trimmed.Length > 0)
                    {
                        parts.Add(trimmed);
                    }
                }
            }

            return parts.ToArray();
        }

        // Inserted ahead of the real sinks, which it forwards to, so matched lines
        // are swallowed before they reach them.
        //
        // When dedupe is on, consecutive lines that are identical in message, level and
        // source collapse into the first line plus a second line "(previous message
        // repeated N more times)" once a different message arrives, so the record of
        // what happened is kept rather than dropped.
        private sealed class FilteringListener : ILogListener
        {
            // Fatal, error and warning lines are never suppressed or collapsed,
            // however broad the configured substrings are.
            private const LogLevel AlwaysForwarded = LogLevel.Fatal | LogLevel.Error | LogLevel.Warning;

            // The sinks this forwards to, taken out of Logger.Listeners.
            private readonly List<ILogListener> _downstream = new List<ILogListener>();

            /// <summary>
            /// Guards the last-message state and _repeats. It also serializes Forward, so repeat
            /// notices stay in order with the lines around them.
            /// </summary>
            private readonly object _lock = new object();

            // Swapped as a whole on a config change; LogEvent reads it once, so it
            // only ever sees one complete array.
            private volatile string[] _substrings = Array.Empty<string>();
            private volatile bool _dedupe;

            /// <summary>
            /// The last unprotected line forwarded while dedupe is on. Null means no run is open.
            /// </summary>
            private string _lastMessage;
            private LogLevel _lastLevel;
            private ILogSource _lastSource;
            private object _lastSender;
            /// <summary>
            /// How many copies of _lastMessage have been swallowed since it was forwarded.
            /// </summary>
            private int _repeats;

            public void Configure(string[] substrings, bool dedupe)
            {
                // Set outside the lock, because LogEvent takes its snapshot of the array before
                // entering the lock.
                _substrings = substrings ?? Array.Empty<string>();

                lock (_lock)
                {
                    _dedupe = dedupe;

                    if (!dedupe)
                    {
                        // The pending count is flushed before Forget clears the level, source and
                        // sender the notice is forwarded with.
                        FlushRepeats();
                        Forget();
                    }
                }
            }

            public void Install()
            {
                // Iterates a copy because the loop removes items from Logger.Listeners. Only the
                // listeners present now are moved; one added later sits beside this listener and
                // receives every line directly.
                foreach (var listener in new List<ILogListener>(Logger.Listeners))
                {
                    if (ReferenceEquals(listener, this))
                    {
                        continue;
                    }

                    _downstream.Add(listener);
                    Logger.Listeners.Remove(listener);
                }

                Logger.Listeners.Add(this);
            }

            // Called synchronously, on whichever thread logged.
            public void LogEvent(object sender, LogEventArgs e)
            {
                if (e == null)
                {
                    return;
                }

                var substrings = _substrings;
                // Only levels with none of the Fatal, Error or Warning bits can be dropped or
                // collapsed.
                var protectable = (e.Level & AlwaysForwarded) == 0;
                string text = null;

                if (protectable && (substrings.Length > 0 || _dedupe))
                {
                    // Converted once and reused by the dedupe check below.
                    text = e.Data?.ToString() ?? string.Empty;

                    foreach (var substring in substrings)
                    {
                        if (text.IndexOf(substring, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            // A matched line is dropped before the lock, so it neither reaches the
                            // sinks nor breaks an ongoing repeat run.
                            return;
                        }
                    }
                }

                lock (_lock)
                {
                    if (protectable && _dedupe)
                    {
                        text ??= e.Data?.ToString() ?? string.Empty;

                        // Example: "A", "A", "A", then "B". The first "A" is forwarded and two
                        // repeats are counted. When "B" arrives, "(previous message repeated 2
                        // more times)" is forwarded with A's level and source, then "B".
                        if (_lastMessage != null &&
                            e.Level == _lastLevel &&
                            ReferenceEquals(e.Source, _lastSource) &&
                            text == _lastMessage)
                        {
                            _repeats++;
                            return;
                        }

                        FlushRepeats();
                        _lastMessage = text;
                        _lastLevel = e.Level;
                        _lastSource = e.Source;
                        _lastSender = sender;
                    }
                    else
                    {
                        // A protected message, or dedupe being off, ends any run.
                        FlushRepeats();
                        Forget();
                    }

                    // Forwarded under the lock, so two threads cannot interleave a line with its
                    // repeat notice.
                    Forward(sender, e);
                }
            }

            private void FlushRepeats()
            {
                if (_repeats == 0)
                {
                    return;
                }

                var n = _repeats;
                _repeats = 0;

                // A count of 1 gives "1 more time"; higher counts use "times".
                var data = $"(previous message repeated {n} more {(n == 1 ? "time" : "times")})";
                Forward(_lastSender, new LogEventArgs(data, _lastLevel, _lastSource));
            }

            private void Forget()
            {
                _lastMessage = null;
                _lastSource = null;
                _lastSender = null;
            }

            private void Forward(object sender, LogEventArgs e)
            {
                foreach (var listener in _downstream)
                {
                    try
                    {
                        listener.LogEvent(sender, e);
                    }
                    catch
                    {
                        // One downstream sink failing must not stop the others.
                    }
                }
            }

            // Flushing the pending repeat run keeps what *did* happen.
            public void Dispose()
            {
                lock (_lock)
                {
                    FlushRepeats();
                    Forget();
                }

                // The downstream sinks are disposed along with this listener, since it holds them
                // in place of Logger.Listeners.
                foreach (var listener in _downstream)
                {
                    try
                    {
                        listener.Dispose();
                    }
                    catch
                    {
                    }
                }

                _downstream.Clear();
            }
        }
    }
}
