using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace vs.com.dalbero.quabenex.telrerel.dci.post.lib
{
    /// <summary>
    /// Wire frame: a 4-byte length in network byte order (big-endian), then that many UTF-8 bytes.
    /// Length 0 is the empty string (keep-alive); the length FF FF FF FF is the terminate signal.
    /// </summary>
    public static class Util
    {
        public static String ReadData(TcpClient tc)
        {
            return ReadData(tc, Timeout.Infinite);
        }

        /// <summary>
        /// A closed peer or a timeout throws IOException; the terminate signal throws TerminateSignalException.
        /// </summary>
        public static String ReadData(TcpClient tc, int msTimeout)
        {
            NetworkStream ns = tc.GetStream();
            ns.ReadTimeout = msTimeout;
            byte[] head = readFully(ns, 4);
            if (head[0] == 0xFF && head[1] == 0xFF && head[2] == 0xFF && head[3] == 0xFF) throw new TerminateSignalException();
            int iLength = (head[0] << 24) | (head[1] << 16) | (head[2] << 8) | head[3];
            if (iLength < 0) throw new IOException("Util.ReadData(): bad frame length = " + iLength);
            return Encoding.UTF8.GetString(readFully(ns, iLength));
        }

        public static void WriteData(TcpClient tc, String content)
        {
            byte[] body = Encoding.UTF8.GetBytes(content ?? "");
            byte[] frame = new byte[4 + body.Length];
            frame[0] = (byte)(body.Length >> 24);
            frame[1] = (byte)(body.Length >> 16);
            frame[2] = (byte)(body.Length >> 8);
            frame[3] = (byte)body.Length;
            Buffer.BlockCopy(body, 0, frame, 4, body.Length);
            lock (tc) tc.Client.Send(frame);
        }

        private static byte[] readFully(NetworkStream ns, int iCount)
        {
            byte[] buf = new byte[iCount];
            int iRead = 0;
            while (iRead < iCount)
            {
                int n = ns.Read(buf, iRead, iCount - iRead);
                if (n <= 0) throw new IOException("Util.ReadData(): connection is closed by remote.");
                iRead += n;
            }
            return buf;
        }
    }
}
