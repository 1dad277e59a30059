/*
 * Tests that the plugin loads in full and that its config hooks work. The first test reads the
 * generated config file for its default entries, checks that each prefab carries its component,
 * and checks that the enemy and torch prefabs are registered with Netcode. Other tests change the
 * torch value entries and check that the item's bounds follow them with clamping, and check that
 * the LethalConfig menu holds one item for each registered entry. The last test starts a separate
 * host process with only the plugin DLL to show that loading succeeds when LethalConfig is absent.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Alnolin.HerobrineMod;
using BepInEx.Bootstrap;
using LethalConfig;
using LethalConfig.ConfigItems;
using Unity.Netcode;
using Xunit;

namespace HerobrineMod.Tests;

[Collection("game")]
public class LoadingTests
{
    [Fact]
    public void PluginLoadsWithConfigAssetsAndNetworkPrefabs()
    {
        string cfg = File.ReadAllText(Path.Combine("BepInEx", "config", "Alnolin.HerobrineMod.cfg"));
        // Each string must appear verbatim in the file; the username line ends right after "= ",
        // so its default is empty.
        foreach (string entry in new[] { "Replace Ghost Girl = False", "Redstone Torch Value Min = 50", "Redstone Torch Value Max = 100",
            "Minecraft Moon Multiplier = 5", "Use Player Skin Chance = 25", "Ragdoll Skin Texture = True", "Receive Skin Textures = True",
            "Minecraft Username Override = ", "Risk Level D = 2", "Risk Level C = 3", "Risk Level B = 3", "Risk Level A = 8",
            "Risk Level S = 15", "Risk Level S+ = 30", "Risk Level SSS = 40", "Risk Level Other = 15" })
            Assert.Contains(entry, cfg);

        Assert.True(Chainloader.PluginInfos.ContainsKey(Plugin.pluginGUID));
        Assert.Equal("Herobrine", Plugin.EnemyDef.enemyName);
        Assert.NotNull(Plugin.EnemyDef.enemyPrefab.GetComponent<HerobrineAI>());
        Assert.NotNull(Plugin.ItemDef.spawnPrefab.GetComponent<RedstoneTorchProp>());
        Assert.NotNull(Plugin.RagdollPrefab.GetComponent<MinecraftRagdoll>());
        Assert.NotNull(Plugin.FortressPrefab.GetComponent<FortressLock>());
        // The two effect prefabs are the ones addressed by index 0 and 1 in SpawnEffectByIndex.
        Assert.Equal(2, EffectsManager.Instance.Prefabs.Length);
        Assert.NotNull(Plugin.DevFollowerPrefab);
        Assert.True(NetworkManager.Singleton.NetworkConfig.Prefabs.Contains(Plugin.EnemyDef.enemyPrefab));
        Assert.True(NetworkManager.Singleton.NetworkConfig.Prefabs.Contains(Plugin.ItemDef.spawnPrefab));
    }

    [Fact]
    public void TorchValuesAreClampedWhenTheConfigChanges()
    {
        try
        {
            // Setting the entries updates the item at once: a minimum of 3 is raised to 15, and a
            // maximum of 200 is kept.
            Plugin.TorchMinValue.Value = 3;
            Plugin.TorchMaxValue.Value = 200;
            Assert.Equal(15, Plugin.ItemDef.minValue);
            Assert.Equal(200, Plugin.ItemDef.maxValue);
        }
        finally
        {
            // The defaults are restored in finally, and the check after the block shows the
            // minimum follows the entry back to 50.
            Plugin.TorchMinValue.Value = 50;
            Plugin.TorchMaxValue.Value = 100;
        }
        Assert.Equal(50, Plugin.ItemDef.minValue);
    }

    [Fact]
    public void LethalConfigHoldsOneItemPerRegisteredEntry()
    {
        // Int, bool and string items are flattened into one list of their underlying entries, so
        // the checks below can compare entries across types.
        var entries = LethalConfigManager.Items.OfType<BaseValueConfigItem<int>>().Select(i => (BepInEx.Configuration.ConfigEntryBase)i.Entry)
            .Concat(LethalConfigManager.Items.OfType<BaseValueConfigItem<bool>>().Select(i => i.Entry))
            .Concat(LethalConfigManager.Items.OfType<BaseValueConfigItem<string>>().Select(i => i.Entry)).ToList();
        Assert.Equal(15, LethalConfigManager.Items.Count);
        // 15 distinct entries for 15 items means no entry is registered twice.
        Assert.Equal(15, entries.Distinct().Count());
        // The ghost-girl replacement entry is deliberately absent from the menu.
        Assert.DoesNotContain(Plugin.ReplaceDressGirl, entries);
        // Only the skin chance entry uses a slider, limited to the range 0 to 100.
        var slider = Assert.Single(LethalConfigManager.Items.OfType<IntSliderConfigItem>());
        Assert.Same(Plugin.UseMCSkinChance, slider.Entry);
        Assert.Equal((0, 100), (slider.Options.Min, slider.Options.Max));
        Assert.IsType<TextInputFieldConfigItem>(LethalConfigManager.Items.Single(i => i is BaseValueConfigItem<string> s && s.Entry == Plugin.MinecraftUsernameOverride));
    }

    [Fact]
    public void WithoutLethalConfigThePluginStillLoads()
    {
        // A fresh temporary folder containing only the plugin DLL means LethalConfig cannot be
        // found when the host runs.
        string folder = Directory.CreateTempSubdirectory("plugins").FullName;
        File.Copy(Path.Combine(AppContext.BaseDirectory, "HerobrineMod.dll"), Path.Combine(folder, "HerobrineMod.dll"));
        var start = new ProcessStartInfo("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "example.dll"), "--plugins", folder, "--seconds", "1" })
        {
            WorkingDirectory = folder,
            RedirectStandardOutput = true,
        };
        using var process = Process.Start(start);
        // Standard output is read to the end before WaitForExit, so the child process cannot block
        // on a full pipe while the test waits for it.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();

        Assert.Equal(0, process.ExitCode);
        Assert.Contains("[Info:HerobrineMod] Contains Company Navigation: False", output);
        Assert.Contains("Registering spawnables in instance.", output);
        Assert.DoesNotContain("LethalConfig", output);
        // The absence of both LethalConfig strings shows that the compatibility setup was skipped
        // without failing the load.
        Assert.DoesNotContain("Compatibility initialized", output);
    }
}
