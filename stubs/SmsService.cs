// Stand-in for the SMS and e-mail SOAP service that SHZMessageClientPlugin calls: it answers the
// sendshortmessage proxy's send and SendMail on a loopback port and prints each SMS and e-mail
// (it can't deliver them). Usage: mono Stubs.exe [port]   (default 7900)
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace stubs
{
    public static class SmsService
    {
        public static void Main(string[] args)
        {
            HttpListener hl = new HttpListener();
            hl.Prefixes.Add("http://127.0.0.1:" + (args.Length > 0 ? args[0] : "7900") + "/");
            hl.Start();
            Console.WriteLine("SmsService: listening on {0}", string.Join(" ", hl.Prefixes));
            while (true)
            {
                HttpListenerContext ctx = hl.GetContext();
                string sResult = "OK";
                string sOperation = "Fault";
                try
                {
                    XmlDocument xd = new XmlDocument();
                    xd.Load(ctx.Request.InputStream);
                    XmlElement xeCall = (XmlElement)xd.SelectSingleNode("/*[local-name()='Envelope']/*[local-name()='Body']/*");
                    sOperation = xeCall.LocalName;
                    if (sOperation == "send")
                        Console.WriteLine("SMS to {0}: {1} (event = {2}, source = {3})", field(xeCall, "mobile"), field(xeCall, "content"), field(xeCall, "eventCode"), field(xeCall, "source"));
                    else if (sOperation == "SendMail")
                        foreach (XmlNode xnTo in xeCall.SelectNodes("*[local-name()='receivers']/*"))
                            Console.WriteLine("E-mail to {0}: subject = {1}\n{2}", xnTo.InnerText, field(xeCall, "subject"), field(xeCall, "body"));
                    else
                        throw new InvalidOperationException("unknown operation " + sOperation);
                }
                catch (Exception e)
                {
                    Console.WriteLine("SmsService: bad request: {0}", e.Message);
                    ctx.Response.StatusCode = 500;
                    sResult = e.Message;
                }
                byte[] ab = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
                    + (ctx.Response.StatusCode == 500
                        ? "<soap:Fault><faultcode>soap:Client</faultcode><faultstring>" + System.Security.SecurityElement.Escape(sResult) + "</faultstring></soap:Fault>"
                        : "<" + sOperation + "Response xmlns=\"http://tempuri.org/\"><" + sOperation + "Result>" + sResult + "</" + sOperation + "Result></" + sOperation + "Response>")
                    + "</soap:Body></soap:Envelope>");
                ctx.Response.ContentType = "text/xml; charset=utf-8";
                ctx.Response.OutputStream.Write(ab, 0, ab.Length);
                ctx.Response.Close();
            }
        }

        private static string field(XmlElement xeCall, string sName)
        {
            XmlNode xn = xeCall.SelectSingleNode("*[local-name()='" + sName + "']");
            return xn == null ? null : xn.InnerText;
        }
    }
}
