/*
 * Checks the alarm plugins end to end and two of their helpers in process. The first test starts a
 * stub SOAP service with PostNode.Run and points the node's JalraRix.xml at it. It then relays
 * alarm frames between two peers and reads what the stub printed. The other two tests call
 * ValidTimePeriod and JalraRixPluginConfiguration directly, with no node running.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Xml;
using vs.com.dalbero.evdalor.telrerel.dci.post.plugins;
using vs.com.dalbero.quabenex.telrerel.dci.ped.helper;
using Xunit;

namespace Post.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// Builds one $SEND_MESSAGE alarm frame in which only the channel varies, so two calls with
        /// the same channel give identical frames; the time part 101500 of ALARM_TIME is what later
        /// shows as hour 10 and minute 15 in the SMS text.
        /// </summary>
        static String Alarm(String sChannel)
        {
            return "{\"$SEND_MESSAGE\":[{\"TAG_ID\":\"ALARM.N01\",\"NODE_IP\":\"10.0.0.5\",\"NODE_CHANNEL\":\"" + sChannel + "\",\"NODE_NAME\":\"Cam3\",\"NODE_LOCATION_NAME\":\"Gate A\",\"ALARM_TIME\":\"20261213_101500\",\"ALARM_TYPE_CODE\":\"A01\",\"ALARM_TYPE_NAME\":\"Motion\"}]}";
        }

        [Fact]
        public void AlarmsBecomeSmsAndEMailThroughTheSoapService()
        {
            // The stub's port is picked before it starts and passed as its only argument; the same
            // number goes into the service URL below.
            int iSoapPort = PostNode.FreePort();
            StringBuilder sbService = new StringBuilder();
            using (PostNode node = new PostNode())
            using (Process pService = PostNode.Run(node.Dir, "Stubs.exe", iSoapPort.ToString(), sbService))
            {
                try
                {
                    // Waiting for "listening" keeps the node from calling a port that nothing has
                    // bound yet.
                    Assert.True(PostNode.WaitFor(sbService, "listening"));
                    // The receiver list mixes a phone number and an address; the assertions below
                    // expect SMS to the first and e-mail to the second.
                    node.EditXml("JalraRix.xml", xd =>
                    {
                        ((XmlElement)xd.SelectSingleNode("//Params/item[@key='SHZMessageServiceURL']")).SetAttribute("value", "http://127.0.0.1:" + iSoapPort + "/sendshortmessage.asmx");
                        ((XmlElement)xd.SelectSingleNode("//Params/item[@key='ReceiverList']")).SetAttribute("value", "0912345678,ops@localhost");
                    });
                    node.Start();
                    using (Peer a = node.Connect("1", "EndTS_001"))
                    using (Peer b = node.Connect("2", "EndTS_002"))
                    {
                        // b subscribes to every ALARM tag, and a sends nothing until the node logs
                        // the subscription, so no alarm is relayed before b is subscribed.
                        b.Send("{\"@ADD_ACCEPT_TAG\":[{\"INTEREST_TAG_ID\":\"ALARM.*\"}]}");
                        Assert.True(node.WaitFor("tag is added"), node.Output);
                        // The four frames are two identical channel-3 alarms, one channel-4 alarm,
                        // and a bare ALARM.N02 that lacks every node and time field.
                        a.Send(Alarm("3"));
                        a.Send(Alarm("3"));
                        a.Send(Alarm("4"));
                        a.Send("{\"$SEND_MESSAGE\":[{\"TAG_ID\":\"ALARM.N02\"}]}");
                        // Four receives are read because all four frames reach b; the check only
                        // requires ALARM.N02 to be among them.
                        Assert.Contains("ALARM.N02", b.Receive() + b.Receive() + b.Receive() + b.Receive());
                    }
                    // The node must log both a failure of the SMS plugin and a "too busy" message;
                    // the test does not tie either one to a particular frame.
                    Assert.True(node.WaitFor("plugin SHZMessageClientPlugin failed") && node.WaitFor("too busy"), node.Output);
                    // Location and node names are joined with no space, Gate A plus Cam3, and CH4
                    // comes from the third alarm's channel.
                    Assert.True(PostNode.WaitFor(sbService, "SMS to 0912345678: Gate ACam3 於 10 時 15 分 發生警報 (10.0.0.5 CH4)"), sbService.ToString());
                    String sService = sbService.ToString();
                    Assert.Contains("SMS to 0912345678: Gate ACam3 於 10 時 15 分 發生警報 (10.0.0.5 CH3) (event = A01, source = 10.0.0.5:3)", sService);
                    // Splitting on the marker gives one more piece than there are hits, so two SMS
                    // give three pieces; four relayed alarms yield only two SMS and two e-mails.
                    Assert.Equal(2, sService.Split(new[] { "SMS to 0912345678" }, StringSplitOptions.None).Length - 1);
                    Assert.Equal(2, sService.Split(new[] { "E-mail to ops@localhost: subject = Motion : Cam3" }, StringSplitOptions.None).Length - 1);
                }
                finally
                {
                    // The stub runs outside PostNode, so it is killed here even when an assertion
                    // fails.
                    pService.Kill();
                }
            }
        }

        [Fact]
        public void TimeWindowsIncludeBothEndsAndWrapPastMidnight()
        {
            // A bare hour such as 8 reads as 08:00; both ends count as inside, and one second past
            // 12:30 is outside.
            ValidTimePeriod vtpDay = new ValidTimePeriod("8", "12:30");
            Assert.True(vtpDay.isTimeOfDayBetween(new DateTime(2026, 1, 1, 8, 0, 0)));
            Assert.True(vtpDay.isTimeOfDayBetween(new DateTime(2026, 1, 1, 12, 30, 0)));
            Assert.False(vtpDay.isTimeOfDayBetween(new DateTime(2026, 1, 1, 12, 30, 1)));
            // A start later than the end makes a window across midnight: 23:00 and 05:00 are
            // inside, noon is outside.
            ValidTimePeriod vtpNight = new ValidTimePeriod("22:00", "06:00");
            Assert.True(vtpNight.isTimeOfDayBetween(new DateTime(2026, 1, 1, 23, 0, 0)));
            Assert.True(vtpNight.isTimeOfDayBetween(new DateTime(2026, 1, 1, 5, 0, 0)));
            Assert.False(vtpNight.isTimeOfDayBetween(new DateTime(2026, 1, 1, 12, 0, 0)));
        }

        [Fact]
        public void GlobalParamsAreTypedDeletedOrSkipped()
        {
            String sPath = Path.GetTempFileName();
            // Each item tests one rule: a type turns the JSON value into a DataTable, DataSet or
            // DataRow, delete removes an earlier add of the same key, and an item with no action
            // is ignored.
            File.WriteAllText(sPath, "<JalraRix><Plugin><Params>" +
                "<item action=\"add\" key=\"Tbl\" type=\"jason.DataTable\" value='[{\"A\":\"1\"},{\"A\":\"2\"}]' />" +
                "<item action=\"add\" key=\"Set\" type=\"jason.DataSet\" value='{\"T\":[{\"A\":\"1\"}]}' />" +
                "<item action=\"add\" key=\"Row\" type=\"jason.DataRow\" value='[{\"A\":\"7\"}]' />" +
                "<item action=\"add\" key=\"Limit\" value=\"10\" />" +
                "<item action=\"add\" key=\"Gone\" value=\"x\" />" +
                "<item action=\"delete\" key=\"Gone\" />" +
                "<item key=\"NoAction\" value=\"x\" />" +
                "</Params></Plugin></JalraRix>");
            JalraRixPluginConfiguration jrpc = new JalraRixPluginConfiguration(new XMLReaderHelper(sPath));
            Assert.Equal(2, ((DataTable)jrpc.GlobalParamMap["Tbl"]).Rows.Count);
            // Beside each typed value, the map keeps its type name under the key plus .type.
            Assert.Equal("jason.DataTable", jrpc.GlobalParamMap["Tbl.type"]);
            Assert.Equal("1", ((DataSet)jrpc.GlobalParamMap["Set"]).Tables["T"].Rows[0]["A"]);
            Assert.Equal("7", ((DataRow)jrpc.GlobalParamMap["Row"])["A"]);
            Assert.False(jrpc.GlobalParamMap.ContainsKey("Gone"));
            Assert.False(jrpc.GlobalParamMap.ContainsKey("NoAction"));
            // The stored text 10 compares above 5, while an absent key returns the third argument
            // unchanged, here -9.
            Assert.True(jrpc.compareGlobalParam("Limit", 5, 0) > 0);
            Assert.Equal(-9, jrpc.compareGlobalParam("Missing", 5, -9));
            File.Delete(sPath);
        }
    }
}
