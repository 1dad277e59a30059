/*
 * Follows the haunted player with a sphere trigger and randomly disturbs objects the trigger
 * passes. Objects on layer 16 that have an Animator may get a short light flicker. Open, unlocked
 * doors on layer 9 may be closed as the trigger leaves them. Nothing happens while the trigger is
 * disabled through SetEnabled, or while the owning entity is in its attacking state.
 */
using System;
using System.Collections;
using Alnolin.HerobrineMod.Enemies;
using UnityEngine;

namespace Alnolin.HerobrineMod;

public class HerobrineTracker : MonoBehaviour
{
    public int closeDoorChance = 10;
    public int flickerLightChance = 10;

    [SerializeField]
    private HerobrineAI entity;
    [SerializeField]
    private SphereCollider trigger;

    private Coroutine flickerLightCoroutine;

    public void SetEnabled(bool value)
    {
        trigger.enabled = value;
    }
    void Awake()
    {
        if (!entity) entity = GetComponentInParent<HerobrineAI>();
        if (!trigger) trigger = GetComponent<SphereCollider>();
    }
    void FixedUpdate()
    {
        if (!trigger.enabled)
            return;
        // Enter and exit callbacks come from this moving sphere, so it is moved onto the haunted
        // player every physics step. hauntingPlayer must be set whenever the trigger is enabled.
        transform.position = entity.hauntingPlayer.transform.position;
    }
    void OnTriggerEnter(Collider other)
    {
        if (!trigger.enabled || entity.currentBehaviourStateIndex == (int)BehaviourIndex.Attacking)
            return;

        if (other.gameObject.layer == 16)
        {
            var animator = other.gameObject.GetComponent<Animator>();
            // The chance is a percentage. Range(0, 100) gives 0–99, so a flickerLightChance of 10
            // passes on 10 of the 100 values.
            if (animator && UnityEngine.Random.Range(0, 100) < flickerLightChance)
            {
                // A new hit stops any flicker sequence still running, even one on a different
                // animator, so only one sequence runs per tracker.
                if (flickerLightCoroutine != null)
                    StopCoroutine(flickerLightCoroutine);

                flickerLightCoroutine = StartCoroutine(FlickerLightAnimator(animator));
            }
        }
    }
    IEnumerator FlickerLightAnimator(Animator animator)
    {
        // Fires the Flicker trigger four times, 0.05 s apart, about 0.2 s in all.
        int times = 4;
        while(times > 0)
        {
            times--;
            animator.SetTrigger("Flicker");
            yield return new WaitForSeconds(0.05f);
        }
    }
    void OnTriggerExit(Collider other)
    {
        if (!trigger.enabled || entity.currentBehaviourStateIndex == (int)BehaviourIndex.Attacking)
            return;

        if (other.gameObject.layer == 9)
        {
            var doorLock = other.gameObject.GetComponent<DoorLock>();
            // Only doors that are unlocked and currently open can be closed.
            if (doorLock == null || doorLock.isLocked || !doorLock.isDoorOpened)
                return;

            var animated = other.gameObject.GetComponent<AnimatedObjectTrigger>();
            if(animated && UnityEngine.Random.Range(0, 100) < closeDoorChance)
                animated.TriggerAnimationNonPlayer(false, false, false);
        }
    }
}
