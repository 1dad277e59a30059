/*
 * Tests for the torch item and the enemy spawn it triggers. Grabbing a torch spawns one enemy per
 * round aimed at the holder; the static RedstoneTorchProp.wasSpawnedThisRound is reset when the
 * ship leaves. Other tests check that the torch's effects object follows holding, pocketing and
 * dropping, that grabbing the torch at position zero on Gordion spawns nothing until the torch is
 * destroyed, and that charging the torch can explode its holder. Herobrines returns every
 * HerobrineAI in the scene, so each test counts spawns directly.
 */
using System.Linq;
using Alnolin.HerobrineMod;
using Example;
using UnityEngine;
using Xunit;

namespace HerobrineMod.Tests;

[Collection("game")]
public class TorchTests
{
    private static HerobrineAI[] Herobrines() => Object.FindObjectsOfType<HerobrineAI>();

    [Fact]
    public void GrabbingTheTorchSpawnsHerobrineAimedAtTheHolderOnceARound()
    {
        Round round = Round.Host("Experimentation");
        EnemyVent vent = Object.FindObjectOfType<EnemyVent>();
        // The vent is marked as occupied by this enemy type so the test can check that the spawn
        // frees it.
        vent.occupied = true;
        vent.enemyType = Plugin.EnemyDef;
        int spawned = Plugin.EnemyDef.numberSpawned;
        var torch = (RedstoneTorchProp)round.SpawnTorch(round.Remote);

        round.Remote.GrabObject(torch);
        PlayerLoop.Step();

        HerobrineAI herobrine = Assert.Single(Herobrines());
        Assert.Same(round.Remote, herobrine.PlayerSpawnedBy);
        Assert.Same(round.Remote, herobrine.hauntingPlayer);
        // The spawned enemy's network object is owned by client 1.
        Assert.Equal(1ul, herobrine.NetworkObject.OwnerClientId);
        Assert.False(vent.occupied);
        // numberSpawned goes up by exactly one.
        Assert.Equal(spawned + 1, Plugin.EnemyDef.numberSpawned);
        Assert.True(torch.itemEffects.activeSelf);

        // A second torch grabbed by another player in the same round adds no enemy.
        round.Local.GrabObject(round.SpawnTorch(round.Local));
        PlayerLoop.Step();
        Assert.Single(Herobrines());

        round.Ship.ShipLeave();
        Assert.False(RedstoneTorchProp.wasSpawnedThisRound);
    }

    [Fact]
    public void ItsEffectsFollowPocketingAndDropping()
    {
        Round round = Round.Host("Experimentation");
        var torch = (RedstoneTorchProp)round.SpawnTorch(round.Local);
        round.Local.GrabObject(torch);
        round.Local.GrabObject(round.SpawnTorch(round.Local));
        // Grabbing the second torch puts the first in the other slot, and its effects switch off
        // until it is held again.
        Assert.False(torch.itemEffects.activeSelf);
        round.Local.SwitchToItemSlot(0);
        Assert.True(torch.itemEffects.activeSelf);
        round.Local.SwitchToItemSlot(1);
        round.Local.SwitchToItemSlot(0);
        round.Local.DiscardHeldObject();
        // After a drop the effects stay on and no player holds the torch.
        Assert.True(torch.itemEffects.activeSelf);
        Assert.Null(torch.playerHeldBy);
    }

    [Fact]
    public void NoSpawnInTheShipButWhenSoldAtTheCompany()
    {
        Round round = Round.Host("Gordion");
        round.Local.transform.position = Vector3.zero;
        PlayerLoop.Step();
        GrabbableObject torch = round.SpawnTorch(round.Local);
        round.Local.GrabObject(torch);
        PlayerLoop.Step();
        // At position zero on this moon, grabbing the torch spawns nothing.
        Assert.Empty(Herobrines());

        round.Local.transform.position = new Vector3(0, 0, 20);
        PlayerLoop.Step();
        // Destroying the torch once the player has moved to z = 20 gives one spawn within 0.1
        // seconds.
        Object.Destroy(torch.gameObject);
        PlayerLoop.Run(0.1f);
        Assert.Single(Herobrines());
    }

    [Fact]
    public void ChargingTheTorchCanExplodeTheHolder()
    {
        Round round = Round.Host("Experimentation");
        round.Local.GrabObject(round.SpawnTorch(round.Local));
        // Charging repeats up to 100 times and stops at the first death, so the test does not
        // depend on how many charges are needed.
        for (int i = 0; i < 100 && !round.Local.isPlayerDead; i++)
            round.Local.currentlyHeldObjectServer.ChargeBatteries();

        Assert.True(round.Local.isPlayerDead);
        Assert.Equal(CauseOfDeath.Blast, round.Local.causeOfDeath);
        // The explosion is recorded at the holder's position, and the body left behind is a
        // MinecraftRagdoll.
        Assert.Contains(round.Local.transform.position, Landmine.Explosions);
        var body = Object.FindObjectOfType<DeadBodyInfo>();
        Assert.Same(round.Local, body.playerScript);
        Assert.NotNull(body.GetComponent<MinecraftRagdoll>());
    }
}
