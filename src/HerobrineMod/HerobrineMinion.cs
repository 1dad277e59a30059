/*
 * Drives a single fire creature that chases a target player on the navigation mesh for a random
 * time and hurts them. Instantiate creates the shared instance from the bundled prefab on first
 * use and refuses to start a new chase while one is running; Warp starts the chase. Update re-aims
 * the agent at the player at a fixed interval and plays fire sounds at random intervals. It ends
 * the chase when the creature gets close, the time runs out or the target becomes invalid, and
 * only reaching the player deals 6 damage. Particle trigger hits, forwarded by ParticleCallback,
 * deal 2 damage at most once per HurtInterval.
 */
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

namespace Alnolin.HerobrineMod
{
    public class HerobrineMinion : MonoBehaviour, ParticleCallback.ICallbackReceiver
    {
        public static HerobrineMinion Instance;

        public NavMeshAgent Agent;
        public Transform Trigger;
        public PlayerControllerB Target;

        public Vector2 MinMaxPitch = new Vector2(0.9f, 1.2f);
        public Vector2 MinMaxTimer = new Vector2(0.3f, 1.5f);
        public Vector2 ChaseTimer = new Vector2(4.0f, 8.0f);

        [Header("Fire Audio")]
        public AudioSource FireAudio;
        public AudioClip FireClip;
        private float FireTimer;

        [Header("Other Audio")]
        public AudioSource HurtAudio;
        public AudioClip[] HurtClips;
        public ParticleSystem Particles;
        public float HurtInterval;
        private float HurtTimer;

        private float Timer;
        public float Interval = 0.2f;

        private float Timeout;
        private bool IsChasing = false;

        private bool IsPlayerValid => Target && Target.isPlayerControlled && !Target.isPlayerDead;

        public static bool Instantiate(Vector3 position, PlayerControllerB target)
        {
            if (!Instance)
            {
                // LoadByName matches the prefab's file name with its extension, ignoring case.
                Instance = UnityEngine.Object.Instantiate(Plugin.assets.LoadByName<GameObject>("FireAgent.prefab")).GetComponent<HerobrineMinion>();
            }
            if (Instance.IsChasing)
            {
                return false;
            }
            Instance.transform.position = position;
            // Warp sets IsChasing, so further calls return false until this chase ends.
            Instance.Warp(position);
            Instance.Target = target;
            return true;
        }

        /// <summary>
        /// Destroys the shared object and clears the reference, so the next Instantiate creates a
        /// fresh one.
        /// </summary>
        public static void OnDestroy()
        {
            if (Instance)
            {
                UnityEngine.Object.Destroy(Instance.gameObject);
                Instance = null;
            }
        }

        void Awake()
        {
            // Any copy that wakes up becomes the shared instance, replacing the previous
            // reference.
            Instance = this;
        }

        public void Warp(Vector3 position)
        {
            Agent.enabled = true;
            Agent.Warp(position);
            IsChasing = true;
            Particles.Play();
            // The chase length is drawn from ChaseTimer, which is 4 to 8 seconds by default.
            Timeout = Time.time + Random.Range(ChaseTimer.x, ChaseTimer.y);
        }

        void Update()
        {
            if (IsPlayerValid)
            {
                // Trigger follows the target every frame, even when not chasing. It is both the
                // agent's destination and the point for the distance check.
                Trigger.position = Target.transform.position;
                Trigger.rotation = Target.transform.rotation;

                if (IsChasing)
                {
                    // The destination is refreshed only every Interval seconds (0.2 by default),
                    // not every frame.
                    if (Timer < Time.time)
                    {
                        Timer = Time.time + Interval; 
                        Agent.SetDestination(Trigger.position);
                    }
                    if (FireTimer < Time.time)
                    {
                        FireTimer = Time.time + Random.Range(MinMaxTimer.x, MinMaxTimer.y);
                        FireAudio.pitch = Random.Range(MinMaxPitch.x, MinMaxPitch.y);
                        FireAudio.PlayOneShot(FireClip);
                    }
                }
            }

            if (IsChasing)
            {
                // A distance under 0.7 units, an expired timeout or an invalid target each end the
                // chase.
                if (Vector3.Distance(Trigger.position, transform.position) < 0.7f || Timeout < Time.time || !IsPlayerValid)
                {
                    IsChasing = false;
                    Agent.enabled = false;
                    Particles.Stop();
                    FireAudio.Stop();
                    // Damage requires that time remained and the target is still valid, which
                    // leaves only the case where the creature reached the player.
                    if (Timeout > Time.time && IsPlayerValid)
                    {
                        HurtAudio.PlayOneShot(HurtClips[Random.Range(0, HurtClips.Length)]);
                        Target.DamagePlayer(6, true, true, CauseOfDeath.Unknown, Mathf.Max(Plugin.RagdollIndex, 0));
                    }
                }
            }
        }

        public void OnPartTrigger()
        {
            // HurtTimer limits particle damage to one hit per HurtInterval.
            if (IsPlayerValid && HurtTimer < Time.time)
            {
                HurtTimer = Time.time + HurtInterval;
                HurtAudio.PlayOneShot(HurtClips[Random.Range(0, HurtClips.Length)]);
                Target.DamagePlayer(2, true, true, CauseOfDeath.Unknown, Mathf.Max(Plugin.RagdollIndex, 0));
            }
        }
    }
}
