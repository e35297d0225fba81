/*
 * Tests for the hosted-network side: a soft access point on a machine without WLAN, matching a
 * client's MAC against ARP rows to find its IP and host name, the native ARP table layout, and a
 * registry that keeps one client per MAC address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using Beet;
using Beet.net;
using WinAPI;
using Xunit;

namespace Beet.Tests
{
    public class HostedNetworkTests
    {
        /// <summary>
        /// Each call wraps a new array, so the manager test below shows that clients are matched by
        /// the address contents, not by array identity.
        /// </summary>
        private static DOT11_MAC_ADDRESS Mac(params byte[] bytes)
        {
            return new DOT11_MAC_ADDRESS { ucDot11MacAddress = bytes };
        }

        [Fact]
        public void SoftAccessPointStaysOffWithUnspecifiedFailureWhereWlanIsMissing()
        {
            var hostedNetwork = new HostedNetwork();
            // This holds only where the hosted network is unavailable; on other machines the test
            // stops here.
            Assert.False(hostedNetwork.IsAvailable());
            var softAp = new SoftAccessPoint(hostedNetwork);

            softAp.ChangeParams("beet", "password123");
            softAp.RefreshState();

            Assert.False(softAp.On);
            Assert.Equal(SubSystemFailure.Unspecified, softAp.Failure);
            Assert.False(softAp.FailureIsFatal);
        }

        [Fact]
        public void ResolveFindsArpEntryByMacAndTakesFirstLabelOfDnsName()
        {
            var client = new Client(Mac(0x00, 0x1A, 0x2B, 0x3C, 0x4D, 0x0E));
            var changed = new List<string>();
            client.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);
            // The first row differs from the client's MAC only in the last byte (0x0F against
            // 0x0E), so Resolve must compare every byte and pick the loopback row.
            var arpTable = new[] {
                new IpToMacAddress(IPAddress.Parse("10.0.0.9"), new byte[] { 0x00, 0x1A, 0x2B, 0x3C, 0x4D, 0x0F }),
                new IpToMacAddress(IPAddress.Loopback, new byte[] { 0x00, 0x1A, 0x2B, 0x3C, 0x4D, 0x0E }),
            };

            client.Resolve(arpTable, null);

            Assert.Equal("127.0.0.1", client.IpAddress);
            // The expected name comes from the same lookup: for a host name such as "box.example",
            // only "box" is kept.
            Assert.Equal(Dns.GetHostEntry("127.0.0.1").HostName.Split('.').First(), client.Name);
            Assert.Equal(new[] { "IpAddress", "Name" }, changed);
        }

        [Fact]
        public void ArpRowsFollowTheEntryCountAsInTheNativeTable()
        {
            Type table = typeof(Arp).GetNestedType("MIB_IPNETTABLE", BindingFlags.NonPublic);
            // The native table is a 4-byte entry count followed by the rows, so the row array must
            // start right after one int.
            Assert.Equal(sizeof(int), Marshal.OffsetOf(table, "table").ToInt32());
        }

        [Fact]
        public void ClientManagerKeepsOneClientPerAddressUntilRemoved()
        {
            var manager = new ClientManager();
            Client first = manager.GetOrCreate(Mac(1, 2, 3, 4, 5, 6));

            Assert.Same(first, manager.GetOrCreate(Mac(1, 2, 3, 4, 5, 6)));
            Assert.NotSame(first, manager.GetOrCreate(Mac(1, 2, 3, 4, 5, 7)));
            Assert.Same(first, manager.Remove(Mac(1, 2, 3, 4, 5, 6)));
            Assert.NotSame(first, manager.GetOrCreate(Mac(1, 2, 3, 4, 5, 6)));
        }
    }
}
