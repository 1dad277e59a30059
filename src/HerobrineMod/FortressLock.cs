/*
 * Moves one player into a separate fortress object, where they face a staring figure, and returns
 * them to where they were taken from once they fall below a limit. LockPlayer creates the single
 * instance from a prefab on first use and accepts only one lock for that instance's lifetime.
 * SetLockedPlayer saves the origin and teleports the player in. Update then runs each frame: it
 * kills the player if they reach the figure within three seconds of arriving and hides the figure
 * either way. While the figure is visible it shifts the player back along z when they pass
 * warpLimit, and it releases them once they drop below warpLimit's height.
 */
using GameNetcodeStuff;
using UnityEngine;
using Alnolin;

namespace Alnolin.HerobrineMod
{
    public class FortressLock : MonoBehaviour
    {
        public Transform stareLocation;
        public GameObject leavingEffect;

        public Transform spawnPoint;
        public Transform warpTarget;
        public Transform warpLimit;
        public Transform trackedObject;
        public Transform trackedHead;

        private Transform lockedTransform;
        private PlayerControllerB lockedPlayer;
        private Vector3 originLocation;
        private bool originInside;
        private float startTimestamp;
        private GameObject stareObject;
        private bool hasBeenLocked = false;

        public static FortressLock Instance { get; private set; }

        private void Awake()
        {
            stareObject = stareLocation.gameObject;
        }

        public static bool LockPlayer(PlayerControllerB player)
        {
            if (Instance == null)
            {
                var obj = UnityEngine.Object.Instantiate(Plugin.FortressPrefab);
                obj.transform.position = new Vector3(500, -500, 100);
                Instance = obj.GetComponent<FortressLock>();
            }
            // hasBeenLocked is never reset, so after the first lock every call returns false until
            // this instance is destroyed and a new one is created.
            if (Instance.hasBeenLocked)
            {
                return false;
            }    
            Instance.SetLockedPlayer(player);
            return true;
        }

        private void OnDestroy()
        {
            ReleaseLockedPlayer(false);
        }

        private void SetLockedPlayer(PlayerControllerB player)
        {
            // A missing or dead player clears any previous lock and hides the fortress instead of
            // locking.
            if (player == null || player.isPlayerDead)
            {
                ReleaseLockedPlayer(false);
                return;
            }

            player.DropAllHeldItemsAndSyncNonexact();
            hasBeenLocked = true;
            Instance.gameObject.SetActive(hasBeenLocked);

            lockedPlayer = player;
            lockedTransform = lockedPlayer.transform;
            // The origin position and inside flag are saved so ReleaseLockedPlayer can put the
            // player back in the same place and area.
            originLocation = lockedTransform.position;
            originInside = lockedPlayer.isInsideFactory;

            // TryRelocatePlayer is passed true for the inside flag on the way in, and the saved
            // originInside on the way back.
            HerobrineAI.TryRelocatePlayer(player, spawnPoint.position, true);
            player.TeleportPlayer(spawnPoint.position, true, spawnPoint.eulerAngles.y, false, true);

            // Opens a three-second window: reaching the figure before this time kills the player
            // in Update.
            startTimestamp = Time.time + 3;

            HideMonster(false);
        }

        private void ReleaseLockedPlayer(bool returnPlayer)
        {
            if (lockedPlayer != null)
            {
                if (returnPlayer)
                {
                    // Fall state is cleared before the teleport back, because the only call that
                    // returns the player comes from Update after they have fallen below warpLimit.
                    lockedPlayer.takingFallDamage = false;
                    lockedPlayer.fallValue = 0;
                    lockedPlayer.fallValueUncapped = 0;
                    HerobrineAI.TryRelocatePlayer(lockedPlayer, originLocation, originInside);
                    // The player arrives at the origin facing a random direction.
                    lockedPlayer.TeleportPlayer(originLocation, true, UnityEngine.Random.Range(-180f, 180f));
                    UnityEngine.Object.Instantiate(leavingEffect, originLocation, Quaternion.identity).SetActive(true);
                }
                lockedPlayer = null;
                lockedTransform = null;
            }
            // The fortress is hidden in every case, including when no player was locked; OnDestroy
            // also comes through here.
            Instance.gameObject.SetActive(false);
        }

        public void Update()
        {
            // With no lock, or once the player is in the ship room, the fortress deactivates
            // itself, which also stops further Update calls.
            if (lockedTransform == null || lockedPlayer == null || lockedPlayer.isInHangarShipRoom)
            {
                Instance.gameObject.SetActive(false);
                return;
            }

            // A dead player leaves the fortress active but frozen: nothing is warped, tracked or
            // released.
            if (lockedPlayer.isPlayerDead)
            {
                return;
            }

            Vector3 position = lockedTransform.position;

            if (stareObject.activeSelf && Vector3.Distance(position, stareLocation.position) < 2)
            {
                if (Time.time < startTimestamp)
                {
                    lockedPlayer.KillPlayer(Vector3.up * 100, true, CauseOfDeath.Unknown, Mathf.Max(Plugin.RagdollIndex, 0));
                }
                HideMonster(true);
            }

            // Example of the shift: with warpLimit at z 40 and warpTarget at z 10, a player at z
            // 41 moves to z 11, keeping x, y and velocity.
            if (position.z > warpLimit.position.z && stareObject.activeSelf)
            {
                Vector3 vel = lockedPlayer.playerRigidbody.velocity;
                float rot = lockedTransform.eulerAngles.y;
                // A negative dot product means the player is facing backwards while crossing. They
                // are then mirrored across warpLimit's x, turned 180 degrees and given reversed
                // horizontal velocity. For example, with warpLimit at x 0, a player at x 2 ends up
                // at x -2.
                bool flip = Vector3.Dot(Vector3.forward, lockedTransform.forward) < 0;
                if (flip)
                {
                    rot += 180;
                    position.x += (warpLimit.position.x - position.x) * 2;
                }
                position.z -= warpLimit.position.z - warpTarget.position.z;
                WarpTo(position, rot);
                if (flip) lockedPlayer.playerRigidbody.velocity = new Vector3(-vel.x, vel.y, -vel.z);
            }
            // This test uses the position after any shift, so a player who is shifted and falls in
            // the same frame is released.
            if (position.y < warpLimit.position.y)
            {
                ReleaseLockedPlayer(true);
                return;
            }

            // Copies the player's body and camera positions onto the tracked transforms every
            // frame.
            trackedObject.position = position;
            trackedHead.position = lockedPlayer.gameplayCamera.transform.position;
        }

        private void HideMonster(bool value)
        {
            stareObject.SetActive(!value);
            leavingEffect.SetActive(value);
        }

        private void WarpTo(Vector3 pos, float yRot)
        {
            Transform body = lockedPlayer.transform;
            Transform cam = lockedPlayer.localVisor;
            // The camera's position and direction are stored in body-local space before the move
            // and applied again afterwards. The view therefore keeps its offset and relative
            // heading after the body turns.
            Vector3 lp = body.InverseTransformPoint(cam.position);
            Vector3 rt = body.InverseTransformVector(cam.forward);
            body.position = pos;
            body.rotation = Quaternion.Euler(0, yRot, 0);
            cam.position = body.TransformPoint(lp);
            cam.forward = body.TransformVector(rt);
        }
    }
}
