using System.Collections.Generic;

namespace FENRIVIA.RealTime
{
    /// <summary>
    /// This class manages the allocation of unique NetworkIdentity IDs.
    /// 
    /// This allows each player to allocate new IDs from a certain range and thus avoid collisions with other players.
    /// 
    /// MAX_IDS reserves a range of IDs for each client. The sub ID 0 is invalid and never handed out.
    /// </summary>
    public class NetworkIdentityIDs
    {
        /// <summary>
        /// Each creator's IDs span creator * MAX_IDS + 1 to creator * MAX_IDS + 999999; with
        /// creator 255 the largest is 255999999, within int.
        /// </summary>
        public static readonly int MAX_IDS = 1000000;

        private static Dictionary<int, int> _lastSubIDs;
        public static void Init()
        {
            _lastSubIDs = new Dictionary<int, int>();
        }

        /// <summary>
        /// Requires Init first, or _lastSubIDs is null and this throws.
        /// </summary>
        public static int GetNetworkIdentityID(byte creator)
        {
            if (!_lastSubIDs.ContainsKey(creator))
            {
                _lastSubIDs[creator] = 0;
            }

            int nextSubID = _lastSubIDs[creator];
            for (int i = 1; i < MAX_IDS; ++i)
            {
                // Continues after the last issued sub ID and wraps, so freed IDs are reused only
                // after a full cycle. From 999999 the next is 0, skipped, then 1.
                nextSubID = (++nextSubID) % MAX_IDS;

                // skip 0, as this is the invalid indicator
                if (nextSubID == 0)
                    continue;

                int creatorOffset = creator * MAX_IDS;
                int networkIdentityID = creatorOffset + nextSubID;
                // An ID is free if no registered identity holds it, so unregistered allocations
                // can be handed out again.
                if (!NetworkIdentityManager.Contains(networkIdentityID))
                {
                    _lastSubIDs[creator] = nextSubID;
                    return networkIdentityID;
                }
            }
            // All [0, MAX_IDS) are used
            return -1;
        }
    }
}
