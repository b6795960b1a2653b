/*
 * Starts the post process and then drives it from console input. start loads each plugin class
 * that the JalraRix XML lists, by reflection, then opens the stage on the StagePort setting, then
 * starts a background thread for each appSettings key that begins with ExternalGate. runCommands
 * hands each typed line to the stage and to every gate until "quit" or end of input, then closes
 * the gates and after them the stage. The one instance in g_EP is also the IDCILog given to each
 * plugin it builds. Its onReceiveMessage passes a message to the plugins under a lock on the
 * plugin list, and insertMsgLog writes one msg_log row per call through a connection string it
 * caches once found.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Common;
using System.IO;
using System.Reflection;
using System.Threading;
using vs.com.dalbero.evdalor.telrerel.dci.ped.util;
using vs.com.dalbero.evdalor.telrerel.dci.post.gate;
using vs.com.dalbero.evdalor.telrerel.dci.post.plugins;
using vs.com.dalbero.gdsbg.telrerel.dci.ped.itf;
using vs.com.dalbero.gdsbg.telrerel.dci.post.itf;
using vs.com.dalbero.gdsbg.telrerel.dci.post.plugin;
using vs.com.dalbero.quabenex.telrerel.dci.ped.helper;

namespace vs.com.dalbero.evdalor.telrerel.dci.post.stage.run
{
    /// <summary>
    /// The post's start: plugins from the JalraRix XML, the stage, the external gates, then the
    /// typed commands (list, restart, ?, quit).
    /// </summary>
    class EntryPoint : IDCILog
    {
        /// <summary>
        /// Main sets this to the one instance it creates, before start runs.
        /// </summary>
        public static EntryPoint g_EP = null;

        /// <summary>
        /// Only start adds to this list; onReceiveMessage locks it while iterating.
        /// </summary>
        private List<IJalraRixPlugin> m_Plugins = new List<IJalraRixPlugin>();
        private List<ExternalGate> m_Gates = new List<ExternalGate>();
        private RunStage m_Stage = null;
        /// <summary>The message log's connection string: the saved (encrypted) file is read once it has it.</summary>
        private ConnectionStringSettings m_cssMsgLog = null;

        /// <summary>
        /// Environment.Exit ends the process once runCommands returns, even if some foreground
        /// thread is still running.
        /// </summary>
        static void Main(string[] args)
        {
            g_EP = new EntryPoint();
            g_EP.start();
            g_EP.runCommands(Console.In);
            Environment.Exit(0);
        }

        public void start()
        {
            String sBase = AppDomain.CurrentDomain.BaseDirectory;
            // The XML path in appSettings JalraRixXml is taken relative to the program's base
            // folder unless it is an absolute path.
            JalraRixPluginConfiguration jrpc = new JalraRixPluginConfiguration(new XMLReaderHelper(Path.Combine(sBase, ConfigurationManager.AppSettings["JalraRixXml"])));
            foreach (JalraRixPlugin jrp in jrpc.JalraRixPluginList)
            {
                // A null CodeBase puts the assembly in the base folder itself; e.g. base
                // /opt/post/, CodeBase plugins and AssemblyName A.dll give
                // /opt/post/plugins/A.dll.
                Assembly asm = Assembly.LoadFrom(Path.Combine(sBase, jrp.CodeBase ?? "", jrp.AssemblyName));
                // Arguments is the full type name, and GetType with true throws when it is not
                // found. The instance is built through a constructor that takes the configuration
                // and this object as the log. Any failure here leaves start, so later plugins, the
                // stage and the gates are not started.
                m_Plugins.Add((IJalraRixPlugin)Activator.CreateInstance(asm.GetType(jrp.Arguments, true), jrpc, this));
                Console.WriteLine("EntryPoint.start(): plugin is loaded: {0}", jrp.Arguments);
            }
            // StagePort must parse as an integer; a missing or bad value throws here, after the
            // plugins are loaded.
            m_Stage = new RunStage(int.Parse(ConfigurationManager.AppSettings["StagePort"]));
            m_Stage.start();
            // Every key that starts with ExternalGate, such as ExternalGate1 and ExternalGate2,
            // starts one gate, in the order that AppSettings lists the keys.
            foreach (String sKey in ConfigurationManager.AppSettings.AllKeys)
            {
                if (sKey.StartsWith("ExternalGate")) startGate(ConfigurationManager.AppSettings[sKey]);
            }
        }

        /// <summary>
        /// sGate: "TREE_NODE|GROUP_NODE,server|client,IP,Port,CheckPeriod".
        /// </summary>
        private void startGate(String sGate)
        {
            String[] v = sGate.Split(',');
            ExternalGate eg = new ExternalGate((ExternalGate.GateType)Enum.Parse(typeof(ExternalGate.GateType), v[0].Trim()));
            eg.IsServer = v[1].Trim() == "server";
            eg.IP = v[2].Trim();
            eg.Port = int.Parse(v[3]);
            eg.CheckPeriod = int.Parse(v[4]);
            m_Gates.Add(eg);
            // A gate client keeps trying until its server is up: that wait must not hold the start.
            Thread thd = new Thread(eg.start);
            // As a background thread it does not by itself keep the process alive.
            thd.IsBackground = true;
            thd.Start();
        }

        public void runCommands(TextReader trInput)
        {
            String sLine;
            // The loop stops at end of input (null) or at a line that trims to quit. Every other
            // line, blank ones included, goes to the stage and then to each gate, so a command
            // such as list is answered by each of them.
            while ((sLine = trInput.ReadLine()) != null && sLine.Trim() != "quit")
            {
                m_Stage.runCommand(sLine.Trim());
                foreach (ExternalGate eg in m_Gates) eg.runCommand(sLine.Trim());
            }
            // The gates close first, then the stage, whose close joins its own threads before it
            // returns.
            foreach (ExternalGate eg in m_Gates) eg.close(true);
            m_Stage.close();
        }

        /// <summary>
        /// Hands the message to every plugin; a plugin's failure is printed and does not stop it.
        /// </summary>
        public void onReceiveMessage(String sJson, String sTag, String sFromInfo)
        {
            // Because of the lock, calls from several threads reach the plugins one message at a
            // time, so a slow plugin delays later messages.
            lock (m_Plugins)
            {
                foreach (IJalraRixPlugin ijrp in m_Plugins)
                {
                    try
                    {
                        ijrp.onReceiveMessage(sJson, sTag, sFromInfo);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("EntryPoint.onReceiveMessage(): plugin {0} failed:\n{1}", ijrp.GetType().Name, e);
                    }
                }
            }
        }

        /// <summary>
        /// One row into msg_log through the connection string that appSettings MessageLogDB names;
        /// a failure is printed, never thrown.
        /// </summary>
        public void insertMsgLog(String sTag, String sFrom, String sTo, String sJson, int iType)
        {
            try
            {
                String sName = ConfigurationManager.AppSettings["MessageLogDB"];
                // The entry is looked up in a freshly opened config, so the protected section is
                // decrypted on first use. While the entry is missing the field stays null, so the
                // lookup is tried again on the next call.
                if (m_cssMsgLog == null) m_cssMsgLog = DCIConfigurationHelper.ProgramConfiguration.ConnectionStrings.ConnectionStrings[sName];
                if (m_cssMsgLog == null) throw new ConfigurationErrorsException("no connection string " + sName);
                // ProviderName picks the ADO.NET factory; an unregistered provider makes
                // GetFactory throw, and the catch below prints that.
                using (DbConnection cn = DbProviderFactories.GetFactory(m_cssMsgLog.ProviderName).CreateConnection())
                {
                    cn.ConnectionString = m_cssMsgLog.ConnectionString;
                    cn.Open();
                    DbCommand cmd = cn.CreateCommand();
                    cmd.CommandText = "INSERT INTO msg_log (log_time, tag_id, from_info, to_info, message, msg_type) VALUES (@log_time, @tag_id, @from_info, @to_info, @message, @msg_type)";
                    // These values pair with asName by index. A null tag, sender, receiver or
                    // message is stored as DBNull, and log_time is local time.
                    Object[] aoValue = { DateTime.Now, sTag, sFrom, sTo, sJson, iType };
                    String[] asName = { "log_time", "tag_id", "from_info", "to_info", "message", "msg_type" };
                    for (int i = 0; i < asName.Length; i++)
                    {
                        DbParameter dp = cmd.CreateParameter();
                        dp.ParameterName = asName[i];
                        dp.Value = aoValue[i] ?? DBNull.Value;
                        cmd.Parameters.Add(dp);
                    }
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                // Only the message text reaches the console, so the caller never learns that a row
                // was lost.
                Console.WriteLine("EntryPoint.insertMsgLog(): message is not logged: {0}", e.Message);
            }
        }
    }
}
