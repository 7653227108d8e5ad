/*
 * Marks a GameObject as networked. It holds a write-once Id, the owner's player number, the asset
 * id and the NetworkBehaviours registered under it. Objects without local player authority belong
 * to the master, and the master has authority over them. A player also has authority over any
 * object whose owner number matches its own.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FENRIVIA.RealTime
{
    [AddComponentMenu("FENRIVIA/Network Identity")]
    public class NetworkIdentity : MonoBehaviour
    {
        [SerializeField]
        private bool _localPlayerAuthority;
        private byte _ownerPlayerNr;
        internal Dictionary<int, NetworkBehaviour> Behaviors = new Dictionary<int, NetworkBehaviour>();

        [SerializeField]
        private string _assetId = string.Empty;
        private int _id = -1;

        public string AssetID { get { return _assetId; } }
        public bool BelongToMaster { get { return !_localPlayerAuthority; } }
        public bool LocalPlayerAuthority { get { return _localPlayerAuthority; } set { _localPlayerAuthority = value; } }
        public byte OwnerPlayerNr { get { return _ownerPlayerNr; } set { _ownerPlayerNr = value; } }
        public bool IsLocalPlayerGameObject { get { return RealtimeNetwork.LocalPlayer.PlayerNr == OwnerPlayerNr; } }
        public bool HasAuthority
        {
            get
            {
                return (RealtimeNetwork.IsMaster && BelongToMaster) || IsLocalPlayerGameObject;
            }
        }
        public int Id
        {
            get
            {
                return _id;
            }
            set
            {
                // Assignment is allowed only while the Id is negative; once a value of zero or
                // more is set, any later assignment throws.
                if (_id >= 0)
                {
                    throw new System.Exception("NetworkIdentity ID is already assigned");
                }
                _id = value;
            }
        }
        /// <summary>
        /// Ids up to MAX_IDS pass, including the -1 default. Example: creator 0 is given ids 1 to
        /// 999999 by NetworkIdentityIDs, and all of them pass; creator 1 starts at 1000001, which
        /// fails.
        /// </summary>
        public bool IsMasterObjectId { get { return _id <= NetworkIdentityIDs.MAX_IDS; } }

        private void Start()
        {
            // Only the master announces master-owned objects (scene objects and its own instances),
            // keeping the existing Id.
            if (BelongToMaster)
            {
                if (RealtimeNetwork.IsMaster)
                {
                    var networkManager = FindObjectOfType<NetworkManager>();
                    if (networkManager != null)
                    {
                        networkManager.Instantiate(Player.MasterNr, AssetID, Id, transform.position, transform.rotation, null);
                    }
                    else
                    {
                        Debug.LogError("Can't find FENRIVIA.RealTime.NetworkManager!!");
                    }
                }
            }
        }
    }
}
