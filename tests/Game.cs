using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace REPOPerformance.Tests
{
    /// <summary>
    /// Runs the example host, which loads the plug-in as the loader does, in a process of its own
    /// on a new game folder, and plays a command script in it.
    /// </summary>
    internal sealed class Game
    {
        public readonly string Folder = Directory.CreateTempSubdirectory("repoperformance-").FullName;

        public string ConfigFile => Path.Combine(Folder, "BepInEx", "config", "com.lordato.repoperformance.cfg");

        public Game WithConfig(string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
            File.WriteAllText(ConfigFile, text);
            return this;
        }

        /// <summary>Returns the host's output.</summary>
        public string Play(params string[] script)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = Folder,
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "GameHost.dll"));
            start.ArgumentList.Add(Folder);
            using var process = Process.Start(start);
            process.StandardInput.Write(string.Join("\n", script) + "\n");
            process.StandardInput.Close();
            var output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(60_000));
            Assert.Equal(0, process.ExitCode);
            return output;
        }

        public static string Run(params string[] script) => new Game().Play(script);

        /// <summary>What each "show" command printed, in order.</summary>
        public static List<string> Shows(string output) =>
            output.Split("show: maximumDeltaTime").Skip(1)
                .Select(part => "maximumDeltaTime" + string.Join("\n", part.Split('\n').TakeWhile(line => !line.StartsWith("[") && !line.StartsWith("host:"))))
                .ToList();

        public static int Count(string output, string text) => output.Split(text).Length - 1;
    }
}
