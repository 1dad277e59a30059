/*
 * Lets a plugin declare soft dependencies whose handler types are initialized only when the
 * dependency is actually loaded, and wraps the LethalConfig menu API. Init scans the plugin's
 * attributes, and for each dependency found among the loaded plugins it calls the handler's
 * non-public static Initialize; for LethalConfigUtils that sets Enabled. Each public Add method
 * checks Enabled before calling its private counterpart, and only those private counterparts
 * reference LethalConfig types. Init must therefore run before any Register or Add call, or those
 * calls do nothing.
 */
using BepInEx;
using BepInEx.Bootstrap;
using System;
using System.Reflection;
using UnityEngine;

namespace Alnolin
{
    internal class CompatibleDependencyAttribute : BepInDependency
    {
        public Type Handler;

        /// <summary>
        /// Declared as a soft dependency, so BepInEx still loads the plugin when this dependency is
        /// absent; the handler is simply never initialized.
        /// </summary>
        public CompatibleDependencyAttribute(string guid, Type handlerType) : base(guid, DependencyFlags.SoftDependency)
        {
            Handler = handlerType;
        }

        public static void Init(BaseUnityPlugin source)
        {
            // Attributes are read from the plugin's runtime type, so they must be placed on that
            // concrete class.
            foreach (CompatibleDependencyAttribute atr in source.GetType().GetCustomAttributes<CompatibleDependencyAttribute>())
            {
                if (Chainloader.PluginInfos.ContainsKey(atr.DependencyGUID))
                {
                    // Initialize must be static and non-public. If the handler has no such method,
                    // GetMethod returns null and the call is skipped without error.
                    atr.Handler.GetMethod("Initialize", BindingFlags.Static | BindingFlags.NonPublic)?.Invoke(null, null);
                    atr.Handler = null;
                }
            }
        }
    }
    internal static class LethalConfigUtils
    {
        internal const string GUID = "ainavt.lc.lethalconfig";
        /// <summary>
        /// Stays false until Initialize runs through Init. While it is false, every Add method
        /// returns without touching LethalConfig.
        /// </summary>
        internal static bool Enabled;

        private static void Initialize()
        {
            Enabled = true;
            Debug.Log("Compatibility initialized for Lethal Config.");
        }

        #region Extensions
        /// <summary>
        /// Each Register overload returns the same entry so it can be chained onto the config
        /// binding. This overload shows an int slider bounded by min and max.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<int> Register(this BepInEx.Configuration.ConfigEntry<int> entry, int min, int max, bool requireRestart = false)
        {
            LethalConfigUtils.AddSlider(entry, min, max, requireRestart);
            return entry;
        }
        public static BepInEx.Configuration.ConfigEntry<int> Register(this BepInEx.Configuration.ConfigEntry<int> entry, bool requireRestart = false)
        {
            LethalConfigUtils.AddInt(entry, requireRestart);
            return entry;
        }
        public static BepInEx.Configuration.ConfigEntry<bool> Register(this BepInEx.Configuration.ConfigEntry<bool> entry, bool requireRestart = false)
        {
            LethalConfigUtils.AddToggle(entry, requireRestart);
            return entry;
        }
        public static BepInEx.Configuration.ConfigEntry<string> Register(this BepInEx.Configuration.ConfigEntry<string> entry, bool requireRestart = false)
        {
            LethalConfigUtils.AddTextInput(entry, requireRestart);
            return entry;
        }
        #endregion

        public static void AddSlider(BepInEx.Configuration.ConfigEntry<int> entry, int min, int max, bool requireRestart = false)
        {
            if (LethalConfigUtils.Enabled)
            {
                LethalConfigUtils.AddSliderInternal(entry, min, max, requireRestart);
            }
        }
        public static void AddInt(BepInEx.Configuration.ConfigEntry<int> entry, bool requireRestart = false)
        {
            if (LethalConfigUtils.Enabled)
            {
                LethalConfigUtils.AddIntInternal(entry, requireRestart);
            }
        }
        public static void AddToggle(BepInEx.Configuration.ConfigEntry<bool> entry, bool requireRestart = false)
        {
            if (LethalConfigUtils.Enabled)
            {
                LethalConfigUtils.AddToggleInternal(entry, requireRestart);
            }
        }
        public static void AddTextInput(BepInEx.Configuration.ConfigEntry<string> entry, bool requireRestart = false)
        {
            if (LethalConfigUtils.Enabled)
            {
                LethalConfigUtils.AddTextInputInternal(entry, requireRestart);
            }
        }
        /// <summary>
        /// A button has no config entry behind it; section, name and description only place and
        /// label the item in the menu.
        /// </summary>
        public static void AddButton(Action buttonAction, string section, string name, string description, string buttonText)
        {
            if (LethalConfigUtils.Enabled)
            {
                LethalConfigUtils.AddButtonInternal(buttonAction, section, name, description, buttonText);
            }
        }

        private static void AddSliderInternal(BepInEx.Configuration.ConfigEntry<int> entry, int min, int max, bool requireRestart = false)
        {
            LethalConfig.LethalConfigManager.AddConfigItem(new LethalConfig.ConfigItems.IntSliderConfigItem(
                entry, new LethalConfig.ConfigItems.Options.IntSliderOptions
                {
                    RequiresRestart = requireRestart,
                    Min = min,
                    Max = max
                })
            );
        }
        private static void AddIntInternal(BepInEx.Configuration.ConfigEntry<int> entry, bool requireRestart = false)
        {
            LethalConfig.LethalConfigManager.AddConfigItem(new LethalConfig.ConfigItems.IntInputFieldConfigItem(
                entry, requireRestart)
            );
        }
        private static void AddToggleInternal(BepInEx.Configuration.ConfigEntry<bool> entry, bool requireRestart = false)
        {
            LethalConfig.LethalConfigManager.AddConfigItem(new LethalConfig.ConfigItems.BoolCheckBoxConfigItem(
                entry, requireRestart)
            );
        }
        private static void AddTextInputInternal(BepInEx.Configuration.ConfigEntry<string> entry, bool requireRestart = false)
        {
            LethalConfig.LethalConfigManager.AddConfigItem(new LethalConfig.ConfigItems.TextInputFieldConfigItem(
                entry, requireRestart)
            );
        }
        private static void AddButtonInternal(Action buttonAction, string section, string name, string description, string buttonText)
        {
            // The handler wraps buttonAction in a null-conditional call, so a null action gives a
            // button that does nothing instead of throwing when clicked.
            LethalConfig.LethalConfigManager.AddConfigItem(new LethalConfig.ConfigItems.GenericButtonConfigItem(
                section, name, description, buttonText,
                new LethalConfig.ConfigItems.Options.GenericButtonOptions.GenericButtonHandler(
                    () => { buttonAction?.Invoke(); })
                )
            );
        }
    }
}
