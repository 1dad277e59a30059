/*
 * Entry point of the BepInEx plugin. Awake detects an optional navigation plugin, loads the enemy,
 * item and prefab assets from the bundle, and binds the config entries. It then builds the
 * weighted touch-effect list from the enemy AI's attributed methods, registers the network prefabs
 * and applies the Harmony patches. Assets must load before config binding, because the risk rarity
 * entries wrap EnemyDef and the torch value handler writes to ItemDef. Other classes read the
 * loaded assets and config entries through the static members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Alnolin.HerobrineMod;
using Alnolin.HerobrineMod.Skins;
using UnityEngine;

namespace Alnolin.HerobrineMod;

[BepInPlugin(pluginGUID, pluginName, pluginVersion)]
[BepInDependency(depGUID, BepInDependency.DependencyFlags.SoftDependency)]
[CompatibleDependency(LethalConfigUtils.GUID, typeof(LethalConfigUtils))]
public class Plugin : BaseUnityPlugin
{
    public const string pluginGUID = "Alnolin.HerobrineMod";
    public const string pluginName = "HerobrineMod";
    public const string pluginVersion = "1.3.12";

    const string depGUID = "dev.alnolin.NavMeshInCompany";

    /// <summary>
    /// A single Harmony instance, keyed by the plugin GUID, is shared by the netcode setup and
    /// PatchAll.
    /// </summary>
    public static readonly Harmony harmony = new(pluginGUID);

    internal static readonly Assets assets = new(".bundle");

    public static int RagdollIndex { get; internal set; } = 0;

    public static ConfigEntry<int> TorchMinValue;
    public static ConfigEntry<int> TorchMaxValue;

    public static ConfigEntry<bool> ReplaceDressGirl;
    public static ConfigEntry<int> MinecraftMoonMult;
    public static ConfigEntry<int> UseMCSkinChance;
    public static ConfigEntry<bool> RagdollSkinTexture;
    public static ConfigEntry<bool> ReceiveSkinTextures;
    public static ConfigEntry<string> MinecraftUsernameOverride;

    /// <summary>
    /// Default rarity and description for each risk level. InitConfig reads it once and then clears
    /// it and sets it to null, so it cannot be used afterwards.
    /// </summary>
    private static Dictionary<string, Tuple<int, string>> RiskDefaults = new Dictionary<string, Tuple<int, string>>()
    {
        { "D", new(2, "Spawn rarity for moons with a Risk Level of 'D'") },
        { "C", new(3, "Spawn rarity for moons with a Risk Level of 'C'") },
        { "B", new(3, "Spawn rarity for moons with a Risk Level of 'B'") },
        { "A", new(8, "Spawn rarity for moons with a Risk Level of 'A'") },
        { "S", new(15, "Spawn rarity for moons with a Risk Level of 'S'") },
        { "S+", new(30, "Spawn rarity for moons with a Risk Level of 'S+'") },
        { "SSS", new(40, "Spawn rarity for modded moons with a Risk Level of 'SSS'.") },
        { "Other", new(15, "Spawn rarity for moons with an unkown Risk Level or any other Risk Level.") },
    };

    internal static readonly Dictionary<DynamicEnemyWithRarity, DynamicEnemyWithRarity> RiskMult = new();
    /// <summary>
    /// Maps each risk level key, including "Other", to a rarity entry built from that level's
    /// config value and EnemyDef.
    /// </summary>
    internal static readonly Dictionary<string, DynamicEnemyWithRarity> RiskToRarity = new();

    /// <summary>
    /// Null when no override is set; otherwise the distinct names from the comma-separated
    /// override.
    /// </summary>
    public static string[] MinecraftUsernames;

    public static bool HasCompanyNav { get; private set; }

    public static EnemyType EnemyDef { get; private set; }
    public static Item ItemDef {  get; private set; }
    public static GameObject FortressPrefab { get; private set; }
    public static GameObject RagdollPrefab { get; private set; }
    public static GameObject DevFollowerPrefab { get; private set; }
    public static EffectsManager EffectPrefabs { get; private set; }

    private void InitAssets()
    {
        EnemyDef = assets.LoadByName<EnemyType>("Herobrine.asset");
        ItemDef = assets.LoadByName<Item>("RedstoneTorch.asset");
        RagdollPrefab = assets.LoadByName<GameObject>("MCRagdollPrefab.prefab");
        FortressPrefab = assets.LoadByName<GameObject>("NetherFortress.prefab");
        DevFollowerPrefab = assets.LoadByName<GameObject>("DevFollower.prefab");
        EffectPrefabs = assets.LoadByName<EffectsManager>("EffectPrefabs.asset");
    }
    private void InitConfig()
    {
        ReplaceDressGirl = Config.Bind("Configuration", "Replace Ghost Girl", false,
            "By default Herobrine is it's own entity can spawn separated from the Ghost Girl entity so both of them can exist in the game." +
            "\nSet this value to 'true' if you want the Ghost Girl to be removed from the game."
            );
        TorchMinValue = Config.Bind("Configuration", "Redstone Torch Value Min", 50).Register();
        TorchMaxValue = Config.Bind("Configuration", "Redstone Torch Value Max", 100).Register();
        // Both bounds share one handler, so changing either one rewrites the item's value range at
        // once.
        TorchMinValue.SettingChanged += TorchValue_SettingChanged;
        TorchMaxValue.SettingChanged += TorchValue_SettingChanged;

        MinecraftMoonMult = Config.Bind("Configuration", "Minecraft Moon Multiplier", 5, "Attempts to multiply the spawn rate for this entity on Minecraft moons.").Register();
        // AcceptableValueRange restricts the value to 0–100, which is read as a percentage.
        UseMCSkinChance = Config.Bind("Minecraft Skin", "Use Player Skin Chance", 25, new ConfigDescription(
            "This entity will try to find your minecraft skin using your display name in game." +
            "\nThis value controls the chance for this to happen.",
            new AcceptableValueRange<int>(0, 100))).Register(0, 100);
        RagdollSkinTexture = Config.Bind("Minecraft Skin", "Ragdoll Skin Texture", true,
            "If enabled, your Minecraft skin texture will be applied to your ragdoll on death by Herobrine.").Register();
        ReceiveSkinTextures = Config.Bind("Minecraft Skin", "Receive Skin Textures", true,
            "If enabled, player death ragdolls will receive the user's preferred minecraft skin texture. Disable this if you don't trust the players you're playing with.").Register();
        MinecraftUsernameOverride = Config.Bind("Minecraft Skin", "Minecraft Username Override", string.Empty,
            "Overrides the Minecraft username used to find and download your minecraft skin. Use this if your Steam username doesn't match your Minecraft username.").Register();
        // Changing the override starts a new skin fetch right away.
        MinecraftUsernameOverride.SettingChanged += (s, e) => ProcessMinecraftUsernames();

        foreach (var key in RiskDefaults.Keys.ToArray())
        {
            var defaults = RiskDefaults[key];
            // Each key becomes an entry named "Risk Level D", "Risk Level S+" and so on,
            // defaulting to the rarity in the table; for example, A defaults to 8.
            var config = Config.Bind("Spawn Rarity Per Risk Level", $"Risk Level {key}", defaults.Item1, defaults.Item2).Register();

            RiskToRarity[key] = DynamicEnemyWithRarity.From(config, EnemyDef);
        }

        RiskDefaults.Clear();
        RiskDefaults = null;

        ((Dictionary<ConfigDefinition, string>)Config.GetType().GetProperty("OrphanedEntries", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Config, null as object[]))
            .Clear();
        // Clearing BepInEx's private OrphanedEntries before saving removes entries that no longer
        // match a bound setting from the file.
        Config.Save();
    }
    private static void TorchValue_SettingChanged(object sender, EventArgs e)
    {
        // The config values act as floors here, not as upper limits: a configured minimum of 5
        // becomes 15, and a maximum of 10 becomes 20.
        ItemDef.minValue = Mathf.Max(TorchMinValue.Value, 15);
        ItemDef.maxValue = Mathf.Max(TorchMaxValue.Value, 20);
    }
    /// <summary>
    /// Uses the given network manager, or GameNetworkManager.Instance when none is passed. If
    /// neither exists, nothing runs.
    /// </summary>
    internal static void ProcessMinecraftUsernames(GameNetworkManager instance = null)
    {
        if (instance == null)
            instance = GameNetworkManager.Instance;

        if (instance)
        {
            // Empty entries are dropped and duplicates are compared without case, keeping the
            // first: "a,B,,b" becomes ["a", "B"]. Spaces are not trimmed.
            if (!string.IsNullOrWhiteSpace(MinecraftUsernameOverride.Value))
                MinecraftUsernames = MinecraftUsernameOverride.Value.Split(',', StringSplitOptions.RemoveEmptyEntries).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            else MinecraftUsernames = null;

            // The fetch runs as a coroutine hosted on the network manager. A null list is passed
            // when no override is set.
            instance.StartCoroutine(MCSkinAPI.FetchSkins(MinecraftUsernames));
        }
    }

    void Awake()
    {
        // The navigation plugin is a soft dependency, so its presence is only recorded here.
        HasCompanyNav = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(depGUID);
        CompatibleDependencyAttribute.Init(this);

        Log.Source = Logger;
        Log.Info("Contains Company Navigation: " + HasCompanyNav.ToString());

        InitAssets();
        InitConfig();

        // Collects the HerobrineAI methods marked with WeightedMethodAttribute into the list used
        // for touch effects.
        OnTouchEffect = WeightedMethodAttribute.Initialize(typeof(HerobrineAI));

        NetcodeUtils.InitNetcode(harmony);

        NetcodeUtils.RegisterNetworkPrefab(EnemyDef);
        NetcodeUtils.RegisterNetworkPrefab(ItemDef);

        // Called once by hand to apply the initial torch values, because SettingChanged fires only
        // on later changes.
        TorchValue_SettingChanged(null, null);
        // Patches are applied last, once the assets, config and network prefabs are ready.
        harmony.PatchAll();
        Debug.Log("[!] Removed Herobrine");
    }

    public static WeightedList OnTouchEffect;

}
