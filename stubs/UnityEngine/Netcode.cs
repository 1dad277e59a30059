// Stand-in for Unity Netcode for GameObjects (no Unity engine can be had here): one process that is
// the host, server and client 0. RPC methods run where they are called, as they do on a host; a
// remote client's side is reached by calling its component's RPC method directly.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : Attribute
    {
        public bool RequireOwnership = true;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute { }

    public class NetworkPrefabs
    {
        internal readonly List<GameObject> Prefabs = new List<GameObject>();
        public bool Contains(GameObject prefab) => Prefabs.Contains(prefab);
    }

    public class NetworkConfig
    {
        public NetworkPrefabs Prefabs = new NetworkPrefabs();
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig = new NetworkConfig();
        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }

        private void Awake() => Singleton = this;

        public void StartHost()
        {
            IsServer = true;
            LocalClientId = 0;
        }

        public void AddNetworkPrefab(GameObject prefab) => NetworkConfig.Prefabs.Prefabs.Add(prefab);
    }

    public class NetworkObject : MonoBehaviour
    {
        public ulong OwnerClientId { get; private set; }

        /// <summary>Only the server can spawn; whether the prefab is registered is not checked.</summary>
        public void Spawn(bool destroyWithScene = false)
        {
            if (!NetworkManager.Singleton || !NetworkManager.Singleton.IsServer)
                throw new NotServerException("Only the server can spawn NetworkObjects");
        }

        public void ChangeOwnership(ulong newOwnerClientId) => OwnerClientId = newOwnerClientId;
    }

    public class NotServerException : Exception
    {
        public NotServerException(string message) : base(message) { }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public bool IsServer => NetworkManager.Singleton && NetworkManager.Singleton.IsServer;
        public ulong OwnerClientId => NetworkObject ? NetworkObject.OwnerClientId : 0;
        public bool IsOwner => NetworkManager.Singleton && OwnerClientId == NetworkManager.Singleton.LocalClientId;

        public virtual void OnDestroy() { }
    }

    public struct NetworkObjectReference
    {
        private readonly NetworkObject networkObject;

        public NetworkObjectReference(NetworkObject networkObject) { this.networkObject = networkObject; }

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);

        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkObject = this.networkObject;
            return networkObject;
        }
    }
}
