// Stand-in for a protected-configuration provider: Mono has none that reads back what it encrypted.
// It encrypts a configuration section with ProtectedData (which Mono implements) for this user.
using System;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace stubs
{
    public class ProtectedDataConfigurationProvider : ProtectedConfigurationProvider
    {
        public override XmlNode Encrypt(XmlNode node)
        {
            byte[] abCipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(node.OuterXml), null, DataProtectionScope.CurrentUser);
            XmlDocument xd = new XmlDocument();
            xd.LoadXml("<EncryptedData><CipherData><CipherValue>" + Convert.ToBase64String(abCipher) + "</CipherValue></CipherData></EncryptedData>");
            return xd.DocumentElement;
        }

        public override XmlNode Decrypt(XmlNode encryptedNode)
        {
            // Mono hands over the whole document node: the cipher value is looked up below it.
            XmlNode xnCipher = encryptedNode.SelectSingleNode("descendant-or-self::CipherValue");
            byte[] abPlain = ProtectedData.Unprotect(Convert.FromBase64String(xnCipher.InnerText), null, DataProtectionScope.CurrentUser);
            XmlDocument xd = new XmlDocument();
            xd.LoadXml(Encoding.UTF8.GetString(abPlain));
            return xd.DocumentElement;
        }
    }
}
