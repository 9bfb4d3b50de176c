using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using AutoDiscoveryService;
using Xunit;

namespace AutoDiscovery.Tests
{
    public class AutoDiscoveryTests
    {
        static int FreeUdpPort()
        {
            using (var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                return ((IPEndPoint)s.LocalEndPoint).Port;
            }
        }

        // The daemon answers the client's request with its two ports, also after an empty
        // datagram; the client's setting points it at this machine instead of the broadcast address.
        [Fact]
        public void DaemonAnswersClientWithItsPorts()
        {
            var daemon = new AutoDiscoveryDaemon();
            daemon.ListenToPort = FreeUdpPort();
            daemon.MUSPort = 20611;
            daemon.DeviceInfoPort = 20322;
            var thread = new Thread(daemon.StartDaemon) { IsBackground = true };
            thread.Start();

            var client = new AutoDiscoveryClient();
            client.DaemonPort = daemon.ListenToPort;
            client.BroadcastAddress = IPAddress.Loopback;
            client.WaitTime = 500;
            ArrayList found = null;
            // The daemon may still be starting when the first request goes out.
            for (int i = 0; i < 10 && (found == null || found.Count == 0); i++)
                found = client.Discover();
            Assert.Single(found);

            // An empty datagram to the daemon's port must not stop it answering.
            using (var empty = new UdpClient())
                empty.Send(new byte[0], 0, new IPEndPoint(IPAddress.Loopback, daemon.ListenToPort));
            found = client.Discover();
            daemon.StopDaemon();
            Assert.True(thread.Join(5000));

            Assert.Single(found);
            var mus = (MUSObject)found[0];
            Assert.Equal(20611, mus.MUSport);
            Assert.Equal(20322, mus.DeviceInfoPort);
            Assert.Equal("127.0.0.1", mus.ipAddress);
        }

        // A request that cannot be sent (an IPv6 address for the IPv4 socket) ends the discovery
        // with nothing found, and its socket is closed: the system lists no socket on its port.
        [Fact]
        public void FailedRequestClosesTheClientSocket()
        {
            var client = new AutoDiscoveryClient();
            client.ListenToPort = FreeUdpPort();
            client.BroadcastAddress = IPAddress.IPv6Loopback;
            client.WaitTime = 100;
            Assert.Empty(client.Discover());
            Assert.DoesNotContain(":" + client.ListenToPort.ToString("X4") + " ", File.ReadAllText("/proc/net/udp"));
        }
    }
}
