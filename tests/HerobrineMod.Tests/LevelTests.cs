/*
 * Tests for the fortress trap, the fire minion, the tracker and the effect and step-sound helpers.
 * Each test hosts a fresh round, moves players by writing their transform positions directly, and
 * then advances the loop with PlayerLoop.Step or Run so that the game's per-frame checks see the
 * new position. The fortress tests lock a player through the static FortressLock.LockPlayer and
 * use the marker transforms of the singleton FortressLock.Instance as reference points: the stare
 * location, the warp limit and the warp target. The tracker test forces both of its chances to 100
 * so that the light and door outcomes do not depend on chance.
 */
using System.Linq;
using Alnolin.HerobrineMod;
using Alnolin.HerobrineMod.Networking;
using Example;
using UnityEngine;
using Xunit;

namespace HerobrineMod.Tests;

/// <summary>The fortress, the fire minion, the tracker, effects and step sounds.</summary>
[Collection("game")]
public class LevelTests
{
    [Fact]
    public void StaringAtTheFortressInTheFirstThreeSecondsKills()
    {
        Round round = Round.Host("Experimentation");
        round.Local.GrabObject(round.SpawnTorch(round.Local));
        // Locking empties every item slot, counts the player as inside the factory and places them
        // more than 2 units from the stare point.
        Assert.True(FortressLock.LockPlayer(round.Local));
        Assert.All(round.Local.ItemSlots, Assert.Null);
        Assert.True(round.Local.isInsideFactory);
        Vector3 stare = FortressLock.Instance.stareLocation.position;
        Assert.True(Vector3.Distance(round.Local.transform.position, stare) > 2f);

        // No time has passed since the lock, so standing on the stare point falls inside the first
        // three seconds and is fatal.
        round.Local.transform.position = stare;
        PlayerLoop.Step();
        Assert.True(round.Local.isPlayerDead);
        // A second LockPlayer call for the remote player returns false while the local player is
        // locked.
        Assert.False(FortressLock.LockPlayer(round.Remote));
    }

    [Fact]
    public void TheCorridorIsEndlessTheLateStareHidesItAndTheFallReturnsHome()
    {
        Round round = Round.Host("Experimentation");
        Vector3 home = round.Local.transform.position;
        FortressLock.LockPlayer(round.Local);
        FortressLock fortress = FortressLock.Instance;
        Vector3 spawn = round.Local.transform.position;

        // Stepping 1 unit past the warp limit's z sends the player back to the warp target's z
        // plus that same 1 unit, checked to 3 decimal places.
        round.Local.transform.position = new Vector3(spawn.x + 3, spawn.y, fortress.warpLimit.position.z + 1);
        PlayerLoop.Step();
        Assert.Equal(fortress.warpTarget.position.z + 1, round.Local.transform.position.z, 3);

        // 3.5 seconds takes the lock past its three-second window, so the stare afterwards hides
        // the stare marker and shows the leaving effect instead of killing.
        PlayerLoop.Run(3.5f);
        round.Local.transform.position = fortress.stareLocation.position;
        PlayerLoop.Step();
        Assert.False(round.Local.isPlayerDead);
        Assert.False(fortress.stareLocation.gameObject.activeSelf);
        Assert.True(fortress.leavingEffect.activeSelf);

        // Dropping 1 unit below the warp limit's height returns the player to the position
        // recorded before the lock, takes them out of the factory, deactivates the fortress and
        // leaves a LeavingEffect clone at that spot.
        round.Local.transform.position = new Vector3(spawn.x, fortress.warpLimit.position.y - 1, spawn.z);
        PlayerLoop.Step();
        Assert.Equal(home, round.Local.transform.position);
        Assert.False(round.Local.isInsideFactory);
        Assert.False(fortress.gameObject.activeSelf);
        Assert.Contains(Object.FindObjectsOfType<ParticleSystem>(), p => p.name == "LeavingEffect(Clone)" && p.transform.position == home);
    }

