/*
 * Reads a plugin section from an XML document through a helper and turns it into plugin
 * descriptors, database connection descriptions and a global parameter dictionary, each built on
 * first access and then cached. Construction reads the database items straight away and copies
 * them into the program's connection-string configuration, saving the configuration and the XML
 * helper only when something was inserted. Item and parameter parsing are static so that another
 * configuration can be passed in as a default, supplying connections referenced by ID and global
 * parameter values referenced by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Configuration;
using vs.com.dalbero.gdsbg.telrerel.dci.post.plugin;
using vs.com.dalbero.gdsbg.telrerel.dci.UDT;
using vs.com.dalbero.gdsbg.telrerel.dci.post.itf;
using vs.com.dalbero.gdsbg.telrerel.dci.ped.itf;
using System.Data;
using vs.com.dalbero.evdalor.telrerel.dci.ped.dds;
using System.Xml;
using vs.com.dalbero.quabenex.telrerel.dci.ped.helper;
using vs.com.dalbero.evdalor.telrerel.dci.ped.util;

namespace vs.com.dalbero.evdalor.telrerel.dci.post.plugins
{
    /// <summary>
    /// Reads plugin modules, database connections and global parameters from the JalraRix XML
    /// section; each list is built on first access and cached for the object's lifetime.
    /// </summary>
    public class JalraRixPluginConfiguration : MarshalByRefObject, IJalraRixConfiguration
    {
        private List<JalraRixPlugin> m_lfpp;
        private Dictionary<string, object> m_GlobalParamMap;
        private XMLReaderHelper m_xmlrh;
        private DDSConfiguration.DCIDBConnInfoDictionary m_DBConnInfoMap;
        /// <summary>
        /// With a null helper the object stays empty: no connection strings are inserted, and
        /// m_xmlrh stays null for every property that reads from it.
        /// </summary>
        public JalraRixPluginConfiguration(XMLReaderHelper xmlrh)
        {
            if (xmlrh == null)
                return;
            m_xmlrh = xmlrh;
            // Reading DBConnInfoMap inside doDSNInsertion builds and caches the connection map, so
            // later reads of the property return this same dictionary.
            doDSNInsertion();
        }
        /// <summary>
        /// For each database item, looks up a connection-string entry whose name equals the item ID
        /// exactly; a new ID is added, an item with a password replaces the existing entry, and any
        /// other existing entry is left untouched.
        /// </summary>
        private void doDSNInsertion()
        {
            System.Configuration.Configuration cfg = DCIConfigurationHelper.ProgramConfiguration;
            bool bConfigChanged = false;
            foreach (DCIDBConnInfo cdiEach in DBConnInfoMap.Values)
            {
                ConnectionStringSettings el_css = null;
                foreach (ConnectionStringSettings cssEach in cfg.ConnectionStrings.ConnectionStrings)
                {
                    if (cssEach.Name == cdiEach.ID)
                    {
                        el_css = cssEach;
                        break;
                    }
                }
                try
                {
                    // Example: item A has no entry yet and item B has an entry but no password, so
                    // only A is added; if B had a password, its old entry would be removed and
                    // added again with the item's URL and provider.
                    if (el_css == null || cdiEach.IsPasswordSet)
                    {
                        string sCnnString = cdiEach.URL;
                        if (String.IsNullOrEmpty(sCnnString))
                        {
                            // An empty URL skips the item and leaves an existing entry with that ID as it is.
                            continue;
                        }
                        if (el_css != null)
                            cfg.ConnectionStrings.ConnectionStrings.Remove(cdiEach.ID);
                        cfg.ConnectionStrings.ConnectionStrings.Add(new ConnectionStringSettings(cdiEach.ID, sCnnString, cdiEach.Provider));

                          // Runs after every add, so the section goes through the helper once per
                          // inserted item before the single save at the end.
                          DCIConfigurationHelper.encryptConfigValue(cfg, "connectionStrings", false); 
                       
                        bConfigChanged = true;
                    }
                }
                catch (ArgumentException exp)
                {//do not know why, but if testing in Windows, 'ConnectionStrings.ConnectionStrings.Add' will thrown a wired stance!
                    // The failing item is reported and skipped; items inserted earlier have
                    // already set bConfigChanged, so they are still saved.
                    Console.WriteLine("JalraRix\\JalraRixPluginConfiguration.doDSNInsertion(): JalraRix\\Plugin\\item is in mistake!: key={0} (skip!)", cdiEach.ID);
                }
            }
            // The save happens once, after all items, and only when at least one entry was added;
            // RefreshSection makes the next ConfigurationManager read of connectionStrings load it
            // again instead of using its cached copy.
            if (bConfigChanged)
            {
                cfg.Save();
                // The XML helper is saved as well, after createDBInfo has blanked the password
                // text of the item nodes it was given.
                m_xmlrh.save();
                ConfigurationManager.RefreshSection("connectionStrings");
            }
        }

		public string PluginName
        {
            get
            {
                // Read from the document on each call; unlike the lists below, this value is not
                // cached.
                return m_xmlrh.getSingleAttributeValue("//JalraRix/Plugin", "Name");
            }
        }
        /// <summary>
        /// JalraRixPlugin list - read from configuration file
        /// </summary>
        public List<JalraRixPlugin> JalraRixPluginList
        {
            get
            {
                if (m_lfpp != null) return m_lfpp;
                // Each module element yields one plugin, in document order, built from its
                // code_base, launcher assembly name and launcher arguments read by index; once
                // cached, later changes to the XML are not seen.
                m_lfpp = new List<JalraRixPlugin>();
                int iNumberOfPlugin = m_xmlrh.getNumberOfSubTag("//JalraRix/Plugin/module");
                for(int i = 0; i < iNumberOfPlugin; i++)
                {
                    string sCodeBase = m_xmlrh.getSingleTagContent("//JalraRix/Plugin/module", i, "code_base");
                    string sAssemblyName = m_xmlrh.getSingleTagContent("//JalraRix/Plugin/module", i, "launcher/assembly_name");
                    string sArgs = m_xmlrh.getSingleTagContent("//JalraRix/Plugin/module", i, "launcher/arguments");            
                    m_lfpp.Add(new JalraRixPlugin(sAssemblyName, sArgs, sCodeBase));
                }
                return m_lfpp;
            }
        }
        public DDSConfiguration.DCIDBConnInfoDictionary DBConnInfoMap
        {
            get
            {
                if (m_DBConnInfoMap != null) return m_DBConnInfoMap;
                int iNO_DBs = m_xmlrh.getNumberOfSubTag("//JalraRix/Plugin/database/item");
                m_DBConnInfoMap = new DDSConfiguration.DCIDBConnInfoDictionary(iNO_DBs);
                for (int i = 0; i < iNO_DBs; i++)
                {
                    try
                    {
                        // No default configuration is passed here, so id_ref items always come
                        // back null and are left out, as are disabled items; a duplicate ID makes
                        // Add throw ArgumentException, which is logged with the index, and the
                        // first item with that ID is kept.
                        DCIDBConnInfo dei = createDBInfo(m_xmlrh.getXmlNode("//JalraRix/Plugin/database/item", i), null);
                        if (dei == null) continue;
                        m_DBConnInfoMap.Add(dei.ID, dei);
                    }
                    catch (ArgumentException exp)
                    {// bad case: DSN=foxcvs_data, ID=foxcvs_data1 !!
                        Console.WriteLine("JalraRix\\JalraRixPluginConfiguration.DBConnInfoMap: index = {0}\\n{1}", i, exp.StackTrace);
                    }
                }
                return m_DBConnInfoMap;
            }
        }
        /// <summary>
        /// Turns one item node into a connection description in one of three forms: a reference
        /// through id_ref to an entry in the default configuration, a factory type and method, or
        /// account, password, URL and provider. An enabled attribute whose first character is '0'
        /// disables the item, so "0" returns null while "1" or an empty value keeps it.
        /// </summary>
        public static DCIDBConnInfo createDBInfo(XmlNode xnItem, IJalraRixConfiguration ifpcDefault)
        {
            string sEnabled = (xnItem.Attributes["enabled"]!=null)?xnItem.Attributes["enabled"].InnerText:null;
            if (sEnabled != null && sEnabled.Length > 0 && sEnabled[0] == '0')
                return null;
            string sID = (xnItem.SelectSingleNode("id") != null ) ? xnItem.SelectSingleNode("id").InnerText : null;
            if (sID == null)//try to find/load default one
            {
                sID = (xnItem.SelectSingleNode("id_ref") != null ) ? xnItem.SelectSingleNode("id_ref").InnerText : null;
                if (sID == null || ifpcDefault == null) return null;
                DCIDBConnInfo dci_result_ref = null;
                // A target ID missing from the default map still yields an entry, with a null
                // referenced connection.
                if (ifpcDefault.DBConnInfoMap.ContainsKey(sID)) dci_result_ref = ifpcDefault.DBConnInfoMap[sID];
                return new DCIDBConnInfo(sID, dci_result_ref, readParameters(xnItem.SelectSingleNode("params"), ifpcDefault));
            }
            XmlNode xn_factory = xnItem.SelectSingleNode("factory");
            if (xn_factory != null)
            {//factory-style
                // A factory element needs both type and method attributes; in this form any
                // account, password or URL child is not read.
                string sAssembly = xn_factory.Attributes["type"].InnerText;
                string sMethod = xn_factory.Attributes["method"].InnerText;
                return new DCIDBConnInfo(sID, sAssembly, sMethod, readParameters(xnItem.SelectSingleNode("params"), ifpcDefault));
            }
            else
            {
                string sAcc = (xnItem.SelectSingleNode("account") != null ) ? xnItem.SelectSingleNode("account").InnerText : null;
                // The password is read before its node text is cleared, so the description keeps
                // it while the XML node no longer does.
                string sPswd = (xnItem.SelectSingleNode("password") != null ) ? xnItem.SelectSingleNode("password").InnerText : null;
                //erase password
                if (xnItem.SelectSingleNode("password") != null)
                    xnItem.SelectSingleNode("password").InnerText = "";
                string sURL = (xnItem.SelectSingleNode("url") != null ) ? xnItem.SelectSingleNode("url").InnerText : null;
                string sProvider = (xnItem.SelectSingleNode("provider") != null ) ? xnItem.SelectSingleNode("provider").InnerText : null;
                // Only a missing provider element falls back to the fixed name below; an empty
                // element stays an empty string.
                if (sProvider == null)//default provider
                    sProvider = "System.Data.OracleClient";
                return new DCIDBConnInfo(sID, sAcc, sPswd, sURL, sProvider, readParameters(xnItem.SelectSingleNode("params"), ifpcDefault));
            }
        }
        /// <summary>
        /// Returns null rather than an empty dictionary when there is no params element; otherwise
        /// the children are applied in order, so a later delete can remove a key that an earlier
        /// add created.
        /// </summary>
        private static Dictionary<string, object> readParameters(XmlNode xnPG, IJalraRixConfiguration ifpcDefault)
        {
            if (xnPG == null)
                return null;
            Dictionary<String, Object> result = new Dictionary<string, object>();
            foreach (XmlNode xn_param in xnPG.ChildNodes)
                addParameter(xn_param, result, ifpcDefault);
            return result;
        }
        /// <summary>
        /// Converts the stored value to T with Convert.ChangeType and compares it with the given
        /// value, returning DefaultRet only when the key is absent or its value is null. Example:
        /// stored "5" with T int and 3 gives 5.CompareTo(3), a positive number; a value that cannot
        /// be converted throws instead.
        /// </summary>
        public int compareGlobalParam<T>(string sKeyName, T tComparedValue, int DefaultRet) where T : IComparable
        {
            if (!GlobalParamMap.ContainsKey(sKeyName)) return DefaultRet;
            object oValue = GlobalParamMap[sKeyName];
            if (oValue == null) return DefaultRet;
            IComparable icoValue = Convert.ChangeType(oValue, typeof(T)) as IComparable;
            return icoValue.CompareTo(tComparedValue);
        }

        /// <summary>
        /// global parameters could be referenced by messaging module
        /// </summary>
        public Dictionary<String, Object> GlobalParamMap
        {
            get
            {
                if (m_GlobalParamMap != null) return m_GlobalParamMap;
                // Items are applied in order with no default configuration, so a
                // global_params['...'] value is stored as literal text; an add whose key is
                // already present throws from Dictionary.Add.
                int iNO = m_xmlrh.getNumberOfSubTag("//JalraRix/Plugin/Params/item");
                Dictionary<string, object> dicsoParamMap = new Dictionary<string, object>(iNO);
                for (int i = 0; i < iNO; i++)
                {
                    addParameter(m_xmlrh.getXmlNode("//JalraRix/Plugin/Params/item", i), dicsoParamMap, null);
                }
                m_GlobalParamMap = dicsoParamMap; // cached only when every item was read
                return m_GlobalParamMap;
            }
        }
        /// <summary>
        /// Applies one parameter node to the dictionary: resolves a global_params reference against
        /// the default configuration, optionally deserializes JSON into a data object, then adds or
        /// deletes the key plus one derived key per extra attribute. Returns false only when action
        /// or key is missing; any other action value changes nothing but still returns true.
        /// </summary>
        public static bool addParameter(XmlNode xnParam, Dictionary<string, object> dicsoParamMap_Out, IJalraRixConfiguration ifpcDefault)
        {
            // A node without an action or a key is skipped; a missing value attribute is a null value.
            string sAction = (xnParam.Attributes["action"] != null) ? xnParam.Attributes["action"].InnerText : null;
            string sKey = (xnParam.Attributes["key"] != null) ? xnParam.Attributes["key"].InnerText : null;
            if (sAction == null || sKey == null) return false;
            object oVal = (xnParam.Attributes["value"] != null) ? xnParam.Attributes["value"].InnerText : null;
            string sType = null;
            if (xnParam.Attributes["type"] != null) sType = xnParam.Attributes["type"].InnerText;
            if (ifpcDefault != null)//read 'global_params['SomeDefaultvalueKey']'
            {
                string s_reg = "global_params\\['(?<A1>.*)'\\]";
                System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(s_reg, System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.IgnorePatternWhitespace | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
                // With a default configuration, a value such as global_params['Host'] is replaced
                // by the default's Host entry as a string, or by null when that key is absent or
                // its value is not a string.
                System.Text.RegularExpressions.Match matched = regex.Match(oVal as string);
                if (matched.Success)
                {
                    string sKVal = matched.Groups["A1"].Captures[0].Value;
                    oVal = ifpcDefault.GlobalParamMap.ContainsKey(sKVal)?(ifpcDefault.GlobalParamMap[sKVal] as string):null;
                }
            }
            // The type attribute selects JSON deserialization into a DataRow, DataTable or
            // DataSet; any other or missing type keeps the value as text.
            switch(sType)
            {
                case "jason.DataRow":
                    oVal = JsonHelper.getInstance().Deserialize(oVal as string, typeof(DataRow));
                    break;
                case "jason.DataTable":
                    oVal = JsonHelper.getInstance().Deserialize(oVal as string, typeof(DataTable));
                    break;
                case "jason.DataSet":
                    oVal = JsonHelper.getInstance().Deserialize(oVal as string, typeof(DataSet));
                    break;
            }
            switch (sAction)
            {
                case "add":
                    dicsoParamMap_Out.Add(sKey, oVal);
                    break;
                case "delete":
                    dicsoParamMap_Out.Remove(sKey);
                    break;
            }
            // Every attribute other than action, key and value, type included, becomes a subkey
            // joined with a dot. Example: action="add" key="Mail" value="x" port="25" adds Mail =
            // "x" and Mail.port = "25"; a delete node with the same attributes removes both.
            foreach (XmlAttribute xaEach in xnParam.Attributes)
            {//process sub-properties
                if (xaEach.Name == "action" || xaEach.Name == "key" || xaEach.Name == "value")
                    continue; // 'action', 'key' & 'val' are preserved names
                switch (sAction)
                {
                    case "add":
                        dicsoParamMap_Out.Add(sKey + "." + xaEach.Name, xnParam.Attributes[xaEach.Name].InnerText);
                        break;
                    case "delete":
                        dicsoParamMap_Out.Remove(sKey + "." + xaEach.Name);
                        break;
                }
            }
            return true;
        }
        /// <summary>
        /// True only when the logging attribute of the logging element is exactly "1".
        /// </summary>
        public bool IsConsoleMessageShown { get { return (m_xmlrh.getSingleAttributeValue("//JalraRix/Plugin/logging", "logging") == "1") ? true : false; } }
    }
}
