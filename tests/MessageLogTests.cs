/*
 * Checks, against a PostgreSQL database through Npgsql, that a running node keeps its connection
 * strings encrypted in Post.exe.config and logs messages to msg_log with their types. Saved reads
 * a connection string back through a mapped configuration, LoggedType polls msg_log for a row, and
 * Password reads an item's password from JalraRix.xml. The second test starts the node twice over
 * the same folder to check what a restart does to the saved entries.
 */
using System;
using System.Configuration;
using System.IO;
using System.Threading;
using System.Xml;
using Npgsql;
using Xunit;

namespace Post.Tests
{
    public class MessageLogTests
    {
        /// <summary>A connectionStrings entry as the node saved it, read back (and decrypted).</summary>
        static ConnectionStringSettings Saved(PostNode node, String sID)
        {
            // Opens the node's Post.exe.config by path instead of this test's own config; an entry
            // that is not there gives null.
            ExeConfigurationFileMap ecfm = new ExeConfigurationFileMap();
            ecfm.ExeConfigFilename = Path.Combine(node.Dir, "Post.exe.config");
            return ConfigurationManager.OpenMappedExeConfiguration(ecfm, ConfigurationUserLevel.None).ConnectionStrings.ConnectionStrings[sID];
        }

        /// <summary>The msg_type of the logged row with this message and sender, waiting for it.</summary>
        static int? LoggedType(PostNode node, String sMessage, Peer from)
        {
            // Connects with the post_log string the node saved, so the test uses the credentials
            // that the node stored.
            using (NpgsqlConnection cn = new NpgsqlConnection(Saved(node, "post_log").ConnectionString))
            {
                cn.Open();
                NpgsqlCommand cmd = new NpgsqlCommand("SELECT msg_type FROM msg_log WHERE message = @m AND from_info = @f", cn);
                cmd.Parameters.AddWithValue("m", sMessage);
                cmd.Parameters.AddWithValue("f", from.Client.Client.LocalEndPoint.ToString());
                // Polls up to 50 times, sleeping 100 ms after each miss, about 5 s in all; null
                // means no row appeared.
                for (int i = 0; i < 50; i++, Thread.Sleep(100))
                {
                    Object o = cmd.ExecuteScalar();
                    // The unboxing cast needs msg_type to come back as a 32-bit int and throws for
                    // any other type.
                    if (o != null) return (int)o;
                }
                return null;
            }
        }

        static String Password(PostNode node, String sID)
        {
            XmlDocument xd = new XmlDocument();
            xd.Load(Path.Combine(node.Dir, "JalraRix.xml"));
            // Selects the item by its id child element; a missing item or password element throws
            // NullReferenceException.
            return xd.SelectSingleNode("//database/item[id='" + sID + "']/password").InnerText;
        }

        [Fact]
        public void MessagesAreLoggedThroughTheEncryptedConnectionString()
        {
            String sMessage = "{\"$SEND_MESSAGE\":[{\"TAG_ID\":\"CELL." + Guid.NewGuid().ToString("N") + "\"}]}";
            String sBad = "not json " + Guid.NewGuid();
            using (PostNode node = new PostNode())
            {
                node.Start();
                // After start, the config file holds CipherValue and no plain Password, and the
                // post_log password in JalraRix.xml has been emptied.
                Assert.DoesNotContain("Password", File.ReadAllText(Path.Combine(node.Dir, "Post.exe.config")));
                Assert.Contains("CipherValue", File.ReadAllText(Path.Combine(node.Dir, "Post.exe.config")));
                Assert.Equal("", Password(node, "post_log"));
                using (Peer a = node.Connect("1", "EndTS_001"))
                using (Peer b = node.Connect("2", "EndTS_002"))
                {
                    b.Send("{\"@ADD_ACCEPT_TAG\":[{\"INTEREST_TAG_ID\":\"CELL.*\"}]}");
                    a.Send(sMessage);
                    a.Send(sBad);
                    // The types follow IDCILog: the $SEND_MESSAGE logs 1, the @ADD_ACCEPT_TAG
                    // command 2, and text that is not JSON -1.
                    Assert.Equal(1, LoggedType(node, sMessage, a));
                    Assert.Equal(2, LoggedType(node, "{\"@ADD_ACCEPT_TAG\":[{\"INTEREST_TAG_ID\":\"CELL.*\"}]}", b));
                    Assert.Equal(-1, LoggedType(node, sBad, a));
                }
                Assert.True(node.Quit(), node.Output);
            }
        }

        [Fact]
        public void DatabaseItemsAreCopiedOnceAndOnlyWhenUsable()
        {
            using (PostNode node = new PostNode())
            {
                // Adds a disabled item and a usable one with account and password before the first
                // start.
                node.EditXml("JalraRix.xml", xd => xd.SelectSingleNode("//database").InnerXml +=
                    "<item enabled=\"0\"><id>off_db</id><provider>Npgsql</provider><url>Host=127.0.0.1</url></item>" +
                    "<item><id>other_db</id><provider>Npgsql</provider><url>Host=127.0.0.1;Database=other</url><account>u</account><password>p1</password></item>");
                node.Start();
                Assert.True(node.Quit(), node.Output);
                // The disabled item is not saved, and other_db is saved with its password merged
                // into the connection string.
                Assert.Null(Saved(node, "off_db"));
                String sOther = Saved(node, "other_db").ConnectionString;
                Assert.Contains("p1", sOther);

                // The post_log password is consumed; an item with an empty url keeps its entry
                // while a new item is saved.
                node.EditXml("JalraRix.xml", xd =>
                {
                    xd.SelectSingleNode("//database/item[id='other_db']/url").InnerText = "";
                    xd.SelectSingleNode("//database/item[id='other_db']/password").InnerText = "p2";
                    xd.SelectSingleNode("//database").InnerXml += "<item><id>new_db</id><provider>Npgsql</provider><url>Host=127.0.0.1</url></item>";
                });
                // Logging still works on this second start, though post_log's password in the XML
                // was emptied by the first, so it relies on the saved entry.
                node.Start();
                using (Peer a = node.Connect("1", "EndTS_001"))
                {
                    String sMessage = "{\"$SEND_MESSAGE\":[{\"TAG_ID\":\"CELL." + Guid.NewGuid().ToString("N") + "\"}]}";
                    a.Send(sMessage);
                    Assert.Equal(1, LoggedType(node, sMessage, a));
                }
                Assert.True(node.Quit(), node.Output);
                // new_db has no account, so its url is saved unchanged; other_db, whose url is now
                // empty, keeps the string from the first start, without p2.
                Assert.Equal("Host=127.0.0.1", Saved(node, "new_db").ConnectionString);
                Assert.Equal(sOther, Saved(node, "other_db").ConnectionString);
            }
        }
    }
}
