/*
 * A scrap item that summons the entity. The server's first grab of a torch, or a torch being
 * destroyed while the level is "CompanyBuilding", tries to spawn the enemy near the holder. The
 * static wasSpawnedThisRound flag blocks repeat spawns. Its effects object is on while the torch
 * is held or dropped and off while it is pocketed. Charging it may explode the local holder.
 */
using Alnolin.HerobrineMod.Networking;
using UnityEngine;

namespace Alnolin.HerobrineMod;

public class RedstoneTorchProp : GrabbableObject
{
    public bool wasHeldOnServer { get; private set; }

    /// <summary>
    /// Shared by every torch: once it is set, no torch spawns the enemy until the flag is cleared.
    /// </summary>
    public static bool wasSpawnedThisRound;

    public GameObject itemEffects;

    public override void GrabItem()
    {
        base.GrabItem();

        // Only the server's first grab of this instance counts; later grabs only turn the effects
        // on.
        if (IsServer && !wasHeldOnServer)
        {
            wasHeldOnServer = true;
            ForceSpawnEnemy();
        }

        itemEffects.SetActive(true);
    }
    public override void EquipItem()
    {
        base.EquipItem();
        itemEffects.SetActive(true);
    }
    public override void PocketItem()
    {
        base.PocketItem();
        itemEffects.SetActive(false);
    }
    public override void DiscardItem()
    {
        base.DiscardItem();
        itemEffects.SetActive(true);
    }

    public override void ChargeBatteries()
    {
        // Runs only on the owning client, only while the local player holds the torch, and never
        // during the ship phase.
        if (!IsOwner || StartOfRound.Instance.inShipPhase || !playerHeldBy || playerHeldBy != GameNetworkManager.Instance.localPlayerController)
            return;

        // Range(0, 100) gives 0–99 and values 0–29 pass, a 30% chance per charge.
        if (Random.Range(0, 100) < 30)
        {
            playerHeldBy.GetComponent<MinecraftPlayerNetworking>()?.ExplodePlayer();
        }
    }
    public override void OnDestroy()
    {
        base.OnDestroy();
        // currentLevel is checked before its sceneName is read.
        if (StartOfRound.Instance && StartOfRound.Instance.currentLevel != default && StartOfRound.Instance.currentLevel.sceneName == "CompanyBuilding")
            ForceSpawnEnemy();
    }
    private void ForceSpawnEnemy()
    {
        // A spawn needs the server, a holder outside the hangar ship room, a torch that is not in
        // the ship room, and no earlier spawn this round.
        if (!IsServer || !playerHeldBy || playerHeldBy.isInHangarShipRoom || wasSpawnedThisRound || isInShipRoom)
            return;

        if (!RoundManager.Instance || !StartOfRound.Instance || StartOfRound.Instance.inShipPhase)
            return;
        Log.Info("Trying to force spawn enemy by: " + playerHeldBy.playerUsername);

        wasSpawnedThisRound = true;

        var outsideNodes = RoundManager.Instance.outsideAINodes;

        // Spawns at a random outside AI node, or at the holder's position when there are no nodes.
        var position = outsideNodes != null && outsideNodes.Length > 0 ?
        outsideNodes[Random.Range(0, outsideNodes.Length)].transform.position : playerHeldBy.transform.position;

        var result = RoundManager.Instance.SpawnEnemyGameObject(position, 0, -1, Plugin.EnemyDef);

        // When the returned reference resolves, the holder is recorded on the AI as the player who
        // spawned it.
        if (result.TryGet(out var instance, null))
        {
            instance.GetComponent<HerobrineAI>().PlayerSpawnedBy = playerHeldBy;
        }

        if (RoundManager.Instance && RoundManager.Instance.allEnemyVents != null)
        {
            // Occupied vents reserved for this enemy type are opened through their client RPC.
            var vents = RoundManager.Instance.allEnemyVents;
            for (int i = 0; i < vents.Length; i++)
            {
                var vent = vents[i];
                if (vent && vent.occupied)
                {
                    if (vent.enemyType == Plugin.EnemyDef)
                    {
                        vent.OpenVentClientRpc();
                        Log.Info("Removed from vent #" + i);
                    }
                }
            }
        }

        // Counted toward the enemy type's spawn total.
        Plugin.EnemyDef.numberSpawned++;

    }


}