    [Fact]
    public void TheFireMinionChasesBurnsAndHurtsOnReach()
    {
        Round round = Round.Host("Experimentation");
        // Instantiate returns false while a minion already exists, so the second call for the
        // remote player spawns nothing.
        Assert.True(HerobrineMinion.Instantiate(round.Local.transform.position + new Vector3(0, 0, 10), round.Local));
        Assert.False(HerobrineMinion.Instantiate(Vector3.zero, round.Remote));
        Assert.True(Game.RunUntil(() => round.Local.health < 100, 4f));
        // Reaching the player takes health from 100 to 94.
        Assert.Equal(94, round.Local.health);
        Assert.Contains("Fire", AudioSource.Played);

        var particles = HerobrineMinion.Instance.GetComponentInChildren<ParticleCallback>();
        // Messages.Send delivers the particle-trigger message by name; together the two triggers
        // take health from 94 to 92 and end with the "Burn" sound.
        Messages.Send(particles, "OnParticleTrigger");
        Messages.Send(particles, "OnParticleTrigger");
        Assert.Equal(92, round.Local.health);
        Assert.Equal("Burn", AudioSource.Played[^1]);
    }

    [Fact]
    public void TheTrackerFlickersLightsAndClosesDoorsAroundTheHauntedPlayerButNotInTheChase()
    {
        Round round = Round.Host("Experimentation");
        HerobrineAI herobrine = HauntTests.Summon(round);
        herobrine.Tracker.flickerLightChance = 100;
        herobrine.Tracker.closeDoorChance = 100;
        // The test scene's light is the only animator on layer 16.
        Animator light = Object.FindObjectsOfType<Animator>().Single(a => a.gameObject.layer == 16);
        DoorLock door = Object.FindObjectOfType<DoorLock>();

        round.Local.isInsideFactory = true;
        round.Local.transform.position = new Vector3(6, -100, 6);
        PlayerLoop.Run(0.3f);
        // With a 100 chance, 0.3 seconds near the player yields exactly 4 "Flicker" triggers.
        Assert.Equal(4, light.Triggers.Count(t => t == "Flicker"));

        round.Local.transform.position = new Vector3(0, -100, 10);
        PlayerLoop.Step();
        // Walking from z = 10 to z = -10 takes the player past the door, which the tracker closes.
        round.Local.transform.position = new Vector3(0, -100, -10);
        PlayerLoop.Step();
        Assert.False(door.isDoorOpened);

        // Once the enemy is in state 2, the same position and time give no triggers at all.
        herobrine.SwitchToBehaviourStateOnLocalClient(2);
        light.Triggers.Clear();
        round.Local.transform.position = new Vector3(6, -100, 6);
        PlayerLoop.Run(0.3f);
        Assert.Empty(light.Triggers);
    }

    [Fact]
    public void EffectsSpawnByIndexAndStepsSoundByGround()
    {
        Round round = Round.Host("Experimentation");
        var networking = round.Local.GetComponent<MinecraftPlayerNetworking>();
        // Index 1 spawns the TeleportEffect prefab and index 0 the AppearEffect prefab, each at
        // the position it is given.
        networking.SpawnEffectByIndex(new Vector3(1, 2, 3), 1, true);
        networking.SpawnEffectByIndex(new Vector3(3, 2, 1), 0, false);
        Assert.Contains(Object.FindObjectsOfType<ParticleSystem>(), p => p.name == "TeleportEffect(Clone)" && p.transform.position == new Vector3(1, 2, 3));
        Assert.Contains(Object.FindObjectsOfType<ParticleSystem>(), p => p.name == "AppearEffect(Clone)" && p.transform.position == new Vector3(3, 2, 1));

        HerobrineAI herobrine = HauntTests.Summon(round);
        var steps = herobrine.GetComponentInChildren<HerobrineAnimSFX>(true);
        herobrine.agent.Warp(new Vector3(5, 0, 30));
        steps.PlayAudio1RandomClip();
        // The same step call picks its clip by where the enemy stands: grass at height 0 and z =
        // 30, and stone at heights -100 and 300.
        Assert.Equal("StepGrass", AudioSource.Played[^1]);
        herobrine.agent.Warp(new Vector3(5, -100, 5));
        steps.PlayAudio1RandomClip();
        // At height -100 the stone step is the last entry sent over the walkie-talkie, while at
        // height 300 it is played through the audio source.
        Assert.Equal("StepStone", WalkieTalkie.Transmitted[^1]);
        herobrine.agent.Warp(new Vector3(5, 300, 5));
        steps.PlayAudio1RandomClip();
        Assert.Equal("StepStone", AudioSource.Played[^1]);
    }
}
