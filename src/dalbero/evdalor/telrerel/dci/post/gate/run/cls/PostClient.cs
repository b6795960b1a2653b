/*
 * Specializes the stage-side PostClient for connections that belong to an ExternalGate. It keeps
 * the owning gate so that canBeForwardedTo can compare gate types. It also overrides the receive
 * loop and packet dispatch: received JSON is routed by the prefix of its first table's name, $
 * packets are queued through PostMessage and logged, and @ packets go to the inherited
 * processSysFunction. Unlike the base class, it writes only $ packets with insertMsgLog.
 */
using System;
using System.Net.Sockets;
using vs.com.dalbero.evdalor.telrerel.dci.post.stage.run;
using vs.com.dalbero.evdalor.telrerel.dci.post.stage.run.cls;
using System.IO;
using System.Threading;

namespace vs.com.dalbero.evdalor.telrerel.dci.post.gate.run.cls
{
    using vs.com.dalbero.evdalor.telrerel.dci.post.gate;
    using vs.com.dalbero.quabenex.telrerel.dci.post.lib;

    class PostClient : vs.com.dalbero.evdalor.telrerel.dci.post.stage.run.cls.PostClient
    {
        /// <summary>
        /// The gate that created this connection; only canBeForwardedTo reads it, on both this
        /// client and the target.
        /// </summary>
        private ExternalGate m_egOwner;

        /// <summary>
        /// The base constructor starts the receive thread before m_egOwner is assigned; that thread
        /// runs the override below, which does not read m_egOwner.
        /// </summary>
        public PostClient(TcpClient client, String sSID, String sAgentInfo, Func<vs.com.dalbero.evdalor.telrerel.dci.post.stage.run.cls.PostClient, bool> fbRemoved, ExternalGate egOwner)
            :
            base(client, sSID, sAgentInfo, fbRemoved)
        {
            m_egOwner = egOwner;
        }


        /// <summary>
        /// Reads one message at a time until the client is closed. An InvalidOperationException or
        /// IOException closes the connection, which fires the removal handler, and then ends the
        /// thread.
        /// </summary>
        protected override void runDataReceiving()
        {
            Console.WriteLine("PostClient(EG).runDataReceiving(): enter.");
            while (!m_IsClosed)
            {
                try
                {
                    Console.WriteLine("PostClient(EG).runDataReceiving(): waiting for data...(enter SOCKET-WAIT)");
                    // After close() m_client is null, so the read yields an empty string, which is
                    // handled as a dummy packet.
                    String json = (m_client == null) ? "" : vs.com.dalbero.quabenex.telrerel.dci.post.lib.Util.ReadData(m_client);
                    handleReceivedData(json);
                }
                catch (InvalidOperationException)
                {
                    Console.WriteLine("PostClient(EG).runDataReceiving(): InvalidOperationException: remote = {0}", (m_IsClosed || m_client == null || m_client.Client == null) ? "(closed)" : RemoteInfo);
                    close();
                    break;
                }
                catch (IOException)
                {
                    Console.WriteLine("PostClient(EG).runDataReceiving(): IOException: remote = {0}", (m_IsClosed || m_client == null || m_client.Client == null) ? "(closed)" : RemoteInfo);
                    close();
                    break;
                }
                finally
                {
                    Console.WriteLine("PostClient(EG).runDataReceiving(): received data handling is completed.");
                }
                // Pauses 30 ms between reads.
                Thread.Sleep(30);
            }//while
            Console.WriteLine("PostClient(EG).runDataReceiving(): Done.-------------------------------------");
        }//runDataReceiving()

