// Stand-in for the LethalConfig mod (not served by any registry here): its plug-in, the manager
// that keeps the config items, and the item types. A player moving an item in the menu sets its
// entry's value, which ApplyValue does here.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using LethalConfig.ConfigItems;

namespace LethalConfig
{
    [BepInPlugin("ainavt.lc.lethalconfig", "LethalConfig", "1.4.0")]
    public class LethalConfigPlugin : BaseUnityPlugin { }

    public static class LethalConfigManager
    {
        public static List<BaseConfigItem> Items { get; } = new List<BaseConfigItem>();

        public static void AddConfigItem(BaseConfigItem configItem) => Items.Add(configItem);
    }
}

namespace LethalConfig.ConfigItems
{
    public abstract class BaseConfigItem { }

    public abstract class BaseValueConfigItem<T> : BaseConfigItem
    {
        public ConfigEntry<T> Entry { get; }

        protected BaseValueConfigItem(ConfigEntry<T> entry, bool requiresRestart)
        {
            Entry = entry;
        }

        /// <summary>What the menu does when the player changes the item.</summary>
        public virtual void ApplyValue(T value) => Entry.Value = value;
    }

    public class IntSliderConfigItem : BaseValueConfigItem<int>
    {
        public Options.IntSliderOptions Options { get; }

        public IntSliderConfigItem(ConfigEntry<int> entry, Options.IntSliderOptions options) : base(entry, options.RequiresRestart)
        {
            Options = options;
        }

        public override void ApplyValue(int value) =>
            base.ApplyValue(value < Options.Min ? Options.Min : value > Options.Max ? Options.Max : value);
    }

    public class IntInputFieldConfigItem : BaseValueConfigItem<int>
    {
        public IntInputFieldConfigItem(ConfigEntry<int> entry, bool requiresRestart) : base(entry, requiresRestart) { }
    }

    public class BoolCheckBoxConfigItem : BaseValueConfigItem<bool>
    {
        public BoolCheckBoxConfigItem(ConfigEntry<bool> entry, bool requiresRestart) : base(entry, requiresRestart) { }
    }

    public class TextInputFieldConfigItem : BaseValueConfigItem<string>
    {
        public TextInputFieldConfigItem(ConfigEntry<string> entry, bool requiresRestart) : base(entry, requiresRestart) { }
    }

    public class GenericButtonConfigItem : BaseConfigItem
    {
        /// <summary>
        /// Every argument is dropped, so the handler never runs; in LethalConfig a click on the
        /// button calls it.
        /// </summary>
        public GenericButtonConfigItem(string section, string name, string description, string buttonText, Options.GenericButtonOptions.GenericButtonHandler handler) { }
    }
}

namespace LethalConfig.ConfigItems.Options
{
    public class IntSliderOptions
    {
        public bool RequiresRestart { get; set; }
        public int Min { get; set; }
        public int Max { get; set; }
    }

    public class GenericButtonOptions
    {
        public delegate void GenericButtonHandler();
    }
}
