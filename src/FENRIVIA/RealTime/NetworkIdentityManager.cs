/*
 * A static registry that maps network ids to NetworkIdentity components; NetworkIdentityIDs
 * consults it to skip ids that are taken. Register numbers an object's NetworkBehaviours, sets the
 * owner and files the object under its current Id. Entries can be removed by id, by GameObject, or
 * for every object one player owns, and Clear empties the registry.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FENRIVIA.RealTime
{
    static class NetworkIdentityManager
    {
        internal static Dictionary<int, NetworkIdentity> Networkidentities = new Dictionary<int, NetworkIdentity>();

        internal static bool Contains(int id)
        {
            return Networkidentities.ContainsKey(id);
        }

        /// <summary>
        /// Returns the removed identity's GameObject, or null when the id is unknown.
        /// </summary>
        internal static GameObject UnregisterByIdentityId(int id)
        {
            if (!Networkidentities.ContainsKey(id))
            {
                return null;
            }
            NetworkIdentity identity = Networkidentities[id];
            Networkidentities.Remove(id);
            return identity.transform.gameObject;
        }

        internal static List<NetworkIdentity> UnregisterByPlayerNr(byte playerNr)
        {
            // Matching keys are gathered first and removed after the loop, because removing from a
            // Dictionary while enumerating it throws InvalidOperationException.
            List<int> removeIds = new List<int>();
            List<NetworkIdentity> networkIdentities = new List<NetworkIdentity>();
            foreach (KeyValuePair<int, NetworkIdentity> nwIdentity in Networkidentities)
            {
                var identity = nwIdentity.Value;
                if (identity.OwnerPlayerNr == playerNr)
                {
                    removeIds.Add(nwIdentity.Key);
                    networkIdentities.Add(identity);
                }
            }
            foreach (var id in removeIds)
            {
                Networkidentities.Remove(id);
            }

            return networkIdentities;
        }

        internal static bool Register(GameObject gameObject, byte playerNr)
        {
            var identity = gameObject.GetComponent<NetworkIdentity>();
            var behaviours = gameObject.GetComponents<NetworkBehaviour>();

            // A missing NetworkIdentity, or an Id already in the table, rejects the object with
            // nothing changed. Two objects that both still have Id -1 therefore cannot both
            // register.
            if (identity == null || Networkidentities.ContainsKey(identity.Id))
            {
                return false;
            }

            identity.Behaviors.Clear();
            for (var i = 0; i < behaviours.Length; ++i)
            {
                var b = behaviours[i];
                // Example: three NetworkBehaviours get ids 0, 1 and 2 in component order,
                // replacing earlier entries.
                b.Id = i;
                identity.Behaviors.Add(b.Id, b);
            }

            identity.OwnerPlayerNr = playerNr;
            Networkidentities.Add(identity.Id, identity);
            return true;
        }

        internal static void Unregister(GameObject gameObject)
        {
            if (Networkidentities == null)
            {
                return;
            }

            var identity = gameObject.GetComponent<NetworkIdentity>();
            // A false result means the Id was not registered; it is logged, not thrown.
            if (!Networkidentities.Remove(identity.Id))
            {
                Debug.LogError("Failed to unregister gameobject");
            }
        }

        internal static void Clear()
        {
            Networkidentities.Clear();
            Networkidentities = new Dictionary<int, NetworkIdentity>();
        }
    }
}
