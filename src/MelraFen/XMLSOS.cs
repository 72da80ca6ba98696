/*
 * Reads the SOS ID, the uuid and a numeric version from the document's first node when
 * constructed.
 */
using System;
using System.Xml;


namespace MelraFen
{
    public class XMLSOS
    {
        private XmlDocument myXMLDoc;
        public string strUUID;
        public string strSosId;
        public int iSosVersion;

        public XMLSOS(XmlDocument doc)
        {
            myXMLDoc = doc;
            loadData();
        }

        public void loadData()
        {
            XmlNode root = myXMLDoc.FirstChild;
            try
            {
                // A missing HHSOS_ID element makes the indexer return null, which throws here and
                // selects the 99999 fallback.
                strSosId = root["HHSOS_ID"].InnerText;
            }
            catch (Exception)
            {
                strSosId = "99999";
            }

            // No fallback here: a missing uuid attribute throws out of the constructor.
            strUUID = root.Attributes["uuid"].InnerText;
            // Strips "release" and the dots before parsing, so release1.2.3 gives 123; a result
            // that is not numeric leaves 0.
            Int32.TryParse(root.Attributes["version"].InnerText.Replace("release", "")
                .Replace(".", ""), out iSosVersion);
            
        }
    }
}
