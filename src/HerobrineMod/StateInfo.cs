/*
 * Timing and distance settings for one state, stored as an asset. The Get methods turn vector
 * ranges into random values or into deadlines measured from Time.time. The clip helpers play a
 * random clip in one of three ways.
 */
using System;
using UnityEngine;

namespace Alnolin.HerobrineMod;

[CreateAssetMenu(menuName = "ScriptableObjects/Alnolin/Herobrine/State Info")]
public class StateInfo : ScriptableObject
{
    public Vector2 Interval;
    /// <summary>
    /// x is the minimum range; y and z are the bounds GetRange draws from.
    /// </summary>
    public Vector3 Range = new(1, 5, 7);
    public Vector2 Stalking;
    public Vector2 Staring;
    public float Retry = 5;
    public Vector2Int Counter;
    public AudioClip[] VanishClips;

    public float GetInterval()
    {
        // Returns a deadline, not a duration: with Time.time at 100 and Interval (2, 4), the
        // result falls between 102 and 104.
        return Time.time + UnityEngine.Random.Range(Interval.x, Interval.y);
    }
    public float GetStalking()
    {
        return Time.time + UnityEngine.Random.Range(Stalking.x, Stalking.y);
    }
    public float GetStaring()
    {
        return Time.time + UnityEngine.Random.Range(Staring.x, Staring.y);
    }
    public float GetRange()
    {
        return UnityEngine.Random.Range(Range.y, Range.z);
    }
    public float MinRange => Range.x;
    public float GetRetry()
    {
        return Time.time + Retry;
    }
    public int GetCounter()
    {
        // Adding 1 makes Counter.y inclusive, so (1, 3) gives 1, 2 or 3.
        return UnityEngine.Random.Range(Counter.x, Counter.y + 1);
    }
    public void PlayRandomVanishClip(AudioSource source, bool oneShot = true, bool world = false)
    {
        PlayRandomClipAt(source, VanishClips, oneShot, world);
    }
    public static void PlayRandomClipAt(AudioSource source, AudioClip[] clips, bool oneShot = true, bool world = false)
    {
        // An empty clip array is ignored, so a state with no vanish clips plays nothing.
        if(clips.Length == 0)
            return;

        var index = UnityEngine.Random.Range(0, clips.Length);
        var clip = clips[index];

        // World mode plays through a temporary object at the source's position and volume,
        // regardless of oneShot. Otherwise oneShot plays over whatever is already playing, and the
        // last branch replaces the source's clip and restarts it.
        if (world)
        {
            AudioSource.PlayClipAtPoint(clip, source.transform.position, source.volume);
            return;
        }

        if (oneShot)
        {
            source.PlayOneShot(clip);
            return;
        }

        if (source.isPlaying)
            source.Stop();

        source.clip = clip;
        source.Play();
    }
}
