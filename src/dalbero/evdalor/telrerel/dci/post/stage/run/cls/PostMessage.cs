/*
 * Holds the single shared queue between receiving clients and whatever calls getMessage.
 * putMessage first reports the message to EntryPoint.g_EP.onReceiveMessage, then enqueues it under
 * a lock together with its source socket and client, and sets ARE so that a waiting consumer
 * wakes. getMessage returns null when the queue is empty instead of blocking.
 */
using System;
using System.Net.Sockets;
using System.Collections.Generic;
//-----------
using System.Threading;

namespace vs.com.dalbero.evdalor.telrerel.dci.post.stage.run.cls
{
    using vs.com.dalbero.evdalor.telrerel.dci.post.gate.run.cls;
    using vs.com.dalbero.evdalor.telrerel.dci.post.stage.run;

    /// <summary>
    /// Message-Factory.
    /// </summary>
    class PostMessage
    {
        public static PostMessage Instance
        {
            get
            {
                return m_instance;
            }
        }

        private static PostMessage m_instance = new PostMessage();

        /// <summary>
        /// Auto-reset: one Set releases one waiter, and several puts before a wait leave a single
        /// signal, so one wake-up can stand for many queued messages.
        /// </summary>
        public static AutoResetEvent ARE = new AutoResetEvent(false);

        public class Message
        {
            public String TagID;
            public String Json;
            /// <summary>
            /// Source socket and client: PostClient.sendMessage uses them to avoid echoing to the
            /// sender and to apply canBeForwardedTo. Both are null for messages built locally, such
            /// as the keep-alive.
            /// </summary>
            public TcpClient m_tc;
            public vs.com.dalbero.evdalor.telrerel.dci.post.stage.run.cls.PostClient m_pc;

            public Message(String tag, String json, TcpClient tc, vs.com.dalbero.evdalor.telrerel.dci.post.stage.run.cls.PostClient pc)
            {
                TagID = tag;
                Json = json;
                m_tc = tc;
                m_pc = pc;
            }
        }

        private Queue<Message> MessageQueue = new Queue<Message>();

        private PostMessage()
        {
        }

        public void putMessage(String tag, String json, PostClient pc)
        {
            EntryPoint.g_EP.onReceiveMessage(json, tag, pc.RemoteInfo);
            lock (MessageQueue)
            {
                MessageQueue.Enqueue(new Message(tag, json, pc.TcpClient, pc));
            }//lock.
            ARE.Set();
        }//putMessage()

        public Message getMessage()
        {
            if (MessageQueue.Count == 0) return null;
            else lock (MessageQueue)
                {
                    Console.WriteLine("PostMessage.GetMessage(): Queue.Count = " + MessageQueue.Count);
                    return MessageQueue.Dequeue();
                }//lock.
        }

    }//PostMessage
}
