using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BetterFirstPerson;
using EmotesAPI;
using Example;
using RiskOfOptions;
using RoR2;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The plug-in is loaded once per run, as the loader does (with the emotes mod beside it), in a
    /// folder of its own; each test starts from a fresh run with every setting at its default.
    /// </summary>
    internal static class Host
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "bfp-tests-" + Guid.NewGuid().ToString("N"));
        private static readonly Lazy<GameHost> loaded = new Lazy<GameHost>(() => GameHost.Load(Folder, true));

        public static string ConfigPath => Path.Combine(Folder, "BepInEx", "config", Plugin.Guid + ".cfg");

        public static GameHost Fresh(string body = "CommandoBody")
        {
            GameHost host = loaded.Value;
            foreach (ConfigEntryBase entry in ModSettingsManager.Options.Select(o => o.Entry)) entry.BoxedValue = entry.DefaultValue;
            PauseManager.isPaused = false;
            host.TextField.DeactivateInputField();
            host.RemoveWall();
            host.Rig.yaw = host.Rig.pitch = 0f;
            host.Player.moveHeld = host.Player.sprintHeld = false;
            CustomEmotesAPI.localMapper.currentClipName = "none";
            host.StartRun(body);
            host.Frame();
            // Remember First Person carries the last run's first person over; the key leaves it.
            if (FirstPersonController.Session != null)
            {
                host.PressKey(KeyCode.O);
                host.Frame();
            }
            return host;
        }

        /// <summary>Fresh, in first person.</summary>
        public static GameHost FirstPerson(string body = "CommandoBody")
        {
            GameHost host = Fresh(body);
            host.PressKey(KeyCode.O);
            host.Frames(10);
            Assert.NotNull(FirstPersonController.Session);
            return host;
        }

        public static SurvivorSettings Survivor(GameHost host) => Settings.ForSurvivor(host.Survivor.BodyName);

        /// <summary>Runs the example as a user would, in its own process; returns what it printed.</summary>
        public static string RunExample(string folder, string input, params string[] flags)
        {
            string example = Path.Combine(AppContext.BaseDirectory, "Example.dll");
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            start.ArgumentList.Add(example);
            start.ArgumentList.Add(folder);
            foreach (string flag in flags) start.ArgumentList.Add(flag);
            using Process process = Process.Start(start);
            process.StandardInput.Write(input);
            process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            return output;
        }

        public static string TempFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "bfp-run-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
