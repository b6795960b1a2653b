/*
 * Turns alarm messages into SMS and email notifications sent through a SOAP web service client.
 * The constructor reads receivers, service URL, message format, a repeat-suppression interval and
 * two lists of daily time windows from the global parameter map. For each message,
 * onReceiveMessage deserializes a JSON data set, drops repeats from the same node IP and channel
 * within the interval, then sends SMS to receivers without '@' inside an SMS window and email to
 * the others inside an email window. ValidTimePeriod parses the window bounds and tests a time of
 * day, including windows that wrap past midnight.
 */
using System;
using System.Collections.Generic;
using vs.com.dalbero.gdsbg.telrerel.dci.post.itf;
using vs.com.dalbero.gdsbg.telrerel.dci.ped.itf;

using vs.com.dalbero.quabenex.telrerel.dci.ped.helper;
using System.Data;
using vs.com.edalbero.hzhg_itsm;
using System.Globalization;

namespace vs.com.dalbero.evdalor.telrerel.dci.post.plugins
{
    public class SHZMessageClientPlugin : IJalraRixPlugin
    {
        List<ValidTimePeriod> m_lsvtpEMail;
        List<ValidTimePeriod> m_lsvtpSMS;
        string[] m_asSMSPhoneNo;
        string m_sSHZMessageServiceURL;
        string m_sMessageFormat;
        /// <summary>
        /// -1 turns suppression off; any other value is the minimum spacing in seconds between
        /// accepted events for one node IP and channel.
        /// </summary>
        int m_TimeIntervalToIgnoreEvents = -1;
        /// <summary>
        /// Last accepted time per "IP_channel" key; entries are only added or updated.
        /// </summary>
        Dictionary<string, DateTime> m_dicsdtEventLastTime = new Dictionary<string, DateTime>();

        public SHZMessageClientPlugin(IJalraRixConfiguration ifpcEach, IDCILog idcil)
        {
            // Receivers are comma-separated; an entry containing '@' is treated as an email
            // address and any other as a phone number. Pieces are not trimmed, so a space after a
            // comma stays in the receiver.
            if (ifpcEach.GlobalParamMap.ContainsKey("ReceiverList"))
            {
                string sReceiverList = ifpcEach.GlobalParamMap["ReceiverList"] as string;
                if (!string.IsNullOrEmpty(sReceiverList))
                    m_asSMSPhoneNo = sReceiverList.Split(',');
            }
            if (ifpcEach.GlobalParamMap.ContainsKey("SHZMessageServiceURL"))
                m_sSHZMessageServiceURL = ifpcEach.GlobalParamMap["SHZMessageServiceURL"] as string;
            if (ifpcEach.GlobalParamMap.ContainsKey("MessageFormat"))
                m_sMessageFormat = ifpcEach.GlobalParamMap["MessageFormat"] as string;
            if (ifpcEach.GlobalParamMap.ContainsKey("TimeIntervalToIgnoreEvents"))
                m_TimeIntervalToIgnoreEvents = int.Parse(ifpcEach.GlobalParamMap["TimeIntervalToIgnoreEvents"] as string);

            // Each comma-separated piece must split on '-' into exactly two bounds, such as
            // "08:00-18:00", or it is skipped; without this parameter the list stays empty and no
            // email is ever sent.
            m_lsvtpEMail = new List<ValidTimePeriod>();
            if (ifpcEach.GlobalParamMap.ContainsKey("ReceiverValidTimePeriod_EMail"))
            {
                string sReceiverValidTimePeriod_EMail = ifpcEach.GlobalParamMap["ReceiverValidTimePeriod_EMail"] as string;
                string[] asReceiverValidTimePeriod_EMail = sReceiverValidTimePeriod_EMail.Split(',');
                foreach (string to in asReceiverValidTimePeriod_EMail)
                {
                    string[] sd = to.Split('-');
                    if (sd.Length != 2) continue;
                    m_lsvtpEMail.Add(new ValidTimePeriod(sd[0], sd[1]));
                }
            }

            // Same format as the email windows; an empty list keeps bSms false, so no SMS is sent.
            m_lsvtpSMS = new List<ValidTimePeriod>();
            if (ifpcEach.GlobalParamMap.ContainsKey("ReceiverValidTimePeriod_SMS"))
            {
                string sReceiverValidTimePeriod_SMS = ifpcEach.GlobalParamMap["ReceiverValidTimePeriod_SMS"] as string;
                string[] asReceiverValidTimePeriod_SMS = sReceiverValidTimePeriod_SMS.Split(',');
                foreach (string to in asReceiverValidTimePeriod_SMS)
                {
                    string[] sd = to.Split('-');
                    if (sd.Length != 2) continue;
                    m_lsvtpSMS.Add(new ValidTimePeriod(sd[0], sd[1]));
                }
            }
        }

