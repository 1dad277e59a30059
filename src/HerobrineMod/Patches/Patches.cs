/*
 * Harmony postfixes hook into game startup. After GameNetworkManager.Start the manager is handed
 * to Plugin.ProcessMinecraftUsernames. PlayerControllerB objects get a MinecraftPlayerNetworking
 * component in Awake, and Connect is called on it once the client connects to the player object.
 * StartOfRound.Awake resets the haunt id, adds HerobrineNetworking and the ragdoll prefab, and
 * registers enemies and scrap twice: at once, and again a few frames later. RegisterSpawnables
 * checks before each add, so the second pass adds nothing that is already there.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using LethalConfig;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;
using UnityEngine;

namespace Alnolin.HerobrineMod.Patches
{
    [HarmonyPatch]
    static class GeneralGamePatches
    {
        /// <summary>
        /// Runs after GameNetworkManager.Start and hands the manager instance to
        /// Plugin.ProcessMinecraftUsernames.
        /// </summary>
        [HarmonyPatch(typeof(GameNetworkManager), "Start"), HarmonyPostfix]
        static void StartPatch(GameNetworkManager __instance) => Plugin.ProcessMinecraftUsernames(__instance);
    }

    /// <summary>
    /// Harmony patch for PlayerControllerB.Awake().
    /// Ensures all players have a MinecraftPlayerNetworking component.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB))]
    static class PlayerControllerPatch
    {
        /// <summary>
        /// HarmonyWrapSafe makes Harmony catch exceptions thrown by this postfix, so they do not
        /// escape into Awake.
        /// </summary>
        [HarmonyPatch("Awake"), HarmonyPostfix, HarmonyWrapSafe]
        static void AwakePatch(PlayerControllerB __instance)
        {
            if (!__instance.gameObject.GetComponent<Networking.MinecraftPlayerNetworking>())
                __instance.gameObject.AddComponent<Networking.MinecraftPlayerNetworking>();
        }

        /// <summary>
        /// The component is added here if Awake did not add it, so the Connect call below always
        /// finds one.
        /// </summary>
        [HarmonyPatch("ConnectClientToPlayerObject"), HarmonyPostfix, HarmonyWrapSafe]
        static void ConnectClientToPlayerObjectPatch(PlayerControllerB __instance)
        {
            if (!__instance.gameObject.GetComponent<Networking.MinecraftPlayerNetworking>())
                __instance.gameObject.AddComponent<Networking.MinecraftPlayerNetworking>();
            __instance.gameObject.GetComponent<Networking.MinecraftPlayerNetworking>().Connect();
        }
    }

    /// <summary>
    /// Harmony patch for StartOfRound.Awake().
    /// Registers spawnable items/enemies and ensures HerobrineNetworking is present.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound))]
    static class StartOfRoundPatch
    {
        /// <summary>
        /// Each row pairs a level asset-name suffix in column 0 with a planet-name suffix in column
        /// 1, and both must match.
        /// </summary>
        private static readonly string[,] PossibleMinecraftMoons = new string[,]
        {
            { "Taiga", "Taiga" },                           // Taiga
            { "The End", "The End" },                      // The End
            { "Minecraft Village", "Minecraft Village" }   // Minecraft Village
        };

        /// <summary>
        /// Unity's bool check on each link skips missing or destroyed objects before the prefab
        /// name is read.
        /// </summary>
        private static bool DressGirlMatch(SpawnableEnemyWithRarity e) => e.enemyType && e.enemyType.enemyPrefab && e.enemyType.enemyPrefab.name == "DressGirl";

        /// <summary>
        /// Example: asset "MyTaiga" with planet "Taiga" matches row 0 case-insensitively and
        /// returns true.
        /// </summary>
        private static bool IsPossibleMCMoon(string assetName, string planetName)
        {
            for (int i = 0; i < PossibleMinecraftMoons.GetLength(0); i++)
                if (assetName.EndsWith(PossibleMinecraftMoons[i, 0], StringComparison.OrdinalIgnoreCase) && planetName.EndsWith(PossibleMinecraftMoons[i, 1], StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        internal static void RegisterSpawnables(StartOfRound __instance)
        {
            foreach (var level in __instance.levels)
            {
                // Safe levels skip the enemy and scrap steps, including the allItemsList check at
                // the end of the loop body.
                if (level.riskLevel == "Safe") continue;

                bool isPossibleMCMoon = level.name.Contains("minecraft", StringComparison.OrdinalIgnoreCase) ||
                    level.PlanetName.Contains("minecraft", StringComparison.OrdinalIgnoreCase) ||
                    level.sceneName.Contains("minecraft", StringComparison.OrdinalIgnoreCase) ||
                    IsPossibleMCMoon(level.name, level.PlanetName);

                // Matching on Plugin.EnemyDef keeps repeated calls from adding the enemy twice to
                // one level.
                if (!level.Enemies.Any(e => e.enemyType == Plugin.EnemyDef))
                {
                    var dressgirl = level.Enemies.Find(DressGirlMatch);
                    // An unlisted riskLevel falls back to the "Other" entry, so that key must
                    // exist or the indexer throws.
                    var rarityConf = Plugin.RiskToRarity.ContainsKey(level.riskLevel) ? Plugin.RiskToRarity[level.riskLevel] : Plugin.RiskToRarity["Other"];
                    if (isPossibleMCMoon)
                    {
                        Log.Info("[!] Detected possible Minecraft moon: " + level.PlanetName);
                        // RiskMult caches one multiplied entry per base entry. The assignment
                        // stores the new entry and also yields it.
                        var newRarity = Plugin.RiskMult.ContainsKey(rarityConf) ?
                            Plugin.RiskMult[rarityConf] : Plugin.RiskMult[rarityConf] = DynamicEnemyWithRarity.From(rarityConf.ConfigEntry, Plugin.EnemyDef, Plugin.MinecraftMoonMult);
                        rarityConf = newRarity;
                    }
                    level.Enemies.Add(rarityConf);
                    // When the ReplaceDressGirl option is on, the dress girl's enemyType gets
                    // Herobrine's prefab. The inequality check skips a swap that is already done.
                    if (Plugin.ReplaceDressGirl.Value && dressgirl != null && dressgirl.enemyType && dressgirl.enemyType.enemyPrefab != Plugin.EnemyDef.enemyPrefab)
                        dressgirl.enemyType.enemyPrefab = Plugin.EnemyDef.enemyPrefab;
                }
                // A null or empty scrap list gets no item, which also keeps Average from running
                // on an empty sequence.
                if (level.spawnableScrap != null && level.spawnableScrap.Count > 0)
                {
                    if (!level.spawnableScrap.Any(x => x.spawnableItem == Plugin.ItemDef))
                    {
                        // Null entries count as 0. Example: rarities 40, 60 and 20 average to 40,
                        // and 40 / 4 gives 10. A Minecraft moon doubles that twice, to 40.
                        int itemRarity = Mathf.RoundToInt((float)level.spawnableScrap.Select(s => s?.rarity ?? 0).Average()) / 4;
                        var newScrap = new SpawnableItemWithRarity(Plugin.ItemDef, itemRarity * (isPossibleMCMoon ? 4 : 1));
                        level.spawnableScrap.Add(newScrap);
                    }
                }

                if (!__instance.allItemsList.itemsList.Contains(Plugin.ItemDef))
                    __instance.allItemsList.itemsList.Add(Plugin.ItemDef);
            }
        }

        /// <summary>
        /// Example: started on frame 100 with numFrames 5, the loop yields until frame 106.
        /// </summary>
        private static IEnumerator DelayedPatch(int numFrames, StartOfRound __instance)
        {
            int targetFrames = Time.frameCount + numFrames + 1;
            while (Time.frameCount < targetFrames)
                yield return null;

            // Skips registration if the StartOfRound was destroyed during the wait.
            if (__instance)
            {
                Log.Info("Registering spawnables in instance 'delayed'.");
                RegisterSpawnables(__instance);
            }
        }

        [HarmonyPatch("Awake"), HarmonyPostfix, HarmonyWrapSafe]
        internal static void AwakePatch(ref StartOfRound __instance)
        {
            HerobrineAI.LastHauntedID = -1;
            if (!__instance.gameObject.GetComponent<Networking.HerobrineNetworking>())
            {
                __instance.gameObject.AddComponent<Networking.HerobrineNetworking>();
                Log.Info("Added Network Behaviour Component");
            }

            // The count read before Add is the new entry's index. For example, three existing
            // ragdolls give index 3.
            if (Plugin.RagdollPrefab && !__instance.playerRagdolls.Contains(Plugin.RagdollPrefab))
            {
                Plugin.RagdollIndex = __instance.playerRagdolls.Count;
                __instance.playerRagdolls.Add(Plugin.RagdollPrefab);
                Log.Info("Registering ragdoll...");
            }
            Log.Info("Registering spawnables in instance.");
            RegisterSpawnables(__instance);
            // The second pass five frames later catches levels or lists filled after Awake. The
            // presence checks stop it from duplicating entries.
            __instance.StartCoroutine(DelayedPatch(5, __instance));
        }

        [HarmonyPatch("ShipLeave"), HarmonyPostfix]
        internal static void ShipLeavePatch()
        {
            Log.Info("The ship is leaving.................");
            // Clears the static flag when the ship leaves, so the next round starts with it false.
            RedstoneTorchProp.wasSpawnedThisRound = false;
        }
    }
}
