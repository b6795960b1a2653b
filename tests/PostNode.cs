/*
 * Test harness that runs Post.exe under mono in a private copy of the build output and talks to it
 * over loopback TCP. A PostNode copies the files and config when built and lets a test edit XML
 * before Start. After Start, it collects standard output into a locked buffer that WaitFor polls,
 * and commands go in on standard input. Peer wraps one TCP connection and sends and reads frames
 * through Util. Parallel tests are turned off for the assembly, so nodes and stubs from different
 * tests never run at once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using vs.com.dalbero.quabenex.telrerel.dci.post.lib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Post.Tests
{
    /// <summary>
    /// A program started as the README starts it (mono Post.exe, commands on its standard input),
    /// in its own copy of the build output.
    /// </summary>
    sealed class PostNode : IDisposable
    {
        public readonly String Dir;
        /// <summary>
        /// Chosen when the object is built and written into Post.exe.config as StagePort; Connect
        /// uses the same number.
        /// </summary>
        public readonly int StagePort = FreePort();
        private Process m_p;
        /// <summary>
        /// Shared with the output callback thread, so every read and write locks it.
        /// </summary>
        private readonly StringBuilder m_sbOut = new StringBuilder();

        public PostNode()
        {
            // A random folder name keeps each node's files apart from every other run.
            Dir = Path.Combine(Path.GetTempPath(), "post-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            // Everything in the build folder except the test assembly is copied, including
            // Post.exe and Stubs.exe, which are later run from Dir.
            foreach (String f in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                if (!Path.GetFileName(f).StartsWith("Post.Tests")) File.Copy(f, Path.Combine(Dir, Path.GetFileName(f)));
            // Overwrites the built config with the shipped one, so each node starts from the same
            // settings before SetAppSetting changes them.
            File.Copy(Path.Combine(Dir, "Post.shipped.config"), Path.Combine(Dir, "Post.exe.config"), true);
            SetAppSetting("StagePort", StagePort.ToString());
        }

        public static int FreePort()
        {
            // Binding port 0 lets the OS pick an unused port, and the listener is stopped at once
            // so the caller can bind that number.
            TcpListener tl = new TcpListener(IPAddress.Loopback, 0);
            tl.Start();
            int port = ((IPEndPoint)tl.LocalEndpoint).Port;
            tl.Stop();
            return port;
        }

        public static Process Run(String sDir, String sExe, String sArgs, StringBuilder sbOut)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", sExe + " " + sArgs);
            psi.WorkingDirectory = sDir;
            psi.UseShellExecute = false;
            psi.RedirectStandardInput = psi.RedirectStandardOutput = true;
            Process p = Process.Start(psi);
            // The handler runs on another thread for each line, hence the lock; at end of stream
            // Data is null and an empty line is appended.
            p.OutputDataReceived += (o, e) => { lock (sbOut) sbOut.AppendLine(e.Data); };
            p.BeginOutputReadLine();
            return p;
        }

        public static bool WaitFor(StringBuilder sbOut, String sText, int iCount = 1)
        {
            // Polls 150 times with 100 ms pauses, about 15 seconds, before giving up.
            for (int i = 0; i < 150; i++)
            {
                lock (sbOut)
                {
                    String s = sbOut.ToString();
                    int n = 0;
                    // Counts hits by searching again one character after each one, so iCount 2
                    // needs the text twice anywhere in the output so far.
                    for (int at = s.IndexOf(sText); at >= 0; at = s.IndexOf(sText, at + 1)) n++;
                    if (n >= iCount) return true;
                }
                Thread.Sleep(100);
            }
            return false;
        }

        public String Output { get { lock (m_sbOut) return m_sbOut.ToString(); } }

        public void SetAppSetting(String sKey, String sValue)
        {
            EditXml("Post.exe.config", xd =>
            {
                XmlElement xe = xd.CreateElement("add");
                xe.SetAttribute("key", sKey);
                xe.SetAttribute("value", sValue);
                // Any existing entry for the key is removed first, so the setting appears once
                // with the new value.
                XmlNode xnOld = xd.SelectSingleNode("/configuration/appSettings/add[@key='" + sKey + "']");
                if (xnOld != null) xnOld.ParentNode.RemoveChild(xnOld);
                xd.SelectSingleNode("/configuration/appSettings").AppendChild(xe);
            });
        }

        public void EditXml(String sFile, Action<XmlDocument> edit)
        {
            XmlDocument xd = new XmlDocument();
            xd.Load(Path.Combine(Dir, sFile));
            edit(xd);
            xd.Save(Path.Combine(Dir, sFile));
        }

        public void Start()
        {
            // Cleared so WaitFor cannot match lines from an earlier run of this node.
            lock (m_sbOut) m_sbOut.Clear();
            m_p = Run(Dir, "Post.exe", "", m_sbOut);
            Assert.True(WaitFor("stage is up"), Output);
        }

        public bool WaitFor(String sText, int iCount = 1)
        {
            return WaitFor(m_sbOut, sText, iCount);
        }

        public void Command(String sLine)
        {
            // Redirected input is buffered, so without Flush the command may not reach the
            // process.
            m_p.StandardInput.WriteLine(sLine);
            m_p.StandardInput.Flush();
        }

        public bool Quit()
        {
            Command("quit");
            // Returns false if the process is still running after 15 seconds.
            return m_p.WaitForExit(15000);
        }

        public Peer Connect(String sSID, String sAgent, int iPort = 0)
        {
            Peer p = new Peer(iPort == 0 ? StagePort : iPort);
            // Every connection registers first with its SID and agent name; the node's list output
            // reports the agent.
            p.Send("{\"@REGISTER\":[{\"SID\":\"" + sSID + "\",\"AGENT_INFO\":\"" + sAgent + "\"}]}");
            return p;
        }

        public void Dispose()
        {
            if (m_p != null && !m_p.HasExited) m_p.Kill();
        }
    }

    /// <summary>An end client or another node: framed JSON over loopback.</summary>
    sealed class Peer : IDisposable
    {
        public readonly TcpClient Client;

        public Peer(int iPort) : this(new TcpClient("127.0.0.1", iPort))
        {
        }

        public Peer(TcpClient tc)
        {
            Client = tc;
        }

        public void Send(String json)
        {
            Util.WriteData(Client, json);
        }

        /// <summary>The next non-empty frame.</summary>
        public String Receive()
        {
            String s;
            // Empty frames are skipped; each read waits at most 10 seconds, and as RelayTests
            // shows, Util.ReadData throws IOException on silence or a closed connection.
            while ((s = Util.ReadData(Client, 10000)) == "") { }
            return s;
        }

        public void Dispose()
        {
            Client.Close();
        }
    }
}
