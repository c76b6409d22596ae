/*
 * Stand-in for the Unity engine settings and services that REPOPerformance reads and writes (not
 * Unity itself): time, maths, application log settings, quality settings, texture counts, layer
 * names, cameras and the garbage collector state. Values start at Unity's defaults; the values a
 * real game would produce (loaded textures, layer names) are set by the host.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float unscaledDeltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public static class Mathf
    {
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp(t, 0f, 1f);
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Abs(float f) => Math.Abs(f);
    }

    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception,
    }

    public enum StackTraceLogType
    {
        None,
        ScriptOnly,
        Full,
    }

    public static class Application
    {
        private static readonly Dictionary<LogType, StackTraceLogType> StackTraces = new Dictionary<LogType, StackTraceLogType>();

        public static string unityVersion => "2022.3 (stand-in)";

        public static StackTraceLogType GetStackTraceLogType(LogType logType) =>
            StackTraces.TryGetValue(logType, out var type) ? type : StackTraceLogType.ScriptOnly;

        public static void SetStackTraceLogType(LogType logType, StackTraceLogType stackTraceType) => StackTraces[logType] = stackTraceType;
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.WriteLine($"[Warning:Unity Log] {message}");
    }

    public static class QualitySettings
    {
        public static bool streamingMipmapsActive { get; set; }
        public static float streamingMipmapsMemoryBudget { get; set; } = 512f;
        public static int streamingMipmapsMaxLevelReduction { get; set; } = 2;
        public static int streamingMipmapsMaxFileIORequests { get; set; } = 1024;
        public static bool streamingMipmapsAddAllCameras { get; set; }
    }

    public class Texture : Object
    {
        // What the game has loaded; the host sets these.
        public static ulong streamingTextureCount { get; set; }
        public static ulong nonStreamingTextureCount { get; set; }
        public static ulong currentTextureMemory { get; set; }
    }

    public struct LayerMask
    {
        private static readonly string[] Names = new string[32];

        public static string LayerToName(int layer) => layer >= 0 && layer < Names.Length ? Names[layer] ?? string.Empty : string.Empty;

        // The layers of the game's project; the host names them.
        public static void SetLayerName(int layer, string name) => Names[layer] = name;
    }

    public class Camera : Behaviour
    {
        private float[] _layerCullDistances = new float[32];

        /// <summary>The first live, enabled camera (the game's main camera).</summary>
        public static Camera main => GameObject.EnabledBehaviours().OfType<Camera>().FirstOrDefault();

        public float farClipPlane { get; set; } = 1000f;

        // Copied in and out, as Unity does.
        public float[] layerCullDistances
        {
            get => (float[])_layerCullDistances.Clone();
            set => Array.Copy(value, _layerCullDistances, 32);
        }

        public bool layerCullSpherical { get; set; }
    }
}

namespace UnityEngine.Scripting
{
    public static class GarbageCollector
    {
        public static bool isIncremental => true;
        public static ulong incrementalTimeSliceNanoseconds { get; set; } = 3_000_000;
    }
}
