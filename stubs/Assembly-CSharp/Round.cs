// Stand-in for the game's round (the game can't be had here): the network manager, the HUD, the
// ship's StartOfRound with the moons, items, ragdolls and players, and the RoundManager that lays
// out a plain level world when a moon is landed on and spawns enemies and scrap.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public enum ScreenShakeType { Small, Big, Long, VeryStrong }

public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public string sceneName;
    public string riskLevel;
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableItemWithRarity> spawnableScrap = new List<SpawnableItemWithRarity>();
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

public class PlayerStats
{
    public int turnAmount;
}

public class EndOfGameStats
{
    public PlayerStats[] allPlayerStats;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        Instance = this;
        Debug.Log("[Game] network manager started");
    }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }
    public readonly List<string> ChatMessages = new List<string>();

    private void Awake() => Instance = this;

    public void AddChatMessage(string chatMessage, string nameOfUserWhoTyped = "")
    {
        ChatMessages.Add(chatMessage);
        Debug.Log($"[Chat] {nameOfUserWhoTyped}: {chatMessage}");
    }

    public IEnumerator DisplaySignalTranslatorMessage(string signalMessage, int seed, SignalTranslator signalTranslator)
    {
        signalTranslator.timesSendingMessage++;
        Debug.Log("[Signal] " + signalMessage);
        yield return new WaitForSeconds(0.5f + signalMessage.Length * 0.1f);
        signalTranslator.signalTranslatorCoroutine = null;
    }

    public void ShakeCamera(ScreenShakeType shakeType)
    {
        Debug.Log("[Camera] shake " + shakeType);
    }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public SelectableLevel[] levels;
    public SelectableLevel currentLevel;
    public AllItemsList allItemsList;
    public List<GameObject> playerRagdolls = new List<GameObject>();
    public PlayerControllerB[] allPlayerScripts;
    public EndOfGameStats gameStats;
    public bool allPlayersDead;
    public bool inShipPhase = true;
    public bool hangarDoorsClosed = true;
    public int collidersAndRoomMask = (1 << 8) | (1 << 11);
    public int collidersAndRoomMaskAndDefault = (1 << 0) | (1 << 8) | (1 << 11);

    private static readonly (string planet, string scene, string risk)[] Moons =
    {
        ("41 Experimentation", "Level1Experimentation", "B"),
        ("220 Assurance", "Level2Assurance", "D"),
        ("56 Vow", "Level3Vow", "C"),
        ("71 Gordion", "CompanyBuilding", "Safe"),
        ("61 March", "Level4March", "B"),
        ("20 Adamance", "Level10Adamance", "B"),
        ("85 Rend", "Level5Rend", "A"),
        ("7 Dine", "Level6Dine", "S"),
        ("21 Offense", "Level7Offense", "B"),
        ("8 Titan", "Level8Titan", "S+"),
        ("68 Artifice", "Level9Artifice", "S+"),
        ("5 Embrion", "Level11Embrion", "B"),
    };

    /// <summary>The ship scene: moons, items, the vanilla ragdoll and four player objects.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        Instance = this;
        Item Scrap(string itemName, int min, int max, bool battery = false, bool weapon = false)
        {
            var item = ScriptableObject.CreateInstance<Item>();
            item.name = item.itemName = itemName;
            item.isScrap = true;
            item.minValue = min;
            item.maxValue = max;
            item.requiresBattery = battery;
            item.isDefensiveWeapon = weapon;
            var prefab = new GameObject(itemName, true);
            prefab.AddComponent<NetworkObject>();
            prefab.AddComponent<GrabbableObject>().itemProperties = item;
            item.spawnPrefab = prefab;
            return item;
        }
        allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
        allItemsList.itemsList.AddRange(new[]
        {
            Scrap("Large axle", 36, 56), Scrap("Brass bell", 48, 80), Scrap("Flashlight", 15, 15, battery: true),
            Scrap("Shovel", 30, 30, weapon: true), Scrap("Gold bar", 102, 210),
        });

        EnemyType Enemy(string enemyName, string prefabName)
        {
            var type = ScriptableObject.CreateInstance<EnemyType>();
            type.name = type.enemyName = enemyName;
            var prefab = new GameObject(prefabName, true);
            prefab.AddComponent<NetworkObject>();
            prefab.AddComponent<EnemyAI>().enemyType = type;
            type.enemyPrefab = prefab;
            return type;
        }
        EnemyType girl = Enemy("Girl", "DressGirl"), bracken = Enemy("Flowerman", "Flowerman"), spider = Enemy("Bunker Spider", "SandSpider");
        levels = Moons.Select(m =>
        {
            var level = ScriptableObject.CreateInstance<SelectableLevel>();
            level.name = m.scene.Replace("Level", "").TrimStart("0123456789".ToCharArray()) + "Level";
            level.PlanetName = m.planet;
            level.sceneName = m.scene;
            level.riskLevel = m.risk;
            if (m.risk != "Safe")
            {
                level.Enemies.Add(new SpawnableEnemyWithRarity(girl, 10));
                level.Enemies.Add(new SpawnableEnemyWithRarity(bracken, 30));
                level.Enemies.Add(new SpawnableEnemyWithRarity(spider, 40));
                level.spawnableScrap.AddRange(allItemsList.itemsList.Select((item, i) => new SpawnableItemWithRarity(item, 10 + 10 * i)));
            }
            return level;
        }).ToArray();

        var ragdoll = new GameObject("PlayerRagdoll", true);
        ragdoll.AddComponent<DeadBodyInfo>();
        ragdoll.AddComponent<Rigidbody>();
        playerRagdolls.Add(ragdoll);

        allPlayerScripts = new PlayerControllerB[4];
        for (int i = 0; i < allPlayerScripts.Length; i++)
        {
            var go = new GameObject(i == 0 ? "Player" : $"Player ({i})");
            go.AddComponent<NetworkObject>();
            go.transform.position = new Vector3(i * 1.5f, 0, 0);
            var player = go.AddComponent<PlayerControllerB>();
            player.playerClientId = (ulong)i;
            player.isInHangarShipRoom = true;
            allPlayerScripts[i] = player;
        }
        gameStats = new EndOfGameStats { allPlayerStats = allPlayerScripts.Select(_ => new PlayerStats()).ToArray() };
    }

    /// <summary>What the network does when a client joins: its player object becomes controlled and
    /// owned by it; on that client (the host's own player here) ConnectClientToPlayerObject runs.</summary>
    public PlayerControllerB ConnectPlayer(ulong clientId, string username, ulong steamId)
    {
        PlayerControllerB player = allPlayerScripts[clientId];
        player.playerUsername = username;
        player.playerSteamId = steamId;
        player.actualClientId = clientId;
        player.isPlayerControlled = true;
        player.NetworkObject.ChangeOwnership(clientId);
        if (clientId == NetworkManager.Singleton.LocalClientId) player.ConnectClientToPlayerObject();
        Debug.Log($"[Game] {username} joined as client {clientId}");
        return player;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeave()
    {
        inShipPhase = true;
        Debug.Log("[Game] the ship leaves " + (currentLevel ? currentLevel.PlanetName : "orbit"));
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }

    public GameObject[] insideAINodes = new GameObject[0];
    public GameObject[] outsideAINodes = new GameObject[0];
    public EnemyVent[] allEnemyVents = new EnemyVent[0];
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public NavMeshHit navHit;
    public bool GotNavMeshPositionResult;
    public bool hasInitializedLevelRandomSeed;

    private void Awake() => Instance = this;

    /// <summary>Lands on a moon and lays out its plain level world.</summary>
    public void LoadNewLevel(int randomSeed, SelectableLevel newLevel)
    {
        StartOfRound.Instance.currentLevel = newLevel;
        StartOfRound.Instance.inShipPhase = false;
        GameObject Prop(string propName, Vector3 position, int layer = 0, string tag = "Untagged")
        {
            var go = new GameObject(propName) { layer = layer, tag = tag };
            go.transform.position = position;
            return go;
        }
        BoxCollider Box(GameObject go, Vector3 size, Vector3 center = default)
        {
            var box = go.AddComponent<BoxCollider>();
            box.size = size;
            box.center = center;
            return box;
        }
        Box(Prop("Ground", new Vector3(0, -0.5f, 0), 8, "Grass"), new Vector3(400, 1, 400));
        Box(Prop("FactoryFloor", new Vector3(0, -100.5f, 0), 8, "Concrete"), new Vector3(200, 1, 200));
        outsideAINodes = Enumerable.Range(0, 8).Select(i =>
            Prop("OutsideAINode", Quaternion.Euler(0, i * 45, 0) * new Vector3(0, 0, 35), 0, "OutsideAINode")).ToArray();
        insideAINodes = Enumerable.Range(0, 12).Select(i =>
            Prop("AINode", new Vector3((i % 4) * 15 - 22, -100, (i / 4) * 15 - 15), 0, "AINode")).ToArray();

        var outside = Prop("EntranceTeleportA", new Vector3(0, 0, 60)).AddComponent<EntranceTeleport>();
        var inside = Prop("EntranceTeleportA(Inside)", new Vector3(0, -100, -30)).AddComponent<EntranceTeleport>();
        outside.isEntranceToBuilding = true;
        outside.entrancePoint = outside.transform;
        inside.entrancePoint = inside.transform;
        outside.exitScript = inside;
        inside.exitScript = outside;

        Prop("BreakerBox", new Vector3(-30, -99, 0)).AddComponent<BreakerBox>();
        var light = Prop("HangingLight", new Vector3(10, -97, 10), 16);
        light.AddComponent<Animator>();
        light.AddComponent<Light>();
        Box(light, new Vector3(0.5f, 0.5f, 0.5f)).isTrigger = true;
        var door = Prop("SteelDoor", new Vector3(0, -100, 15), 9);
        Box(door, new Vector3(2, 3, 0.2f), new Vector3(0, 1.5f, 0)).isTrigger = true;
        door.AddComponent<DoorLock>().isDoorOpened = true;
        door.AddComponent<AnimatedObjectTrigger>().boolValue = true;
        Prop("TurretContainer", new Vector3(-20, -100, 20)).AddComponent<Turret>();
        Prop("Landmine", new Vector3(20, -100, -20)).AddComponent<Landmine>();
        var vent = Prop("EnemyVent", new Vector3(25, -100, 25)).AddComponent<EnemyVent>();
        allEnemyVents = new[] { vent };
        Prop("SignalTranslator", new Vector3(2, 0, 2)).AddComponent<SignalTranslator>();
        Debug.Log("[Game] landed on " + newLevel.PlanetName);
    }

    public void InitializeRandomNumberGenerators() => hasInitializedLevelRandomSeed = true;

    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        GameObject enemy = Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0, yRot, 0));
        var networkObject = enemy.GetComponentInChildren<NetworkObject>();
        networkObject.Spawn(true);
        SpawnedEnemies.Add(enemy.GetComponent<EnemyAI>());
        Debug.Log($"[Game] spawned {enemyType.enemyName} at {spawnPosition}");
        return networkObject;
    }

    /// <summary>Spawns one piece of scrap with a value between the item's min and max.</summary>
    public GrabbableObject SpawnScrap(Item item, Vector3 position)
    {
        GameObject scrap = Instantiate(item.spawnPrefab, position, Quaternion.identity);
        scrap.GetComponent<NetworkObject>().Spawn();
        var grabbable = scrap.GetComponent<GrabbableObject>();
        grabbable.scrapValue = UnityEngine.Random.Range(item.minValue, item.maxValue + 1);
        return grabbable;
    }

    public Vector3 GetNavMeshPosition(Vector3 pos, NavMeshHit navMeshHit = default, float sampleRadius = 5f, int areaMask = -1)
    {
        GotNavMeshPositionResult = NavMesh.SamplePosition(pos, out navMeshHit, sampleRadius, areaMask);
        return GotNavMeshPositionResult ? navMeshHit.position : pos;
    }

    public Vector3 GetRandomNavMeshPositionInRadiusSpherical(Vector3 pos, float radius = 10f, NavMeshHit navHit = default)
    {
        Vector3 offset = UnityEngine.Random.insideUnitSphere * radius;
        offset.y = 0;
        return NavMesh.SamplePosition(pos + offset, out navHit, radius, -1) ? navHit.position : pos;
    }

    public void FlickerLights(bool flickerFlashlights = false, bool disableFlashlights = false)
    {
        Debug.Log("[Lights] flicker");
    }

    public void TurnOnAllLights(bool on)
    {
        Debug.Log("[Lights] " + (on ? "on" : "off"));
    }

    public static EntranceTeleport FindMainEntranceScript(bool getOutsideEntrance = false) =>
        FindObjectsOfType<EntranceTeleport>().FirstOrDefault(e => e.isEntranceToBuilding == getOutsideEntrance);
}
