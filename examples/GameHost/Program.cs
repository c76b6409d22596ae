/*
 * The example start: does the BepInEx loader's and the game's part for REPOPerformance, on the
 * stand-ins of stubs/. It loads the plug-in as the loader does, then plays the commands read from
 * standard input, one a line (see the README).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using REPOPerformance;
using UnityEngine;
using UnityEngine.SceneManagement;

// Invariant culture makes number parsing and printing the same on every machine: "0.02" parses as
// 0.02 even where the local decimal mark is a comma.
CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
// The only argument is the game folder; any other count prints the usage line and exits with code
// 2.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: GameHost <game folder>");
    return 2;
}

// This must be set before the plug-in is created, because BaseUnityPlugin's constructor builds the
// config file path from Paths.ConfigPath.
Paths.ConfigPath = Path.Combine(args[0], "BepInEx", "config");
// The listener is added before the plug-in starts, so log lines written during its Awake and
// OnEnable are printed too.
BepInEx.Logging.Logger.Listeners.Add(new ConsoleLogListener());
// The first load has no previous scene, so it destroys nothing and raises no scene events. It does
// give the manager object created next its scene name, so a later "scene" command destroys that
// object unless it has been kept with DontDestroyOnLoad.
SceneManager.LoadScene("MainMenu");
// AddComponent runs the plug-in's Awake and OnEnable at once, as the loader's start of a plug-in
// does.
var plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
// Holds one log source per name; the "log" command creates it on first use and reuses it
// afterwards.
var sources = new Dictionary<string, ManualLogSource>();

string line;
while ((line = Console.ReadLine()) != null)
{
    // Split on spaces with empty entries removed: "frames  3 0.5" gives the three words "frames",
    // "3" and "0.5".
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0 || words[0].StartsWith("#"))
    {
        continue;
    }

    try
    {
        switch (words[0])
        {
            // "frames 3 0.5" runs three frames of 0.5 s each, so Time.unscaledTime grows by 1.5. A
            // count of zero or less runs no frame.
            case "frames" when words.Length == 3:
                var seconds = float.Parse(words[2]);
                for (var i = int.Parse(words[1]); i > 0; i--)
                {
                    GameObject.RunFrame(seconds);
                }

                break;
            case "scene" when words.Length == 2:
                SceneManager.LoadScene(words[1]);
                break;
            case "camera" when words.Length == 3:
                // Camera.main is the first live, enabled camera, so the earliest camera created
                // stays main until it is destroyed.
                new GameObject(words[1]).AddComponent<Camera>().farClipPlane = float.Parse(words[2]);
                break;
            case "layer" when words.Length == 3:
                LayerMask.SetLayerName(int.Parse(words[1]), words[2]);
                break;
            case "textures" when words.Length == 4:
                Texture.streamingTextureCount = ulong.Parse(words[1]);
                Texture.nonStreamingTextureCount = ulong.Parse(words[2]);
                // The memory is given in MiB and stored in bytes: "textures 10 5 256" stores
                // 268435456.
                Texture.currentTextureMemory = ulong.Parse(words[3]) * 1024 * 1024;
                break;
            case "fixed" when words.Length == 2:
                Time.fixedDeltaTime = float.Parse(words[1]);
                break;
            case "set" when words.Length >= 3:
                // Everything after the key is the value, so "set A B" sets an empty string. A
                // setting that is not bound makes the indexer throw KeyNotFoundException, which
                // the catch below reports.
                plugin.Config[words[1], words[2]].SetSerializedValue(string.Join(" ", words.Skip(3)));
                break;
            case "log" when words.Length >= 3:
                if (!sources.TryGetValue(words[2], out var source))
                {
                    sources[words[2]] = source = BepInEx.Logging.Logger.CreateLogSource(words[2]);
                }

                // The level is parsed case-insensitively and may be a number or a comma list such
                // as "error,warning"; an unknown name throws ArgumentException.
                source.Log(Enum.Parse<LogLevel>(words[1], true), string.Join(" ", words.Skip(3)));
                break;
            case "show" when words.Length == 1:
                Show();
                break;
            // A known command with the wrong word count fails its when guard and also lands here.
            default:
                Console.WriteLine($"host: unknown command '{line}', skipped");
                break;
        }
    }
    catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException || e is KeyNotFoundException || e is IOException)
    {
        // Only these exception types are reported and skipped; any other exception ends the host.
        Console.WriteLine($"host: '{line}' failed: {e.Message}");
    }
}

return 0;

// Prints the engine state the plug-in sets, one "show:" line each; the labels are the ones drawn
// in the last frame's Repaint.
static void Show()
{
    Console.WriteLine($"show: maximumDeltaTime={Time.maximumDeltaTime} fixedDeltaTime={Time.fixedDeltaTime}");
    Console.WriteLine("show: stackTraces " + string.Join(" ",
        new[] { LogType.Log, LogType.Warning, LogType.Error, LogType.Exception, LogType.Assert }
            .Select(type => $"{type}={Application.GetStackTraceLogType(type)}")));
    Console.WriteLine($"show: streaming active={QualitySettings.streamingMipmapsActive} budget={QualitySettings.streamingMipmapsMemoryBudget} " +
        $"maxLevelReduction={QualitySettings.streamingMipmapsMaxLevelReduction} maxFileIORequests={QualitySettings.streamingMipmapsMaxFileIORequests} " +
        $"addAllCameras={QualitySettings.streamingMipmapsAddAllCameras}");
    var camera = Camera.main;
    Console.WriteLine(camera == null
        ? "show: camera none"
        : $"show: camera '{camera.name}' far={camera.farClipPlane} spherical={camera.layerCullSpherical} distances={string.Join(",", camera.layerCullDistances)}");
    // RunFrame clears DrawnLabels before the Repaint pass, so these are only the last frame's
    // labels.
    foreach (var (position, color, text) in GUI.DrawnLabels)
    {
        Console.WriteLine($"show: label at ({position.x},{position.y}) {color}: {text}");
    }
}
