/*
 * Plays a step sound that depends on the surface under the object. A downward raycast finds the
 * collider below, a sound material is chosen by that collider's tag, and that material plays a
 * random clip through Output.
 */
using UnityEngine;

namespace Alnolin.HerobrineMod;

public class HerobrineAnimSFX : MonoBehaviour
{
    public Vector3 Offset = new(0, 0.1f, 0);
    public float Distance = 0.3f;
    public AudioSource Output;
    public LayerMask WalkLayers = 268437769;
    public HerobrineSoundMaterial[] Materials;

    /// <summary>
    /// The index carries over between calls, so the last matched material is reused when the ray
    /// misses or no material matches. It starts at 0, so Materials must not be empty.
    /// </summary>
    private HerobrineSoundMaterial CurrentMaterial => Materials[currentMaterialIndex];
    private int currentMaterialIndex;

    public void PlayAudio1RandomClip()
    {
        GetCurrentMaterialStandingOn();
        CurrentMaterial.PlayAt(Output);
    }

    private Ray interactRay;
    private RaycastHit hit;

    void GetCurrentMaterialStandingOn()
    {
        // The ray starts one unit above the pivot, so it still hits ground the object is sunk
        // into. It reaches 5 units down.
        interactRay = new Ray(transform.position + Vector3.up, Vector3.down);
       
        if (Physics.Raycast(interactRay, out hit, 5f, WalkLayers, QueryTriggerInteraction.Ignore))
        {
            if (!CurrentMaterial.Any(hit))
            {
                for (int i = 0; i < Materials.Length; i++)
                {
                    if (Materials[i].Any(hit))
                    {
                        currentMaterialIndex = i;
                        break;
                    }
                }
            }
        }
    }
}
