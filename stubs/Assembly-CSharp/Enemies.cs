// Stand-in for the game's enemy classes (the game can't be had here): the enemy base class with its
// AI interval, target following, touch and ownership, enemy and item definitions, and the level
// props that enemies use (vents, turrets, landmines, doors, the breaker box, the signal translator).
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public int numberSpawned;
}

public class Item : ScriptableObject
{
    public string itemName;
    public GameObject spawnPrefab;
    public bool isScrap;
    public int minValue;
    public int maxValue;
    public bool requiresBattery;
    public float batteryUsage;
    public bool isDefensiveWeapon;
}

public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;

    public SpawnableEnemyWithRarity(EnemyType newEnemy, int newRarity)
    {
        enemyType = newEnemy;
        rarity = newRarity;
    }
}

public class SpawnableItemWithRarity
{
    public Item spawnableItem;
    public int rarity;

    public SpawnableItemWithRarity(Item newItem, int newRarity)
    {
        spawnableItem = newItem;
        rarity = newRarity;
    }
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText;
    public string subText;
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public NavMeshAgent agent;
    public Transform eye;
    public Animator creatureAnimator;
    public AudioSource creatureSFX;
    public AudioSource creatureVoice;
    public float AIIntervalTime = 0.2f;
    public int currentBehaviourStateIndex;
    public bool isEnemyDead;
    public bool isInsidePlayerShip;
    public PlayerControllerB targetPlayer;
    public bool movingTowardsTargetPlayer;
    public bool moveTowardsDestination = true;
    public Vector3 destination;
    public GameObject[] allAINodes;
    public SkinnedMeshRenderer[] skinnedMeshRenderers;
    public MeshRenderer[] meshRenderers;
    private float updateDestinationInterval;

    public virtual void Start()
    {
        agent = GetComponentInChildren<NavMeshAgent>();
        skinnedMeshRenderers = GetComponentsInChildren<SkinnedMeshRenderer>();
        meshRenderers = GetComponentsInChildren<MeshRenderer>();
        allAINodes = GameObject.FindGameObjectsWithTag("AINode");
        if (!RoundManager.Instance.SpawnedEnemies.Contains(this)) RoundManager.Instance.SpawnedEnemies.Add(this);
    }

    public virtual void Update()
    {
        if (isEnemyDead) return;
        if (movingTowardsTargetPlayer && targetPlayer) destination = targetPlayer.transform.position;
        if (IsOwner)
        {
            updateDestinationInterval -= Time.deltaTime;
            if (updateDestinationInterval <= 0)
            {
                updateDestinationInterval = AIIntervalTime;
                DoAIInterval();
            }
        }
        // The enemy's enabled hitboxes touch a player standing in them.
        foreach (BoxCollider hitbox in GetComponentsInChildren<BoxCollider>())
        {
            if (!hitbox.enabled || hitbox.isTrigger) continue;
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
                if (player.isPlayerControlled && hitbox.Contains(player.transform.position + Vector3.up, 0.5f))
                    OnCollideWithPlayer(player.playerCollider);
            break;
        }
    }

    public virtual void DoAIInterval()
    {
        if (moveTowardsDestination) agent.SetDestination(destination);
        SyncPositionToClients();
    }

    public virtual void OnCollideWithPlayer(Collider other) { }

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) { }

    public virtual void EnableEnemyMesh(bool enable, bool overrideDoNotSet = false, bool tamperWithMeshes = false) { }

    /// <summary>The local player, when alive, controlled and not in a special state.</summary>
    public PlayerControllerB MeetsStandardPlayerCollisionConditions(Collider other, bool inKillAnimation = false, bool overrideIsInsideFactoryCheck = false)
    {
        if (isEnemyDead || inKillAnimation) return null;
        var player = other.gameObject.GetComponent<PlayerControllerB>();
        if (player == null || player != GameNetworkManager.Instance.localPlayerController) return null;
        if (!player.isPlayerControlled || player.isPlayerDead) return null;
        return player;
    }

    public void SwitchToBehaviourStateOnLocalClient(int stateIndex) => currentBehaviourStateIndex = stateIndex;

    public void ChangeOwnershipOfEnemy(ulong newOwnerClientId) => NetworkObject.ChangeOwnership(newOwnerClientId);

    public void SetClientCalculatingAI(bool enable)
    {
        agent.enabled = enable;
    }

    public void SyncPositionToClients() { }

    public void SetMovingTowardsTargetPlayer(PlayerControllerB playerScript)
    {
        movingTowardsTargetPlayer = true;
        targetPlayer = playerScript;
    }

    public override void OnDestroy()
    {
        if (RoundManager.Instance) RoundManager.Instance.SpawnedEnemies.Remove(this);
    }
}

public class EnemyVent : NetworkBehaviour
{
    public bool occupied;
    public EnemyType enemyType;

    public void OpenVentClientRpc()
    {
        occupied = false;
        Debug.Log("[Vent] " + name + " opened");
    }
}

public class Turret : NetworkBehaviour { }

public class Landmine : NetworkBehaviour
{
    /// <summary>Every explosion's position, in order.</summary>
    public static readonly List<Vector3> Explosions = new List<Vector3>();

    /// <summary>The explosion that every client sees; its damage is left to the caller.</summary>
    public static void SpawnExplosion(Vector3 explosionPosition, bool spawnExplosionEffect = false, float killRange = 1f, float damageRange = 1f)
    {
        Explosions.Add(explosionPosition);
        Debug.Log("[Explosion] at " + explosionPosition);
    }
}

public class DoorLock : NetworkBehaviour
{
    public bool isLocked;
    public bool isDoorOpened;
}

public class AnimatedObjectTrigger : NetworkBehaviour
{
    public bool boolValue;

    /// <summary>Toggles the door, as an enemy walking through it does.</summary>
    public void TriggerAnimationNonPlayer(bool playSecondaryAudios = false, bool overrideBool = false, bool setBoolFalse = false)
    {
        boolValue = !boolValue;
        if (GetComponent<DoorLock>() is DoorLock door) door.isDoorOpened = boolValue;
        Debug.Log($"[Door] {name} {(boolValue ? "opened" : "closed")}");
    }
}

public class BreakerBox : NetworkBehaviour
{
    public void SetSwitchesOff()
    {
        Debug.Log("[Breaker] switches off");
    }
}

public class SignalTranslator : NetworkBehaviour
{
    public float timeLastUsingSignalTranslator;
    public int timesSendingMessage;
    public Coroutine signalTranslatorCoroutine;
}

public class EntranceTeleport : NetworkBehaviour
{
    public bool isEntranceToBuilding;
    public Transform entrancePoint;
    public EntranceTeleport exitScript;

    /// <summary>Takes the local player through to the other side.</summary>
    public void TeleportPlayer()
    {
        PlayerControllerB player = GameNetworkManager.Instance.localPlayerController;
        player.TeleportPlayer(exitScript.entrancePoint.position);
        player.isInsideFactory = isEntranceToBuilding;
    }
}
