using Alnolin.HerobrineMod.Skins;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace Alnolin.HerobrineMod.Networking
{
    /// <summary>
    /// On every player's object: shares the player's Minecraft skin with the other clients, spawns
    /// effects and explodes the player.
    /// </summary>
    public class MinecraftPlayerNetworking : NetworkBehaviour
    {
        /// <summary>
        /// The local player's is MCSkinAPI.PlayerSkin; another player's is what that player sent.
        /// </summary>
        public MinecraftSkin skin = new MinecraftSkin();

        private PlayerControllerB player;

        private void Awake()
        {
            player = GetComponent<PlayerControllerB>();
        }

        public void Connect()
        {
            skin = MCSkinAPI.PlayerSkin;
            SyncWithServer();
        }

        public void SyncWithServer()
        {
            if (skin == null || !skin.isLoaded) return;
            SyncSkinServerRpc(skin.encodedId, skin.isSlim);
        }

        [ServerRpc]
        private void SyncSkinServerRpc(string encodedId, bool isSlim)
        {
            SyncSkinClientRpc(encodedId, isSlim);
        }

        [ClientRpc]
        private void SyncSkinClientRpc(string encodedId, bool isSlim)
        {
            // The owner already wears its own skin.
            if (IsOwner) return;
            skin.SetTextureID(encodedId, isSlim, decode: true);
            StartCoroutine(skin.Download());
        }

        public void Apply(SkinnedMeshRenderer renderer)
        {
            renderer.sharedMaterial = new Material(renderer.sharedMaterial) { mainTexture = skin.texture };
            renderer.SetBlendShapeWeight(0, skin.isSlim ? 100 : 0);
        }

        public void SpawnEffectByIndex(Vector3 pos, int index, bool sync)
        {
            if (sync) SpawnEffectServerRpc(pos, index);
            else SpawnEffect(pos, index);
        }

        [ServerRpc(RequireOwnership = false)]
        private void SpawnEffectServerRpc(Vector3 pos, int index)
        {
            SpawnEffectClientRpc(pos, index);
        }

        [ClientRpc]
        private void SpawnEffectClientRpc(Vector3 pos, int index)
        {
            SpawnEffect(pos, index);
        }

        private static void SpawnEffect(Vector3 pos, int index)
        {
            Instantiate(EffectsManager.Instance.Prefabs[index], pos, Quaternion.identity);
        }

        public void ExplodePlayer(Vector3 force = default)
        {
            ExplodePlayerServerRpc(force);
        }

        [ServerRpc(RequireOwnership = false)]
        private void ExplodePlayerServerRpc(Vector3 force)
        {
            ExplodePlayerClientRpc(force);
        }

        /// <summary>
        /// Every client sees the explosion; the player's own client kills it.
        /// </summary>
        [ClientRpc]
        private void ExplodePlayerClientRpc(Vector3 force)
        {
            Landmine.SpawnExplosion(transform.position, true, 0f, 0f);
            if (IsOwner)
            {
                player.KillPlayer(force, true, CauseOfDeath.Blast, Plugin.RagdollIndex);
            }
        }
    }
}
