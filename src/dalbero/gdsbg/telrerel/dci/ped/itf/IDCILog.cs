using System;

namespace vs.com.dalbero.gdsbg.telrerel.dci.ped.itf
{
    /// <summary>
    /// The program's message log. Type: 1 application, 2 system, 0 unknown, -1 unreadable.
    /// </summary>
    public interface IDCILog
    {
        void insertMsgLog(String sTag, String sFrom, String sTo, String sJson, int iType);
    }
}
