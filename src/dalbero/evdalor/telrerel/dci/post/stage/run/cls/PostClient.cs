/*
 * Wraps one TCP connection as a message endpoint. The constructor starts a receive thread when the
 * socket is connected, and that thread reads JSON packets, parses each into a DataSet and
 * dispatches on the first table's name. $ packets and @SEND_MESSAGE go into the PostMessage queue
 * with this client as their source. @ADD_ACCEPT_TAG and @DEL_ACCEPT_TAG edit the interest-tag list
 * that sendMessage uses to decide which queued messages this connection receives. close() acts
 * once, drops the socket and fires OnClientRemoved so that the owner can forget the client.
 */
using System;
using System.Net.Sockets;
//-----------
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Data;

namespace vs.com.dalbero.evdalor.telrerel.dci.post.stage.run.cls
{
    using vs.com.dalbero.evdalor.telrerel.dci.post.stage.run;
    using vs.com.dalbero.quabenex.telrerel.dci.post.lib;

    class PostClient
    {
        /// <summary>
        /// Custom accessors forward to the private m_funpcRemoved. Handlers receive the closing
        /// client, and close() does not use their bool result.
        /// </summary>
        public event Func<vs.com.dalbero.evdalor.telrerel.dci.post.stage.run.cls.PostClient, bool> OnClientRemoved
        {
            add { m_funpcRemoved += value; }
            remove { m_funpcRemoved -= value; }
        }
        private event Func<vs.com.dalbero.evdalor.telrerel.dci.post.stage.run.cls.PostClient, bool> m_funpcRemoved = null;

        /// <summary>
        /// Set when the object is constructed; the gate's list command prints it.
        /// </summary>
        DateTime m_dtCreate = DateTime.Now;

        public String AgentInfo
        {
            get { return m_sAgentInfo; }
        }

        public DateTime CreateTime
        {
            get { return m_dtCreate; }
        }

        /// <summary>
        /// Does not throw for a closed or reset socket: a null endpoint or a SocketException yields
        /// placeholder text.
        /// </summary>
        public string RemoteInfo
        {
            get
            {
                try
                {
                    System.Net.EndPoint ep = RemoteEndPoint;
                    if (ep == null) return "(remote is removed!)";
                    else return ep.ToString();
                }
                catch (SocketException)
                {
                    return "(remote is removed!)"; //Mono: a reset socket is no longer connected.
                }
            }
        }

        public System.Net.EndPoint RemoteEndPoint
        {
            get
            {
                // Null once close() has cleared m_client.
                if (m_client == null) return null;
                else return m_client.Client.RemoteEndPoint;
            }
        }

        public TcpClient TcpClient
        {
            get { return m_client; }
        }

        public Boolean IsConnected
        {
            // False after close(), since m_client is then null.
            get { return m_client != null && m_client.Connected; }
        }

        public void addTag(String sTag)
        {
            lock (m_InterestTags)
            {
                // Duplicate tags are ignored, so each tag appears only once.
                if (m_InterestTags.Contains(sTag)) return;
                m_InterestTags.Add(sTag);
            }
        }

        protected TcpClient m_client = null;
        private List<String> m_InterestTags = new List<String>();
        private int m_Port = 0;
        private String m_sAgentInfo = null;
        private String m_sSID = null;
        private Thread m_clientThread = null;
        /// <summary>
        /// Set once by close() under lock(this); the receive loop polls it.
        /// </summary>
        protected Boolean m_IsClosed = false;

        public PostClient(TcpClient client, String sSID, String sAgentInfo, Func<vs.com.dalbero.evdalor.telrerel.dci.post.stage.run.cls.PostClient, bool> fbRemoved)
        {
            // A null connection is rejected; an unconnected one is accepted but gets no receive
            // thread.
            if (client == null) throw new InvalidOperationException("PostClient.ctor: connection is null !");
            m_client = client;
            m_sAgentInfo = sAgentInfo;
            m_sSID = sSID;
            // Registered before the thread starts, so a connection that fails right away still
            // reaches this callback.
            if (fbRemoved != null) OnClientRemoved += fbRemoved; //Intended reference.
            if (m_client.Connected)
            {
                // A derived class's runDataReceiving override runs on this thread, possibly before
                // the derived constructor body has finished.
                m_clientThread = new Thread(new ThreadStart(this.runDataReceiving));
                m_clientThread.Name = "PostClient(FS)-" + client.Client.RemoteEndPoint.ToString();
                m_clientThread.Start();
                m_Port = Convert.ToInt32(client.Client.RemoteEndPoint.ToString().Split(':')[1]);    //No more usage.
            }
        }//ctor()