        /// <summary>
        /// Handle receive data
        /// JSON1:
        ///		{"$SEND_MESSAGE":[{"MSGID":"123","TAG_ID":"CELL.C001","SOURCE_SYS":"G","MSG_TYPE":0,"BOND_INFO":[{"MO":"12345","PN":"abc","LOT":"001","QTY":"10"}],"STEP_INFO":[{"STEP":"A"}]}]}
        /// JSON2:
        ///		{"@ADD_ACCEPT_TAG":[{"INTEREST_TAG_ID":"CELL.C001"}]}
        /// JSON3:
        ///		{"@DEL_ACCEPT_TAG":[{"INTEREST_TAG_ID":"CELL.C001"}]}
        /// </summary>
        private void handleReceivedData(String json)
        {
            // Empty input, such as the result of reading after close, is ignored and not logged.
            if (json.Length == 0)
            {
                Console.WriteLine("PostClient(EG).handleReceivedData(): dummy JSON-data");
                return;
            }
            Console.WriteLine("PostClient(EG).handleReceivedData(): message is handling : client = {0}", RemoteInfo);
            try
            {
                System.Data.DataSet ds = (System.Data.DataSet)vs.com.dalbero.quabenex.telrerel.dci.ped.helper.JsonHelper.getInstance().Deserialize(json, typeof(System.Data.DataSet));
                if (ds.Tables.Count > 0)
                {
                    // Only the first table and its first row decide the dispatch; for example,
                    // $SEND_MESSAGE goes to processAppFunction and @ADD_ACCEPT_TAG goes to
                    // processSysFunction.
                    var pkt = ds.Tables[0];
                    String sTag = "(n/a)";
                    if (pkt.Columns.Contains("TAG_ID")) sTag = pkt.Rows[0]["TAG_ID"].ToString();
                    if (pkt.TableName.StartsWith("$"))
                    {
                        Console.WriteLine("PostClient(EG).handleReceivedData($): method = {0}, tag = {1}", pkt.TableName, sTag);
                        processAppFunction(pkt, json);
                    }
                    else if (pkt.TableName.StartsWith("@"))
                    {
                        Console.WriteLine("PostClient(EG).handleReceivedData(@): method = {0}, tag = {1}", pkt.TableName, sTag);
                        processSysFunction(pkt, json);
                    }
                    else
                    {
                        Console.WriteLine("PostClient(EG).handleReceivedData(): unknown packet-type: method = {0}, tag = {1}", pkt.TableName, sTag);
                    }
                }
            }
            catch (Exception e)
            {
                // Parse errors and handler errors, such as a missing TAG_ID, are only printed, and
                // the connection stays open.
                Console.WriteLine("PostClient(EG).handleReceivedData(): JSON-data format is wrong:\nvalue = {0}\n{1}", json, e);
            }
        }//handleReceivedData

        /// <summary>
        /// Queues the raw JSON under its TAG_ID and logs it with code 1; a $ packet without TAG_ID
        /// throws here and is caught in handleReceivedData.
        /// </summary>
        override protected void processAppFunction(System.Data.DataTable dt, String json)
        {
            String sTag = dt.Rows[0]["TAG_ID"].ToString();
            PostMessage.Instance.putMessage(sTag, json, this);
            EntryPoint.g_EP.insertMsgLog(sTag, RemoteInfo, "n/a", json, 1);
        }

        public override bool canBeForwardedTo(vs.com.dalbero.evdalor.telrerel.dci.post.stage.run.cls.PostClient pcTarget)
        {
            // A target that is a plain stage-side client always accepts; only a pair of gate-side
            // clients can be refused.
            PostClient post = pcTarget as PostClient;
            if (post == null) return true; //Target-client is server or external-gate-client as a node.
            // Example: a message received on a client of a GROUP_NODE gate is not forwarded to a
            // client of any GROUP_NODE gate, including the same gate; TREE_NODE on either side
            // allows it.
            if (m_egOwner.MyGateType == ExternalGate.GateType.GROUP_NODE && post.m_egOwner.MyGateType == ExternalGate.GateType.GROUP_NODE) return false; //External-gate-client is node-gate: Since cross with other node, it is abolished.
            return true;
        }
    }
}
