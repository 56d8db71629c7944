/*
 * Drives the example from standard input. Main loads the host, starts a run with the first sample
 * survivor and plays one frame. It then reads lines until "quit" or the end of input, splitting
 * each on spaces, and Run maps its first word to one host action or a printout. Bad numbers,
 * names, switches and missing words are reported as a "?" line and the loop goes on; any other
 * exception ends the program.
 */
using System;
using System.Globalization;
using System.Linq;
using BetterFirstPerson;
using EmotesAPI;
using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// dotnet run --project example [-- &lt;game folder&gt;] [--emotes]: loads the plug-in, starts a run and
    /// plays the commands typed on standard input, one a line.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // --emotes may appear anywhere; the first other argument is the game folder, "." by
            // default, and further arguments are ignored.
            bool emotes = args.Contains("--emotes");
            string folder = args.FirstOrDefault(a => a != "--emotes") ?? ".";
            GameHost host = GameHost.Load(folder, emotes);
            host.StartRun(SampleSurvivor.All[0].BodyName);
            // One frame runs before any command, so the first "state" already shows the rig and
            // model after an update.
            host.Frame();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Runs of spaces collapse and blank lines are skipped.
                string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                if (words[0] == "quit") break;
                try
                {
                    // Only parse, argument, index and overflow errors are caught: "frames" with no
                    // count gives IndexOutOfRangeException and "look a b" gives FormatException.
                    // Other exceptions, such as the InvalidOperationException GameHost.Find throws
                    // for a missing bone, are not caught.
                    Run(host, words, emotes);
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException || e is OverflowException)
                {
                    Console.WriteLine("? " + e.Message);
                }
            }

            // The exit code is 0 whether input ended or "quit" was typed.
            Application.Quit();
            return 0;
        }

        /// <summary>
        /// Parsed in the invariant culture, so "0.5" reads the same on every locale.
        /// </summary>
        private static float Number(string word) => float.Parse(word, CultureInfo.InvariantCulture);

        /// <summary>
        /// Only the exact words "on" and "off" are accepted.
        /// </summary>
        private static bool Switch(string word) => word == "on" ? true : word == "off" ? false : throw new ArgumentException("on or off");

        private static void Run(GameHost host, string[] words, bool emotes)
        {
            switch (words[0])
            {
                case "key":
                    // The first key is the one pressed and the rest are held with it, e.g. "key F5
                    // leftshift"; names are matched without case.
                    host.PressKey(Key(words[1]), words.Skip(2).Select(Key).ToArray());
                    break;
                case "frames":
                    host.Frames(int.Parse(words[1], CultureInfo.InvariantCulture));
                    break;
                case "look":
                    // Sets the rig's angles directly; the next frame's rig update uses them.
                    host.Rig.yaw = Number(words[1]);
                    host.Rig.pitch = Number(words[2]);
                    break;
                case "sprint":
                    host.Player.sprintHeld = Switch(words[1]);
                    break;
                case "move":
                    host.Player.moveHeld = Switch(words[1]);
                    break;
                case "pause":
                    PauseManager.isPaused = Switch(words[1]);
                    break;
                case "type":
                    // On selects the chat box and then activates it; off deactivates it before
                    // clearing the selection.
                    if (Switch(words[1]))
                    {
                        host.EventSystem.SetSelectedGameObject(host.TextField.gameObject);
                        host.TextField.ActivateInputField();
                    }
                    else
                    {
                        host.TextField.DeactivateInputField();
                        host.EventSystem.SetSelectedGameObject(null);
                    }
                    break;
                case "wall":
                    if (words[1] == "off") host.RemoveWall();
                    else host.PlaceWall(Number(words[1]));
                    break;
                case "fire":
                    Console.WriteLine("fired " + GameHost.Effect(host.Fire()));
                    break;
                case "burst":
                    Console.WriteLine("burst " + GameHost.Effect(host.Burst()));
                    break;
                case "skill":
                    host.Skill(words[1]);
                    break;
                case "overlay":
                    host.Overlay();
                    break;
                case "emote":
                    if (!emotes)
                    {
                        Console.WriteLine("? the emotes mod is not loaded (start with --emotes)");
                        break;
                    }
                    // Only the clip name is set; what the mapper does with it shows up in later
                    // frames.
                    CustomEmotesAPI.localMapper.currentClipName = words[1];
                    break;
                case "respawn":
                    host.Respawn();
                    break;
                case "run":
                    host.StartRun(words[1]);
                    break;
                case "endrun":
                    host.EndRun();
                    break;
                case "menu":
                    Console.WriteLine(ModSettingsManager.Description);
                    foreach (BaseOption option in ModSettingsManager.Options)
                    {
                        Console.WriteLine("[" + option.Category + "] " + option.Name + " = " + option.Shown);
                    }
                    break;
                case "set":
                    // Every word between the command and the last word forms the option name, so
                    // "set Head offset 0.2" changes "Head offset" to "0.2". An unknown name throws
                    // ArgumentException before anything changes.
                    string name = string.Join(" ", words.Skip(1).Take(words.Length - 2));
                    BaseOption found = ModSettingsManager.Options.FirstOrDefault(o => o.Name == name) ?? throw new ArgumentException("no option " + name);
                    found.Change(words[words.Length - 1]);
                    Console.WriteLine(found.Name + " = " + found.Shown);
                    break;
                case "state":
                    Console.WriteLine(host.State());
                    break;
                default:
                    Console.WriteLine("? unknown command " + words[0]);
                    break;
            }
        }

        /// <summary>
        /// Case-insensitive; an unknown name throws ArgumentException, and Enum.Parse also accepts
        /// a numeric value.
        /// </summary>
        private static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
    }
}
