// Working replacement for the settings-menu mod (RiskOfOptions): the mod's description, icon and
// options in the order added; each option reads and writes its config entry.
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using UnityEngine;

namespace RiskOfOptions
{
    public static class ModSettingsManager
    {
        public static string Description { get; private set; }
        public static Sprite Icon { get; private set; }
        public static List<BaseOption> Options { get; } = new List<BaseOption>();

        public static void SetModDescription(string description) => Description = description;
        public static void SetModIcon(Sprite icon) => Icon = icon;
        public static void AddOption(BaseOption option) => Options.Add(option);
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public class SliderConfig
    {
        public float min = 0f;
        public float max = 100f;
        public string FormatString = "{0:0}";
    }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        protected BaseOption(ConfigEntryBase entry) { Entry = entry; }

        public ConfigEntryBase Entry { get; }
        public string Name => Entry.Definition.Key;
        public string Category => Entry.Definition.Section;

        /// <summary>The value as the menu shows it.</summary>
        public virtual string Shown => Entry.GetSerializedValue();

        /// <summary>What the player enters; throws on what the option does not take.</summary>
        public virtual void Change(string text) => Entry.SetSerializedValue(text);
    }

    public class KeyBindOption : BaseOption
    {
        public KeyBindOption(ConfigEntry<KeyboardShortcut> entry) : base(entry) { }
    }

    public class CheckBoxOption : BaseOption
    {
        public CheckBoxOption(ConfigEntry<bool> entry) : base(entry) { }
    }

    public class ChoiceOption : BaseOption
    {
        public ChoiceOption(ConfigEntryBase entry) : base(entry) { }
    }

    public class StringInputFieldOption : BaseOption
    {
        public StringInputFieldOption(ConfigEntry<string> entry) : base(entry) { }
    }

    public class SliderOption : BaseOption
    {
        private readonly SliderConfig config;

        public SliderOption(ConfigEntry<float> entry, SliderConfig config) : base(entry) { this.config = config ?? new SliderConfig(); }

        public override string Shown => string.Format(CultureInfo.InvariantCulture, config.FormatString, (float)Entry.BoxedValue);

        /// <summary>The slider does not go past its ends.</summary>
        public override void Change(string text) =>
            Entry.BoxedValue = Mathf.Clamp(float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture), config.min, config.max);
    }
}
