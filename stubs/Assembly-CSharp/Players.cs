// Stand-in for the game's player and item classes (the game can't be had here): players with
// health, fear, inside/outside state, held items and slots, a camera at eye height, death with a
// ragdoll, and grabbable items that the player grabs, equips, pockets and drops as the game does.
// Also Steamworks.SteamClient, the Steam client stand-in, signed in as STEAM_NAME when that is set.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

public enum CauseOfDeath { Unknown, Bludgeoning, Gravity, Blast, Strangulation, Suffocation, Mauling, Gunshots, Crushing, Drowning, Abandoned, Electrocution }

public class Battery
{
    public float charge = 1f;

    public Battery(bool isEmpty, float newCharge)
    {
        charge = newCharge;
    }
}

public class DeadBodyInfo : MonoBehaviour
{
    public GameNetcodeStuff.PlayerControllerB playerScript;
    public Light nightVisionRadar;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public int scrapValue;
    public Battery insertedBattery = new Battery(false, 1f);
    public GameNetcodeStuff.PlayerControllerB playerHeldBy;
    public bool isInShipRoom;

    public virtual void GrabItem() { }

    public virtual void EquipItem() { }

    public virtual void PocketItem() { }

    public virtual void DiscardItem()
    {
        playerHeldBy = null;
    }

    /// <summary>Called by the ship's charger for the item held up to it.</summary>
    public virtual void ChargeBatteries() => insertedBattery = new Battery(false, 1f);
}

