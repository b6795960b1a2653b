/*
 * Runs the stage. One thread accepts TCP clients on the given port and registers each client that
 * sends an @REGISTER frame within 10 s. A second thread waits on PostMessage.ARE and hands each
 * queued message to a copy of the registered-client list. The list is static, so every RunStage in
 * the process shares it; it is locked for each change and copy, and a client leaves it through its
 * OnClientRemoved handler. close sets the stop flag, closes the clients and unblocks the accept by
 * connecting to its own port with the terminate frame. It then signals the dispatcher so both
 * threads can be joined.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using vs.com.dalbero.evdalor.telrerel.dci.post.stage.run.cls;
using vs.com.dalbero.quabenex.telrerel.dci.ped.helper;
using vs.com.dalbero.quabenex.telrerel.dci.post.lib;

namespace vs.com.dalbero.evdalor.telrerel.dci.post.stage.run
{
    /// <summary>
    /// The stage: accepts end clients (first frame @REGISTER within 10 s) and hands every queued
    /// message to each client, which keeps those that match its interest tags.
    /// </summary>
    class RunStage
    {
        /// <summary>
        /// Static, so every RunStage instance sees the same clients.
        /// </summary>
        private static List<PostClient> s_ClientList = new List<PostClient>();
        private int m_Port;
        private TcpListener m_tlServer = null;
        private Thread m_thdSocketServer = null;
        private Thread m_thdDispatcher = null;
        /// <summary>
        /// Ends both worker loops when true; close sets it, and so does the listener when accept
        /// fails or the terminate frame arrives.
        /// </summary>
        private Boolean m_IsStop = false;

        public RunStage(int iPort)
        {
            m_Port = iPort;
        }

        public static void addClient(PostClient pcNew)
        {
            // Each client gets its own handler, which drops that client from the shared list under
            // the same lock.
            pcNew.OnClientRemoved += (pc) =>
            {
                lock (s_ClientList) s_ClientList.Remove(pc);
                Console.WriteLine("RunStage.addClient(closed): client is removed: remain-count = {0}", s_ClientList.Count);
                return true;
            };
            lock (s_ClientList) s_ClientList.Add(pcNew);
        }

        public void start()
        {
            m_IsStop = false;
            // IPAddress.Any listens on every interface; Start throws SocketException for a port
            // already in use, before any thread is created.
            m_tlServer = new TcpListener(IPAddress.Any, m_Port);
            m_tlServer.Start();
            Console.WriteLine("RunStage.start(): stage is up: addr = {0}", m_tlServer.LocalEndpoint);
            // Neither thread is marked background; close stops and joins both.
            m_thdSocketServer = new Thread(this.listenForClients);
            m_thdSocketServer.Name = "Stage-" + m_Port;
            m_thdSocketServer.Start();
            m_thdDispatcher = new Thread(this.dispatchMessages);
            m_thdDispatcher.Name = "StageDispatcher-" + m_Port;
            m_thdDispatcher.Start();
        }

        private void listenForClients()
        {
            while (m_IsStop == false)
            {
                TcpClient tmpClient = null;
                try
                {
                    // Blocks until a client connects. Once the listener is stopped this throws
                    // SocketException, which ends the loop.
                    tmpClient = m_tlServer.AcceptTcpClient();
                    //JSON: {"@REGISTER":[{"SID":"001000111","AGENT_INFO":"EndTS_001"}]}
                    DataSet ds = (DataSet)JsonHelper.getInstance().Deserialize(Util.ReadData(tmpClient, 10000), typeof(DataSet));
                    DataTable pkt = ds.Tables["@REGISTER"];
                    // Only the first row is used; a non-string SID or AGENT_INFO becomes null, and
                    // a missing column throws and drops the client.
                    if (pkt == null || pkt.Rows.Count == 0) throw new InvalidOperationException("@REGISTER is missed");
                    addClient(new PostClient(tmpClient, pkt.Rows[0]["SID"] as String, pkt.Rows[0]["AGENT_INFO"] as String, null));
                }
                catch (TerminateSignalException)
                {
                    // The terminate frame comes from close connecting to this port, so its
                    // connection is closed and the loop ends.
                    tmpClient.Close();
                    m_IsStop = true;
                }
                catch (SocketException)
                {
                    // Accept failed, for example after the listener was stopped; the loop ends
                    // without retrying.
                    m_IsStop = true;
                }
                catch (Exception e)
                {
                    Console.WriteLine("RunStage.listenForClients(): new client is dropped: {0}", e.Message);
                    if (tmpClient != null) tmpClient.Close();
                }
            }
            Console.WriteLine("RunStage.listenForClients(): Done.");
        }

        private void dispatchMessages()
        {
            while (m_IsStop == false)
            {
                // After each wake-up the queue is drained until getMessage returns null, so one
                // signal can carry several messages.
                PostMessage.ARE.WaitOne();
                PostMessage.Message msg;
                while ((msg = PostMessage.Instance.getMessage()) != null)
                {
                    PostClient[] apc;
                    // The list is copied under the lock so sendMessage runs without holding it; a
                    // client removed in the meantime may still get this message.
                    lock (s_ClientList) apc = s_ClientList.ToArray();
                    foreach (PostClient pc in apc) pc.sendMessage(msg);
                }
            }
        }

        public void runCommand(String sCommand)
        {
            Console.WriteLine("---[RunStage,Port={0}]-----------------", m_Port);
            // Only the first word counts; any other word, such as restart, just prints the header
            // line here.
            switch (sCommand.Split(' ')[0])
            {
                case "list":
                    lock (s_ClientList)
                    {
                        for (int i = 0; i < s_ClientList.Count; i++)
                        {
                            // The creation time prints as yyyyMMdd_HHmmss: 4-digit year and
                            // 24-hour clock, no separators.
                            Console.WriteLine("list> [{0}] agent = {1}, ip = {2}, status = {3}, create_time = {4}", i, s_ClientList[i].AgentInfo, s_ClientList[i].RemoteInfo, s_ClientList[i].IsConnected, s_ClientList[i].CreateTime.ToString("yyyyMMdd_HHmmss"));
                        }
                    }
                    break;
                case "?":
                    Console.WriteLine("RunStage?> list : show all connected clients.");
                    Console.WriteLine("RunStage?> restart : restart the external gates.");
                    Console.WriteLine("RunStage?> quit : close every connection and end the program.");
                    break;
            }
        }

        public void close()
        {
            // Set first, so each loop exits once its current blocking call returns.
            m_IsStop = true;
            PostClient[] apc;
            lock (s_ClientList) apc = s_ClientList.ToArray();
            // The clients are closed from a copy because closing may remove them from the list
            // through their handlers.
            foreach (PostClient pc in apc) pc.close();
            // This connection wakes the blocked AcceptTcpClient. Its four FF bytes are the
            // terminate frame, so ReadData throws TerminateSignalException and the listener leaves
            // its loop.
            using (TcpClient tc = new TcpClient("127.0.0.1", m_Port))
            {
                tc.GetStream().Write(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }, 0, 4);
            }
            // The listener thread is joined before the listening socket stops. One Set then lets
            // the dispatcher return from WaitOne, drain the queue, see the flag and exit.
            m_thdSocketServer.Join();
            m_tlServer.Stop();
            PostMessage.ARE.Set();
            m_thdDispatcher.Join();
            Console.WriteLine("RunStage.close(): called.");
        }
    }
}
