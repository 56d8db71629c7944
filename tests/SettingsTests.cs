/*
 * Checks the plug-in's settings. Values from an older config layout move to their new keys and
 * sections, each survivor gets its settings under a readable label, and a change made in the
 * options menu reaches both the file and the camera. The tests read the file through
 * LoadTests.ReadConfig and find menu entries in ModSettingsManager.Options, which the plug-in
 * fills.
 */
using System.IO;
using System.Linq;
using BetterFirstPerson;
using Example;
using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class SettingsTests
    {
        [Fact]
        public void OldValuesAreCarriedOverAndOldKeysDropped()
        {
            string folder = Host.TempFolder();
            string config = Path.Combine(folder, "BepInEx", "config", Plugin.Guid + ".cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(config));
            // An old layout with renamed keys under General, an unparsable value, a duplicated
            // key, a stray key, and a section that no longer exists.
            File.WriteAllText(config, string.Join("\n",
                "[General]", "First Person Toggle = P + LeftShift", "Camera Stabilization = 0.2", "Eyes Near Clip = 0.1",
                "Camera Forward Offset = 2", "Weapon Fade Start = not-a-number", "Weapon Fade Full = 0.9",
                "[Weapon]", "Old Stray Key = 3", "Weapon Fade Full = 0.7",
                "[Survivors Config]", "Commando Lowering = 5", ""));

            Host.RunExample(folder, "quit\n");

            var file = LoadTests.ReadConfig(config);
            // The old key names map to the new ones: First Person Toggle becomes First Person Key,
            // and Eyes Near Clip becomes Near Clip in Camera. Camera values move from General to
            // Camera.
            Assert.Equal("P + LeftShift", file["General"]["First Person Key"]);
            Assert.Equal("0.2", file["Camera"]["Camera Stabilization"]);
            Assert.Equal("0.1", file["Camera"]["Near Clip"]);
            Assert.Equal("2", file["Camera"]["Camera Forward Offset"]);
            // A value that no longer parses keeps the default; one the new key already has stays.
            Assert.Equal("0.3", file["Weapon"]["Weapon Fade Start"]);
            // The old General value 0.9 is ignored because the new key already holds 0.7.
            Assert.Equal("0.7", file["Weapon"]["Weapon Fade Full"]);
            Assert.DoesNotContain("First Person Toggle", file["General"].Keys);
            Assert.DoesNotContain("Camera Forward Offset", file["General"].Keys);
            Assert.DoesNotContain("Old Stray Key", file["Weapon"].Keys);
            // The old survivors section is dropped entirely, and the Railgunner setting keeps its
            // default of 20.
            Assert.False(file.ContainsKey("Survivors Config"));
            Assert.Equal("20", file["Survivors"]["Railgunner Weapon Lowering"]);
        }

        [Fact]
        public void EachSurvivorGetsItsSettingsUnderItsEnglishName()
        {
            Host.Fresh();
            SurvivorSettings railgunner = Settings.ForSurvivor("RailgunnerBody");
            Assert.Equal("Railgunner", railgunner.Label);
            Assert.Equal(20f, railgunner.WeaponLowering.Value);
            Assert.Equal(0f, Settings.ForSurvivor("CommandoBody").WeaponLowering.Value);
            railgunner.CameraHeight.Value = 100f;
            // Camera height is clamped to 40 when set.
            Assert.Equal(40f, railgunner.CameraHeight.Value);
            Assert.Null(Settings.ForSurvivor(null));
            // Each survivor gets three options, in this order.
            Assert.Equal(new[] { "Railgunner Weapon Lowering", "Railgunner Camera Height", "Railgunner Head Path" },
                ModSettingsManager.Options.Where(o => o.Name.StartsWith("Railgunner")).Select(o => o.Name));
            // The clamped value, not the requested 100, is saved.
            Assert.Contains("Railgunner Camera Height = 40", File.ReadAllText(Host.ConfigPath));
        }

        [Fact]
        public void LabelsFallBackToTheBodyNameAndTellTwinsApart()
        {
            Host.Fresh();
            SurvivorDef[] samples = SurvivorCatalog.allSurvivorDefs.ToArray();
            int options = ModSettingsManager.Options.Count;
            // Registers the English text for the token, if given, and builds a survivor whose body
            // prefab is named body.
            SurvivorDef Survivor(string body, string token, string english)
            {
                if (english != null) Language.SetStringByToken("en", token, english);
                return new SurvivorDef { bodyPrefab = new GameObject(body), displayNameToken = token };
            }
            try
            {
                SurvivorCatalog.SetSurvivorDefs(samples.Concat(new[]
                {
                    Survivor("MysteryBody", "MYSTERY_NAME", null),
                    Survivor("TwinBody", "TWIN_NAME", "<b>Commando</b>"),
                    Survivor("OddBody", "ODD_NAME", "Odd=[Name]"),
                    Survivor("BlankBody", "BLANK_NAME", "[=]"),
                }));
                // The game's load event again: only the new survivors are bound.
                RoR2Application.onLoad();

                // With no English name, the label is the body name without "Body".
                Assert.Equal("Mystery", Settings.ForSurvivor("MysteryBody").Label);
                // Markup is stripped, and a name already used by another survivor gets the body
                // name appended.
                Assert.Equal("Commando TwinBody", Settings.ForSurvivor("TwinBody").Label);
                // '=', '[' and ']' mark keys and sections in the config file, so they are removed
                // from labels.
                Assert.Equal("OddName", Settings.ForSurvivor("OddBody").Label);
                // When nothing is left after removing them, the full body name is used.
                Assert.Equal("BlankBody", Settings.ForSurvivor("BlankBody").Label);
                Assert.Equal("Commando", Settings.ForSurvivor("CommandoBody").Label);
                // Four new survivors add three options each.
                Assert.Equal(options + 4 * 3, ModSettingsManager.Options.Count);
            }
            finally
            {
                SurvivorCatalog.SetSurvivorDefs(samples);
                // Removes the options added here so that later tests see the original count.
                ModSettingsManager.Options.RemoveRange(options, ModSettingsManager.Options.Count - options);
            }
        }

        [Fact]
        public void AMenuChangeIsSavedAndUsedAtOnce()
        {
            GameHost host = Host.FirstPerson();
            BaseOption nearClip = ModSettingsManager.Options.Single(o => o.Name == "Near Clip");
            // A change made through the menu is saved to the file and takes effect on the next
            // frame.
            nearClip.Change("0.2");
            host.Frame();
            Assert.Equal(0.2f, host.Camera.nearClipPlane);
            Assert.Contains("Near Clip = 0.2", File.ReadAllText(Host.ConfigPath));

            // Sliders stop at their ends.
            nearClip.Change("5");
            // 5 is clamped to the slider's 0.5 maximum and shown with three decimals.
            Assert.Equal("0.500", nearClip.Shown);
            BaseOption turning = ModSettingsManager.Options.Single(o => o.Name == "Body Rotation");
            // A choice option takes the enum's name.
            turning.Change("Vanilla");
            Assert.Equal(BodyTurning.Vanilla, Settings.BodyRotation.Value);
        }
    }
}
