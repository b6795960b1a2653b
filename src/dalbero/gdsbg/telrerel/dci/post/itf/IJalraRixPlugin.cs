using System;

namespace vs.com.dalbero.gdsbg.telrerel.dci.post.itf
{
    /// <summary>
    /// A JalraRix module: built with (IJalraRixConfiguration, IDCILog), handed every message.
    /// </summary>
    public interface IJalraRixPlugin
    {
        void onReceiveMessage(String sMsg, String sTag, String sFromInfo);
    }
}
