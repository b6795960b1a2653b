/*
 * Defines the dictionary that maps a database item's ID string to its DCIDBConnInfo; the only
 * constructor just presizes it with a capacity.
 */
using System;
using System.Collections.Generic;
using vs.com.dalbero.gdsbg.telrerel.dci.UDT;

namespace vs.com.dalbero.evdalor.telrerel.dci.ped.dds
{
    public static class DDSConfiguration
    {
        /// <summary>Database items by ID.</summary>
        public class DCIDBConnInfoDictionary : Dictionary<String, DCIDBConnInfo>
        {
            public DCIDBConnInfoDictionary(int iCapacity) : base(iCapacity)
            {
            }
        }
    }
}
