/*
 * Tests for the haunting enemy, built on two helpers that the other test classes reuse. Summon has
 * the local player grab a freshly spawned torch, which brings the enemy in, and RunUntilState
 * advances the game until the enemy's behaviour state index reaches a target while recording the
 * path it took. Effects builds a WeightedList from non-public HerobrineAI instance methods looked
 * up by name. Tests that replace the static Plugin.OnTouchEffect list restore it in a finally
 * block, so later tests see the configured effects again.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Alnolin.HerobrineMod;
using Example;
using UnityEngine;
using Xunit;

namespace HerobrineMod.Tests;

/// <summary>
/// The "game" collection puts all the test classes in one xUnit collection, so they run one after
/// another rather than in parallel over the shared static plugin and game state.
/// </summary>
[Collection("game")]
public class HauntTests
{
    /// <summary>The local player grabs the torch and Herobrine comes for him.</summary>
    internal static HerobrineAI Summon(Round round)
    {
        round.Local.GrabObject(round.SpawnTorch(round.Local));
        // A tenth of a second of the player loop gives the grab time to spawn the enemy before it
        // is looked up; if nothing spawned, FindObjectOfType returns null and the caller fails on
        // first use.
        PlayerLoop.Run(0.1f);
        return Object.FindObjectOfType<HerobrineAI>();
    }

    /// <summary>
    /// The 200-second default is the budget handed to Game.RunUntil; the chase test narrows it to
    /// 60 for the return to state 1.
    /// </summary>
    internal static List<int> RunUntilState(Round round, HerobrineAI herobrine, int state, float seconds = 200f)
    {
        var states = new List<int> { herobrine.currentBehaviourStateIndex };
        Assert.True(Game.RunUntil(() =>
        {
            // An index is appended only when it differs from the last one recorded, so a run of
            // frames in states 0, 0, 1 is stored as [0, 1]; the failure message shows this path.
            if (states[^1] != herobrine.currentBehaviourStateIndex) states.Add(herobrine.currentBehaviourStateIndex);
            return herobrine.currentBehaviourStateIndex == state;
        }, seconds, round), $"state {state} not reached: {string.Join(",", states)}");
        return states;
    }

    private static WeightedList Effects(params string[] names)
    {
        var list = new WeightedList();
        foreach (string name in names)
            list.Add(typeof(HerobrineAI).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic), 1);
        return list;
    }

    [Fact]
    public void TheHauntEscalatesFromStalkingToTheChase()
    {
        Round round = Round.Host("Experimentation");
        HerobrineAI herobrine = Summon(round);
        bool seen = false;
        var states = RunUntilState(round, herobrine, 1);
        // seen is OR-accumulated on every check, so the renderer only has to have been visible at
        // some point before state 2, not at the moment state 2 is reached.
        Assert.True(Game.RunUntil(() => (seen |= herobrine.MainRenderer.gameObject.activeSelf) && herobrine.currentBehaviourStateIndex == 2, 200f, round));

        // [0, 1] proves the enemy went straight from state 0 to state 1 with nothing in between.
        Assert.Equal(new[] { 0, 1 }, states);
        Assert.True(herobrine.creatureAnimator.GetBool("Walk"));
        Assert.Equal(1f, round.Local.fearLevel);
        Assert.Same(round.Local, herobrine.targetPlayer);
        Assert.True(herobrine.creatureSFX.isPlaying);
    }

    [Fact]
    public void TheTargetIsTheLivingSpawnerElseALivingPlayer()
    {
        Round round = Round.Host("Experimentation");
        // The remote player is made dead and uncontrolled before it is set as the spawner, so it
        // cannot be chosen and the target falls back to the living local player.
        round.Remote.isPlayerDead = true;
        round.Remote.isPlayerControlled = false;
        var reference = RoundManager.Instance.SpawnEnemyGameObject(Vector3.zero, 0, -1, Plugin.EnemyDef);
        reference.TryGet(out var spawned);
        spawned.GetComponent<HerobrineAI>().PlayerSpawnedBy = round.Remote;
        // A single step is enough for the enemy to pick its haunted player.
        PlayerLoop.Step();

        Assert.Same(round.Local, spawned.GetComponent<HerobrineAI>().hauntingPlayer);
        Assert.Equal(0, HerobrineAI.LastHauntedID);
    }

    [Fact]
    public void ATouchDuringTheChaseRunsOneEffectWithItsDialogAndWarpsAway()
    {
        WeightedList effects = Plugin.OnTouchEffect;
        // With only DropAllItems in the list, any touch must run that effect, which makes the
        // dialog and the empty slots predictable.
        Plugin.OnTouchEffect = Effects("weight_DropAllItems");
        try
        {
            Round round = Round.Host("Experimentation");
            HerobrineAI herobrine = Summon(round);
            RunUntilState(round, herobrine, 2);
            // Leaving state 2 for state 1 within 60 seconds is the sign that a touch ended the
            // chase.
            RunUntilState(round, herobrine, 1, 60f);

            Assert.All(round.Local.ItemSlots, Assert.Null);
            Assert.Contains(HUDManager.Instance.ChatMessages, m => m == "You won't need those." || m == "Drop it.");
            Assert.True(Vector3.Distance(herobrine.transform.position, round.Local.transform.position) > 2f);
        }
        finally
        {
            Plugin.OnTouchEffect = effects;
        }
    }

    [Fact]
    public void AHitDuringTheChaseWarpsItAway()
    {
        Round round = Round.Host("Experimentation");
        HerobrineAI herobrine = Summon(round);
        Vector3 before = herobrine.transform.position;
        herobrine.HitEnemy(1, round.Local);
        // Before the chase a hit leaves the enemy where it was.
        Assert.Equal(before, herobrine.transform.position);

        RunUntilState(round, herobrine, 2);
        before = herobrine.transform.position;
        herobrine.HitEnemy(1, round.Local);
        // During the chase the same hit warps it more than 6 units away, and "Hit" is the last
        // sound played.
        Assert.True(Vector3.Distance(before, herobrine.transform.position) > 6f);
        Assert.Equal("Hit", AudioSource.Played[^1]);
    }

    [Fact]
    public void EffectsThatCannotApplyGiveWayAndBreakingHappensOnce()
    {
        Round round = Round.Host("Experimentation");
        HerobrineAI herobrine = Summon(round);
        herobrine.targetPlayer = round.Local;
        // The player holds nothing, so DropAllItems cannot apply and the list has to fall through
        // to BreakPlayer.
        round.Local.DropAllHeldItems();
        WeightedList list = Effects("weight_DropAllItems", "weight_BreakPlayer");

        // The first run reports true and breaking drops the player's health to 5.
        Assert.Equal(true, list.Run(herobrine));
        Assert.Equal(5, round.Local.health);
        // A null result means no effect could apply: there is still nothing to drop and breaking
        // does not happen a second time, so health stays at 5.
        Assert.Null(list.Run(herobrine));
        Assert.Equal(5, round.Local.health);
    }

    [Fact]
    public void DrainingEmptiesBatteryItemsOnly()
    {
        Round round = Round.Host("Experimentation");
        HerobrineAI herobrine = Summon(round);
        herobrine.targetPlayer = round.Local;
        // The battery item is picked by name and requirement and excludes the plugin's own item,
        // so the torch can never be chosen here.
        Item flashlight = round.Ship.allItemsList.itemsList.First(i => i.requiresBattery && i != Plugin.ItemDef && i.itemName == "Flashlight");
        GrabbableObject light = RoundManager.Instance.SpawnScrap(flashlight, round.Local.transform.position);
        round.Local.GrabObject(light);
        GrabbableObject axle = RoundManager.Instance.SpawnScrap(round.Ship.allItemsList.itemsList[0], round.Local.transform.position);
        round.Local.GrabObject(axle);

        Assert.Equal(true, Effects("weight_DrainBattery").Run(herobrine));
        Assert.Equal(0f, light.insertedBattery.charge);
        // The second item is itemsList[0]; its charge staying at 1 shows the drain leaves items
        // other than battery items untouched.
        Assert.Equal(1f, axle.insertedBattery.charge);
        Assert.Contains(HUDManager.Instance.ChatMessages, m => m == "Darkness suits you." || m == "No more light.");
    }
}
