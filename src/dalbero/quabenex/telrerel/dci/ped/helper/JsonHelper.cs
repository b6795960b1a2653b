using System;
using System.Data;
using Newtonsoft.Json;

namespace vs.com.dalbero.quabenex.telrerel.dci.ped.helper
{
    /// <summary>
    /// JSON to DataSet ({"NAME":[{...}]} gives a table NAME), DataTable ([{...}]) or DataRow (the
    /// first row of that table).
    /// </summary>
    public class JsonHelper
    {
        private static readonly JsonHelper m_instance = new JsonHelper();

        public static JsonHelper getInstance()
        {
            return m_instance;
        }

        public Object Deserialize(String json, Type type)
        {
            if (type == typeof(DataRow))
            {
                DataTable dt = JsonConvert.DeserializeObject<DataTable>(json);
                return (dt == null || dt.Rows.Count == 0) ? null : dt.Rows[0];
            }
            return JsonConvert.DeserializeObject(json, type);
        }
    }
}
