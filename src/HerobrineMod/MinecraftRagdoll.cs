/*
 * Sets up a ragdoll body when it spawns. It plays a death sound and gives the body's night-vision
 * slot a shared, inactive light. Shortly after Start it swaps in this component's material and, if
 * the config allows it, the dead player's loaded skin.
 */
using System;
using System.Collections;
using Alnolin.HerobrineMod.Networking;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Alnolin.HerobrineMod;

public class MinecraftRagdoll : MonoBehaviour
{
    public Material material;

    public AudioSource deathAudio;
    public AudioClip deathClip;

    private DeadBodyInfo bodyInfo;
    private MinecraftPlayerNetworking minecraftPlayer;

    private SkinnedMeshRenderer skinnedMeshRenderer;

    private static Light NightVisionProxy;

    private void Awake()
    {
        bodyInfo = GetComponent<DeadBodyInfo>();
        skinnedMeshRenderer = GetComponent<SkinnedMeshRenderer>();

        deathAudio.PlayOneShot(deathClip);

        // The light is created once and shared by every ragdoll through the static field; it is
        // made again only after being destroyed. Its object stays inactive, so it gives no light.
        if (!NightVisionProxy)
        {
            var obj = new GameObject("HEROBRINE: NIGHT VISION PROXY");
            obj.SetActive(false);
            NightVisionProxy = obj.AddComponent<Light>();
        }

        bodyInfo.nightVisionRadar = NightVisionProxy;
    }
    void Start()
    {
        StartCoroutine(SetMaterial());
    }
    IEnumerator SetMaterial()
    {
        // Waits until past the end of this frame and into the next before reading playerScript and
        // overriding the renderer's material.
        yield return new WaitForEndOfFrame();
        yield return null;

        minecraftPlayer = bodyInfo.playerScript.GetComponent<MinecraftPlayerNetworking>();

        skinnedMeshRenderer.sharedMaterial = material;
        skinnedMeshRenderer.SetBlendShapeWeight(0, 0f);

        // The skin is applied only when it exists and has finished loading. Otherwise the body
        // keeps the plain material set above.
        if (minecraftPlayer && minecraftPlayer.skin != null && minecraftPlayer.skin.isLoaded)
        {
            // A local skin is applied when RagdollSkinTexture is on, and another player's skin
            // when ReceiveSkinTextures is on.
            var applyLocal = (minecraftPlayer.skin.isLocal && Plugin.RagdollSkinTexture.Value);
            var applyOthers = (!minecraftPlayer.skin.isLocal && Plugin.ReceiveSkinTextures.Value);

            if (applyLocal || applyOthers)
                minecraftPlayer.Apply(skinnedMeshRenderer);
        }

        enabled = false;
    }

}
