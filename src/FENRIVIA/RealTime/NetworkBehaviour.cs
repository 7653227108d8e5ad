/*
 * Base component for networked scripts. Each one sits on an object that must also carry a
 * NetworkIdentity, and it reads ownership and authority from that identity. Subclasses override
 * the virtual hooks to write and read their state and to pick a channel, QoS and send interval.
 * Other hooks react to start, leave and room membership changes. CheckSendRate throttles sending
 * per component using Unity's game time.
 */
using Haste;
using Haste.Data;
using UnityEngine;

namespace FENRIVIA.RealTime
{
    [RequireComponent(typeof(NetworkIdentity))]
    [AddComponentMenu("")]
    public class NetworkBehaviour : MonoBehaviour
    {
        private NetworkIdentity _identity;

        /// <summary>
        /// This is the index among the object's NetworkBehaviours, set by
        /// NetworkIdentityManager.Register in GetComponents order.
        /// </summary>
        [SerializeField][HideInInspector]
        private int _id;
        private float _nextSendTime;
        private bool _dirtyBit = true;

        internal bool InitialState = true;

        public int Id { get { return _id; } set { _id = value; } }

        protected bool IsLocalPlayerGameObject { get { return NetworkIdentity.IsLocalPlayerGameObject; } }
        public bool HasAuthority { get { return NetworkIdentity.HasAuthority; } }
        protected NetworkIdentity NetworkIdentity
        {
            get
            {
                // The lookup runs once and is cached; if no component is found, the getter throws.
                if (null == _identity)
                {
                    _identity = GetComponent<NetworkIdentity>();
                    if (_identity == null)
                    {
                        throw new System.Exception("NetworkIdentity is not assigned");
                    }
                }
                return _identity;
            }
        }

        public bool DirtyBit { get { return _dirtyBit; } set { _dirtyBit = value; } }

        public virtual void OnStart()
        {
        }

        public virtual void OnLeave()
        {
        }

        internal bool CheckSendRate()
        {
            // An interval of zero or less turns sending off. Example: with an interval of 0.2 and
            // a deadline that has passed at Time.time 5.0, the method returns true and moves the
            // deadline to 5.2.
            if (GetNetworkSendInterval() > 0f && _nextSendTime < Time.time)
            {
                _nextSendTime = Time.time + GetNetworkSendInterval();
                return true;
            }
            return false;
        }

        public virtual bool OnSerialize(DataObject data, bool initialState)
        {
            return false;
        }

        public virtual void OnDeserialize(DataObject data, bool initialState)
        {
        }

        public virtual byte GetNetworkChannel()
        {
            return 0;
        }

        public virtual float GetNetworkSendInterval()
        {
            return 0.2f;
        }

        public virtual QosType GetQoS()
        {
            return QosType.Reliable;
        }

        public virtual void OnJoinedRoom(byte playerNum)
        {
        }

        public virtual void OnLeavedRoom(byte playerNum, byte newMasterNum)
        {
        }
    }
}
