/*
 * Checks two SDK rules in this process, with no server: how network identity ids are handed out
 * per creator and skip ids already taken, and which channel counts the network manager accepts.
 * The registry and id counters are reached through the types themselves, so the id test resets
 * them before and after it runs.
 */
using System;
using FENRIVIA.RealTime;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Rules of the SDK that the jobs rest on, checked in this process.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void IdsStayInTheCreatorsRangeAndSkipRegisteredOnes()
        {
            // Resetting first keeps objects registered by other tests from shifting the expected
            // ids.
            NetworkIdentityManager.Clear();
            NetworkIdentityIDs.Init();
            Assert.Equal(1, NetworkIdentityIDs.GetNetworkIdentityID(0));
            Assert.Equal(3000001, NetworkIdentityIDs.GetNetworkIdentityID(3));

            var taken = new GameObject("taken").AddComponent<NetworkIdentity>();
            taken.Id = 3000002;
            // Registering 3000002 for creator 3 makes that creator's next id jump to 3000003,
            // while creator 0's counter just moves on from 1 to 2.
            Assert.True(NetworkIdentityManager.Register(taken.gameObject, 3));
            Assert.Equal(3000003, NetworkIdentityIDs.GetNetworkIdentityID(3));
            Assert.Equal(2, NetworkIdentityIDs.GetNetworkIdentityID(0));
            // Once an object is registered, its Id setter throws.
            Assert.Throws<Exception>(() => taken.Id = 5);
            NetworkIdentityManager.Clear();
        }

        [Fact]
        public void ChannelCountTakesOneToThirtyOne()
        {
            var manager = new GameObject("manager").AddComponent<NetworkManager>();
            manager.ChannelCount = 1;
            manager.ChannelCount = 31;
            // A value outside 1 to 31 throws and leaves the last accepted value, 31, in place.
            Assert.Throws<ArgumentException>(() => manager.ChannelCount = 0);
            Assert.Throws<ArgumentException>(() => manager.ChannelCount = 32);
            Assert.Equal(31, manager.ChannelCount);
        }
    }
}