        public string SHZMessageServiceURL
        {
            get
            {
                return m_sSHZMessageServiceURL;
            }
            set
            {
                // Only fills an unset URL; once a value is present, later assignments are ignored.
                if (string.IsNullOrEmpty(m_sSHZMessageServiceURL)) m_sSHZMessageServiceURL = value;
            }
        }
        
        public void onReceiveMessage(string sMsg, string sTag, string sFromInfo)
        {
            DateTime dtNow = DateTime.Now;
            Console.WriteLine("SHZMessageClientPlugin.onReceiveMessage(): Tag = {0}, From = {1}\nMessage = {2}", sTag, sFromInfo, sMsg);
            DataSet ds_node_info = JsonHelper.getInstance().Deserialize(sMsg, typeof(DataSet)) as DataSet;
            // An empty data set or empty first table ends here before any time is recorded for
            // suppression; only the first row of the first table is used from here on.
            if (ds_node_info.Tables.Count ==0 || ds_node_info.Tables[0].Rows.Count == 0)
            {
                Console.WriteLine("SHZMessageClientPlugin.onReceiveMessage(): number of records in 'sMsg' is 0 !");
                return;
            }
            if (m_TimeIntervalToIgnoreEvents != -1)
            {
                DataRow oDR = ds_node_info.Tables[0].Rows[0];
                string sThreadKeyToFilter = oDR["NODE_IP"].ToString() + "_" + oDR["NODE_CHANNEL"].ToString();
                if (m_dicsdtEventLastTime.ContainsKey(sThreadKeyToFilter))
                {
                    if (dtNow.Subtract(m_dicsdtEventLastTime[sThreadKeyToFilter]).TotalSeconds < m_TimeIntervalToIgnoreEvents)
                    {
                        Console.WriteLine("SHZMessageClientPlugin.onReceiveMessage(): message is ignored because it's too busy !");
                        return;
                    }
                    m_dicsdtEventLastTime[sThreadKeyToFilter] = dtNow;
                }
                else
                {
                    m_dicsdtEventLastTime.Add(sThreadKeyToFilter, dtNow);
                }
            }
            // Windows are tested once per message against the time this call began, not once per
            // receiver.
            bool bEMail = m_lsvtpEMail.Exists(vtpEach =>
            {
                if (vtpEach.isTimeOfDayBetween(dtNow)) return true;
                return false;
            });
            bool bSms = m_lsvtpSMS.Exists(vtpEach =>
            {
                if (vtpEach.isTimeOfDayBetween(dtNow)) return true;
                return false;
            });

            vs.com.edalbero.hzhg_itsm.sendshortmessage sms = new vs.com.edalbero.hzhg_itsm.sendshortmessage();
            sms.Url = m_sSHZMessageServiceURL;
            if (m_asSMSPhoneNo != null && m_asSMSPhoneNo.Length != 0 && ds_node_info.Tables.Count > 0)
            {
                foreach (string phone_each in m_asSMSPhoneNo)
                {
                    // ALARM_TIME must match yyyyMMdd_HHmmss exactly, or ParseExact throws; the
                    // part after the underscore gives hours, minutes and seconds.
                    DateTime dt_occured_time = DateTime.ParseExact(ds_node_info.Tables[0].Rows[0]["ALARM_TIME"].ToString(), "yyyyMMdd_HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None);
                    // MessageFormat receives four arguments: {0} location name joined to node
                    // name, {1} the alarm time as hours and minutes, {2} node IP and {3} channel.
                    string text = string.Format(m_sMessageFormat, ds_node_info.Tables[0].Rows[0]["NODE_LOCATION_NAME"].ToString()+ds_node_info.Tables[0].Rows[0]["NODE_NAME"].ToString(), dt_occured_time.ToString("HH 時 mm 分"), ds_node_info.Tables[0].Rows[0]["NODE_IP"].ToString(), ds_node_info.Tables[0].Rows[0]["NODE_CHANNEL"].ToString());

                    if (phone_each.IndexOf('@') == -1)
                    {
                        if (bSms)
                        {
                            // The phone number is passed as both mobile and receiver, the alarm
                            // type code as event code and "IP:channel" as source.
                            sms.send(phone_each, text, phone_each, ds_node_info.Tables[0].Rows[0]["ALARM_TYPE_CODE"].ToString(), ds_node_info.Tables[0].Rows[0]["NODE_IP"].ToString()+ ":" + ds_node_info.Tables[0].Rows[0]["NODE_CHANNEL"].ToString());
                            Console.WriteLine("SHZMessageClientPlugin.onReceiveMessage(): SMS is sent: PhoneNo = {0}", phone_each);
                        }
                    }
                    else
                    {
                        if (bEMail)
                        {
                            string[] sReceipts = { phone_each};
                            // Each address gets its own call with a one-element receiver array,
                            // and the subject is the alarm type name and node name.
                            sms.SendMail(sReceipts, ds_node_info.Tables[0].Rows[0]["ALARM_TYPE_NAME"].ToString() +" : "+ ds_node_info.Tables[0].Rows[0]["NODE_NAME"].ToString(), text);
                            Console.WriteLine("SHZMessageClientPlugin.onReceiveMessage(): EMail is sent: Email = {0}", phone_each);
                        }
                    }
                }
            }
        }
    }
    /// <summary>
    /// Holds a daily window as two offsets from midnight; each bound is "H", "H:M" or "H:M:S" with
    /// missing parts zero, so "8" means 08:00:00, and a non-numeric part makes int.Parse throw.
    /// </summary>
    class ValidTimePeriod
    {
        TimeSpan m_tsStartTimeOfDay;
        TimeSpan m_tsEndTimeOfDay;

