using System;
using System.Collections.Generic;
using System.Data.Common;

namespace vs.com.dalbero.gdsbg.telrerel.dci.UDT
{
    /// <summary>
    /// One JalraRix database item: a connection (url, account, password, provider), a reference
    /// to another item (id_ref), or a factory (type and method, no connection string).
    /// </summary>
    public class DCIDBConnInfo
    {
        public String ID { get; private set; }
        public String Provider { get; private set; }
        /// <summary>The connection string: the url with the account and password added.</summary>
        public String URL { get; private set; }
        /// <summary>True when the item carried a non-empty password.</summary>
        public bool IsPasswordSet { get; private set; }

        public DCIDBConnInfo(String sID, DCIDBConnInfo dciBase, Dictionary<String, Object> dicParams)
        {
            ID = sID;
            if (dciBase == null) return;
            Provider = dciBase.Provider;
            URL = dciBase.URL;
            IsPasswordSet = dciBase.IsPasswordSet;
        }

        public DCIDBConnInfo(String sID, String sAssembly, String sMethod, Dictionary<String, Object> dicParams)
        {
            ID = sID;
        }

        public DCIDBConnInfo(String sID, String sAccount, String sPassword, String sURL, String sProvider, Dictionary<String, Object> dicParams)
        {
            ID = sID;
            Provider = sProvider;
            IsPasswordSet = !String.IsNullOrEmpty(sPassword);
            URL = sURL;
            if (String.IsNullOrEmpty(sURL) || String.IsNullOrEmpty(sAccount)) return;
            DbConnectionStringBuilder dcsb = new DbConnectionStringBuilder();
            dcsb.ConnectionString = sURL;
            dcsb["User ID"] = sAccount;
            dcsb["Password"] = sPassword ?? "";
            URL = dcsb.ConnectionString;
        }
    }
}
