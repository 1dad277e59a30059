/*
 * Collects prefabs that need network registration and adds them to Netcode's NetworkManager
 * through a Harmony postfix on the game's network manager Start. InitNetcode first invokes the
 * non-public methods in this assembly marked RuntimeInitializeOnLoadMethod, then applies that
 * patch once. ResourceUtils finds embedded resources by name suffix and returns them as a stream
 * or as text.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;

namespace Alnolin
{
    internal static class NetcodeUtils
    {
        /// <summary>
        /// Being a set, it keeps one entry for a prefab registered twice. Prefabs must be added
        /// before the network manager's Start runs, because only then is the set read.
        /// </summary>
        private static HashSet<GameObject> m_Prefabs = new HashSet<GameObject>();

        private static class Patch
        {
            internal static bool IsPatched = false;

            [HarmonyPatch(typeof(GameNetworkManager), "Start")]
            [HarmonyPostfix, HarmonyWrapSafe]
            private static void StartPatch()
            {
                foreach (GameObject prefab in m_Prefabs)
                {
                    if (!NetworkManager.Singleton.NetworkConfig.Prefabs.Contains(prefab))
                    {
                        NetworkManager.Singleton.AddNetworkPrefab(prefab);
                    }
                }
            }
        }

        internal static void InitNetcode(Harmony harmony)
        {
            foreach (System.Type type in KUtility.GetAssemblyTypes())
            {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
                {
                    try
                    {
                        if (method.GetCustomAttributes(typeof(RuntimeInitializeOnLoadMethodAttribute), false).Length > 0)
                        {
                            method.Invoke(null, null);
                        }
                    }
                    catch (FileNotFoundException) { }
                }
            }

            // IsPatched prevents the patch from being applied twice when InitNetcode is called
            // again. A null harmony skips patching, but the initializers still run.
            if (!Patch.IsPatched && harmony != null)
            {
                harmony.PatchAll(typeof(Patch));
                Patch.IsPatched = true;
            }
        }

        internal static void RegisterNetworkPrefab(GameObject prefab)
        {
            if (!m_Prefabs.Contains(prefab))
            {
                m_Prefabs.Add(prefab);
            }
        }

        internal static void RegisterNetworkPrefab(this EnemyType enemyType)
        {
            RegisterNetworkPrefab(enemyType.enemyPrefab);
        }

        internal static void RegisterNetworkPrefab(this Item item)
        {
            RegisterNetworkPrefab(item.spawnPrefab);
        }
    }

    internal static class ResourceUtils
    {
        internal static Stream Get(string name)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string[] names = assembly.GetManifestResourceNames();
            if (names.Length == 0)
            {
                throw new FileNotFoundException("Assembly does not contain any resource stream names.");
            }
            // The first resource whose full name ends with name is used. For example, the default
            // ".bundle" matches any resource with that ending, so the order from
            // GetManifestResourceNames decides among several.
            string resource = names.FirstOrDefault(n => n.EndsWith(name));
            if (string.IsNullOrEmpty(resource))
            {
                throw new FileNotFoundException($"Assembly does not contain a resource stream ending with '{name}'");
            }
            return assembly.GetManifestResourceStream(resource);
        }

        /// <summary>
        /// Reads the whole resource as text. The using declarations dispose the reader and the
        /// stream when the method returns.
        /// </summary>
        internal static string GetString(string name)
        {
            using Stream stream = Get(name);
            using StreamReader sr = new StreamReader(stream);
            return sr.ReadToEnd();
        }
    }
}