        public ValidTimePeriod(string sStartTimeOfDay, string sEndTimeOfDay)
        {
            int iH = 0;
            int iM = 0;
            int iS = 0;
            string[] Starr = sStartTimeOfDay.Split(':');
            if (Starr.Length >= 1) iH = int.Parse(Starr[0]);
            if (Starr.Length >= 2) iM = int.Parse(Starr[1]);
            if (Starr.Length >= 3) iS = int.Parse(Starr[2]);
            m_tsStartTimeOfDay = new TimeSpan(iH, iM, iS);

            iH = 0;
            iM = 0;
            iS = 0;
            Starr = sEndTimeOfDay.Split(':');
            if (Starr.Length >= 1) iH = int.Parse(Starr[0]);
            if (Starr.Length >= 2) iM = int.Parse(Starr[1]);
            if (Starr.Length >= 3) iS = int.Parse(Starr[2]);
            m_tsEndTimeOfDay = new TimeSpan(iH, iM, iS);
        }

        /// <summary>
        /// e.g. 20:00:00-22:00:00    ||     22:00:00-20:00:00
        ///                  21:12:34        ->  check == true   //    ->  check == false
        ///      19:54:11 or 22:09:09        ->  check == false  //    ->  check == true 
        /// </summary>
        /// <param name="dtCheck"></param>
        /// <returns></returns>
        public bool isTimeOfDayBetween(DateTime dtCheck)
        {
            // An end earlier than the start means the window wraps past midnight, so either side
            // matches; both bounds are inclusive, and equal bounds match only that exact time of
            // day.
            if (m_tsEndTimeOfDay < m_tsStartTimeOfDay)
            {
                return dtCheck.TimeOfDay <= m_tsEndTimeOfDay || dtCheck.TimeOfDay >= m_tsStartTimeOfDay;
            }
            else
            {
                return dtCheck.TimeOfDay >= m_tsStartTimeOfDay && dtCheck.TimeOfDay <= m_tsEndTimeOfDay;
            }
        }
    }
}
