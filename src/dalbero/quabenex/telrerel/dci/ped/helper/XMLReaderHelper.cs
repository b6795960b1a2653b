/*
 * Loads one XML file into memory when constructed and answers XPath queries against it. Nodes
 * returned by getXmlNode can be edited in place, and save then writes the whole document back over
 * the same path.
 */
using System;
using System.Xml;

namespace vs.com.dalbero.quabenex.telrerel.dci.ped.helper
{
    /// <summary>
    /// One XML file, read by XPath; save() writes the (possibly edited) document back.
    /// </summary>
    public class XMLReaderHelper
    {
        private String m_sPath;
        private XmlDocument m_xd = new XmlDocument();

        public XMLReaderHelper(String sPath)
        {
            m_sPath = sPath;
            // Load throws if the file is missing or malformed, so a helper never holds an empty
            // document.
            m_xd.Load(sPath);
        }

        public String getSingleAttributeValue(String sXPath, String sAttribute)
        {
            XmlNode xn = m_xd.SelectSingleNode(sXPath);
            return (xn == null || xn.Attributes[sAttribute] == null) ? null : xn.Attributes[sAttribute].Value;
        }

        public int getNumberOfSubTag(String sXPath)
        {
            return m_xd.SelectNodes(sXPath).Count;
        }

        public XmlNode getXmlNode(String sXPath, int index)
        {
            // An index past the last match yields null rather than throwing, which
            // getSingleTagContent relies on.
            return m_xd.SelectNodes(sXPath)[index];
        }

        public String getSingleTagContent(String sXPath, int index, String sSubPath)
        {
            XmlNode xn = getXmlNode(sXPath, index);
            // sSubPath is evaluated relative to the chosen node, not the document root.
            xn = (xn == null) ? null : xn.SelectSingleNode(sSubPath);
            return (xn == null) ? null : xn.InnerText;
        }

        public void save()
        {
            // XmlDocument.Save under Mono puts a line break into an emptied element (a blanked password).
            XmlWriterSettings xws = new XmlWriterSettings();
            xws.Indent = true;
            using (XmlWriter xw = XmlWriter.Create(m_sPath, xws)) m_xd.Save(xw);
        }
    }
}
