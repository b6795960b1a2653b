/*
 * Runs one end of a gate link over TCP, either as a listener that accepts and registers incoming
 * peers or as a client that keeps redialing a single remote server. Every accepted or dialed
 * connection is wrapped in the gate-side PostClient, kept in m_ClientList and also handed to
 * RunStage.addClient. Each client's removal callback drops it from the list and, in client mode,
 * calls start() again to reconnect. close() disposes the keep-alive timer and closes the
 * connections, and in server mode it also stops the listener and joins its thread, so a restart is
 * close(false) followed by start(). IsServer, IP, Port and CheckPeriod are read by start(), so
 * they need to be set before it is called.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Net.Sockets;
using System.Data;
using vs.com.dalbero.evdalor.telrerel.dci.post.stage.run.cls;
using vs.com.dalbero.evdalor.telrerel.dci.post.stage.run;
using vs.com.dalbero.quabenex.telrerel.dci.ped.helper;
using vs.com.dalbero.quabenex.telrerel.dci.post.lib;

namespace vs.com.dalbero.evdalor.telrerel.dci.post.gate
{
    using System.Collections.Generic;
    using vs.com.dalbero.evdalor.telrerel.dci.post.gate.run.cls;

    class ExternalGate
    {
        /// <summary>
        /// GROUP_NODE is read by the gate-side PostClient.canBeForwardedTo, which refuses
        /// forwarding when the source and target gates are both GROUP_NODE; TREE_NODE adds no such
        /// limit.
        /// </summary>
        public enum GateType { TREE_NODE, GROUP_NODE };

        public GateType MyGateType
        {
            get { return m_gt; }
        }

        /// <summary>
        /// Used in client mode only: a periodic keep-alive sender that is replaced on every
        /// successful connect and disposed by close().
        /// </summary>
        private Timer m_tmrKeepAlive = null;

        private Boolean m_IsServer;
        public TcpListener m_tlServer = null;
        public Thread m_thdSocketServer = null;
        private String m_sIP;
        private int m_Port;
        /// <summary>
        /// Retry delay unit: each wait sleeps CheckPeriod × 100 ms, so a value of 50 gives 5000 ms
        /// between connection attempts.
        /// </summary>
        private int m_CheckPeriod;
        private GateType m_gt;

        public String IP { get { return m_sIP; } set { m_sIP = value; } }

        public int Port { get { return m_Port; } set { m_Port = value; } }

        public int CheckPeriod { get { return m_CheckPeriod; } set { m_CheckPeriod = value; } }

        public bool IsServer { get { return m_IsServer; } set { m_IsServer = value; } }

        /// <summary>
        /// Live connections of this gate, guarded by locking the list itself; entries leave through
        /// each client's removal handler. In client mode start() looks for at most one entry.
        /// </summary>
        private List<vs.com.dalbero.evdalor.telrerel.dci.post.stage.run.cls.PostClient> m_ClientList = new List<vs.com.dalbero.evdalor.telrerel.dci.post.stage.run.cls.PostClient>();
        /// <summary>
        /// Stop flag shared by close(), the listener loop and the removal handler; while it is
        /// true, a dropped client connection is not redialed.
        /// </summary>
        private Boolean m_IsStop = false;

        public ExternalGate(GateType gt)
        {
            m_gt = gt;
        } //ExternalGate()

        /// <summary>
        /// Running Command
        /// restart>重啟connection
        /// list>列出其connnection
        /// ？>顯示命令集合
        /// </summary>
        public void runCommand(string sCommand)
        {
            // Only the first space-separated token is the command; an unrecognized command prints
            // just this header and the remaining client count.
            Console.WriteLine("---[ExternalGate,IP={0},Port={1}]-----------------", IP, Port);
            string[] buff = sCommand.Split(' ');
            switch (buff[0])
            {
                case "restart":
                    // close(false) leaves m_IsStop false rather than marking the gate stopped, and
                    // start() then reopens it with the same settings.
                    close(false);
                    Console.WriteLine("restart> server is restarting...");
                    start();
                    break;

                case "list":
                    lock (m_ClientList)
                    {
                        for (int i = 0; i < m_ClientList.Count; i++)
                        {
                            Console.WriteLine("list> [{3}] agent = {4}, ip = {0}, status = {1}, create_time = {2}", m_ClientList[i].RemoteInfo, m_ClientList[i].IsConnected, m_ClientList[i].CreateTime.ToString("yyyyMMdd_HHmmss"), i, m_ClientList[i].AgentInfo);
                        }
                    }
                    break;

                case "?":
                    Console.WriteLine("ExternalGate?> list : show all connected clients.");
                    Console.WriteLine("ExternalGate?> restart : restart server.");
                    break;
            }//switch.
            Console.WriteLine("RunStage.runCommand(): tcp-client remain-count = {0}", m_ClientList.Count);
        }//runCommand()

        public void start()
        {
            // Server mode only creates the listener and a named thread; the listener is actually
            // started inside listenForClients on that thread.
            if (IsServer)
            {
                m_tlServer = new TcpListener(System.Net.IPAddress.Any, m_Port);
                m_thdSocketServer = new Thread(new ThreadStart(this.listenForClients));
                m_thdSocketServer.Name = "GateServer-" + Port;
                m_thdSocketServer.Start();
            }
            else
            {
                PostClient pc = null;
                // If there is exactly one client and it is still connected, nothing is done; with
                // zero entries or a dead connection a new one is dialed.
                if (m_ClientList.Count == 1) pc = m_ClientList[0] as PostClient;
                if (pc == null || pc.IsConnected == false)
                {
                    // The same TcpClient is reused across attempts, and the loop has no attempt
                    // limit, so it blocks the caller until the server accepts.
                    TcpClient client = new TcpClient();
                    while (true)
                    {
                        try
                        {
                            client.Connect(IP, Port);
                        }//try.
                        catch (System.Net.Sockets.SocketException)
                        {
                            Console.WriteLine("ExternalGate.start(): EXP: try to connect to EG-server: remote = {0}:{1}", IP, Port);
                            // Wait CheckPeriod × 100 ms before the next attempt; for example,
                            // CheckPeriod 30 gives 3 seconds.
                            Thread.Sleep(m_CheckPeriod * 100);
                            continue;
                        }//catch.
                        if (client != null && client.Connected)
                        {
                            break;
                        }
                        else
                        {
                            Console.WriteLine("ExternalGate.start(): retry to connect with EG-server: remote = {0}:{1}", IP, Port);
                            Thread.Sleep(m_CheckPeriod * 100);
                        }
                    }//while.
                    // The removal callback is null because addClient attaches the gate's own
                    // handler.
                    PostClient pcClient = new PostClient(client, "(No-SID)", "GS-Client", null, this);
                    addClient(pcClient);
                    // Registers with the server using the same @REGISTER shape that
                    // listenForClients parses, with a fixed SID and AGENT_INFO.
                    String buff = "{\"@REGISTER\":[{\"SID\":\"111\",\"AGENT_INFO\":\"GS-Client\"}]}";
                    pcClient.sendMessage(new PostMessage.Message(null, buff, null, null));
                    // Sends the peer an @ADD_ACCEPT_TAG request with an empty tag and adds an
                    // empty interest tag locally. Because every string Contains the empty string,
                    // this side's sendMessage then forwards every tagged message.
                    pcClient.addTagFilter("");
                    pcClient.addTag("");
                    // Dispose any previous timer so that only one keep-alive runs per gate.
                    if (m_tmrKeepAlive != null) m_tmrKeepAlive.Dispose();
                    // Fires at once (due time 0) and then every 60000 ms. The message has an empty
                    // TagID and a null source, so sendMessage sends it regardless of interest tags
                    // or forwarding rules.
                    m_tmrKeepAlive = new Timer((oValue) =>
                    {
                        Console.WriteLine("ExternalGate.start(): sending keep-alive message...");
                        var pc2 = oValue as PostClient;
                        pc2.sendMessage(new PostMessage.Message("", "", null, null));
                    }, pcClient, 0, 60000);
                }
            }//if.
        }//start()

        public bool close(Boolean IsStop)
        {
            // Set before any client is closed, so the removal handlers see the final value when
            // they decide whether to redial.
            m_IsStop = IsStop; //For stopper of TcpListener.
            if (m_tmrKeepAlive != null) m_tmrKeepAlive.Dispose();

            var iNum = m_ClientList.Count;
            while (iNum-- != 0) m_ClientList[iNum].close();

            if (IsServer && m_tlServer != null)
            {
                // Opens a local connection to its own port and writes four bytes, so a listener
                // thread blocked in AcceptTcpClient wakes up and goes round its loop again.
                TcpClient tcpClient = new TcpClient("127.0.0.1", m_Port);
                NetworkStream stream = tcpClient.GetStream();
                byte[] buf = { 0xFF, 0xFF, 0xFF, 0xFF };
                stream.Write(buf, 0, buf.Length);
                tcpClient.Close();
                // This method and the end of listenForClients both stop the listener under
                // lock(this) with a null check, so whichever runs first stops it and the other
                // skips.
                lock (this) if (m_tlServer != null)
                {
                    m_tlServer.Stop();
                    m_tlServer = null;
                }
                if (m_thdSocketServer != null)
                {
                    // Wait for the listener thread to finish before clearing the reference, so
                    // that a following start() does not overlap the old thread.
                    m_thdSocketServer.Join();
                    m_thdSocketServer = null;
                }
            }
            Console.WriteLine("ExternalGate.close(): called.");
            return true;
        } //close()

        /// <summary>
        /// Body of the server thread: it accepts connections one at a time, reads a registration
        /// hello from each, and turns each accepted peer into a PostClient until the loop is
        /// stopped.
        /// </summary>
        private void listenForClients()
        {
            try
            {
                // A bind failure, such as a port already in use, is printed and ends the thread
                // without accepting anything.
                m_tlServer.Start();
            }
            catch (SocketException e)
            {
                Console.WriteLine(e.Message);
                return;
            }
            Console.WriteLine("ExternalGate.listenForClients(): GateServer-{0} is up: type = {1}, addr = {2}", Port, m_gt, (m_tlServer.LocalEndpoint));
            // Reset here so that a gate restarted after close(true) runs its loop again.
            m_IsStop = false;
            while (m_IsStop == false)
            {
                TcpClient tmpClient = null;
                try
                {
                    Console.WriteLine("ExternalGate.listenForClients(?): waiting for new client...\n");
                    // Blocks until a peer connects; a listener stopped by close() surfaces here as
                    // a SocketException, which ends the loop.
                    tmpClient = m_tlServer.AcceptTcpClient();
                    Console.WriteLine("ExternalGate.listenForClients(+): new client is arrived: remote = {0}, Blocking = {1}", tmpClient.Client.RemoteEndPoint.ToString(), tmpClient.Client.Blocking);
                    String txtHello = null;
                    try
                    {
                        // The hello must arrive within the timeout passed to Util.ReadData; an
                        // IOException from the read drops the peer without registering it.
                        txtHello = Util.ReadData(tmpClient, 10000);
                    }
                    catch (System.IO.IOException)
                    {
                        Console.WriteLine("ExternalGate.listenForClients(): new client has no Hello message, kill it !");
                        tmpClient.Close();
                        continue;
                    }
                    //JSON: {"@REGISTER":[{"SID":"001000111","AGENT_INFO":"EndTS_001"}]}
                    String sSID = null;
                    String sAgentInfo = null;
                    // An empty hello is still accepted, and the client is registered with a null
                    // SID and null agent info.
                    if (!String.IsNullOrEmpty(txtHello))
                    {
                        try
                        {
                            DataSet ds = (DataSet)vs.com.dalbero.quabenex.telrerel.dci.ped.helper.JsonHelper.getInstance().Deserialize(txtHello, typeof(DataSet));
                            // Only the first row of the @REGISTER table is used; the sample above
                            // yields SID 001000111 and agent EndTS_001.
                            DataTable pkt = ds.Tables["@REGISTER"];
                            if (pkt != null && pkt.Rows.Count > 0)
                            {
                                sSID = pkt.Rows[0]["SID"] as String;
                                sAgentInfo = pkt.Rows[0]["AGENT_INFO"] as String;
                            }
                            else
                            {
                                Console.WriteLine("ExternalGate.listenForClients(): JSON-data is missed: \nvalue = {0}", txtHello);
                                // Thrown inside the try, so the catch below wraps it again; in
                                // both cases the outer InvalidOperationException handler closes
                                // the peer and the loop continues.
                                throw new InvalidOperationException("JSON-data is missed");
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("ExternalGate.listenForClients(): JSON-data format is wrong: \nvalue = {0}\n{1}", txtHello, ex);
                            throw new InvalidOperationException("JSON-data format is wrong");
                        }
                    }
                    // The removal callback is null because addClient attaches the gate's handler
                    // instead.
                    PostClient pcClient = new PostClient(tmpClient, sSID, sAgentInfo, null, this);
                    addClient(pcClient);
                }
                catch (SocketException)
                {
                    // A SocketException means the listening socket is gone, so the loop stops
                    // instead of continuing.
                    if (tmpClient != null) { tmpClient.Close(); tmpClient.Client.Close(); tmpClient = null; }
                    Console.WriteLine("ExternalGate.listenForClients(): SocketException: server socket is closed.");
                    m_IsStop = true;
                }
                catch (System.IO.IOException)
                {
                    if (tmpClient != null) { tmpClient.Close(); tmpClient.Client.Close(); tmpClient = null; }
                    Console.WriteLine("ExternalGate.listenForClients(): IOException: close this connection and continue.");
                }
                catch (InvalidOperationException)
                {
                    if (tmpClient != null) { tmpClient.Close(); tmpClient.Client.Close(); tmpClient = null; }
                    Console.WriteLine("ExternalGate.listenForClients(): InvalidOperationException: close this connection and continue.");
                }
                catch (vs.com.dalbero.quabenex.telrerel.dci.post.lib.TerminateSignalException)
                {
                    // A TerminateSignalException also ends the loop, after any pending peer is
                    // closed.
                    if (tmpClient != null) { tmpClient.Close(); tmpClient.Client.Close(); tmpClient = null; }
                    m_IsStop = true;
                    Console.WriteLine("ExternalGate.listenForClients(): TerminateSignalException: quit program.");
                }
                finally
                {
                    Console.WriteLine("ExternalGate.listenForClients(-): new client handling is completed.");
                }
            }//while.
            // The same guarded stop as in close(); whichever side runs first stops the listener.
            lock (this) if (m_tlServer != null)
            {
                m_tlServer.Stop();
                m_tlServer = null;
            }
            Console.WriteLine("ExternalGate.listenForClients(): Done. xxxxxxxxxxxxxxxxxxxxxxxxxxxxxx");
        }//listenForClients()

        /// <summary>
        /// Attaches the gate's removal handler first, then publishes the client to m_ClientList and
        /// RunStage.
        /// </summary>
        private void addClient(vs.com.dalbero.evdalor.telrerel.dci.post.stage.run.cls.PostClient pcNew)
        {
            // Runs on whichever thread calls the client's close(), often its receive thread; in
            // client mode it sleeps and calls start() on that same thread to redial.
            pcNew.OnClientRemoved += (pc) =>
            {
                lock (m_ClientList)
                {
                    m_ClientList.Remove(pc);
                }
                Console.WriteLine("ExternalGate.listenForClients.$stub(closed): client is removed: remain-count = {0}", m_ClientList.Count);
                // Redials only on the client side and only while the gate is not stopped;
                // close(true) sets m_IsStop first, so a shutdown does not reconnect.
                if (IsServer == false && m_IsStop == false)
                {
                    Console.WriteLine("ExternalGate.addClient(): try to connect to EG-server: remote = {0}:{1}", IP, Port);
                    Thread.Sleep(m_CheckPeriod * 100);
                    start();
                }//if.
                return true;
            };//Intended naming closure.
            lock (m_ClientList) m_ClientList.Add(pcNew);
            Console.WriteLine("ExternalGate.addClient(): new client is added: type = {0}", m_gt);
            RunStage.addClient(pcNew);
        }//addClient()
    }//class
}
