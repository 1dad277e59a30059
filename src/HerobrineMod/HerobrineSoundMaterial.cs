/*
 * Groups clips under a set of collider tags. A hit matches when its collider has any listed tag,
 * and each playback also sends the clip over walkie-talkies.
 */
using System.Linq;
using UnityEngine;

namespace Alnolin.HerobrineMod;

[CreateAssetMenu(menuName = "ScriptableObjects/Alnolin/Herobrine/Sound Material")]
public class HerobrineSoundMaterial : ScriptableObject
{
    public string[] Names;
    public AudioClip[] Clips;
    public void PlayAt(AudioSource source)
    {
        var clip = Clips[Random.Range(0, Clips.Length)];
        source.spatialize = false;
        // Pitch varies by up to 7% either way on every play, so repeated steps do not sound
        // identical.
        source.pitch = Random.Range(0.93f, 1.07f);
        source.PlayOneShot(clip);
        WalkieTalkie.TransmitOneShotAudio(source, clip, 1f);
    }
    public bool Any(RaycastHit hit) => Names.Any(hit.collider.CompareTag);
}
