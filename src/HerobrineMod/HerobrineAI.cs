/*
 * Runs a networked enemy that haunts one player at a time. The server draws a target by weighted
 * random choice and sends it to every client through SyncNewTargetClientRpc. Each client then
 * hands ownership to the target's client, and only that client runs the state machine in Update.
 * In the two stalking-style states the entity warps to a hidden spot near the player, shows
 * itself, and vanishes after it is seen or a deadline passes; spent sighting counters move it to
 * the next behaviour index. In the attacking state it chases and warps forward along its path,
 * while DoAIInterval watches for a stuck agent and for the player heading to an exit. Methods
 * tagged WeightedMethod carry weights and apply effects to the player, such as killing, draining
 * batteries or teleporting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Alnolin.HerobrineMod.Enemies;
using Alnolin.HerobrineMod.Networking;
using Alnolin.HerobrineMod.Skins;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Animations;
using Random = UnityEngine.Random;

namespace Alnolin.HerobrineMod
{
	/// <summary>
	/// Enemy whose body, hitboxes and behaviour are controlled only by the client whose local
	/// player is being haunted. Other clients keep it hidden.
	/// </summary>
	public class HerobrineAI : EnemyAI
	{

		/// <summary>
		/// Shared by all instances; created once in Awake and registered with BepInEx's log
		/// sources.
		/// </summary>
		private static ManualLogSource Logger;

		/// <summary>
		/// PlayerCanSeeEntity needs the eye and at least one of these points to be visible. If the
		/// array is empty, the entity never counts as seen.
		/// </summary>
		[Header("Custom Entity")]
		public Transform[] VisiblePoints;
		/// <summary>
		/// Enabled in CheckHauntingLocal only on the haunted player's client.
		/// </summary>
		public HerobrineTracker Tracker;

		/// <summary>
		/// SetPlayerSkin switches this renderer between MainMaterial and SkinMaterial, and puts a
		/// random usable skin texture into SkinMaterial.
		/// </summary>
		public SkinnedMeshRenderer MainRenderer;
		public Material MainMaterial;
		public Material SkinMaterial;

		/// <summary>
		/// Played on creatureVoice when the entity is hit during a chase.
		/// </summary>
		public AudioClip[] HitAudioClips;

		/// <summary>
		/// Looked up once in Awake. When none exists, SendRandomSignal does nothing.
		/// </summary>
		private SignalTranslator signalTranslator;
        private bool hasSignalTranslator => signalTranslator != null;

		/// <summary>
		/// Jumpscare model, created on first use and reused after that. It gets a random material
		/// from JumpSMaterials each time.
		/// </summary>
		public GameObject JumpSPrefab;
        public Material[] JumpSMaterials;
		public AudioClip[] JumpSClips;
		private GameObject JumpSInstance;
		private SkinnedMeshRenderer JumpSRenderer;
		/// <summary>
		/// Non-null while a jumpscare is running, so JumpSAwake never starts a second one on top of
		/// it.
		/// </summary>
		private Coroutine JumpSCoroutine;
        /// <summary>
        /// Absolute Time.time at which the current jumpscare hides again.
        /// </summary>
        float JumpSTime;
        /// <summary>
        /// Minimum and maximum jumpscare length in seconds, drawn uniformly each time.
        /// </summary>
        public Vector2 JumpSDuration = new Vector2(0.2f, 0.4f);

        /// <summary>
        /// Hitboxes are switched by SetEnemyVisible. The scan node box is on only while the entity
        /// is visible and attacking.
        /// </summary>
        [Header("Entity Rig")]
		public BoxCollider EntityHitbox;
		public ScanNodeProperties ScanNodeProps;
		public BoxCollider ScanNodeHitbox;
		public Transform EntityHead;
		public Transform EntityBody;
		/// <summary>
		/// Source 0 is pointed at the haunted player's camera in CheckHauntingLocal. Its weight is
		/// set per frame by the stalking and chasing logic.
		/// </summary>
		public LookAtConstraint EntityLookAt;
		/// <summary>
		/// Helper transform that turns toward the player so its yaw can be copied onto the body
		/// without pitch.
		/// </summary>
		public Transform TurnCompass;

		/// <summary>
		/// Indexed by behaviour state index in SwitchState. Supplies the timing, counter and range
		/// values for that state and its vanish clips.
		/// </summary>
		public StateInfo[] StateInfos;

		[Header("Audio Clips")]
		public AudioSource AudioSFX;

		/// <summary>
		/// NameToDialog is static and built from the Dialogs array of whichever instance first
		/// calls SendDialog. It is keyed by each asset's name, and later instances reuse it.
		/// </summary>
		[Header("Dialogs")]
		public DialogMessages[] Dialogs;
		private static Dictionary<string, DialogMessages> NameToDialog;

		/// <summary>
		/// When set to a living, controlled player, target selection gives every other player
		/// weight 0.
		/// </summary>
		public PlayerControllerB PlayerSpawnedBy { get; set; }

		/// <summary>
		/// Last value passed to SetEnemyVisible. It lets non-owners hide only once, and rerolls the
		/// skin only on a hidden-to-visible change.
		/// </summary>
		private bool lastVisibility = false;

		/// <summary>
		/// Updated only in DoAIInterval and kept apart from hauntingLocalPlayer. Exit tracking and
		/// the skin reset depend on it.
		/// </summary>
		private bool isHauntingLocal = false;
		private bool isUsingPlayerSkin = false;
		/// <summary>
		/// When true, the first sighting in the Stalking state escalates at once instead of waiting
		/// for the counter.
		/// </summary>
		private bool isInCompanyBuilding = false;

		/// <summary>
		/// Detached to the world origin in Awake. It is active exactly while the scan node hitbox
		/// is enabled, and destroyed along with the enemy.
		/// </summary>
		public GameObject antiCheatObj;

		/// <summary>
		/// Unscaled time before which the server ignores retarget calls. Each selection sets it 10
		/// seconds ahead.
		/// </summary>
		private float lastTargetRequestServer = 0f;
		private bool isNextTarget = false;
		/// <summary>
		/// Copied from the server's RPC. A requested retarget resets the sighting counter and timer
		/// in CheckHauntingLocal.
		/// </summary>
		private bool lastTargetWasRequested = false;

		/// <summary>
		/// Static across instances. It is compared with playerClientId on non-requested picks, and
		/// written only for the first target this instance picks.
		/// </summary>
		public static int LastHauntedID = -1;

		private Coroutine waitForInitCr;

		/// <summary>
		/// Sightings left in the current state. When decremented to 0 or below, the state
		/// escalates.
		/// </summary>
		private int stateActionCounter = 0;
		/// <summary>
		/// Absolute Time.time deadline for the next step of the stalk cycle. Setting it to 0 makes
		/// the next check expire immediately.
		/// </summary>
		private float stateActionTimer = 0f;
        /// <summary>
        /// Used with two meanings: in stalking it is a distance threshold from GetRange, and in
        /// chasing it is a time deadline for the reposition check.
        /// </summary>
        private float stateActionTimeout = 0f;
        /// <summary>
        /// Chase deadline for the next forward warp along the path. It is also pushed back after a
        /// reposition warp.
        /// </summary>
        private float stateActionBoost = 0f;
		/// <summary>
		/// True once the player has spotted the current appearance.
		/// </summary>
		private bool seenByPlayer = false;
		/// <summary>
		/// True while an appearance is placed and visible, waiting to be seen or to time out.
		/// </summary>
		private bool stateBusy = false;
		/// <summary>
		/// Set by TryFindingHauntPosition when no spot was found. Stalking then waits for the retry
		/// delay.
		/// </summary>
		private bool stareFailed = false;

		/// <summary>
		/// Counted over the instance's life. After more than one sighting, light scares raise fear
		/// to 0.6 instead of 0.2.
		/// </summary>
		private int totalTimesSeen = 0;

		private float stateStartTime;
		/// <summary>
		/// Seconds since the last SwitchState.
		/// </summary>
		private float stateTime => UnityEngine.Time.time - stateStartTime;
		private StateInfo currentStateInfo;
		/// <summary>
		/// SendRandomSignal cuts each entry to its first 10 characters before showing it.
		/// </summary>
		public string[] SignalMessages = new string[]
		{
			"U ARE DEAD",
			"I SEE YOU",
			"NOT SORRY",
			"GO AHEAD",
			"TRY N HIDE",
			"NO ESCAPE?",
			"NOT SAFE",
			"WHY RUN?",
			"DEAD MAN",
			"JESTER",
			"NO",
			"HELPLESS",
			"HOPELESS",
			"ENDLESS",
			"SCARED?",
			"RUN",
			"LOOK BHU"
		};

		[Header("Jumpscare Stuff")]
		public Vector2Int JumpSRarity = new Vector2Int(100, 100);
		const float playerFOV = 60f;

		/// <summary>
		/// Defers the warp effect to the next chase frame, so it spawns after Warp has moved the
		/// entity.
		/// </summary>
		private bool effectNextFrame = false;
		/// <summary>
		/// Player's isInsideFactory as last seen by the chase. A change triggers a relocation warp.
		/// </summary>
		private bool insideLastFrame = false;

		/// <summary>
		/// x is the normal chase speed and y the speed when the player holds a defensive weapon. z
		/// is the shortest forward warp during a chase.
		/// </summary>
		public Vector4 AgentSpeeds = new Vector4(5.3f, 8f, 4f, 10f);
		private float currentAgentSpeed = 0f;

        /// <summary>
        /// Scratch path for the reachability checks in HitEnemy.
        /// </summary>
        private NavMeshPath navMeshPath;

		/// <summary>
		/// Starts a jumpscare of random length only when none is running.
		/// </summary>
		private void JumpSAwake()
		{
			if (JumpSCoroutine == null)
            {
				JumpSCoroutine = StartCoroutine(JumpSAction(UnityEngine.Random.Range(JumpSDuration.x, JumpSDuration.y)));
			}
		}
        /// <summary>
        /// Each frame, keeps the model one unit in front of the haunted player, turned back toward
        /// them, until JumpSTime passes. Then it hides the model and clears JumpSCoroutine so a
        /// later jumpscare can start.
        /// </summary>
        private IEnumerator JumpSAction(float duration)
		{
			if (!JumpSInstance)
			{
				JumpSInstance = Instantiate(JumpSPrefab);
				JumpSRenderer = JumpSInstance.GetComponentInChildren<SkinnedMeshRenderer>(true);
            }

            JumpSTime = Time.time + duration;
			JumpSRenderer.sharedMaterial = JumpSMaterials[UnityEngine.Random.Range(0, JumpSMaterials.Length)];
			JumpSInstance.SetActive(true);

			StateInfo.PlayRandomClipAt(AudioSFX, JumpSClips, true);

			while (Time.time < JumpSTime)
			{
				JumpSInstance.transform.position = hauntingPlayer.transform.position + hauntingPlayer.transform.forward;
				JumpSInstance.transform.forward = -hauntingPlayer.transform.forward * 1.8f;
				yield return null;
            }

            JumpSInstance.SetActive(false);
			JumpSCoroutine = null;
        }

		/// <summary>
		/// Builds the name map lazily on first use. The Dictionary indexer throws
		/// KeyNotFoundException for a name missing from Dialogs. The tag is passed through to
		/// GetRandom.
		/// </summary>
		private void SendDialog(string name, string tag = null)
		{
			if (NameToDialog == null)
			{
				NameToDialog = new Dictionary<string, DialogMessages>();
				foreach (DialogMessages dm in Dialogs) NameToDialog[dm.name] = dm;
            }
			SendChatMessage(NameToDialog[name].GetRandom(tag), true);
		}

		/// <summary>
		/// Destroys the detached antiCheatObj too, since it was unparented in Awake and would
		/// otherwise outlive the enemy.
		/// </summary>
		public override void OnDestroy()
		{
			base.OnDestroy();
			HerobrineMinion.OnDestroy();
			if (antiCheatObj) Destroy(antiCheatObj);
		}
		/// <summary>
		/// Runs before Start. It sets up the paths used by exit tracking and HitEnemy, checks for
		/// the company scene, and detaches antiCheatObj.
		/// </summary>
		private void Awake()
		{
			if (Logger == null)
			{
				Logger = new ManualLogSource("HerobrineAI");
				BepInEx.Logging.Logger.Sources.Add(Logger);
			}
			Logger.LogInfo("Removed Herobrine");
			entrancePath = new NavMeshPath();
            navMeshPath = new NavMeshPath();

            // Each link is null-checked, so this reads false when no round or level is loaded.
            isInCompanyBuilding = StartOfRound.Instance && StartOfRound.Instance.currentLevel && StartOfRound.Instance.currentLevel.sceneName == "CompanyBuilding";
            if (isInCompanyBuilding) Logger.LogInfo("In company building..");

            RedstoneTorchProp.wasSpawnedThisRound = true;
            // Looked up only once per spawn.
            signalTranslator = UnityEngine.Object.FindObjectOfType<SignalTranslator>();

			// Unparented and reset so it stays at the origin whatever the enemy does. It stays
			// hidden until SetEnemyVisible enables it.
			antiCheatObj.transform.parent = null;
			antiCheatObj.transform.position = Vector3.zero;
			antiCheatObj.transform.rotation = Quaternion.identity;
			antiCheatObj.transform.localScale = Vector3.one;
			antiCheatObj.SetActive(false);
		}

		/// <summary>
		/// Does nothing until minecraftPlayer is set from the target in SyncNewTargetClientRpc.
		/// </summary>
		private void SpawnEffectByIndex(Vector3 pos, int index, bool sync=false)
		{
			if (!minecraftPlayer) return;
			minecraftPlayer.SpawnEffectByIndex(pos, index, sync);
		}

        /// <summary>
        /// Sent by the owner, which is the haunted client, when a chase ends. The server then draws
        /// with requested set to true, so the current target gets weight 1.
        /// </summary>
        [ServerRpc]
        private void RequestNewTargetServerRpc()
		{
			Logger.LogInfo("Herobrine wants a new target to haunt.");
			SetNewTargetOnServer(true);
		}

        /// <summary>
        /// Weighted target draw on the server. A living, controlled player starts at 100 and gains
        /// bonuses: +15 if most insane (above 1), +10 for most turns, +10 if critically injured,
        /// +24 for holding scrap worth over 150, +250 for holding Plugin.ItemDef, +20 outside the
        /// ship and +30 inside the factory. For example, an uninjured player in the factory holding
        /// 200-value scrap gets 100+20+30+24 = 174. The 10-second cooldown throttles Update, which
        /// calls this every frame while there is no valid target.
        /// </summary>
        private void SetNewTargetOnServer(bool requested)
        {
            if (!IsServer || Time.unscaledTime < lastTargetRequestServer) return;
			Logger.LogInfo("Requesting new target.");

			float highestInsanity = 0;
			int highestTurnAmount = 0;
            int mostTurnsIndex = 0;
            int mostInsaneIndex = 0;

            PlayerStats[] stats = StartOfRound.Instance.gameStats.allPlayerStats;
            PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;

			// Bounds both loops so neither array is indexed past its end.
			var length = Mathf.Min(stats.Length, players.Length);

			// Ties keep the earliest index. If every value is 0, index 0 stays marked, but the
			// insanity bonus still needs a value above 1.
			for (int i = 0; i < length; i++)
			{
				if (stats[i].turnAmount > highestTurnAmount)
				{
					highestTurnAmount = stats[i].turnAmount;
					mostTurnsIndex = i;
				}

				if (players[i].insanityLevel > highestInsanity)
				{
					highestInsanity = players[i].insanityLevel;
					mostInsaneIndex = i;
				}
			}

			var chances = new int[length];
			for (int i = 0; i < length; i++)
			{
				var hauntedPlayer = players[i];


				// Empty slots and dead players can never be drawn.
				if (!hauntedPlayer.isPlayerControlled || hauntedPlayer.isPlayerDead)
				{
					chances[i] = 0;
                    continue;
                }
				else if (PlayerSpawnedBy && PlayerSpawnedBy.isPlayerControlled && !PlayerSpawnedBy.isPlayerDead)
				{
					// The spawning player, while alive, becomes the only candidate.
					chances[i] = hauntedPlayer == PlayerSpawnedBy ? 100 : 0;
					continue;
				}

				chances[i] += 100;
				if (mostInsaneIndex == i) if (highestInsanity > 1f) chances[i] += 15;
				if (mostTurnsIndex == i) chances[i] += 10;
				if (hauntedPlayer.hasBeenCriticallyInjured) chances[i] += 10;
				if (hauntedPlayer.currentlyHeldObjectServer != null && hauntedPlayer.currentlyHeldObjectServer?.scrapValue > 150) chances[i] += 24;
                if (hauntedPlayer.currentlyHeldObjectServer != null && hauntedPlayer.currentlyHeldObjectServer?.itemProperties == Plugin.ItemDef) chances[i] += 250;
				if (!hauntedPlayer.isInHangarShipRoom) chances[i] += 20;
				if (hauntedPlayer.isInsideFactory) chances[i] += 30;

				// Sets the weight to 1 rather than 0, so a repeat target is unlikely but still
				// possible when it is the only candidate.
				if (!requested && LastHauntedID == (int)hauntedPlayer.playerClientId) chances[i] = 1;
				if (requested && lastTargetIndex == i) chances[i] = 1;

				// Applied after the exclusions, so a friend weight can lift an excluded player
				// again. A negative weight is clamped to 0 below.
				var bonus = GetFriendWeights(hauntedPlayer.playerSteamId);
				if (bonus != 0)
				{
					Logger.LogMessage($"Adding weight of '{bonus}' to friend '{hauntedPlayer.playerUsername}'");
					chances[i] += bonus;
                }
				chances[i] = Mathf.Max(0, chances[i]);
			}

			// If every weight is 0, the total is 0 and Random.Range(0,0) returns 0. The loop then
			// finds nothing, so players[0] is chosen.
			var chosenIndex = GetRandomIndexFromWeights(chances);
            hauntingPlayer = players[chosenIndex];

			// Switch to any player alive
            if (hauntingPlayer.isPlayerDead)
            {
                // Checks only isPlayerDead, so the fallback can land on an uncontrolled slot. The
                // isPlayerControlled check below catches that.
                for (var i = 0; i < players.Length; i++)
				{
					if (!players[i].isPlayerDead)
					{
						hauntingPlayer = players[i];
						chosenIndex = i;
						break;
                    }
				}
            }

            // Only a controlled player is broadcast. Otherwise hauntingPlayer stays invalid on the
            // server, and Update retries once the cooldown ends.
            if (hauntingPlayer.isPlayerControlled)
            {
				lastTargetIndex = chosenIndex;
                SyncNewTargetClientRpc((int)hauntingPlayer.playerClientId, requested);
				if (!isNextTarget)
				{
					LastHauntedID = chosenIndex;
					isNextTarget = true;
                }
            }
			else
			{
				Logger.LogWarning("Could not find a target player.");
			}
			// Applied whether or not a target was found.
			lastTargetRequestServer = Time.unscaledTime + 10f;
		}

        /// <summary>
        /// Runs on every client. Each one stores the target and its networking component and asks
        /// for ownership to move to the target's client. If Start has not run yet,
        /// CheckHauntingLocal waits in a coroutine.
        /// </summary>
        [ClientRpc]
        internal void SyncNewTargetClientRpc(int id, bool isReq)
		{
			lastTargetWasRequested = isReq;
			Logger.LogInfo("Received target from server: " + id);
			hauntingPlayer = StartOfRound.Instance.allPlayerScripts[id];
			minecraftPlayer = hauntingPlayer.GetComponent<MinecraftPlayerNetworking>();
			ChangeOwnershipOfEnemy(hauntingPlayer.actualClientId);

			if (!IsInitialized)
			{
				Logger.LogInfo("Not initialized");
				if (waitForInitCr == null) waitForInitCr = StartCoroutine(CheckAfterInit());
			}
			else
			{
				CheckHauntingLocal();
			}
        }

		/// <summary>
		/// Passes when a roll in 0..99 is at or below the chance, so 20 means 21 in 100. It
		/// imitates the signal translator: any running display coroutine is stopped, the device's
		/// timestamp is updated, and a new display starts on HUDManager.
		/// </summary>
		private void SendRandomSignal(int chance = 20)
		{
			if (!hasSignalTranslator || UnityEngine.Random.Range(0, 100) > chance) return;
            string message = SignalMessages[UnityEngine.Random.Range(0, SignalMessages.Length)];
            Logger.LogInfo("Sending random signal: " + message);

            signalTranslator.timeLastUsingSignalTranslator = Time.realtimeSinceStartup;
            if (signalTranslator.signalTranslatorCoroutine != null)
            {
                HUDManager.Instance.StopCoroutine(signalTranslator.signalTranslatorCoroutine);
            }
            string trimmedMessage = message.Substring(0, Mathf.Min(message.Length, 10));
            signalTranslator.signalTranslatorCoroutine = HUDManager.Instance.StartCoroutine(HUDManager.Instance.DisplaySignalTranslatorMessage(trimmedMessage, -signalTranslator.timesSendingMessage, signalTranslator));
        }

        /// <summary>
        /// Waits for Start to set IsInitialized, so the state switch has its nav data and nodes
        /// before running.
        /// </summary>
        IEnumerator CheckAfterInit()
		{
            while (!IsInitialized) yield return null;
            CheckHauntingLocal();
            waitForInitCr = null;
		}

		/// <summary>
		/// Decides whether this client is haunted and hides the entity either way. Only the haunted
		/// client enables the tracker, the look-at and client-side AI, aims the look-at at the
		/// player's camera, and restarts in Stalking. A requested retarget zeroes the counter and
		/// timer, so the first sighting escalates and the cycle starts at once.
		/// </summary>
		private void CheckHauntingLocal()
		{
			hauntingLocalPlayer = GameNetworkManager.Instance.localPlayerController == hauntingPlayer;
            SetEnemyVisible(false);

            Tracker.SetEnabled(hauntingLocalPlayer);
            EntityLookAt.enabled = hauntingLocalPlayer;
            SetClientCalculatingAI(hauntingLocalPlayer);
            if (hauntingPlayer)
            {
                if (hauntingLocalPlayer)
                {
                    Logger.LogInfo("Haunting local player: " + hauntingPlayer.playerUsername);
					var constraint = EntityLookAt.GetSource(0);
					constraint.sourceTransform = hauntingPlayer.gameplayCamera.transform;
					EntityLookAt.SetSource(0, constraint);
					SwitchState((int)BehaviourIndex.Stalking);
					if (lastTargetWasRequested)
					{
						Logger.LogInfo("Haunting local was requested!");
						stateActionCounter = 0;
						stateActionTimer = 0;
                    }

					SendRandomSignal(20);

                    var networking = hauntingPlayer.GetComponent<MinecraftPlayerNetworking>();
					if (networking)
					{
						networking.SyncWithServer();
					}
                }
                else
                {
					Logger.LogInfo("Haunting remote player: " + hauntingPlayer.playerUsername);
				}
			}
		}

		/// <summary>
		/// Raises a point by the eye's height above the root, so visibility tests are made at head
		/// height.
		/// </summary>
		private Vector3 GetEyeLevelPos(Vector3 pos)
		{
			return pos += Vector3.up * Mathf.Abs(eye.position.y - transform.position.y);
		}
        /// <summary>
        /// Needs two things: nothing in collidersAndRoomMask between the player's camera and the
        /// point, and the game's own line-of-sight test with the given view angle, range and
        /// proximity.
        /// </summary>
        private bool PlayerCanSeePoint(Vector3 point, bool getEyeLevel = false, int range = 100, float proximity = 1f, float field = 60f)
        {
            if (getEyeLevel) point = GetEyeLevelPos(point);
            return !Physics.Linecast(hauntingPlayer.gameplayCamera.transform.position, point, StartOfRound.Instance.collidersAndRoomMask) && hauntingPlayer.HasLineOfSightToPosition(point, field, range, proximity, -1);
        }
		private bool PlayerCanSeeTransform(Transform tran)
		{
			return PlayerCanSeePoint(tran.position);
        }
		/// <summary>
		/// Needs the eye plus at least one VisiblePoint.
		/// </summary>
		private bool PlayerCanSeeEntity()
		{
			return PlayerCanSeeTransform(eye) && VisiblePoints.Any(PlayerCanSeeTransform);
        }

		/// <summary>
		/// One stalk cycle. While idle, it waits for stateActionTimer, then picks a spot and
		/// appears until the stalking deadline. While visible, the first sighting swaps in the
		/// staring deadline and a distance threshold. Getting closer than that threshold, or than
		/// MinRange, ends the appearance. When it expires, a spent sighting counter escalates the
		/// state; otherwise the entity hides and may flicker lights or spawn a minion.
		/// </summary>
		private void State_Stalking(bool isCreeping=false)
		{
			float currentTime = Time.time;

			if (stateBusy)
			{
				UpdateBodyRotation();
				if (!seenByPlayer && PlayerCanSeeEntity())
				{
                    if (Random.Range(0, 100) < JumpSRarity[currentBehaviourStateIndex])
                    {
                        JumpSAwake();
                    }

                    seenByPlayer = true;
					// After being seen, it lingers only for the staring time instead of the full
					// stalking time.
					stateActionTimer = currentStateInfo.GetStaring();
					stateActionTimeout = currentStateInfo.GetRange();
					currentStateInfo.PlayRandomVanishClip(AudioSFX);
					totalTimesSeen++;
				}
				var distance = Vector3.Distance(hauntingPlayer.transform.position, transform.position);
				// Approaching a seen appearance, or getting within MinRange of any appearance,
				// zeroes the deadline so it vanishes on this same call.
				if ((seenByPlayer && distance < stateActionTimeout) || distance < currentStateInfo.MinRange)
				{
					stateActionTimer = 0f;
				}
			}

			if (currentTime > stateActionTimer)
			{
				if (stateBusy)
				{
					// The next appearance waits the interval after a sighting, or the shorter
					// retry delay if nobody saw it.
					stateActionTimer = seenByPlayer ? currentStateInfo.GetInterval() : currentStateInfo.GetRetry();
					stateBusy = false;

                    if (seenByPlayer)
					{
						// In the company building, Stalking escalates on its first sighting.
						if (--stateActionCounter <= 0 || (isInCompanyBuilding && currentBehaviourStateIndex == (int)BehaviourIndex.Stalking))
						{
							if (Random.Range(0, 100) < 80)
							{
								FlipLightsBreakerServerRpc();
								RoundManager.Instance.FlickerLights(true, true);
							}
							if (currentBehaviourStateIndex == (int)BehaviourIndex.Stalking)
							{
								SendRandomSignal(30);
							}
							hauntingPlayer.JumpToFearLevel(1, true);
							// Returns before the hide step, because SwitchState sets visibility
							// for the new state itself.
							SwitchState(currentBehaviourStateIndex + 1);
							return;
						}
					}
					SetEnemyVisible(false);
					SendRandomSignal(4);
					if (seenByPlayer)
					{
						// Light scare odds are 42% when creeping and 18% when stalking. Both need
						// the appearance to have been seen.
						if (Random.Range(0, 100) < (isCreeping ? 42 : 18))
						{
							RoundManager.Instance.FlickerLights(true, true);
							MessWithLightsServerRpc();
							hauntingPlayer.JumpToFearLevel(totalTimesSeen > 1 ? 0.6f : 0.2f, true);
						}
					}
					if (seenByPlayer)
					{
						// Minion odds are 28% when creeping and 6% when stalking.
						if (Random.Range(0, 100) < (isCreeping ? 28 : 6))
						{
							HerobrineMinion.Instantiate(transform.position, hauntingPlayer);
						}
					}
					return;
				}
				// Tries a spot behind the player with 50% or 5% odds. With 40% or 25% odds it also
				// samples 3 to 5 random directions, since the integer Random.Range excludes its
				// maximum. Otherwise it falls back to the nearest AI node.
				TryFindingHauntPosition(behindPlayer: Random.Range(0, 100) < (isCreeping ? 50 : 5), randomDirectionSamples: Random.Range(0, 100) < (isCreeping ? 40 : 25) ? Random.Range(3, 6) : 0);

                seenByPlayer = false;
				// No spot was found: it stays idle and tries again after the retry delay.
				if (stareFailed)
				{
					stateActionTimer = currentStateInfo.GetRetry();
					return;
				}
				stateBusy = true;
				stateActionTimer = currentStateInfo.GetStalking();

				// Copies only the compass's yaw, so the body faces the player without tilting.
				TurnCompass.LookAt(hauntingPlayer.transform.position);
				transform.eulerAngles = new Vector3(transform.eulerAngles.x, TurnCompass.eulerAngles.y, transform.eulerAngles.z);
			}
		}

		/// <summary>
		/// Same cycle with the creeping odds: more lights, minions and spots behind the player.
		/// </summary>
		private void State_Creeping()
		{
            State_Stalking(true);
        }

		/// <summary>
		/// Chase frame. SwitchState already set the movement target. This method blends the head
		/// look, relocates when the player moves between inside and outside, ends the chase on its
		/// deadline or when the player is over 100 m away, repositions when the entity is far or
		/// stuck, and warps forward along the path when the player can see it.
		/// </summary>
		private void State_Chasing()
		{
			if (effectNextFrame)
			{
                effectNextFrame = false;
				SpawnEffectByIndex(transform.position, 0);
            }

            // A negative dot product means the player is in front, so the head looks fully at
            // them. The weight is eased at a rate of 15 per second.
            float targetWeight = Vector3.Dot(transform.forward, transform.position - hauntingPlayer.transform.position) < 0 ? 1f : 0f;
			EntityLookAt.weight = Mathf.Lerp(EntityLookAt.weight, targetWeight, 15f * Time.deltaTime);

            float currentTime = Time.time;
            float distance = Vector3.Distance(transform.position, hauntingPlayer.transform.position);

            // An inside/outside change while the player is not in the ship uses this branch
            // instead of the end check for this frame.
            if (insideLastFrame != hauntingPlayer.isInsideFactory && !hauntingPlayer.isInHangarShipRoom)
			{
				var dest = TryFindingHauntPosition(false, false, behindPlayer: Random.Range(0, 100) < 50, randomDirectionSamples: Random.Range(0, 100) < 50 ? Random.Range(4, 10) : 0, findNodes: true);

				Logger.LogInfo("Trying to relocate and warp to: " +  dest);
				if (dest != Vector3.zero)
				{
					agent.Warp(dest);
					SpawnEffectByIndex(dest, 0);
				}

                insideLastFrame = hauntingPlayer.isInsideFactory;

            }
			else if (currentTime > stateActionTimer || distance > 100f)
			{
                currentStateInfo.PlayRandomVanishClip(AudioSFX);
                SwitchState((int)BehaviourIndex.Creeping);
				if (Random.Range(0, 100) < 50)
				{
                    RequestNewTargetServerRpc();
                }
				return;
			}
            if (currentTime > stateActionTimeout)
			{
				// Repositions when more than 30 m away, when the player is heading for an exit, or
				// when stuck and within 2 s of navTimeout.
				if (distance > 30f || findingExit || (isNavStuck && Time.time + 2f > navTimeout))
				{
					// It only warps while the player cannot see its eye, unless the agent is
					// stuck.
					if (!PlayerCanSeePoint(eye.position, proximity: 2f, field: 70f) || isNavStuck)
					{
                        Vector3 warpPos = Vector3.zero;
                        // The warp point comes from walking the player-to-exit path. currentDist
                        // is reset so exit tracking starts over.
                        if (findingExit && NavMesh.CalculatePath(hauntingPlayer.transform.position, currentPoint, -1, entrancePath))
                        {
                            findingExit = false;
                            NavMeshUtils.Update(2, entrancePath);
                            warpPos = GetPathPointOutOfLOV(entrancePath.corners, 3f);
                            currentDist = 0f;
                        }
                        // Evaluated as (no point and farther than 8 m) or stuck, so a stuck agent
                        // always searches again, even after an exit point was found.
                        if (warpPos == Vector3.zero && distance > 8f || isNavStuck) warpPos = TryFindingHauntPosition(staringMode: false, mustBeInLOS: false, behindPlayer: isNavStuck, randomDirectionSamples: isNavStuck ? 6 : 0);
                        if (warpPos != Vector3.zero)
						{
							// Delays the next forward warp after a reposition.
							stateActionBoost = currentStateInfo.GetStaring();
                            agent.Warp(RoundManager.Instance.GetNavMeshPosition(warpPos, navHit, 5f));
                        }
					}
					stateActionTimeout = currentStateInfo.GetStalking();
				}
			}
            // The forward warp is skipped when the path is under 6 m or the player cannot see the
            // eye. The staring delay is renewed either way.
            if (currentTime > stateActionBoost)
            {
				stateActionBoost = currentStateInfo.GetStaring();

				float distPath = GetPathDistance(agent.path);
				Logger.LogInfo("Path Distance: " + distPath);
				if (distPath < 6f || !PlayerCanSeePoint(eye.position, proximity: 1f, field: 60f)) return;

				// On long paths the power 0.6 pushes the weight toward 1. For example, a 20 m path
				// with roll 0.5 gives a weight of about 0.66, and lerp(4, 18, 0.66) is about 13.2
				// m along the path. On short paths the power 1.5 pushes toward z instead: an 8 m
				// path with roll 0.5 gives about 4.7 m.
				var weight = Mathf.Pow(UnityEngine.Random.Range(0f, 1f), distPath > 15f ? 0.6f : 1.5f);
				var randomSample = Mathf.Lerp(AgentSpeeds.z, distPath - 2f, weight);
				// Keeps the warp at least 2 m short of the path's end.
				randomSample = Mathf.Min(randomSample, distPath - 2f);

				var p = GetPointByDistance(agent.path, randomSample);
				agent.Warp(p);
                effectNextFrame = true;
                RoundManager.Instance.FlickerLights(true, true);
            }
		}
		/// <summary>
		/// Walks the corners, adding up segment lengths. For corners (0,0,0), (4,0,0), (4,0,6) and
		/// distance 7, the first segment covers 4 and the remaining 3 along the second gives
		/// (4,0,3). It returns Vector3.zero when the distance is beyond the path or there are fewer
		/// than two corners.
		/// </summary>
		static Vector3 GetPointByDistance(NavMeshPath path, float distance)
		{
            Vector3[] corners = path.corners;
			float accumulatedDistance = 0f;

			for (int i = 1; i < corners.Length; i++)
			{
                float segmentDistance = Vector3.Distance(corners[i - 1], corners[i]);
				if (accumulatedDistance + segmentDistance >= distance)
				{
					float remainingDistance = distance - accumulatedDistance;
					Vector3 direction = (corners[i] - corners[i - 1]).normalized;
					return corners[i - 1] + direction * remainingDistance;
				}
				accumulatedDistance += segmentDistance;
			}
			return Vector3.zero;
		}

		/// <summary>
		/// Chooses AgentSpeeds.y when the player's current item is a defensive weapon, otherwise
		/// AgentSpeeds.x. It is applied on each SwitchState and each AI interval, which also
		/// overrides the zero speed set by SetHauntStarePosition.
		/// </summary>
		private void UpdateAgentSpeed()
		{
			if (currentBehaviourStateIndex < (int)BehaviourIndex.Attacking) currentAgentSpeed = 0f;
			if (!hauntingPlayer.isHoldingObject)
			{
                currentAgentSpeed = AgentSpeeds.x;
            }
            else {
				var item = GetHauntedPlayerItem()?.itemProperties;
				currentAgentSpeed = item && item.isDefensiveWeapon ? AgentSpeeds.y : AgentSpeeds.x;
			}
            agent.speed = currentAgentSpeed;
        }
		/// <summary>
		/// An out-of-range slot index falls back to ItemOnlySlot.
		/// </summary>
		private GrabbableObject GetHauntedPlayerItem()
		{
			int index = hauntingPlayer.currentItemSlot;
			if (index < 0 || index >= hauntingPlayer.ItemSlots.Length)
			{
				return hauntingPlayer.ItemOnlySlot;
			}
			return hauntingPlayer.ItemSlots[index];
		}

        /// <summary>
        /// Steps along the path in stepLength increments from its first corner. A leftover step
        /// carries across corners: with a 3 m step and a 1 m segment, it moves 2 m along the next
        /// segment. Each sample is tested at eye height, and the second hidden sample is returned,
        /// even if the two are not adjacent. Without two hidden samples it returns the last corner
        /// when hidden, else Vector3.zero.
        /// </summary>
        private Vector3 GetPathPointOutOfLOV(Vector3[] path, float stepLength)
        {
            if (path.Length < 2) return Vector3.zero;

            Vector3 currentPoint = path[0];
            int i = 1;
			bool foundOnce = false;
            while (i < path.Length)
            {
                Vector3 nextPoint = path[i];

                float segmentLength = Vector3.Magnitude(nextPoint - currentPoint);
                if (segmentLength >= stepLength)
                {
                    currentPoint = Vector3.MoveTowards(currentPoint, nextPoint, stepLength);
                    
					if (!PlayerCanSeePoint(currentPoint, getEyeLevel: true, range: int.MaxValue, proximity: 10f))
                    {
						if (foundOnce) return currentPoint;
                        foundOnce = true;
                    }

                }
                else {
                    float remainingStep = stepLength - segmentLength;
                    currentPoint = nextPoint;
                    i++;

                    if (i < path.Length)
                    {
                        nextPoint = path[i];
                        currentPoint = Vector3.MoveTowards(currentPoint, nextPoint, remainingStep);
                        
						if (!PlayerCanSeePoint(currentPoint, getEyeLevel: true, range: int.MaxValue, proximity: 10f))
                        {
							if (foundOnce) return currentPoint;
							foundOnce = true;
						}
					}
                }
            }
			currentPoint = path[path.Length - 1];
			return !PlayerCanSeePoint(currentPoint, getEyeLevel: true, range: int.MaxValue, proximity: 10f) ? currentPoint : Vector3.zero;
        }

		/// <summary>
		/// Loads the state's StateInfo and resets the counter, the deadline and busy flag. The
		/// entity becomes visible only for Attacking, which also sets up the chase timers, movement
		/// target, scare and exit tracking. All states clear the stuck tracking and restart
		/// stateTime.
		/// </summary>
		private void SwitchState(int index)
		{
			Logger.LogInfo("Switching State Index: " + index);
			currentStateInfo = StateInfos[index];

			SwitchToBehaviourStateOnLocalClient(index);
			bool isInChase = index == (int)BehaviourIndex.Attacking;


			stateActionTimer = currentStateInfo.GetInterval();
			stateActionCounter = currentStateInfo.GetCounter();
			stateBusy = false;
			SetEnemyVisible(isInChase);
			MainRenderer.enabled = true;
			// The walk animation plays only while chasing.
			creatureAnimator.SetBool("Walk", isInChase);

			if (isInChase)
			{
                stateActionTimeout = currentStateInfo.GetStalking();
                stateActionBoost = currentStateInfo.GetStaring();
                SetMovingTowardsTargetPlayer(hauntingPlayer);
				currentStateInfo.PlayRandomVanishClip(AudioSFX);
				hauntingPlayer.JumpToFearLevel(1f, true);
                ResetTraversing();
				insideLastFrame = hauntingPlayer.isInsideFactory;
				creatureSFX.Play();
			}
			else
			{
				creatureSFX.Stop();
			}
			// Must set these or else the agent can do random stuff
			movingTowardsTargetPlayer = isInChase;
			moveTowardsDestination = isInChase;
			isNavStuck = false;
            navTimeout = 0f;

			stateStartTime = Time.time;
            UpdateAgentSpeed();
			// True only when the hangar doors are closed and the player is in the ship room.
			isInsidePlayerShip = StartOfRound.Instance.hangarDoorsClosed && hauntingPlayer.isInHangarShipRoom;
		}

        /// <summary>
        /// Forces full look-at weight. Once the head is turned more than 40 degrees from the body,
        /// the body's yaw is slerped toward the head's yaw at 4 times deltaTime per frame.
        /// </summary>
        private void UpdateBodyRotation()
        {
			float headChange = Quaternion.Angle(transform.rotation, EntityHead.rotation);
			EntityLookAt.weight = 1;
			if(headChange > 40f)
			{
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.Euler(0, EntityHead.eulerAngles.y, 0), 4f * Time.deltaTime);
            }

        }

		/// <summary>
		/// Guards run in this order: dead enemy or all players dead, server retargeting, non-owner
		/// hiding, ownership hand-off, then the local state check.
		/// </summary>
		public override void Update()
		{
            base.Update();
            if (isEnemyDead || StartOfRound.Instance.allPlayersDead)
			{

				if (lastVisibility)
				{
					SetEnemyVisible(false);
				}
				return;
            }

			// IMPORTANT:
			// As the server allows subowners to change ownership, this
			// means that the new owner can handle the haunted player
			//
			// Because of that,
			// each client will have to compare their local and haunted player
			// because if the ownership changes, all clients will have to
			// handle things differently.

			if (IsServer)
			{
				// The server retargets whenever the target is missing or no longer
				// player-controlled. SetNewTargetOnServer's cooldown limits how often that
				// happens.
				if (!hauntingPlayer || !hauntingPlayer.isPlayerControlled)
				{
					SetNewTargetOnServer(false);
                    return;
				}
			}

            if (!IsOwner)
			{
				if (lastVisibility)
				{
					SetEnemyVisible(false);
				}
				return;
			}

			var localPlayer = GameNetworkManager.Instance.localPlayerController;
			// If not haunted by us, just sync
			if (localPlayer != hauntingPlayer)
            {	
				// An owner that is not the haunted client hands ownership to the haunted one.
				if (hauntingPlayer)
                {
					ChangeOwnershipOfEnemy(hauntingPlayer.actualClientId);
				}
                return;
			}

			// The local player is the target but CheckHauntingLocal has not marked it yet, so it
			// is held in Stalking.
			if (!hauntingLocalPlayer)
			{
				if(currentBehaviourStateIndex != (int)BehaviourIndex.Stalking) {
					SwitchState((int)BehaviourIndex.Stalking);
				}
                return;
			}

            switch (currentBehaviourStateIndex)
			{
				case (int)BehaviourIndex.Stalking:
					State_Stalking();
					break;
				case (int)BehaviourIndex.Creeping:
					State_Creeping();
					break;
				case (int)BehaviourIndex.Attacking:
					State_Chasing();
					break;
				default:
					Logger.LogError("Unregistered state: " + currentBehaviourStateIndex);
					break;
			}

			// While scannable, the header and subtext each show a fresh random integer. Each one
			// changes at its own random interval between ScanNodeIntervals.x and .y seconds.
			if (ScanNodeHitbox.enabled)
			{
                float time = Time.time;
                if (time > ScanNodeIntervals.z)
                {
                    ScanNodeProps.headerText = "<color=white>" + Random.Range(int.MinValue, int.MaxValue);
                    ScanNodeIntervals.z = time + Random.Range(ScanNodeIntervals.x, ScanNodeIntervals.y);
                }
                if (time > ScanNodeIntervals.w)
                {
                    ScanNodeProps.subText = "<color=white>" + Random.Range(int.MinValue, int.MaxValue);
                    ScanNodeIntervals.w = time + Random.Range(ScanNodeIntervals.x, ScanNodeIntervals.y);
                }
            }
        }
		/// <summary>
		/// Acts only on the owner and only while attacking. It tries 5 random horizontal offsets of
		/// 8 to 15 m, keeping one that is more than 6 m away with a complete path. Otherwise it
		/// tries a haunt position with no staring or line-of-sight requirement. Failing that, it
		/// steps 1.5 to 3 m backward and snaps to the navmesh. It then warps, plays a hit clip and
		/// postpones the reposition check.
		/// </summary>
		public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitId = -1)
		{
			if (!IsOwner || currentBehaviourStateIndex != (int)BehaviourIndex.Attacking) return;

			Vector3 destination = transform.position;
			bool destFound = false;
			for (int i = 0; i < 5; i++)
			{
				Vector3 offset = UnityEngine.Random.insideUnitSphere.normalized * UnityEngine.Random.Range(8f, 15f);
				offset.y = 0;

				if (NavMesh.SamplePosition(destination + offset, out navHit, 10f, -1))
				{
					// Check distance between destination to make sure its away from us, not just on the other side
					if (Vector3.Distance(destination, navHit.position) > 6f)
					{
						// This is very expensive!
						if (agent.CalculatePath(navHit.position, navMeshPath) && navMeshPath.status == NavMeshPathStatus.PathComplete)
						{
							// The first reachable sample wins. Its navmesh position is used
							// without further snapping.
							destination = navHit.position;
							destFound = true;
							break;
						}
					}
				}
			}
			if (!destFound)
			{
				destination = TryFindingHauntPosition(false, false);
				if (destination == Vector3.zero)
				{
					destination = transform.position - (transform.forward * UnityEngine.Random.Range(1.5f, 3f));
				}
				destination = RoundManager.Instance.GetNavMeshPosition(destination, navHit, 5f);
			}
            agent.Warp(destination);
			SpawnEffectByIndex(destination, 0);

			StateInfo.PlayRandomClipAt(creatureVoice, HitAudioClips);
			stateActionTimeout = currentStateInfo.GetStalking();
		}

        /// <summary>
        /// A skin is used only when requested and at least one usable skin exists. The texture is
        /// reassigned only when a different one is drawn. A slim skin sets blend shape 0 to 100.
        /// </summary>
        private void SetPlayerSkin(bool value)
		{
			isUsingPlayerSkin = value && MCSkinAPI.UsableSkins.Count > 0;
			if (isUsingPlayerSkin)
			{
				Logger.LogInfo("Attempting to set random usable skin.");
				var pair = MCSkinAPI.UsableSkins[UnityEngine.Random.Range(0, MCSkinAPI.UsableSkins.Count)];
				if(lastSkinTex != pair.Key)
				{
					lastSkinTex = pair.Key;
					lastSkinSlim = pair.Value;
					SkinMaterial.mainTexture = lastSkinTex;
				}
            }
			MainRenderer.SetBlendShapeWeight(0, isUsingPlayerSkin && lastSkinSlim ? 100 : 0);
            MainRenderer.sharedMaterial = isUsingPlayerSkin ? SkinMaterial : MainMaterial;
		}
		/// <summary>
		/// Makes sure the level RNGs exist, caches outside nodes and hides the body before
		/// IsInitialized is set, which releases any waiting CheckAfterInit. The server then draws
		/// the first target.
		/// </summary>
		public override void Start()
		{
			Logger.LogInfo("Starting");

			base.Start();

			if (!RoundManager.Instance.hasInitializedLevelRandomSeed)
			{
				RoundManager.Instance.InitializeRandomNumberGenerators();
			}

			outsideNodes = GameObject.FindGameObjectsWithTag("OutsideAINode");

			// Make it invisible til we find it on local
			SetEnemyVisible(false);

			IsInitialized = true;
            if (IsServer) SetNewTargetOnServer(false);

            // Both renderer arrays are emptied after base.Start. Visibility goes only through
            // SetEnemyVisible.
            skinnedMeshRenderers = new SkinnedMeshRenderer[0];
            meshRenderers = new MeshRenderer[0];
        }
		
		/// <summary>
		/// Runs on the interval. It moves the agent and watches for it getting stuck, syncs
		/// position, resets the skin when haunting begins, and, while chasing the local player
		/// inside, tracks the player's nearest reachable exit.
		/// </summary>
		public override void DoAIInterval()
		{
            
            if (moveTowardsDestination)
            {
                agent.SetDestination(destination);
				// Stuck means an incomplete path, or a path that ends more than 1 m from the
				// destination.
				bool isNavRealStuck = agent.pathStatus != NavMeshPathStatus.PathComplete || (Vector3.Distance(destination, agent.pathEndPosition) > 1f);
				
				// Each change of the stuck flag restarts a 10-second timeout.
				if (isNavStuck != isNavRealStuck) { isNavStuck = isNavRealStuck; navTimeout = Time.time + 10f; }

				if (isNavStuck && Time.time > navTimeout)
				{
					// Still stuck after 10 s: targetPlayer is moved to a random inside node.
					PerformRandomTPOnPlayer(0);
					isNavStuck = false;
					navTimeout = 0f;
				}
            }
			
            SyncPositionToClients();

			// Detect whether we should be haunting. This isn't in sync with
			// hauntingLocalPlayer by intention.
			// lastVisibility does NOT refer to AI visibility when using DoAIInterval
			if (hauntingLocalPlayer != isHauntingLocal) {
				isHauntingLocal = hauntingLocalPlayer && hauntingPlayer != null && !hauntingPlayer.isPlayerDead;
				// On becoming the local haunter, the default material is restored.
				if (isHauntingLocal) SetPlayerSkin(false);
            }
			UpdateAgentSpeed();

            // Exit tracking needs local haunting, a player inside the factory, and the Attacking
            // state. Otherwise any tracked exit is cleared.
            if (!isHauntingLocal || !hauntingPlayer.isInsideFactory || currentBehaviourStateIndex != (int)BehaviourIndex.Attacking)
			{
				if(currentExit != null)
				{
					ResetTraversing();
                }
				return;
			}
			if (entranceList == null)
			{
				// Cached on first use only.
				entranceList = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>(false);
			}
			// Once an exit is flagged, the search pauses until the chase uses it and clears
			// findingExit.
			if (findingExit) return;

			Transform newTr = null;
			float minDist = float.MaxValue;
			Vector3 nextPoint = Vector3.zero;
			// Picks the exit with the shortest complete navmesh path from the player, snapped
			// within 1.75 m.
			for (var i = 0; i < entranceList.Length; i++)
			{
				var en = entranceList[i];
				if (en.isEntranceToBuilding)
				{
					Transform exitPoint = KExtensions.GetExitPoint(en);
					if (exitPoint)
					{
						Vector3 position = RoundManager.Instance.GetNavMeshPosition(exitPoint.position, RoundManager.Instance.navHit, 1.75f);
						if (NavMesh.CalculatePath(hauntingPlayer.transform.position, position, -1, entrancePath) && entrancePath.status == NavMeshPathStatus.PathComplete)
						{
							float pDist = GetPathDistance(entrancePath);
							if (pDist < minDist)
							{
								minDist = pDist;
								newTr = exitPoint;
								nextPoint = position;
							}
						}
					}
				}
			}
			// A different nearest exit restarts tracking, with its path length as the new
			// baseline.
			if (currentExit != newTr)
			{
				ResetTraversing(minDist, newTr);
				return;
			}
			if (currentExit)
			{
				// currentDist keeps the farthest path length seen. For example, a maximum of 40 m
				// and a current 33 m give 7 m traversed, which exceeds 5. That flags findingExit
				// and stores the exit point for the chase to ambush.
				traversedDist = Mathf.Max(currentDist - minDist, -1f);
				currentDist = Mathf.Max(currentDist, minDist);
				if (traversedDist > 5f)
				{
					findingExit = true;
					currentPoint = nextPoint;
					traversedDist = 0f;
					currentDist = minDist;
				}
			}
		}

		/// <summary>
		/// Clears exit tracking and its path corners. Passing an exit and distance starts tracking
		/// from that baseline.
		/// </summary>
		private void ResetTraversing(float dist = 0f, Transform tr = null)
		{
			findingExit = false;
            currentDist = dist;
            traversedDist = 0f;
            currentExit = tr;
			entrancePath?.ClearCorners();
        }

        /// <summary>
        /// True only on the client whose local player is the target, as set by CheckHauntingLocal.
        /// </summary>
        private bool hauntingLocalPlayer = false;
		public PlayerControllerB hauntingPlayer;
		private MinecraftPlayerNetworking minecraftPlayer;


		/// <summary>
		/// Set at the end of Start.
		/// </summary>
		private bool IsInitialized;
        private GameObject[] outsideNodes;
        /// <summary>
        /// Shared scratch hit for navmesh queries.
        /// </summary>
        private NavMeshHit navHit;

		private EntranceTeleport[] entranceList;
		/// <summary>
		/// Exit currently nearest by path. traversedDist and currentDist measure the player's
		/// progress toward it.
		/// </summary>
		private Transform currentExit;
		private NavMeshPath entrancePath;
		private float currentDist;
		private float traversedDist;
		private bool findingExit;

		/// <summary>
		/// Navmesh position of the flagged exit, used as the path goal in State_Chasing.
		/// </summary>
		private Vector3 currentPoint;
        private bool isNavStuck = false;
        private float navTimeout = 0;

		/// <summary>
		/// Limits weight_BreakPlayer to once per instance.
		/// </summary>
		private bool playerReceivedDamage = false;

        /// <summary>
        /// Enemy names that the monster teleport never picks.
        /// </summary>
        public string[] excludeTpEnemies;

        /// <summary>
        /// Handled only on the haunted client and only for the haunted player. Touching during a
        /// chase runs the touch effect, drops back to Creeping and warps to a random AI node if the
        /// player lives.
        /// </summary>
        public override void OnCollideWithPlayer(Collider other)
		{
			if (!hauntingLocalPlayer) return;
            var playerControllerB = MeetsStandardPlayerCollisionConditions(other, false, true);
			if (playerControllerB == null) return;
			if(playerControllerB == hauntingPlayer)
			{
                if (currentBehaviourStateIndex == (int)BehaviourIndex.Attacking)
				{
					Plugin.OnTouchEffect.Run(this);
                    currentStateInfo.PlayRandomVanishClip(AudioSFX);
					SwitchState((int)BehaviourIndex.Creeping);
					if (!hauntingPlayer.isPlayerDead)
					{
                        GoSomewhereElse();
                    }
				}
				else if (stateBusy) // Forward to next step when not visible
				{
                    // Ends the current appearance on the next state update.
                    stateActionTimer = 0;
                }
			}
		}

		/// <summary>
		/// Random index into allAINodes, which must not be empty.
		/// </summary>
		private void GoSomewhereElse()
		{
			agent.Warp(allAINodes[UnityEngine.Random.Range(0, allAINodes.Length)].transform.position);
		}

        /// <summary>
        /// Intentionally empty, so the base class's mesh toggling never overrides SetEnemyVisible.
        /// </summary>
        public override void EnableEnemyMesh(bool enable, bool overrideDoNotSet = false, bool tamperWithMeshes = false) { }

        private Texture2D lastSkinTex;
        private bool lastSkinSlim = false;
		/// <summary>
		/// Switches the renderer's object, enabled flag and layer (19 shown, 23 hidden) together
		/// with the hitboxes. The skin is rerolled only on a hidden-to-visible change, with a
		/// UseMCSkinChance percent chance.
		/// </summary>
		public void SetEnemyVisible(bool enable)
		{
			MainRenderer.gameObject.SetActive(enable);
			MainRenderer.gameObject.layer = enable ? 19 : 23;
			MainRenderer.enabled = enable;

			EntityHitbox.enabled = enable;
			ScanNodeHitbox.enabled = enable && currentBehaviourStateIndex == (int)BehaviourIndex.Attacking;
			antiCheatObj.SetActive(ScanNodeHitbox.enabled);
            if (lastVisibility != enable && enable)
			{
                SetPlayerSkin(Random.Range(0, 100) < Plugin.UseMCSkinChance.Value);
            }
            lastVisibility = enable;

		}

		/// <summary>
		/// Warps within 1 m of the spot, sets its own position as the destination, and stops the
		/// agent before showing itself.
		/// </summary>
		private void SetHauntStarePosition(Vector3 newPosition)
		{
			stareFailed = false;
			agent.Warp(RoundManager.Instance.GetRandomNavMeshPositionInRadiusSpherical(newPosition, 1f, navHit));
			moveTowardsDestination = false;
			destination = transform.position;
			agent.SetDestination(destination);
			agent.speed = 0f;
			SetEnemyVisible(true);
            Logger.LogInfo("Setting haunt pos: " + newPosition);
        }

        /// <summary>
        /// Sum of the segment lengths. It gives 0 for a path with fewer than two corners.
        /// </summary>
        private static float GetPathDistance(NavMeshPath path)
        {
            Vector3[] corners = path.corners;
            float remainingDistance = 0f;

            for (int i = 1; i < corners.Length; i++)
            {
                remainingDistance += Vector3.Distance(corners[i - 1], corners[i]);
            }

			return remainingDistance;
        }

        /// <summary>
        /// Tries three strategies in order: a spot behind the player, random directional samples,
        /// then the nearest suitable AI node. The first hit is returned and, in staring mode,
        /// placed there. When all fail it returns Vector3.zero with stareFailed set.
        /// </summary>
        private Vector3 TryFindingHauntPosition(bool staringMode = true, bool mustBeInLOS = true, bool behindPlayer = false, int randomDirectionSamples = 0, bool findNodes = true)
		{
			// Factory nodes are used when the player is inside, outside nodes otherwise.
			var array = hauntingPlayer.isInsideFactory ? allAINodes : outsideNodes;
			if (behindPlayer)
			{
				RaycastHit raycastHit;

				Vector3 start = hauntingPlayer.transform.position + Vector3.up;
				Vector3 direction = -hauntingPlayer.transform.forward;
                // Casts 8 m backward at 1 m height. A miss counts as 8 m of free space.
                if (!Physics.Raycast(start, direction, out raycastHit, 8f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
					raycastHit.distance = 8f;

				// The spot needs more than 3 m of free space. It is then placed between 3 m and
				// the free distance. This route skips the visibility check, since the spot lies
				// directly behind the player.
				if(raycastHit.distance > 3f)
				{
					float d = UnityEngine.Random.Range(3f, raycastHit.distance);
					start += direction * d;

					var pos = RoundManager.Instance.GetNavMeshPosition(start, RoundManager.Instance.navHit, 2f);
					if (!RoundManager.Instance.GotNavMeshPositionResult)
					{
						// attempt expand
						pos = RoundManager.Instance.GetNavMeshPosition(pos, RoundManager.Instance.navHit, -1);
                    }

                    // Covers both the first snap and the widened retry.
                    if (RoundManager.Instance.GotNavMeshPositionResult)
					{
						stareFailed = false;
						if (staringMode) SetHauntStarePosition(pos);
						return pos;
					}
				}
			}
			if(randomDirectionSamples > 0)
			{
				for (int i = 0; i < randomDirectionSamples; i++)
				{
					Vector3 offset = UnityEngine.Random.insideUnitSphere.normalized * UnityEngine.Random.Range(5f, 15f);
					offset.y = 0;

					// Samples 5 to 15 m away horizontally, snapped within 15 m. The spot needs an
					// unobstructed line from the camera yet must fail PlayerCanSeePoint, which
					// puts it outside the view angle or inside the proximity radius.
					if (NavMesh.SamplePosition(hauntingPlayer.transform.position + offset, out navHit, 15f, -1) &&
                        !Physics.Linecast(hauntingPlayer.gameplayCamera.transform.position, GetEyeLevelPos(navHit.position), StartOfRound.Instance.collidersAndRoomMaskAndDefault))
					{
						// The proximity radius is 5 m normally and 1 m when the agent is stuck.
						if (!PlayerCanSeePoint(navHit.position, true, 100, isNavStuck ? 1f : 5f, 70f))
                        {
							stareFailed = false;
                            if (staringMode) SetHauntStarePosition(navHit.position);
                            return navHit.position;
                        }
					}
				}
			}

			if (findNodes)
			{
				// If it didn't work:
				Vector3 playerEyePos = hauntingPlayer.gameplayCamera.transform.position;
				// Picks the node closest to the player's camera within 90 m that is hidden from a
				// 76-degree view. When mustBeInLOS is set, the line from the camera must also be
				// unobstructed. The returned position is at eye height.
				float minDist = float.MaxValue;
				Vector3 currentValidPos = Vector3.zero;
				for (int i = 0; i < array.Length; i++)
				{
					Transform tr = array[i].transform;
					Vector3 tryPos = GetEyeLevelPos(tr.position);
					float dist = Vector3.Distance(playerEyePos, tryPos);
					if (dist < minDist && dist < 90f)
					{
						if (!mustBeInLOS || !Physics.Linecast(hauntingPlayer.gameplayCamera.transform.position, tryPos, StartOfRound.Instance.collidersAndRoomMaskAndDefault))
						{
							if (!PlayerCanSeePoint(tryPos, proximity: 5f, field: 76f))
							{
								minDist = dist;
								currentValidPos = tryPos;
							}
						}
					}
				}
				stareFailed = currentValidPos == Vector3.zero;
				if (!stareFailed)
				{
                    if (staringMode) SetHauntStarePosition(currentValidPos);
                    return currentValidPos;
                }
            }
			
			stareFailed = true;
			return Vector3.zero;


        }


        /// <summary>
        /// Weights for PerformRandomTPOnPlayer's cases: inside, outside, turret, landmine, monster.
        /// They total 236, so inside is drawn about 41% of the time.
        /// </summary>
        private static readonly int[] TPWeights = new[] { 96, 80, 20, 20, 20 };

        /// <summary>
        /// The server relays the flicker to every client.
        /// </summary>
        [ServerRpc]
        private void MessWithLightsServerRpc()
        {
            MessWithLightsClientRpc();
        }

        [ClientRpc]
        private void MessWithLightsClientRpc()
        {
            // The owner skips it because FlickerLightsAndSync already flickered there.
            if (IsOwner) return;
            RoundManager.Instance.FlickerLights(true, true);
            GameNetworkManager.Instance.localPlayerController.JumpToFearLevel(0.2f, true);
        }

        [ServerRpc]
        private void FlipLightsBreakerServerRpc()
        {
            FlipLightsBreakerClientRpc();
        }

        /// <summary>
        /// Each client switches its breaker box off, turns the lights off and scares its local
        /// player. Nothing happens where no BreakerBox exists.
        /// </summary>
        [ClientRpc]
        private void FlipLightsBreakerClientRpc()
        {
            BreakerBox box = FindObjectOfType<BreakerBox>();
            if (box != null)
            {
				box.SetSwitchesOff();
				RoundManager.Instance.TurnOnAllLights(false);
                GameNetworkManager.Instance.localPlayerController.JumpToFearLevel(0.2f, true);
            }
        }

        /// <summary>
        /// Flickers locally, then asks the server to flicker for everyone else.
        /// </summary>
        private void FlickerLightsAndSync()
        {
            RoundManager.Instance.FlickerLights(true, true);
            MessWithLightsServerRpc();
        }

        /// <summary>
        /// Within 1 s of a state switch, or on an 8% roll, it spares the player instead. Otherwise
        /// there is a 35% chance to launch the player away from the entity (15 to 30 horizontally,
        /// 10 to 15 upward); the rest kill outright with a ragdoll index of at least 1.
        /// </summary>
        [WeightedMethod(140)]
		private void weight_KillPlayer()
		{
			// Cooldown
			if (stateTime < 1f || UnityEngine.Random.Range(0, 100) < 8)
			{
				weight_SparePlayer();
				return;
			}

            if (UnityEngine.Random.Range(0, 100) < 35)
            {
                Vector3 launch = (hauntingPlayer.transform.position - transform.position).normalized * UnityEngine.Random.Range(15f, 30f);
                launch.y = UnityEngine.Random.Range(10f, 15f);
                minecraftPlayer.ExplodePlayer(launch);
            }
			else
			{
                hauntingPlayer.KillPlayer(Vector3.zero, true, CauseOfDeath.Unknown, Mathf.Max(Plugin.RagdollIndex, 1));
            }
        }

        /// <summary>
        /// Only lights and a message, with no harm.
        /// </summary>
        [WeightedMethod(5)]
        private void weight_SparePlayer()
        {
			FlickerLightsAndSync();
			SendDialog("SparePlayer");
        }

		/// <summary>
		/// Returns false when every slot is empty, so nothing happens.
		/// </summary>
		[WeightedMethod(10)]
		private bool weight_DropAllItems()
		{
			if (targetPlayer.ItemSlots.All(itm => itm == null))
				return false;
			targetPlayer.DropAllHeldItems();
			FlickerLightsAndSync();
			// Drop all items and play flicker with message
			SendDialog("DropAllItems");
			return true;
		}

		/// <summary>
		/// Each battery item gets a new empty battery. Lights and a message follow only if any item
		/// was changed.
		/// </summary>
		[WeightedMethod(10)]
		private bool weight_DrainBattery()
		{
			var any = false;
			for (var i = 0; i < targetPlayer.ItemSlots.Length; i++)
			{
				var itm = targetPlayer.ItemSlots[i];
				if (itm && itm.itemProperties && itm.itemProperties.requiresBattery)
				{
					itm.insertedBattery = new Battery(true, 0);
					any = true;
				}
			}

			if(any)
			{
				FlickerLightsAndSync();
				SendDialog("DrainBattery");
			}
				
			return any;
		}

        /// <summary>
        /// Once per instance, when health is above 10, it deals health minus 5 damage. For example,
        /// 80 health takes 75 damage and is left at 5.
        /// </summary>
        [WeightedMethod(20)]
        private bool weight_BreakPlayer()
        {
			if(targetPlayer.health > 10 && !playerReceivedDamage)
			{
				weight_SparePlayer();
				targetPlayer.DamagePlayer(targetPlayer.health - 5);
				playerReceivedDamage = true;

				return playerReceivedDamage;
			}
			return false;
        }

        /// <summary>
        /// Keeps the position from before the lock, so effects appear at both the old and new
        /// places.
        /// </summary>
        [WeightedMethod(20)]
		private bool weight_FortressLock()
		{
			var playerPos = targetPlayer.transform.position;
			if(FortressLock.LockPlayer(targetPlayer))
			{
				SpawnEffectByIndex(playerPos, 0, true);
				SpawnEffectByIndex(targetPlayer.transform.position, 0);
				return true;
            }
			return false;
        }
        [WeightedMethod(20)]
		private void weight_RandomTelePlayer()
		{
			// Relocate inside
			// Relocate outside
			// Random Turret
			// Random Landmine
			// Random Monster
			int index = GetRandomIndexFromWeights(TPWeights);
			PerformRandomTPOnPlayer(index);
			FlickerLightsAndSync();
		}

		/// <summary>
		/// Each case picks a destination and side. An empty pool redirects: turret goes to
		/// landmine, landmine to turret, and monster to inside/outside. A second miss on the
		/// redirect goes to inside/outside, so with no turrets or mines, 2 leads to 3, then to 0 or
		/// 1. The player is re-checked after the dialog, then moved with effects at both ends.
		/// </summary>
		private void PerformRandomTPOnPlayer(int index, bool redirected=false)
		{
			if (targetPlayer == null || targetPlayer.isPlayerDead) return;
			Vector3 point;
			bool targetInside;

			switch(index)
			{
				// Inside outside
				case 0:
				// Random node of the chosen side, spread within 10 m.
				case 1:
					targetInside = index == 0;
					var array = targetInside ? RoundManager.Instance.insideAINodes : RoundManager.Instance.outsideAINodes;
					if(array.Length > 0)
					{
						point = array[UnityEngine.Random.Range(0, array.Length)].transform.position;
                        point = RoundManager.Instance.GetRandomNavMeshPositionInRadiusSpherical(point, 10f);
						SendDialog("TP_Relocate");
					}
					else
					{
						return;
					}
					break;
				// Turret
				case 2:

					Turret[] turrets = FindObjectsOfType<Turret>(false);
					if(turrets == null || turrets.Length == 0)
					{
						PerformRandomTPOnPlayer(redirected ? UnityEngine.Random.Range(0, 2) : 3, true);
						return;
					}
					Turret turret = turrets[UnityEngine.Random.Range(0, turrets.Length)];
					if (turret == null)
						return;
					point = turret.transform.position;
                    // A point with y below -80 counts as inside.
                    targetInside = point.y < -80f;
                    point = RoundManager.Instance.GetRandomNavMeshPositionInRadiusSpherical(point, 2f);
                    SendDialog("TP_Turret");
                    break;
				// Landmine
				case 3:
					Landmine[] landmines = FindObjectsOfType<Landmine>(false);
					// if no landmine, reroll.
					if(landmines == null || landmines.Length == 0)
					{
						PerformRandomTPOnPlayer(redirected ? UnityEngine.Random.Range(0, 2) : 2, true);
						return;
					}
					Landmine mine = landmines[UnityEngine.Random.Range(0, landmines.Length)];
					if (mine == null)
						return;
					// The player lands exactly on the mine, with no spread.
					point = mine.transform.position;
					targetInside = point.y < -80f;
					SendDialog("TP_Landmine");
					break;
				// Enemies
				case 4:
					List<EnemyAI> list = RoundManager.Instance.SpawnedEnemies;
					list = list.FindAll((EnemyAI e) => e && e.enemyType && Array.IndexOf(excludeTpEnemies, e.enemyType.enemyName) < 0);
					if (list == null || list.Count == 0)
					{
						PerformRandomTPOnPlayer(UnityEngine.Random.Range(0, 2), true);
						return;
					}
					EnemyAI enemy = list[UnityEngine.Random.Range(0, list.Count)];
					point = enemy.transform.position;
					targetInside = point.y < -80f;
					point = RoundManager.Instance.GetRandomNavMeshPositionInRadiusSpherical(point, 8f);
					SendDialog("TP_Monster", enemy.enemyType.enemyName);
					break;
				default:
					return;
			}
			if (targetPlayer.isPlayerDead) return;
			SpawnEffectByIndex(targetPlayer.transform.position, 1, true);
			TryRelocatePlayer(targetPlayer, point, targetInside);
			SpawnEffectByIndex(point, 1, true);
		}

		/// <summary>
		/// If the player is on the wrong side, it first calls TeleportPlayer on the cached main
		/// entrance script chosen by isInside. It then overwrites the position, gives a random yaw
		/// and shakes the camera.
		/// </summary>
		public static void TryRelocatePlayer(PlayerControllerB targetPlayer, Vector3 position, bool isInside)
		{
			if (targetPlayer.isInsideFactory != isInside)
			{
                if (!EntranceTP_Outside) EntranceTP_Outside = RoundManager.FindMainEntranceScript(true);
                if (!EntranceTP_Inside) EntranceTP_Inside = RoundManager.FindMainEntranceScript(false);

                var entranceTele = isInside ? EntranceTP_Outside : EntranceTP_Inside;
                if (entranceTele != null)
                {
                    entranceTele.TeleportPlayer();
                }
            }
			targetPlayer.transform.position = position;
			targetPlayer.transform.eulerAngles = new Vector3(0f, UnityEngine.Random.Range(-180f, 180f), 0f);
			HUDManager.Instance.ShakeCamera(ScreenShakeType.Long);
		}


		private static EntranceTeleport EntranceTP_Outside;
        private static EntranceTeleport EntranceTP_Inside;

        /// <summary>
        /// Draws below the total and returns the first index whose running sum exceeds the roll.
        /// For TPWeights, a roll of 150 passes 96 and stops at 176, giving index 1. An all-zero
        /// array gives 0.
        /// </summary>
        private static int GetRandomIndexFromWeights(int[] weights)
		{
			var total = weights.Sum();
			var rng = UnityEngine.Random.Range(0, total);
			int accumulatedWeight = 0;

			for (int i = 0; i < weights.Length; i++)
			{
				accumulatedWeight += weights[i];
				if (rng < accumulatedWeight)
				{
					return i;
				}
			}
			return 0;
		}

		/// <summary>
		/// Posts through HUDManager.AddChatMessage under the fixed sender name.
		/// </summary>
		private static void SendChatMessage(string chatMessage, bool isChat = true)
		{
			HUDManager.Instance.AddChatMessage(chatMessage, "Herobrine");
		}

		/// <summary>
		/// Parsed once from the embedded friends.txt and then shared.
		/// </summary>
		private static Dictionary<ulong, int> FriendWeights;

		/// <summary>
		/// Skips lines starting with '#'. Each other line gives an id and a weight as its first two
		/// space-separated tokens; a line "12345 50" maps id 12345 to 50. Unparsable pairs are
		/// ignored and later duplicates win. Unknown ids get 0.
		/// </summary>
		private static int GetFriendWeights(ulong sid)
		{
			if (FriendWeights == null)
			{
				FriendWeights = new Dictionary<ulong, int>();
                string[] result = ResourceUtils.GetString("friends.txt")
				.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var line in result)
                {
                    if (line.StartsWith('#')) continue;
					string[] splits = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
					string sidStr = splits[0];
					string weightStr = splits[1];

					if (ulong.TryParse(sidStr, out ulong sidKey) && int.TryParse(weightStr, out int weight))
					{
						FriendWeights[sidKey] = weight;
					}
                }
            }
			if(!FriendWeights.ContainsKey(sid))
			{
				return 0;
			}
			return FriendWeights[sid];
		}

        /// <summary>
        /// Index of the last broadcast target, which gets weight 1 on requested draws.
        /// </summary>
        private int lastTargetIndex = -1;
		/// <summary>
		/// x and y are the minimum and maximum seconds between scan text changes. z and w hold the
		/// next change times for the header and the subtext.
		/// </summary>
		public Vector4 ScanNodeIntervals = new Vector4(0.01f, 0.3f, 0f, 0f);
    }
}
