/*
 * Runs Post.exe through PostNode and checks relaying as connected peers see it. The tests cover
 * subscriptions by tag pattern, delivery to subscribers but not back to the sender, console
 * commands, bad frames and a peer that drops. The last test checks Util's frame format directly
 * over a raw socket pair, without a node.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using vs.com.dalbero.quabenex.telrerel.dci.post.lib;
using Xunit;

namespace Post.Tests
{
    public class RelayTests
    {
        /// <summary>
        /// Sent verbatim; b must receive exactly these characters, so the relay passes the frame
        /// text through unchanged.
        /// </summary>
        const String CELL_C001 = "{\"$SEND_MESSAGE\":[{\"MSGID\":\"1\",\"TAG_ID\":\"CELL.C001\",\"SOURCE_SYS\":\"G\",\"MSG_TYPE\":0}]}";

        [Fact]
        public void StageRelaysToSubscribersAndAnswersCommands()
        {
            using (PostNode node = new PostNode())
            {
                node.Start();
                using (Peer a = node.Connect("1", "EndTS_001"))
                using (Peer b = node.Connect("2", "EndTS_002"))
                {
                    a.Send("{\"@ADD_ACCEPT_TAG\":[{\"INTEREST_TAG_ID\":\"CELL.*\"}]}");
                    b.Send("{\"@ADD_ACCEPT_TAG\":[{\"INTEREST_TAG_ID\":\"CELL.*\"}]}");
                    // Two hits are needed because each subscription logs once; waiting for one
                    // could let a send before b's tag is in place.
                    Assert.True(node.WaitFor("tag is added", 2), node.Output);
                    a.Send(CELL_C001);
                    Assert.Equal(CELL_C001, b.Receive());
                    b.Send("{\"$SEND_MESSAGE\":[{\"TAG_ID\":\"CELL.C002\"}]}");
                    Assert.Contains("CELL.C002", a.Receive()); // not its own CELL.C001
                    node.Command("list");
                    node.Command("?");
                    // The output of both commands is searched as a whole, so the order of the
                    // lines does not matter.
                    Assert.True(node.WaitFor("agent = EndTS_002") && node.WaitFor("agent = EndTS_001") && node.WaitFor("list : "), node.Output);
                    Assert.True(node.Quit(), node.Output);
                    // After quit, b's next read ends in IOException, whether from the closed
                    // socket or from no frame within the timeout.
                    Assert.Throws<IOException>(() => b.Receive());
                }
            }
        }

        [Fact]
        public void TagRulesAndBadFrames()
        {
            using (PostNode node = new PostNode())
            {
                node.Start();
                using (Peer a = node.Connect("1", "EndTS_001"))
                using (Peer b = node.Connect("2", "EndTS_002"))
                {
                    b.Send("{\"@ADD_ACCEPT_TAG\":[{\"INTEREST_TAG_ID\":\"CELL.*\"}]}");
                    Assert.True(node.WaitFor("tag is added"), node.Output);
                    // Three frames follow: one that is not JSON, one with a tag b did not
                    // subscribe to, and one with the @ prefix instead of $, which is still
                    // relayed.
                    a.Send("not json");
                    a.Send("{\"$SEND_MESSAGE\":[{\"TAG_ID\":\"OVEN.01\"}]}");
                    a.Send("{\"@SEND_MESSAGE\":[{\"TAG_ID\":\"CELL.C002\"}]}");
                    Assert.Contains("CELL.C002", b.Receive()); // OVEN.01 did not match
                    // The malformed frame is logged but does not end a's connection, since a's
                    // later frames still arrive.
                    Assert.True(node.WaitFor("JSON-data format is wrong"), node.Output);

                    b.Send("{\"@DEL_ACCEPT_TAG\":[{\"INTEREST_TAG_ID\":\"CELL.*\"}]}");
                    Assert.True(node.WaitFor("tag is removed"), node.Output);
                    // Sent while b has no subscription, so it must never reach b.
                    a.Send(CELL_C001);
                    b.Send("{\"@ADD_ACCEPT_TAG\":[{\"INTEREST_TAG_ID\":\"OVEN.*\"}]}");
                    // The count of 2 includes the CELL.* addition earlier in this test, since
                    // WaitFor searches all output since Start.
                    Assert.True(node.WaitFor("tag is added", 2), node.Output);
                    a.Send("{\"$SEND_MESSAGE\":[{\"TAG_ID\":\"OVEN.02\"}]}");
                    Assert.Contains("OVEN.02", b.Receive()); // CELL.C001 did not reach b
                }
            }
        }

        [Fact]
        public void AClientThatDropsIsClosedAndItsReceivingEnds()
        {
            // The message log's database: a listener that answers no one, so the stage is still
            // logging b's last frame when b drops.
            TcpListener tlHold = new TcpListener(System.Net.IPAddress.Loopback, 0);
            // Nothing ever accepts from this listener, but the OS still completes connections into
            // its backlog, so a client connects and then gets no reply.
            tlHold.Start();
            using (PostNode node = new PostNode())
            {
                // Adds a database entry that points at the silent listener, and the next line
                // makes it the message log database.
                node.EditXml("JalraRix.xml", xd => xd.SelectSingleNode("//database").InnerXml +=
                    "<item><id>hold_db</id><provider>Npgsql</provider><url>Host=127.0.0.1;Port=" + ((System.Net.IPEndPoint)tlHold.LocalEndpoint).Port + "</url></item>");
                node.SetAppSetting("MessageLogDB", "hold_db");
                node.Start();
                using (Peer a = node.Connect("1", "EndTS_001"))
                using (Peer b = node.Connect("2", "EndTS_002"))
                {
                    b.Send("{\"@ADD_ACCEPT_TAG\":[{\"INTEREST_TAG_ID\":\"CELL.*\"}]}");
                    Assert.True(node.WaitFor("tag is added"), node.Output);
                    // Linger on with a zero timeout makes Close send a reset instead of an orderly
                    // close.
                    b.Client.LingerState = new LingerOption(true, 0);
                    b.Client.Close(); // a reset
                    node.Command("list");
                    // The node still lists b but marks its remote as removed.
                    Assert.True(node.WaitFor("agent = EndTS_002, ip = (remote is removed!)"), node.Output);
                    a.Send(CELL_C001);
                    Assert.True(node.WaitFor("PostClient.Close(): called"), node.Output); // the send to b failed
                    // Stopping the listener ends the stalled logging, after which b's receiving
                    // loop can finish.
                    tlHold.Stop();
                    Assert.True(node.WaitFor("PostClient.runDataReceiving(): Done."), node.Output);
                }
            }
        }

        [Fact]
        public void FramesAreLengthPrefixedAndSignalEndAndSilence()
        {
            TcpListener tl = new TcpListener(System.Net.IPAddress.Loopback, 0);
            tl.Start();
            using (TcpClient tcOut = new TcpClient("127.0.0.1", ((System.Net.IPEndPoint)tl.LocalEndpoint).Port))
            using (TcpClient tcIn = tl.AcceptTcpClient())
            {
                // A frame is a four-byte big-endian length followed by UTF-8: é is two bytes, C3
                // A9, so the prefix is 0,0,0,2.
                Util.WriteData(tcOut, "é");
                byte[] ab = new byte[6];
                tcIn.GetStream().Read(ab, 0, 6);
                Assert.Equal(new byte[] { 0, 0, 0, 2, 0xC3, 0xA9 }, ab);
                // A zero-length frame reads back as the empty string, which Peer.Receive skips.
                Util.WriteData(tcOut, "");
                Assert.Equal("", Util.ReadData(tcIn));
                // With nothing sent, a 300 ms read times out as IOException.
                Assert.Throws<IOException>(() => Util.ReadData(tcIn, 300));
                // A length of all ones is not treated as a size; the read raises
                // TerminateSignalException instead.
                tcOut.GetStream().Write(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }, 0, 4);
                Assert.Throws<TerminateSignalException>(() => Util.ReadData(tcIn, 1000));
                tcOut.Close();
                // Once the writer has closed, a read fails with IOException.
                Assert.Throws<IOException>(() => Util.ReadData(tcIn, 1000));
            }
            tl.Stop();
        }
    }
}
