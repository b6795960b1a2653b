using System;

namespace vs.com.dalbero.quabenex.telrerel.dci.post.lib
{
    /// <summary>
    /// Thrown by Util.ReadData when the peer sends the terminate signal (FF FF FF FF).
    /// </summary>
    public class TerminateSignalException : Exception
    {
    }
}
