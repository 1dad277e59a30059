/*
 * Small shared helpers. They create a component on a new object that can survive scene loads, read
 * keyboard state through the Input System, and list this assembly's types even when some fail to
 * load. In debug builds only, they also write a Markdown table describing every config entry next
 * to the config file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Alnolin
{
    internal static class KUtility
    {
        /// <summary>
        /// With ddol true, the object persists across scene loads and is hidden from the hierarchy
        /// and not saved with scenes. With false, it belongs to the current scene.
        /// </summary>
        internal static T InstantiateComponent<T>(string name, bool ddol = true) where T : Component
        {
            GameObject gameObject = new GameObject(name);
            if (ddol)
            {
                UnityEngine.Object.DontDestroyOnLoad(gameObject);
                gameObject.hideFlags = HideFlags.HideAndDontSave;
            }
            return gameObject.AddComponent<T>();
        }

        /// <summary>
        /// Requires a keyboard device to be present, since Keyboard.current is indexed directly.
        /// </summary>
        internal static bool GetKey(Key key) => Keyboard.current[key].isPressed;
        internal static bool GetKeyDown(Key key) => Keyboard.current[key].wasPressedThisFrame;
        internal static bool GetKeyUp(Key key) => Keyboard.current[key].wasReleasedThisFrame;

        internal static IEnumerable<Type> GetAssemblyTypes()
        {
            try
            {
                return Assembly.GetExecutingAssembly().GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }

        /// <summary>
        /// Calls to this method are removed unless the caller's build defines the DEBUG symbol.
        /// </summary>
        [Conditional("DEBUG")]
        internal static void GenerateConfigTable(ConfigFile Config)
        {
            StringBuilder builder = new StringBuilder();

            // Header
            builder.AppendLine("<details><summary>Available Config Variables</summary>");
            builder.AppendLine();
            builder.AppendLine("| Settings | Value Type | Default Value | Description | Acceptable Values |");
            builder.AppendLine("|-|-|-|-|-|");

            // Body
            foreach (var group in Config.GroupBy(v => v.Key.Section))
            {
                builder.AppendLine($"| **{group.Key}** | - | - | - | - |");
                foreach (var kvp in group)
                {
                    ConfigDefinition propertyDef = kvp.Key;
                    ConfigEntryBase propertyValue = kvp.Value;

                    builder.Append("| `");
                    builder.Append(propertyDef.Key);
                    builder.Append("` | `");
                    // Enum settings show their type as Enum, and their member names are listed in
                    // the last column.
                    builder.Append(propertyValue.SettingType.IsEnum ? "Enum" : propertyValue.SettingType.Name);
                    builder.Append("` | ");
                    string defaultValue = propertyValue.DefaultValue.ToString();
                    // An empty default is shown as a dash.
                    if (string.IsNullOrEmpty(defaultValue))
                    {
                        builder.Append('-');
                    }
                    else
                    {
                        builder.Append('`');
                        builder.Append(defaultValue);
                        builder.Append('`');
                    }
                    builder.Append(" | ");
                    // Line breaks in a description become HTML break tags, so each entry stays on
                    // one table row.
                    builder.Append(Regex.Replace(propertyValue.Description.Description, @"\r\n?|\n", "<br>"));
                    builder.Append(" |");
                    if (propertyValue.SettingType.IsEnum)
                    {
                        foreach (string value in Enum.GetNames(propertyValue.SettingType))
                        {
                            builder.Append(" `" + value + "`");
                        }
                    }
                    else if (propertyValue.Description.AcceptableValues != null)
                    {
                        if (propertyValue.Description.AcceptableValues is AcceptableValueList<string> strv)
                        {
                            foreach (string value in strv.AcceptableValues)
                            {
                                builder.Append(" `" + value + "`");
                            }
                        }
                    }
                    else
                    {
                        builder.Append(" -");
                    }
                    builder.AppendLine(" |");
                }
            }

            // End
            builder.AppendLine();
            builder.AppendLine("</details>");
            
            // The file is written beside the config file; for example, a path ending in plugin.cfg
            // produces plugin.cfg.md. Trailing slashes are trimmed first.
            File.WriteAllText(Config.ConfigFilePath.TrimEnd('\\', '/') + ".md", builder.ToString());
        }
    }
}
