/*
 * Checks start-up. The example program, run in a temp folder, writes the default config file and
 * prints the option menu, and a later run keeps the saved values. A load in this process registers
 * the options menu and the game hooks. ReadConfig parses the written file for these comparisons
 * and is reused by SettingsTests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BetterFirstPerson;
using RiskOfOptions;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class LoadTests
    {
        /// <summary>Section -> key -> value, as the file says.</summary>
        internal static Dictionary<string, Dictionary<string, string>> ReadConfig(string path)
        {
            // Lines are trimmed, and blank and # lines are dropped. A [..] line starts a new
            // section, and any other line is split at its first '='. A repeated key or section
            // replaces the earlier one.
            Dictionary<string, Dictionary<string, string>> sections = new Dictionary<string, Dictionary<string, string>>();
            Dictionary<string, string> current = null;
            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
            {
                if (line.StartsWith("[")) sections[line.Trim('[', ']')] = current = new Dictionary<string, string>();
                else current[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
            return sections;
        }

        [Fact]
        public void LoadingWritesTheDefaultsBuildsTheMenuAndHooksTheGame()
        {
            string folder = Host.TempFolder();
            // The input lines are fed to the example as console commands. "menu" prints each
            // option as "[Section] Name = value".
            string output = Host.RunExample(folder, "menu\nquit\n");
            Assert.Contains("[General] First Person Key = O", output);
            Assert.Contains("[Survivors] Railgunner Weapon Lowering = 20", output);

            var file = ReadConfig(Path.Combine(folder, "BepInEx", "config", Plugin.Guid + ".cfg"));
            Assert.Equal("O", file["General"]["First Person Key"]);
            Assert.Equal("FollowCamera", file["General"]["Body Rotation"]);
            Assert.Equal("1", file["Camera"]["Camera Forward Offset"]);
            Assert.Equal("0.05", file["Camera"]["Near Clip"]);
            Assert.Equal("0.35", file["Weapon"]["Own Muzzle Flash Size"]);
            Assert.Equal(new[] { "Camera", "General", "Survivors", "Weapon" }, file.Keys.OrderBy(k => k));
            // 17 general settings plus three for each of the two sample survivors gives 23
            // entries.
            Assert.Equal(17 + 6, file.Values.Sum(s => s.Count));

            // A second start keeps what the first one saved.
            Host.RunExample(folder, "set Field Of View 120\nquit\n");
            Assert.Contains("[General] Field Of View = 120", Host.RunExample(folder, "menu\nquit\n"));

            // In this process: the menu, the icon and the game's hooks.
            Host.Fresh();
            Assert.StartsWith("First person from your survivor's eyes", ModSettingsManager.Description);
            Assert.Equal(64, ModSettingsManager.Icon.texture.width);
            Assert.Equal(17 + 3 * 2, ModSettingsManager.Options.Count);
            // Each of these hook classes holds its events as static delegate fields, and every one
            // must include a handler from the plug-in's assembly.
            Type[] hooked = { typeof(On.RoR2.PlayerCharacterMasterController), typeof(On.RoR2.CameraRigController), typeof(On.RoR2.CharacterModel), typeof(On.RoR2.GenericSkill), typeof(On.RoR2.EffectComponent), typeof(On.EntityStates.GenericCharacterMain) };
            foreach (Type hooks in hooked)
            {
                foreach (var field in hooks.GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Where(f => typeof(Delegate).IsAssignableFrom(f.FieldType)))
                {
                    Delegate chain = (Delegate)field.GetValue(null);
                    Assert.Contains(chain.GetInvocationList(), d => d.Method.DeclaringType.Assembly == typeof(Plugin).Assembly);
                }
            }
            // The plug-in also listens to Camera.onPreCull.
            Assert.Contains(Camera.onPreCull.GetInvocationList(), d => d.Method.DeclaringType.Assembly == typeof(Plugin).Assembly);
        }
    }
}
