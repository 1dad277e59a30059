/*
 * Tests how the plugin puts the enemy, the torch scrap and the ragdoll into the ship's level data.
 * HerobrineOn returns a level's spawn entry for the enemy, or null when it has none. The first
 * test checks the registration done at the ship's start. The second appends a moon after the round
 * has begun, runs the loop so the plugin can pick it up, then changes the "Risk Level Other" entry
 * through its LethalConfig item and checks that the rarity follows. The ghost-girl test turns its
 * option on before hosting, because the replacement happens during setup.
 */
using System.Linq;
using Alnolin.HerobrineMod;
using Alnolin.HerobrineMod.Networking;
using Example;
using LethalConfig;
using LethalConfig.ConfigItems;
using UnityEngine;
using Xunit;

namespace HerobrineMod.Tests;

[Collection("game")]
public class MoonTests
{
    private static SpawnableEnemyWithRarity HerobrineOn(SelectableLevel level) =>
        level.Enemies.SingleOrDefault(e => e.enemyType == Plugin.EnemyDef);

    [Fact]
    public void HerobrineTorchAndRagdollAreRegisteredOnTheShipsAwake()
    {
        Round round = Round.Host("Experimentation");
        SelectableLevel[] levels = round.Ship.levels;

        // The expected rarities match the risk-level defaults in the config: 2, 3, 3, 8, 15 and
        // 30.
        foreach (var (planet, rarity) in new[] { ("Assurance", 2), ("Vow", 3), ("Experimentation", 3), ("Rend", 8), ("Dine", 15), ("Titan", 30) })
            Assert.Equal(rarity, HerobrineOn(levels.Single(l => l.PlanetName.EndsWith(planet))).rarity);
        // The company moon is the only level with risk level "Safe"; it gets neither the enemy nor
        // the torch.
        SelectableLevel company = levels.Single(l => l.riskLevel == "Safe");
        Assert.Null(HerobrineOn(company));
        Assert.DoesNotContain(company.spawnableScrap, s => s.spawnableItem == Plugin.ItemDef);

        // The scrap rarities 10..50 average 30, a quarter of it rounds down to 7.
        var torch = Assert.Single(levels[0].spawnableScrap, s => s.spawnableItem == Plugin.ItemDef);
        Assert.Equal(7, torch.rarity);
        Assert.Contains(Plugin.ItemDef, round.Ship.allItemsList.itemsList);
        Assert.Same(Plugin.RagdollPrefab, round.Ship.playerRagdolls[Plugin.RagdollIndex]);
        Assert.NotNull(round.Ship.GetComponent<HerobrineNetworking>());
        // With the replacement option off by default, the ghost girl keeps its own prefab.
        Assert.NotSame(Plugin.EnemyDef.enemyPrefab, levels[0].Enemies.Single(e => e.enemyType.enemyName == "Girl").enemyType.enemyPrefab);
    }

    [Fact]
    public void LateModdedMoonsGetTheOtherRarityMultipliedOnMinecraftMoonsFollowingTheConfig()
    {
        Round round = Round.Host("Experimentation");
        var taiga = ScriptableObject.CreateInstance<SelectableLevel>();
        taiga.name = "Taiga";
        taiga.PlanetName = "42 Taiga";
        taiga.sceneName = "Taiga";
        taiga.riskLevel = "Unknown";
        taiga.spawnableScrap.Add(new SpawnableItemWithRarity(round.Ship.allItemsList.itemsList[0], 40));
        round.Ship.levels = round.Ship.levels.Append(taiga).ToArray();
        PlayerLoop.Run(0.2f);

        // Its unknown risk level takes the "Other" value of 15, multiplied by the Minecraft moon
        // multiplier of 5, giving 75.
        Assert.Equal(15 * 5, HerobrineOn(taiga).rarity);
        // On this moon the torch's rarity equals the 40 of the single scrap entry the test added.
        Assert.Equal(40, taiga.spawnableScrap.Single(s => s.spawnableItem == Plugin.ItemDef).rarity);

        var item = LethalConfigManager.Items.OfType<IntInputFieldConfigItem>().Single(i => i.Entry.Definition.Key == "Risk Level Other");
        try
        {
            item.ApplyValue(4);
            // The entry is applied through the menu item: 4 times 5 gives 20, and -3 gives 0
            // rather than a negative rarity.
            Assert.Equal(20, HerobrineOn(taiga).rarity);
            item.ApplyValue(-3);
            Assert.Equal(0, HerobrineOn(taiga).rarity);
        }
        finally
        {
            // Restoring 15 in finally leaves the shared entry at its default for later tests.
            item.ApplyValue(15);
        }
    }

    [Fact]
    public void GhostGirlIsReplacedWhenAsked()
    {
        Plugin.ReplaceDressGirl.Value = true;
        try
        {
            Round round = Round.Host("Experimentation");
            Assert.All(round.Ship.levels.Where(l => l.riskLevel != "Safe"),
                l => Assert.Same(Plugin.EnemyDef.enemyPrefab, l.Enemies.Single(e => e.enemyType.enemyName == "Girl").enemyType.enemyPrefab));
        }
        finally
        {
            Plugin.ReplaceDressGirl.Value = false;
        }
    }
}
