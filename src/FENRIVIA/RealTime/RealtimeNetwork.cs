using System.Collections.Generic;
using Haste;
using Haste.Data;
using UnityEngine;

namespace FENRIVIA.RealTime
{
    /// <summary>
    /// The scripts' entry to the realtime network: room state, server time, RPCs, networked
    /// instantiate and destroy, and ownership requests, all through the scene's NetworkManager.
    /// </summary>
    public static class RealtimeNetwork
    {
        private static NetworkManager _manager;

        /// <summary>
        /// The scene's NetworkManager, looked up again once the last one is gone.
        /// </summary>
        private static NetworkManager Manager
        {
            get
            {
                if (_manager == null)
                {
                    _manager = Object.FindObjectOfType<NetworkManager>();
                }
                return _manager;
            }
        }

        /// <summary>
        /// True while the NetworkManager is connected to the game server.
        /// </summary>
        public static bool IsNetworkActive
        {
            get { return Manager != null && Manager.NetStatus == NetStates.Connected; }
        }

        public static bool IsMaster { get { return Manager != null && Manager.IsMaster; } }

        public static Player LocalPlayer { get { return Manager.LocalPlayer; } }

        /// <summary>
        /// The players of the room, the local one first; empty outside a room.
        /// </summary>
        public static List<Player> Players
        {
            get { return Manager._roomInfo != null ? Manager._roomInfo.Players : new List<Player>(); }
        }

        /// <summary>
        /// The server's clock in milliseconds.
        /// </summary>
        public static uint ServerTime { get { return Manager.ServerTime; } }

        public static bool IsServerTimeAvailable { get { return Manager != null && Manager.IsServerTimeAvailable; } }

        /// <summary>
        /// Calls methodName on the identity's object at the receiver group. An RPC without data
        /// sends an empty DataObject, so the receivers call the method with no argument.
        /// </summary>
        public static bool RPC(NetworkIdentity identity, string methodName, RpcType type, ReceiverGroup receiverGroup, DataObject data = null, SendOptions sendOptions = null)
        {
            return Manager.RPC(identity, methodName, data ?? new DataObject(), ToCache(type), null, receiverGroup, sendOptions);
        }

        /// <summary>
        /// Calls methodName on the identity's object at one player.
        /// </summary>
        public static bool RPC(NetworkIdentity identity, string methodName, RpcType type, byte playerNr, DataObject data = null, SendOptions sendOptions = null)
        {
            return Manager.RPC(identity, methodName, data ?? new DataObject(), ToCache(type), new[] { playerNr }, ReceiverGroup.Others, sendOptions);
        }

        private static CacheOperation ToCache(RpcType type)
        {
            return type == RpcType.Persistent ? CacheOperation.AddCache : CacheOperation.NoCache;
        }

        /// <summary>
        /// Makes the local copy with an id from its owner's range (the master's for master-owned
        /// prefabs), registers it and has the others make theirs from their SpawnPrefabs. The
        /// master's own master-owned copies are announced by NetworkIdentity.Start.
        /// </summary>
        public static GameObject Instantiate(GameObject prefab, Vector3 position, Quaternion rotation)
        {
            GameObject instance = Object.Instantiate(prefab, position, rotation);
            NetworkIdentity identity = instance.GetComponent<NetworkIdentity>();
            byte owner = identity.BelongToMaster ? Player.MasterNr : LocalPlayer.PlayerNr;
            identity.Id = NetworkIdentityIDs.GetNetworkIdentityID(owner);
            NetworkIdentityManager.Register(instance, owner);
            if (!(identity.BelongToMaster && IsMaster))
            {
                Manager.Instantiate(owner, identity.AssetID, identity.Id, position, rotation);
            }
            return instance;
        }

        /// <summary>
        /// Destroys the object on every client after the delay, and drops it from the server's
        /// cache; only the object's owner (the master for master-owned objects) may.
        /// </summary>
        public static void Destroy(GameObject gameObject, float seconds)
        {
            NetworkIdentity identity = gameObject.GetComponent<NetworkIdentity>();
            if (Manager.Destroy(identity, (int)(seconds * 1000)))
            {
                NetworkIdentityManager.UnregisterByIdentityId(identity.Id);
                Object.Destroy(gameObject, seconds);
            }
        }

        /// <summary>
        /// Asks the object's owner (the master for master-owned objects) to hand it over.
        /// </summary>
        public static bool RequestOwnership(GameObject gameObject)
        {
            return Manager.RequestOwnership(gameObject.GetComponent<NetworkIdentity>());
        }
    }
}
