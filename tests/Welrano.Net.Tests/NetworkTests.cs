/*
 * Tests the network layer directly rather than through the host. A NetworkClient is connected to a
 * plain TcpListener that plays the HTTP peer, to check how responses are framed when split across
 * packets or packed into one. Socket channels must report WouldBlock and Error codes. A service
 * must keep its callbacks through a closed connection and while one removes itself. IPC services
 * are stopped and restarted, or fail with no peer. One-way requests are counted on control center
 * objects. Several checks poll the RecordingSinkFactory.Seen collection under its lock, because
 * messages are handled on other threads.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using Welrano.Net.Control;
using Welrano.Net.Network;
using Xunit;

namespace Welrano.Net.Tests
{
    public class NetworkTests
    {
        public NetworkTests()
        {
            TestHost.Start();
        }

        /// <summary>
        /// Reads BodyLength bytes of the message body through a MessageStream and decodes them as
        /// UTF-8.
        /// </summary>
        private static string Body(Message msg)
        {
            byte[] body = new byte[msg.BodyLength];
            new MessageStream(msg).Read(body, 0, body.Length);
            return Encoding.UTF8.GetString(body);
        }

        private static byte[] Response(string body)
        {
            // Builds a minimal HTTP 200 response whose Content-Length counts UTF-8 bytes rather
            // than characters. For the ASCII bodies used here both match; first-of-two, for
            // example, gives 12.
            return Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nContent-Length:" + Encoding.UTF8.GetByteCount(body) + "\r\n\r\n" + body);
        }

        [Fact]
        public void ClientProtocolObjectReceivesResponsesWholeAcrossPacketsAndTwoInOnePacket()
        {
            // Port 0 lets the system pick a free port, and LocalEndpoint then gives the real one
            // to connect to.
            TcpListener peer = new TcpListener(IPAddress.Loopback, 0);
            peer.Start();
            NetworkClient client = new NetworkClient("HTTP");
            client.Connect(peer.LocalEndpoint);
            Socket server = peer.AcceptSocket();
            IProtocol protocol = client.Channel.ProtocolObject;

            // A body of 25003 characters, large enough to be expected over several reads, which
            // the client must join before it signals one whole response.
            string large = new string('x', 25000) + "end";
            server.Send(Response(large));
            Assert.True(protocol.ResponseEvent.WaitOne(10000, false));
            Assert.Equal(large, Body(protocol.ResponseMessage));

            protocol.ResponseEvent.Reset();
            byte[] first = Response("first-of-two");
            byte[] second = Response("second-of-two");
            byte[] both = new byte[first.Length + second.Length];
            first.CopyTo(both, 0);
            second.CopyTo(both, first.Length);
            // Both responses leave in one send, so a single read can hold the end of the first and
            // the start of the second, which have to be told apart by their lengths.
            server.Send(both);

            // The wait is for the second body; the first only has to be present as well.
            Assert.True(TestHost.WaitFor(() => { lock (RecordingSinkFactory.Seen) return RecordingSinkFactory.Seen.Contains("second-of-two"); }, 10));
            Assert.Contains("first-of-two", RecordingSinkFactory.Seen);

            // A header whose last line break is cut between two packets. The two responses above
            // are handled on pool threads in either order, so the sink tells what was parsed.
            byte[] split = Response("split-body");
            // The response ends with CRLF CRLF and the 10-byte body, so length minus 10 is just
            // past the final LF, and minus 1 more lands on it. The first packet therefore ends
            // with CR and the second starts with LF.
            int cut = split.Length - "split-body".Length - 1;
            server.Send(split, 0, cut, SocketFlags.None);
            System.Threading.Thread.Sleep(300);
            server.Send(split, cut, split.Length - cut, SocketFlags.None);
            Assert.True(TestHost.WaitFor(() => { lock (RecordingSinkFactory.Seen) return RecordingSinkFactory.Seen.Contains("split-body"); }, 10));

            client.Disconnect();
            server.Close();
            peer.Stop();
        }

        [Fact]
        public void SocketChannelsReportWouldBlockAndResetAndAClientClosedByItsPeerDisconnectsQuietly()
        {
            TcpListener peer = new TcpListener(IPAddress.Loopback, 0);
            peer.Start();
            NetworkClient client = new NetworkClient("HTTP");
            client.Connect(peer.LocalEndpoint);
            Socket server = peer.AcceptSocket();
            byte[] buffer = new byte[1000];

            // The same two checks run on the connected client and on a new NetworkService. Each is
            // given its own separate socket, so only ReadData and WriteData themselves are tested.
            foreach (ICommunicationChannel channel in new ICommunicationChannel[] { client, new NetworkService("HTTP") })
            {
                Socket mine = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                mine.Connect(peer.LocalEndpoint);
                Socket other = peer.AcceptSocket();
                // The socket is non-blocking and the other end sends nothing, so the read cannot
                // complete and must come back as WouldBlock.
                mine.Blocking = false;
                int count = 0;
                CommunicationChannelErrorCode code = CommunicationChannelErrorCode.Success;

                channel.ReadData(mine, buffer, 0, buffer.Length, 0, 0, ref count, ref code);
                Assert.Equal(CommunicationChannelErrorCode.WouldBlock, code);

                // Linger on with a zero timeout makes Close reset the connection instead of ending
                // it gracefully. The pause gives the reset time to arrive before the write, which
                // must then report Error.
                other.LingerState = new LingerOption(true, 0);
                other.Close();
                Thread.Sleep(100);
                channel.WriteData(mine, buffer, 0, buffer.Length, 0, 0, ref count, ref code);
                Assert.Equal(CommunicationChannelErrorCode.Error, code);
                mine.Close();
            }

            server.Close();
            // Closing the server end must make the client drop to not connected by itself, and
            // Disconnect must still be callable afterwards.
            Assert.True(TestHost.WaitFor(() => !client.Connected, 10));
            client.Disconnect();
            peer.Stop();
        }

        /// <summary>
        /// Counts its calls. With Leaves set, it removes itself from the channel inside
        /// HandleMessage, so the channel changes while it is still notifying.
        /// </summary>
        private class CountingCallback : ICommunicationChannelCallback
        {
            public ICommunicationChannel Channel;
            public bool Leaves;
            public int Calls;

            public bool HandleMessage(Message msg, MessageFormatType msgFmtType)
            {
                Calls++;
                if (Leaves)
                {
                    Channel.RemoveCommunicationChannelCallback(this, msgFmtType);
                }
                return true;
            }
        }

        [Fact]
        public void ServiceKeepsItsCallbacksWhenOneConnectionClosesAndOneCallbackMayLeaveWhileCalled()
        {
            NetworkService service = new NetworkService("HTTP");
            CountingCallback leaving = new CountingCallback { Channel = service, Leaves = true };
            CountingCallback staying = new CountingCallback { Channel = service };
            service.AddCommunicationChannelCallback(leaving, MessageFormatType.Response);
            service.AddCommunicationChannelCallback(staying, MessageFormatType.Response);
            TcpListener peer = new TcpListener(IPAddress.Loopback, 0);
            peer.Start();
            Socket remote = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            remote.Connect(peer.LocalEndpoint);

            // Closing one accepted connection must not clear the callbacks registered on the
            // service.
            service.Close(peer.AcceptSocket());
            // Two notifications with a null message follow. The leaving callback sees only the
            // first, having removed itself, while the staying one sees both.
            service.NotifyHandleMessage(null, MessageFormatType.Response);
            service.NotifyHandleMessage(null, MessageFormatType.Response);

            Assert.Equal(1, leaving.Calls);
            Assert.Equal(2, staying.Calls);
            remote.Close();
            peer.Stop();
        }

        private class ClosedCounter : ICommunicationStatus
        {
            public int Closed;

            public void StatusChanged(ICommunicationChannel src, CommunicationChannelEvent e)
            {
                Closed++;
            }
        }

        /// <summary>
        /// Start runs on its own thread so the client can connect while Start is under way. Joining
        /// after Connect means Start has finished before either end is used.
        /// </summary>
        private static IPCClient ConnectToStartingService(IPCService service, string name)
        {
            Thread start = new Thread(() => service.Start(name));
            start.Start();
            IPCClient client = new IPCClient("IPCHTTP");
            client.Connect(name);
            start.Join();
            return client;
        }

        [Fact]
        public void IPCServiceStopsAndStartsAgainWhileBothEndsReportWhetherTheyAreConnected()
        {
            // The process id in the name keeps two test processes running at once on one machine
            // from using the same name.
            string name = "ipctest" + System.Diagnostics.Process.GetCurrentProcess().Id;
            IPCService service = new IPCService("IPCHTTP");
            IPCClient client = ConnectToStartingService(service, name);
            ClosedCounter counter = new ClosedCounter();
            service.AddStatusHandler("counter", counter, null);
            Assert.True(service.Connected);
            Assert.True(client.Connected);

            // Stop raises one status event, marks the service not connected and makes
            // WaitOnStop(0) true at once. The client notices only later, so it is polled.
            service.Stop();
            Assert.Equal(1, counter.Closed);
            Assert.False(service.Connected);
            Assert.True(service.WaitOnStop(0));
            Assert.True(TestHost.WaitFor(() => !client.Connected, 10));

            // Started again, the service runs until its new peer leaves.
            IPCClient second = ConnectToStartingService(service, name + "again");
            // After the restart under a fresh name, WaitOnStop(0) is false again, and it stays so
            // until the second client disconnects.
            Assert.False(service.WaitOnStop(0));
            second.Disconnect();
            Assert.True(service.WaitOnStop(10000));
        }

        [Fact]
        public void IPCEndsWithoutAPeerFailInsteadOfReportingConnected()
        {
            string name = "ipclonely" + System.Diagnostics.Process.GetCurrentProcess().Id;
            IPCService service = new IPCService("IPCHTTP");
            Exception startFailure = null;
            Thread start = new Thread(() => { try { service.Start(name); } catch (Exception e) { startFailure = e; } });
            start.Start();
            IPCClient client = new IPCClient("IPCHTTP");

            // Connecting to a name nobody serves must throw. The service, which never gets a
            // client at its own name, must then fail its Start, and neither end may report being
            // connected.
            Assert.ThrowsAny<Exception>(() => client.Connect(name + "-nobody"));
            start.Join();
            Assert.NotNull(startFailure);
            Assert.False(service.Connected);
            Assert.False(client.Connected);
        }

        private static ControlledObject ServiceSideObjectWithOneWayMessages()
        {
            // Loops over a copy of the values so that the set stays fixed even if objects are
            // added or removed meanwhile. The first object with a OneWayMessages property is taken
            // as the service side.
            foreach (ControlledObject co in new ArrayList(ControlCenter.Instance.GetObjects("HTTPProtocolObject").Values))
            {
                if (co.GetProperty("OneWayMessages") != null)
                {
                    return co;
                }
            }
            return null;
        }

        [Fact]
        public void OneWayRequestIsCountedAndProtocolObjectClosesWithPeerWhileSinkTakesItsMessages()
        {
            // Not in a using block, because disposing the connection is the step whose effect is
            // checked at the end.
            RawHttp raw = new RawHttp(TestHost.Port);
            raw.Send("IPC", "/a/b/c", "TAKE-ME please");
            Assert.True(TestHost.WaitFor(() => { lock (RecordingSinkFactory.Seen) return RecordingSinkFactory.Seen.Contains("TAKE-ME please"); }, 10));
            ControlCenter.Instance.Wait();
            // The message the sink took is not counted: after Wait, no protocol object has a
            // OneWayMessages property yet.
            Assert.Null(ServiceSideObjectWithOneWayMessages());

            raw.Send("IPC", "/a/b/c", "hello");
            Assert.True(TestHost.WaitFor(() => ServiceSideObjectWithOneWayMessages() != null, 10));
            ControlledObject co = ServiceSideObjectWithOneWayMessages();
            // The second one-way message is not taken by the sink, so it is counted once, as a
            // long.
            Assert.Equal(1L, co.GetProperty("OneWayMessages"));

            raw.Dispose();
            // Closing the raw connection must remove the service-side protocol object from the
            // control center.
            Assert.True(TestHost.WaitFor(() => ControlCenter.Instance.GetObject(co.Type, co.ID) == null, 10));
        }
    }
}
