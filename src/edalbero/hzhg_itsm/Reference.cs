#pragma warning disable 1591

namespace vs.com.edalbero.hzhg_itsm {
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.2046.0")]
    public delegate void SendMailCompletedEventHandler(object sender, SendMailCompletedEventArgs e);

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.2046.0")]
    public delegate void sendCompletedEventHandler(object sender, sendCompletedEventArgs e);
}

#pragma warning restore 1591
