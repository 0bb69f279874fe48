// Stand-in for the options-menu mod (RiskOfOptions): it keeps the mod's description and options in
// order; a player using an option changes that option's config entry.
using System.Collections.Generic;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;

namespace RiskOfOptions
{
    public static class ModSettingsManager
    {
        public static readonly List<BaseOption> options = new List<BaseOption>();

        public static string description;

        public static void SetModDescription(string newDescription)
        {
            description = newDescription;
        }

        /// <summary>
        /// The option is only appended to a list; the real mod also shows it in its in-game menu,
        /// while here only code changes the entry.
        /// </summary>
        public static void AddOption(BaseOption option)
        {
            options.Add(option);
        }
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public class SliderConfig
    {
        public float min, max;
    }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        protected BaseOption(ConfigEntryBase entry)
        {
            this.entry = entry;
        }

        public ConfigEntryBase entry { get; }
    }

    public class CheckBoxOption : BaseOption
    {
        public CheckBoxOption(ConfigEntry<bool> entry) : base(entry)
        {
        }
    }

    public class ChoiceOption : BaseOption
    {
        public ChoiceOption(ConfigEntryBase entry) : base(entry)
        {
        }
    }

    public class SliderOption : BaseOption
    {
        public SliderOption(ConfigEntry<float> entry, SliderConfig config) : base(entry)
        {
            this.config = config;
        }

        public SliderConfig config { get; }
    }
}
