/*
 * Stand-in for BepInEx 5's logging (not BepInEx itself): every line a log source writes is handed
 * to each listener in Logger.Listeners; the console listener prints it.
 */
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug,
    }

    public interface ILogSource
    {
        string SourceName { get; }
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }

        public override string ToString() => $"[{Level}:{Source?.SourceName}] {Data}";
    }

    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void Log(LogLevel level, object data) => Logger.Dispatch(this, new LogEventArgs(data, level, this));

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        private static readonly List<ILogListener> ListenerList = new List<ILogListener>();

        public static ICollection<ILogListener> Listeners => ListenerList;

        /// <summary>
        /// The source is not recorded anywhere, unlike BepInEx, which adds it to Logger.Sources.
        /// </summary>
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Dispatch(object sender, LogEventArgs e)
        {
            ILogListener[] listeners;
            lock (ListenerList)
            {
                listeners = ListenerList.ToArray();
            }

            foreach (var listener in listeners)
            {
                listener.LogEvent(sender, e);
            }
        }
    }

    public class ConsoleLogListener : ILogListener
    {
        /// <summary>
        /// Every level is printed, unlike BepInEx's console listener, which skips levels outside
        /// its configured display levels.
        /// </summary>
        public void LogEvent(object sender, LogEventArgs eventArgs) => Console.WriteLine(eventArgs.ToString());

        public void Dispose()
        {
        }
    }
}