        /// <summary>
        /// Runs at most once: the check-and-set under lock(this) lets only the first caller
        /// proceed, for example either the receive loop or sendData after an error.
        /// </summary>
        public virtual void close()
        {
            lock (this)
            {
                if (m_IsClosed) return; //Dummy calling is skipped.
                m_IsClosed = true;
            }
            Console.WriteLine("PostClient.Close(): called: remote = {0}", RemoteInfo);
            if (m_client != null)
            {
                try
                {
                    // If Close() throws, m_client stays set and the exception is only printed;
                    // removal listeners are still notified below.
                    m_client.Close();
                    m_client = null;
                }
                catch (Exception u)
                {
                    Console.WriteLine("PostClient.Close(): EXP is thrown.\n{0}", u);
                }
            }

            // Fired after the socket is closed; the gate's handler removes this client from its
            // list and may redial.
            if (m_funpcRemoved != null) m_funpcRemoved(this); //Notify removal to listener.
        }//close()

        protected virtual void runDataReceiving()
        {
            Console.WriteLine("PostClient.runDataReceiving(): enter.");
            while (!m_IsClosed)
            {
                Console.Out.Flush();
                try
                {
                    Console.WriteLine("PostClient.runDataReceiving(): waiting for data... (enter SOCKET-WAIT)");
                    // Yields an empty string once the socket has been cleared, so the loop falls
                    // through to the m_IsClosed check.
                    String json = (m_client == null) ? "" : vs.com.dalbero.quabenex.telrerel.dci.post.lib.Util.ReadData(m_client);
                    if (String.IsNullOrEmpty(json))
                    {
                        Console.WriteLine("PostClient.runDataReceiving(): empty sRcv: remote = {0}", RemoteInfo);
                    }//if
                    handleReceivedData(json);
                }
                catch (InvalidOperationException)
                {
                    Console.WriteLine("PostClient.runDataReceiving(): InvalidOperationException: remote = {0}", (m_IsClosed || m_client == null || m_client.Client == null) ? "(closed)" : RemoteInfo);
                    // A read failure ends the connection: close() notifies the listeners and the
                    // thread exits.
                    close();
                    break;
                }
                catch (IOException)
                {
                    Console.WriteLine("PostClient.runDataReceiving(): IOException: remote = {0}", (m_IsClosed || m_client == null || m_client.Client == null) ? "(closed)" : RemoteInfo);
                    close();
                    break;
                }
                finally
                {
                    Console.WriteLine("PostClient.runDataReceiving(): received data handling is completed.");
                }
                Thread.Sleep(30);
            }//while
            Console.WriteLine("PostClient.runDataReceiving(): Done.-------------------------------------");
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
            // Empty packets are skipped and not logged.
            if (json.Length == 0)
            {
                Console.WriteLine("PostClient.handleReceivedData(): dummy JSON-data");
                return;
            }
            Console.WriteLine("PostClient.handleReceivedData(): message is handling : client = {0}", RemoteInfo);
            try
            {
                DataSet ds = (DataSet)vs.com.dalbero.quabenex.telrerel.dci.ped.helper.JsonHelper.getInstance().Deserialize(json, typeof(DataSet));
                if (ds.Tables.Count > 0)
                {
                    // Only the first table and its first row are used; a table with no rows throws
                    // and is logged with code -1.
                    DataTable pkt = ds.Tables[0];
                    String sTag = "(n/a)";
                    // TAG_ID is read here only for logging; @ADD_ACCEPT_TAG packets carry
                    // INTEREST_TAG_ID instead and are logged as (n/a).
                    if (pkt.Columns.Contains("TAG_ID")) sTag = pkt.Rows[0]["TAG_ID"].ToString();
                    if (pkt.TableName.StartsWith("$"))
                    {
                        Console.WriteLine("PostClient.handleReceivedData($): method = {0}, tag = {1}", pkt.TableName, sTag);
                        processAppFunction(pkt, json);
                        // Log codes: 1 for $ packets, 2 for @ packets, 0 for unknown names, and -1
                        // when parsing or handling throws.
                        EntryPoint.g_EP.insertMsgLog(sTag, RemoteInfo, "n/a", json, 1);
                    }
                    else if (pkt.TableName.StartsWith("@"))
                    {
                        Console.WriteLine("PostClient.handleReceivedData(@): method = {0}, tag = {1}", pkt.TableName, sTag);
                        processSysFunction(pkt, json);
                        EntryPoint.g_EP.insertMsgLog(sTag, RemoteInfo, "n/a", json, 2);
                    }
                    else
                    {
                        Console.WriteLine("PostClient.handleReceivedData(): unknown packet-type: method = {0}, tag = {1}", pkt.TableName, sTag);
                        EntryPoint.g_EP.insertMsgLog(sTag, RemoteInfo, "n/a", json, 0);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("PostClient.handleReceivedData(): JSON-data format is wrong:\nvalue = {0}\n{1}", json, ex);
                EntryPoint.g_EP.insertMsgLog("(exp)", RemoteInfo, "n/a", json, -1);
            }
        }//handleReceivedData

        /// <summary>
        /// Pushes the raw JSON into the shared queue under its TAG_ID with this client as the
        /// source, so sendMessage can skip echoing it back here.
        /// </summary>
        protected virtual void processAppFunction(DataTable dt, String json)
        {
            String sTag = dt.Rows[0]["TAG_ID"].ToString();
            PostMessage.Instance.putMessage(sTag, json, this);
        }

        protected virtual void processSysFunction(DataTable dt, String json)
        {
            String sRuleTag;
            switch (dt.TableName)
            {
                case "@ADD_ACCEPT_TAG":
                    // A ".*" is stripped before storing, so CELL.* becomes CELL. Because
                    // sendMessage matches with Contains, the stored tag then matches CELL.C001 and
                    // any other tag that contains CELL.
                    sRuleTag = dt.Rows[0]["INTEREST_TAG_ID"].ToString().Replace(".*", "");
                    int i = 0;
                    for (; i < m_InterestTags.Count; i++)
                    {
                        if (m_InterestTags[i] == sRuleTag)
                        {
                            Console.WriteLine("PostClient.processSysFunction(): ADD_ACCEPT_TAG: tag is existed (skip!): tag = {0}", sRuleTag);
                            return;
                        }//if:is exsited.
                    }
                    // Duplicates are rejected by the scan above, so each tag is stored once.
                    lock (m_InterestTags) m_InterestTags.Add(sRuleTag);
                    Console.WriteLine("PostClient.processSysFunction(): ADD_ACCEPT_TAG: tag is added : tag = {0}", sRuleTag);
                    break;
                case "@DEL_ACCEPT_TAG":
                    sRuleTag = dt.Rows[0]["INTEREST_TAG_ID"].ToString().Replace(".*", "");
                    for (i = 0; i < m_InterestTags.Count; i++)
                    {
                        if (m_InterestTags[i] == sRuleTag)
                        {
                            // Removes only the first exact match, after the same ".*" stripping
                            // used when adding.
                            lock (m_InterestTags) m_InterestTags.RemoveAt(i);
                            Console.WriteLine("PostClient.processSysFunction(): DEL_ACCEPT_TAG: tag is removed : tag = {0}", sRuleTag);
                            return;
                        }//if:matchi.
                    }
                    Console.WriteLine("PostClient.processSysFunction(): DEL_ACCEPT_TAG: tag is NOT existed (skip!): tag = {0}", sRuleTag);
                    break;
                // @SEND_MESSAGE is treated like an app message and queued under its TAG_ID.
                case "@SEND_MESSAGE":
                    sRuleTag = dt.Rows[0]["TAG_ID"].ToString();
                    PostMessage.Instance.putMessage(sRuleTag, json, this);
                    Console.WriteLine("PostClient.processSysFunction(): SEND_MESSAGE: message is pushed into queue: tag = {0}", sRuleTag);
                    break;

                // Any other @ name is ignored.
                default:
                    break;
            }//switch:tableName.
        }//processSysFunction()

        /// <summary>
        /// Base rule: messages from this client may go to any target; the gate-side subclass
        /// narrows it.
        /// </summary>
        public virtual bool canBeForwardedTo(vs.com.dalbero.evdalor.telrerel.dci.post.stage.run.cls.PostClient pcTarget)
        {
            return true;
        }

        /// <summary>
        /// Decides whether this connection receives a given queued message and, if so, writes it
        /// out.
        /// </summary>
        public void sendMessage(PostMessage.Message Msg)
        {
            // Skipped when this client is closed, when the message arrived on this same socket (no
            // echo back to the sender), or when the source client refuses this target.
            if (m_client == null || m_client == Msg.m_tc || (Msg.m_pc != null && !Msg.m_pc.canBeForwardedTo(this))) return;
            // A null or empty TagID, as in the gate keep-alive, is sent to every client.
            Boolean IsSend = String.IsNullOrEmpty(Msg.TagID); //For recovring all messages.
            if (IsSend == false)
            lock (m_InterestTags)
            {
                for (int i = 0; i < m_InterestTags.Count; i++)
                {
                    // Substring match: TagID CELL.C001 with interest tags [LINE, CELL] is sent,
                    // because CELL.C001 contains CELL; an empty interest tag matches every TagID.
                    if (Msg.TagID.Contains(m_InterestTags[i]))
                    {
                        IsSend = true;
                        break;
                    }
                }//for.
            }
            if (IsSend)
            {
                sendData(Msg.Json);
                Console.WriteLine("PostClient.sendMessage(): message is sent: to-client = {0}", RemoteInfo);
            }
        }//sendMessage()

        public void addTagFilter(String Tag)
        {
            sendData("{\"@ADD_ACCEPT_TAG\":[{\"INTEREST_TAG_ID\":\"" + Tag + "\"}]}");
        }

        public void delTagFilter(String Tag)
        {
            sendData("{\"@DEL_ACCEPT_TAG\":[{\"INTEREST_TAG_ID\":\"" + Tag + "\"}]}");
        }

        /// <summary>
        /// Does nothing after close(). A SocketException from the write closes the connection and
        /// notifies listeners; other exceptions propagate to the caller.
        /// </summary>
        private void sendData(String content)
        {
            if (m_client == null) return;
            try
            {
                vs.com.dalbero.quabenex.telrerel.dci.post.lib.Util.WriteData(m_client, content);
            }
            catch (SocketException)
            {
                close();
            }
        }
    }
}
