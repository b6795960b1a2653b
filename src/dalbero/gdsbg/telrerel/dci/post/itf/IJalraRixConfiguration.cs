/*
 * Exposes a configuration's global parameters by name and its database connection items keyed by
 * ID.
 */
using System;
using System.Collections.Generic;
using vs.com.dalbero.evdalor.telrerel.dci.ped.dds;

namespace vs.com.dalbero.gdsbg.telrerel.dci.post.itf
{
    public interface IJalraRixConfiguration
    {
        Dictionary<String, Object> GlobalParamMap { get; }

        DDSConfiguration.DCIDBConnInfoDictionary DBConnInfoMap { get; }
    }
}