public class WalkieTalkie : GrabbableObject
{
    /// <summary>Clips heard over walkie-talkies, in order.</summary>
    public static readonly List<string> Transmitted = new List<string>();

    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f) =>
        Transmitted.Add(clip ? clip.name : "null");
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername = "Player";
        public ulong playerClientId;
        public ulong actualClientId;
        public ulong playerSteamId;
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public bool isInsideFactory;
        public bool isInHangarShipRoom;
        public int health = 100;
        public bool hasBeenCriticallyInjured;
        public float insanityLevel;
        public float fearLevel;
        public CauseOfDeath causeOfDeath;
        public bool takingFallDamage;
        public float fallValue;
        public float fallValueUncapped;

        public Camera gameplayCamera;
        public Transform localVisor;
        public Rigidbody playerRigidbody;
        public Collider playerCollider;

        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject ItemOnlySlot;
        public int currentItemSlot;
        public GrabbableObject currentlyHeldObjectServer;
        public bool isHoldingObject;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
            playerRigidbody = gameObject.AddComponent<Rigidbody>();
            var body = gameObject.AddComponent<SphereCollider>();
            body.isTrigger = true;
            playerCollider = body;
            var eye = new GameObject("PlayerEye");
            eye.transform.parent = transform;
            eye.transform.localPosition = new Vector3(0, 1.6f, 0);
            gameplayCamera = eye.AddComponent<Camera>();
            localVisor = eye.transform;
        }

        /// <summary>The ship room is the box around the ship's origin; held items are where the player is.</summary>
        private void Update()
        {
            Vector3 p = transform.position;
            isInHangarShipRoom = !isInsideFactory && Mathf.Abs(p.x) < 6 && Mathf.Abs(p.z) < 6 && p.y > -1 && p.y < 5;
            foreach (GrabbableObject item in ItemSlots) if (item) item.isInShipRoom = isInHangarShipRoom;
        }

        /// <summary>Runs on the client that this player belongs to, when it joins.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ConnectClientToPlayerObject()
        {
            GameNetworkManager.Instance.localPlayerController = this;
        }

        public void JumpToFearLevel(float targetFearLevel, bool onlyGoUp = true)
        {
            if (onlyGoUp && targetFearLevel < fearLevel) return;
            fearLevel = targetFearLevel;
        }

        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (!IsOwner || isPlayerDead) return;
            health = Mathf.Max(health - damageNumber, 0);
            Debug.Log($"[Damage] {playerUsername} took {damageNumber} damage, health {health}");
            if (health <= 0) KillPlayer(force, true, causeOfDeath, deathAnimation);
            else if (health < 10) hasBeenCriticallyInjured = true;
        }

        /// <summary>Dead, with the ragdoll StartOfRound.playerRagdolls[deathAnimation] naming the player.</summary>
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default)
        {
            if (!IsOwner || isPlayerDead) return;
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            this.causeOfDeath = causeOfDeath;
            DropAllHeldItems();
            Debug.Log($"[Death] {playerUsername} died: {causeOfDeath}");
            if (spawnBody)
            {
                GameObject body = Instantiate(StartOfRound.Instance.playerRagdolls[deathAnimation], transform.position + positionOffset, transform.rotation);
                var info = body.GetComponent<DeadBodyInfo>();
                info.playerScript = this;
                if (body.GetComponent<Rigidbody>() is Rigidbody rb) rb.velocity = bodyVelocity;
            }
            StartOfRound.Instance.allPlayersDead = StartOfRound.Instance.allPlayerScripts.All(p => !p.isPlayerControlled);
        }

        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true)
        {
            transform.position = pos;
            if (withRotation) transform.eulerAngles = new Vector3(0, rot, 0);
        }

        /// <summary>Field of view around the camera, range and proximity, then a line cast.</summary>
        public bool HasLineOfSightToPosition(Vector3 pos, float width = 45f, int range = 60, float proximityAwareness = -1f, int layerMask = -1)
        {
            float distance = Vector3.Distance(transform.position, pos);
            Transform eye = gameplayCamera.transform;
            return distance < range
                && (Vector3.Angle(eye.forward, pos - eye.position) < width || distance < proximityAwareness)
                && !Physics.Linecast(eye.position, pos, layerMask == -1 ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : layerMask);
        }

        public void GrabObject(GrabbableObject item)
        {
            int slot = Array.FindIndex(ItemSlots, s => s == null);
            if (slot < 0) return;
            if (currentlyHeldObjectServer) currentlyHeldObjectServer.PocketItem();
            ItemSlots[slot] = item;
            currentItemSlot = slot;
            currentlyHeldObjectServer = item;
            isHoldingObject = true;
            item.playerHeldBy = this;
            item.isInShipRoom = isInHangarShipRoom;
            item.GrabItem();
            item.EquipItem();
        }

        public void SwitchToItemSlot(int slot)
        {
            if (currentlyHeldObjectServer) currentlyHeldObjectServer.PocketItem();
            currentItemSlot = slot;
            currentlyHeldObjectServer = ItemSlots[slot];
            isHoldingObject = currentlyHeldObjectServer;
            if (currentlyHeldObjectServer) currentlyHeldObjectServer.EquipItem();
        }

        public void DiscardHeldObject()
        {
            if (!currentlyHeldObjectServer) return;
            GrabbableObject item = currentlyHeldObjectServer;
            ItemSlots[currentItemSlot] = null;
            currentlyHeldObjectServer = null;
            isHoldingObject = false;
            item.transform.position = transform.position;
            item.DiscardItem();
        }

        public void DropAllHeldItems(bool itemsFall = true, bool disconnecting = false)
        {
            for (int i = 0; i < ItemSlots.Length; i++)
            {
                if (!ItemSlots[i]) continue;
                currentItemSlot = i;
                currentlyHeldObjectServer = ItemSlots[i];
                DiscardHeldObject();
            }
        }

        public void DropAllHeldItemsAndSyncNonexact() => DropAllHeldItems();
    }
}

namespace Steamworks
{
    /// <summary>Signed in when the environment variable STEAM_NAME is set, with that name.</summary>
    public static class SteamClient
    {
        public static bool IsValid => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("STEAM_NAME"));
        public static string Name => Environment.GetEnvironmentVariable("STEAM_NAME");
    }
}
