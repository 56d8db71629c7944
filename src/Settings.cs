/*
 * Loads the mod's settings from a BepInEx config file and shows each one as an option in the
 * RiskOfOptions menu. Bind(ConfigFile) must be called first. It stores the file and a snapshot of
 * the file's unclaimed entries, then creates each entry through the private Bind<T>, which carries
 * an older value over from the General section when the new key has none. Leftover old entries in
 * these sections are then dropped and the file is saved. Survivor settings are built once the game
 * has loaded, one group per survivor body, and ForSurvivor looks them up by body name.
 */
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using RoR2;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace BetterFirstPerson
{
    // How the body turns while the camera is in first person
    enum BodyTurning
    {
        // The body always faces where the player looks. Walking backwards keeps the
        // run animation but plays it in reverse (the backpedal animation)
        FollowCamera,

        // Vanilla turning, with the character acting as if they always shoot
        Smart,

        // The body is turned by the game itself, not by the mod
        Vanilla,
    }

    /// <summary>
    /// The public entry fields stay null until Bind(ConfigFile) has run, so nothing may read them
    /// earlier.
    /// </summary>
    static class Settings
    {
        // Every setting lives in the config file and in the mod's menu in the pause
        // menu, which RiskOfOptions creates from the same entries

        public static ConfigEntry<KeyboardShortcut> ToggleKey;
        /// <summary>
        /// Each field below is read through its Value, which follows both the file and the in-game
        /// menu.
        /// </summary>
        public static ConfigEntry<bool> RememberFirstPerson;

        public static ConfigEntry<float> FieldOfView;
        public static ConfigEntry<float> SprintFovEffect;
        public static ConfigEntry<BodyTurning> BodyRotation;
        public static ConfigEntry<bool> ThirdPersonWhileEmoting;

        public static ConfigEntry<float> ForwardOffset;
        public static ConfigEntry<float> LookDownPush;
        public static ConfigEntry<float> Stabilization;
        public static ConfigEntry<float> NearClip;

        public static ConfigEntry<bool> FadeWeapon;
        public static ConfigEntry<float> FadeStart;
        public static ConfigEntry<float> FadeFull;
        public static ConfigEntry<float> MuzzleFlashSize;
        public static ConfigEntry<bool> HideOwnBursts;
        public static ConfigEntry<bool> HideBodyDuringSkills;
        public static ConfigEntry<float> WeaponSway;

        /// <summary>
        /// Section names also decide which unclaimed entries Forget drops; General is the only
        /// section old keys are carried over from.
        /// </summary>
        private const string GeneralSection = "General";
        private const string CameraSection = "Camera";
        private const string WeaponSection = "Weapon";
        private const string SurvivorSection = "Survivors";

        /// <summary>
        /// Set by Bind(ConfigFile) and used later by BindSurvivors and Forget, which run after it.
        /// </summary>
        private static ConfigFile config;

        // Settings entries from older versions of the mod that the new entries were
        // not created from, so every renamed or regrouped setting starts from its
        // previous value
        private static Dictionary<ConfigDefinition, string> unclaimed;

        // One settings group per survivor body, by body name
        static readonly Dictionary<string, SurvivorSettings> survivors =
            new Dictionary<string, SurvivorSettings>(StringComparer.Ordinal);

        // The default weapon lowering of survivors whose weapon covers much of the
        // screen, in degrees
        static readonly Dictionary<string, float> defaultLowering =
            new Dictionary<string, float> { { "RailgunnerBody", 20f } };

        // ------------------------------------------------------------------

        public static void Bind(ConfigFile file)
        {
            // Both static fields must be set before the first Bind<T> call below, which reads
            // them.
            config = file;
            // Read before any entry is bound, so that Bind<T> can tell whether the file already
            // held a value under each new key.
            unclaimed = ReadUnclaimed(file);

            // The old key is looked up only in the General section, so a value saved under General
            // "First Person Toggle" carries over when "First Person Key" is not in the file yet.
            ToggleKey = Bind(GeneralSection, "First Person Key", new KeyboardShortcut(KeyCode.O),
                             "Switches first person on and off", oldGeneralKey: "First Person Toggle");
            RememberFirstPerson = Bind(GeneralSection, "Remember First Person", true,
                                       "Go back to first person by itself after respawning and on the next stage");

            FieldOfView = Bind(GeneralSection, "Field Of View", 100f,
                               "Horizontal field of view in first person, in degrees. Vanilla third person is about 91 at 16:9. " +
                               "Sprinting and scopes still widen and narrow it",
                               new AcceptableValueRange<float>(60f, 150f));
            SprintFovEffect = Bind(GeneralSection, "Sprint FOV Effect", 0.5f,
                                   "How much of the game's sprint widening to keep. 1 = like vanilla, 0 = none",
                                   new AcceptableValueRange<float>(0f, 1f));
            BodyRotation = Bind(GeneralSection, "Body Rotation", BodyTurning.FollowCamera,
                                "FollowCamera: the body always faces where you look, walking backwards plays the backpedal animation. " +
                                "Smart: vanilla turning, as if you were always shooting. Vanilla: unchanged");
            ThirdPersonWhileEmoting = Bind(GeneralSection, "Third Person While Emoting", true,
                                           "With CustomEmotesAPI installed: look from behind while an emote plays, so you can see it");

            ForwardOffset = Bind(CameraSection, "Camera Forward Offset", 1f,
                                "How far in front of the head's center the camera sits, in head sizes. 1 = the face",
                                new AcceptableValueRange<float>(0f, 3f));
            LookDownPush = Bind(CameraSection, "Look Down Push", 1.5f,
                                "How much further forward the camera moves while you look down, in head sizes. " +
                                "Keeps the collar and the inside of the body out of view",
                                new AcceptableValueRange<float>(0f, 4f));
            // This entry moved from General to Camera: if only General "Camera Stabilization" =
            // 0.8 is in the file, the new Camera entry starts at 0.8 and not at 0.6.
            Stabilization = Bind(CameraSection, "Camera Stabilization", 0.6f,
                                 "Steadies the camera against head movement from animations: running bob, melee swings, Acrid's gallop. " +
                                 "Moving, jumping and turning are never delayed. 0 = off, 1 = strongest",
                                 new AcceptableValueRange<float>(0f, 1f), oldGeneralKey: "Camera Stabilization");
            // The key changed along with the section, so the old General "Eyes Near Clip" value is
            // the one taken over.
            NearClip = Bind(CameraSection, "Near Clip", 0.05f, "Closest distance the camera draws, in meters",
                            new AcceptableValueRange<float>(0.01f, 0.5f), oldGeneralKey: "Eyes Near Clip");

            FadeWeapon = Bind(WeaponSection, "Fade Weapon Covering Screen", true,
                              "Fade your weapon, its gadgets and item displays out while they cover a big part of the screen " +
                              "(sprint jumps, falling, items in front of the face)");
            FadeStart = Bind(WeaponSection, "Weapon Fade Start", 0.3f,
                             "Part of the screen your weapon may cover before it starts to fade. Item displays use half of the fade values",
                             new AcceptableValueRange<float>(0.05f, 1f));
            FadeFull = Bind(WeaponSection, "Weapon Fade Full", 0.5f,
                            "Part of the screen at which your weapon is faded out completely",
                            new AcceptableValueRange<float>(0.05f, 1f));
            MuzzleFlashSize = Bind(WeaponSection, "Own Muzzle Flash Size", 0.35f,
                                   "Size of the muzzle flashes of your own weapons, which appear right in front of the camera. 1 = vanilla, 0 = hidden",
                                   new AcceptableValueRange<float>(0f, 1f));
            HideOwnBursts = Bind(WeaponSection, "Hide Bursts At Your Body", true,
                                 "Hide effects that go off at the middle of your own body, like the flash of Huntress' blink, " +
                                 "and flashes the game draws over your own model: in first person they would light up right in front of the eyes");
            HideBodyDuringSkills = Bind(WeaponSection, "Hide Body During Skills", true,
                                        "Hide your body and weapon while a skill plays an animation that moves the whole body " +
                                        "(Huntress' Arrow Rain and glaive throw, Mercenary's dashes), so it doesn't pass through the camera. " +
                                        "Primary attacks keep them visible");

            WeaponSway = Bind(WeaponSection, "Weapon Sway", 1f,
                              "How much the arms and the weapon trail behind fast turns before settling back. 0 = fixed to the view, 1 = a few degrees",
                              new AcceptableValueRange<float>(0f, 2f));

            // The menu in the pause menu's mod list
            ModSettingsManager.SetModDescription("First person from your survivor's eyes. Press the First Person Key (O) in a run. " +
                                                 "Survivor settings are at the bottom: weapon lowering and camera height can be " +
                                                 "changed while playing.");

            // Each option wraps the same ConfigEntry that the code reads, so a change in the menu
            // reaches the setting directly.
            ModSettingsManager.AddOption(new KeyBindOption(ToggleKey));
            ModSettingsManager.AddOption(new CheckBoxOption(RememberFirstPerson));

            // Slider bounds repeat the AcceptableValueRange given to each entry above; the two
            // have to be changed together or the slider and the file will disagree.
            ModSettingsManager.AddOption(new SliderOption(FieldOfView, new SliderConfig { min = 60f, max = 150f, FormatString = "{0:0}" }));
            ModSettingsManager.AddOption(new SliderOption(SprintFovEffect, new SliderConfig { min = 0f, max = 1f, FormatString = "{0:0.00}" }));
            ModSettingsManager.AddOption(new ChoiceOption(BodyRotation));
            ModSettingsManager.AddOption(new CheckBoxOption(ThirdPersonWhileEmoting));

            ModSettingsManager.AddOption(new SliderOption(ForwardOffset, new SliderConfig { min = 0f, max = 3f, FormatString = "{0:0.00}" }));
            ModSettingsManager.AddOption(new SliderOption(LookDownPush, new SliderConfig { min = 0f, max = 4f, FormatString = "{0:0.00}" }));
            ModSettingsManager.AddOption(new SliderOption(Stabilization, new SliderConfig { min = 0f, max = 1f, FormatString = "{0:0.00}" }));
            ModSettingsManager.AddOption(new SliderOption(NearClip, new SliderConfig { min = 0.01f, max = 0.5f, FormatString = "{0:0.000}" }));

            ModSettingsManager.AddOption(new CheckBoxOption(FadeWeapon));
            ModSettingsManager.AddOption(new SliderOption(FadeStart, new SliderConfig { min = 0.05f, max = 1f, FormatString = "{0:0.00}" }));
            ModSettingsManager.AddOption(new SliderOption(FadeFull, new SliderConfig { min = 0.05f, max = 1f, FormatString = "{0:0.00}" }));
            ModSettingsManager.AddOption(new SliderOption(MuzzleFlashSize, new SliderConfig { min = 0f, max = 1f, FormatString = "{0:0.00}" }));
            ModSettingsManager.AddOption(new CheckBoxOption(HideOwnBursts));
            ModSettingsManager.AddOption(new CheckBoxOption(HideBodyDuringSkills));
            ModSettingsManager.AddOption(new SliderOption(WeaponSway, new SliderConfig { min = 0f, max = 2f, FormatString = "{0:0.00}" }));

            // Old entries in these sections that no setting claims anymore
            Forget(definition => definition.Section == GeneralSection ||
                                 definition.Section == CameraSection ||
                                 definition.Section == WeaponSection);

            // If the game has already finished loading, the survivor catalog is complete and the
            // settings are built at once; otherwise they wait for onLoad.
            if (RoR2Application.loadFinished) BindSurvivors();
            else RoR2Application.onLoad += BindSurvivors;
        }

        // The settings of one survivor by body name, or null
        public static SurvivorSettings ForSurvivor(string bodyName)
        {
            // Returns null when bodyName is null (which a Dictionary lookup would reject), when
            // the body has no settings, or before BindSurvivors has run.
            SurvivorSettings settings;
            return bodyName != null && survivors.TryGetValue(bodyName, out settings) ? settings : null;
        }

        // Survivor definitions are made while the content pack loads and the mod
        // plugins around it, so the settings are built once the catalog is complete
        static void BindSurvivors()
        {
            try
            {
                // Labels are compared without regard to case, so "Commando" and "commando" count
                // as the same label.
                HashSet<string> used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Seeds the set with the labels of survivors bound on an earlier run, so new
                // labels never collide with them.
                foreach (SurvivorSettings known in survivors.Values) used.Add(known.Label);

                foreach (SurvivorDef survivor in SurvivorCatalog.allSurvivorDefs)
                {
                    GameObject body = survivor ? survivor.bodyPrefab : null;
                    // Skips survivors without a body prefab and bodies that already have settings,
                    // so a repeat run only adds survivors that are new.
                    if (!body || survivors.ContainsKey(body.name)) continue;

                    string label = Label(survivor, body.name);
                    // A clash gets the body name appended: a second survivor labelled "Commando"
                    // with body "CommandoBody" becomes "Commando CommandoBody".
                    if (!used.Add(label)) label = label + " " + body.name;
                    used.Add(label);

                    float lowering;
                    // TryGetValue leaves lowering at 0 for bodies that are not in the table, so
                    // only RailgunnerBody starts at 20 degrees.
                    defaultLowering.TryGetValue(body.name, out lowering);

                    SurvivorSettings settings = new SurvivorSettings
                    {
                        BodyName = body.name,
                        Label = label,
                    };

                    // Keys are built from the label and not from the body name, so a label that
                    // changes also changes the key the value is stored under.
                    settings.WeaponLowering = config.Bind(SurvivorSection, label + " Weapon Lowering", lowering,
                        new ConfigDescription("Turns " + label + "'s arms and the weapon in them down around the shoulders, " +
                                              "in degrees, so the weapon takes less of the screen. Can be changed while playing",
                                              new AcceptableValueRange<float>(0f, 45f)));
                    settings.CameraHeight = config.Bind(SurvivorSection, label + " Camera Height", 0f,
                        new ConfigDescription("Raises the camera above " + label + "'s eyes, in centimeters, so the weapon " +
                                              "sits lower on the screen. Can be changed while playing",
                                              new AcceptableValueRange<float>(-20f, 40f)));
                    // An empty string means the head is looked up automatically; this entry has no
                    // value range.
                    settings.HeadPath = config.Bind(SurvivorSection, label + " Head Path", "",
                        "Advanced, for survivors whose head is not found: path inside the model to the object to look out of. Empty = found automatically");

                    ModSettingsManager.AddOption(new SliderOption(settings.WeaponLowering, new SliderConfig { min = 0f, max = 45f, FormatString = "{0:0}" }));
                    ModSettingsManager.AddOption(new SliderOption(settings.CameraHeight, new SliderConfig { min = -20f, max = 40f, FormatString = "{0:0}" }));
                    ModSettingsManager.AddOption(new StringInputFieldOption(settings.HeadPath));

                    // Stored under the body name, which is the key ForSurvivor uses.
                    survivors[body.name] = settings;
                }

                // Old survivor entries that no survivor claims anymore
                Forget(definition => definition.Section == SurvivorSection || definition.Section == "Survivors Config");
            }
            catch (Exception ex)
            {
                // An exception stops the loop. Survivors already added keep their settings, the
                // rest get none, and Forget is not reached.
                Plugin.Log.LogError("Survivor settings could not be set up: " + ex);
            }
        }

        // ------------------------------------------------------------------
        // The name of a survivor as it appears on the selection screen

        static string Label(SurvivorDef survivor, string bodyName)
        {
            string name = null;

            try
            {
                // Any failure while translating is swallowed, and the body name fallback below is
                // used.
                string token = survivor.displayNameToken;
                if (!String.IsNullOrEmpty(token))
                {
                    // English is always part of the game, and rich text tags are in
                    // some of its names
                    string translated = Language.GetString(token, "en");
                    // A result equal to the token means there was no translation. Tags are
                    // removed, so "<b>Bandit</b>" becomes "Bandit".
                    if (!String.IsNullOrEmpty(translated) && translated != token)
                        name = Regex.Replace(translated, "<[^>]*>", "");
                }
            }
            catch (Exception) { }

            if (String.IsNullOrEmpty(name))
            {
                // Fallback: "RailgunnerBody" becomes "Railgunner"; a name without the suffix is
                // kept whole.
                name = bodyName.EndsWith("Body", StringComparison.Ordinal)
                    ? bodyName.Substring(0, bodyName.Length - 4) : bodyName;
            }

            // These characters would break the line this becomes in the file
            StringBuilder clean = new StringBuilder(name.Length);
            foreach (char character in name)
            {
                // Drops =, newline, tab, backslash, double and single quotes, and square brackets.
                if ("=\n\t\\\"'[]".IndexOf(character) < 0) clean.Append(character);
            }

            string label = clean.ToString().Trim();
            // If cleaning leaves nothing, the full body name is returned unchanged.
            return label.Length > 0 ? label : bodyName;
        }

        // ------------------------------------------------------------------
        // Config file

        // Binds a setting and, when the file has no value for it yet, takes over
        // the value it had under its old key in the General section
        static ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description,
                                      AcceptableValueBase range = null, string oldGeneralKey = null)
        {
            ConfigDefinition definition = new ConfigDefinition(section, key);

            // Checked before config.Bind, so it reflects only whether the file held this exact
            // section and key before this entry was created.
            bool existed = unclaimed != null && unclaimed.ContainsKey(definition);
            ConfigEntry<T> setting = config.Bind(definition, defaultValue,
                new ConfigDescription(description, range));

            // Nothing is carried over when the key was already in the file, or when the unclaimed
            // entries could not be read.
            if (!existed && unclaimed != null)
            {
                // Without oldGeneralKey, the same key is looked for in General, which covers
                // settings that moved to another section under their old name.
                ConfigDefinition previous = new ConfigDefinition(GeneralSection, oldGeneralKey ?? key);
                string saved;
                // For General entries without an old key, previous equals definition and is
                // skipped, because the file already supplied that value.
                if (!previous.Equals(definition) && unclaimed.TryGetValue(previous, out saved))
                {
                    // A saved text that cannot be set as the entry's value is ignored, and the
                    // entry keeps its current value.
                    try { setting.SetSerializedValue(saved); }
                    catch (Exception) { }
                }
            }

            return setting;
        }

        // Settings that are in the file but have no settings of their own this
        // version
        static Dictionary<ConfigDefinition, string> ReadUnclaimed(ConfigFile file)
        {
            // Looks for the OrphanedEntries property among both public and non-public properties;
            // any failure gives null.
            try
            {
                PropertyInfo property = typeof(ConfigFile).GetProperty("OrphanedEntries",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // Null also results when the property is missing or is not a
                // Dictionary<ConfigDefinition, string>.
                return property != null ? property.GetValue(file, null) as Dictionary<ConfigDefinition, string> : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Removes every unclaimed entry the predicate matches and saves the file.
        /// </summary>
        static void Forget(Predicate<ConfigDefinition> match)
        {
            // If the unclaimed entries could not be read, nothing is removed and the file is not
            // saved.
            if (unclaimed == null) return;

            // Matches are gathered first, because removing keys while enumerating the dictionary
            // would throw.
            List<ConfigDefinition> found = new List<ConfigDefinition>();
            foreach (ConfigDefinition definition in unclaimed.Keys)
            {
                if (match(definition)) found.Add(definition);
            }

            // The file is saved only when something was actually removed.
            if (found.Count == 0) return;
            foreach (ConfigDefinition definition in found) unclaimed.Remove(definition);
            config.Save();
        }
    }
}
