/*
 * Runs a post node with gates set in its appSettings and talks to it over loopback TCP through
 * Peer connections, checking which peers receive each $SEND_MESSAGE. The first test gives the node
 * a tree-node server gate and a tree-node client gate pointed at a listener that the test owns.
 * The second gives it only a group-node server gate. Both tests wait for the node's log lines
 * before sending, because gates start on background threads.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Post.Tests
{
    public class GateTests
    {
        /// <summary>
        /// Gate peers send this to accept every tag, and the node's client gate must send exactly
        /// this string upstream after it registers.
        /// </summary>
        const String ACCEPT_ALL = "{\"@ADD_ACCEPT_TAG\":[{\"INTEREST_TAG_ID\":\"\"}]}";

        [Fact]
        public void GatesLinkThisNodeWithOthers()
        {
            // FreePort picks the gate server port before the node starts, while the upstream
            // listener binds port 0 and lets the system choose.
            int iServerPort = PostNode.FreePort();
            TcpListener tlUpstream = new TcpListener(IPAddress.Loopback, 0);
            tlUpstream.Start();
            using (PostNode node = new PostNode())
            {
                node.SetAppSetting("ExternalGate1", "TREE_NODE,server,127.0.0.1," + iServerPort + ",5");
                // The client gate connects to the test's own listener, which stands in for the
                // upstream node.
                node.SetAppSetting("ExternalGate2", "TREE_NODE,client,127.0.0.1," + ((IPEndPoint)tlUpstream.LocalEndpoint).Port + ",5");
                node.Start();
                // Waits for the gate server's log line, since the gate starts on a background
                // thread; passing node.Output shows the node's console on failure.
                Assert.True(node.WaitFor("GateServer-" + iServerPort + " is up"), node.Output);
                using (Peer upstream = new Peer(tlUpstream.AcceptTcpClient()))
                using (Peer downstream = node.Connect("9", "GS-Client", iServerPort))
                using (Peer end = node.Connect("1", "EndTS_001"))
                {
                    // The client gate sends its registration with AGENT_INFO GS-Client first, then
                    // ACCEPT_ALL.
                    Assert.Contains("\"AGENT_INFO\":\"GS-Client\"", upstream.Receive());
                    Assert.Equal(ACCEPT_ALL, upstream.Receive());
                    downstream.Send(ACCEPT_ALL);
                    // end accepts only CELL.* tags; waiting for "tag is added" keeps the next send
                    // from racing the tag registration.
                    end.Send("{\"@ADD_ACCEPT_TAG\":[{\"INTEREST_TAG_ID\":\"CELL.*\"}]}");
                    Assert.True(node.WaitFor("tag is added", 2), node.Output);

                    // A message from the end client reaches both the downstream gate peer and the
                    // upstream node.
                    end.Send("{\"$SEND_MESSAGE\":[{\"TAG_ID\":\"CELL.C001\"}]}");
                    Assert.Contains("CELL.C001", downstream.Receive());
                    Assert.Contains("CELL.C001", upstream.Receive());
                    // A message from the downstream peer reaches the end client and is also passed
                    // upstream.
                    downstream.Send("{\"$SEND_MESSAGE\":[{\"TAG_ID\":\"CELL.C002\"}]}");
                    Assert.Contains("CELL.C002", end.Receive());
                    Assert.Contains("CELL.C002", upstream.Receive());

                    // The list output must include the peer registered as GS-Client.
                    node.Command("list");
                    Assert.True(node.WaitFor("agent = GS-Client"), node.Output);
                    // After the upstream connection drops, the client gate must connect again and
                    // send @REGISTER to the same listener.
                    upstream.Dispose();
                    using (Peer upstreamAgain = new Peer(tlUpstream.AcceptTcpClient()))
                        Assert.Contains("@REGISTER", upstreamAgain.Receive());
                }
                Assert.True(node.Quit(), node.Output);
            }
            tlUpstream.Stop();
        }

        [Fact]
        public void GroupNodesAreNotForwardedToEachOther()
        {
            int iServerPort = PostNode.FreePort();
            using (PostNode node = new PostNode())
            {
                node.SetAppSetting("ExternalGate1", "GROUP_NODE,server,127.0.0.1," + iServerPort + ",5");
                node.Start();
                Assert.True(node.WaitFor("GateServer-" + iServerPort + " is up"), node.Output);
                // A peer that connects without @REGISTER is dropped, so its next read fails with
                // IOException.
                using (Peer noHello = new Peer(iServerPort))
                {
                    noHello.Send(ACCEPT_ALL);
                    Assert.Throws<IOException>(() => noHello.Receive());
                }
                // Both group nodes register on the same group-node gate server.
                using (Peer group1 = node.Connect("1", "Group_1", iServerPort))
                using (Peer group2 = node.Connect("2", "Group_2", iServerPort))
                using (Peer end = node.Connect("3", "EndTS_001"))
                {
                    group1.Send(ACCEPT_ALL);
                    group2.Send(ACCEPT_ALL);
                    end.Send("{\"@ADD_ACCEPT_TAG\":[{\"INTEREST_TAG_ID\":\"CELL.*\"}]}");
                    Assert.True(node.WaitFor("tag is added", 3), node.Output);
                    // A message from one group node reaches the end client.
                    group1.Send("{\"$SEND_MESSAGE\":[{\"TAG_ID\":\"CELL.C001\"}]}");
                    Assert.Contains("CELL.C001", end.Receive());
                    // The end client's message reaches every group node.
                    end.Send("{\"$SEND_MESSAGE\":[{\"TAG_ID\":\"CELL.C002\"}]}");
                    Assert.Contains("CELL.C002", group2.Receive()); // CELL.C001 did not cross
                    Assert.Contains("CELL.C002", group1.Receive());
                }
            }
        }
    }
}
