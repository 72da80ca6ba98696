/*
 * Base of every clinical record type: reads the record's tags, and records each record's outcome.
 * export(bool...) leaves one Sys_ExportLog row with the record's XML, its message, Error or
 * Success, its HAS code, HHSOS_ID and uuid, writes the message to its type's SOS log and, with
 * sClinicalXML = Y, keeps the XML in the clinical folder's XML\. export(string) appends a
 * fixed-width line to the record type's data file in the clinical folder, for HAS to import.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using System.Xml;
using Common;

namespace MelraFen
{
    public abstract class HASExportable : Exportable
    {
        public ZENVORIASystem zenvoriaSystem;
        public XmlDocument doc = new XmlDocument();
        public XmlDocument exportDoc = new XmlDocument();
        public string strMessage = string.Empty;
        public string strHASCodeName = string.Empty;
        public bool dataFileFlag;
        public bool bErrorFound;
        protected StringBuilder sql = new StringBuilder();
        protected SqlCommand command;
        protected SqlDataReader rdr;
        private Utilities log = new Utilities();

        public string errorMessage
        {
            get { return strMessage; }
            set { strMessage = value; }
        }

        public string uuid
        {
            get { return doc.DocumentElement == null ? string.Empty : doc.DocumentElement.GetAttribute("uuid"); }
        }

        public bool systemXmlFlag
        {
            get { return zenvoriaSystem.getSystemValue("sClinicalXML") == "Y"; }
        }

        public abstract void parseXml(string xml, ZENVORIASystem zenvoriaSys);
        public abstract void validate();
        public abstract bool export();

        /// <summary>
        /// The trimmed text of the index-th element with this tag under node (a document or an
        /// element), or an empty string when there is none.
        /// </summary>
        public string getTextForTag(XmlNode node, string tag, int index = 0)
        {
            XmlNodeList nod = tagList(node, tag);
            return nod.Count > index ? nod[index].InnerText.Trim() : string.Empty;
        }

        /// <summary>
        /// A missing or empty tag gives 0; text that is not a number throws.
        /// </summary>
        public int getIntForTag(XmlNode node, string tag, int index = 0)
        {
            string text = getTextForTag(node, tag, index);
            return string.IsNullOrEmpty(text) ? 0 : Convert.ToInt32(text);
        }

        /// <summary>
        /// A missing or unreadable date gives DateTime.MinValue.
        /// </summary>
        public DateTime getDateForTag(XmlNode node, string tag, Utility.dateFormat format, int index = 0)
        {
            string text = getTextForTag(node, tag, index);
            return string.IsNullOrEmpty(text) ? DateTime.MinValue : Utility.convertDate(text, (int)format);
        }

        /// <summary>
        /// value cut or padded on the right to exactly width characters.
        /// </summary>
        public string validateLength(string value, int width, char padChar)
        {
            return Utility.padLength(value ?? string.Empty, width, padChar);
        }

        public bool export(bool bError)
        {
            return export(bError, false, dataFileFlag);
        }

        public bool export(bool bError, bool bKeepXml)
        {
            return export(bError, bKeepXml, dataFileFlag);
        }

        /// <summary>
        /// Records the outcome: the Sys_ExportLog row, the SOS log line and, when bKeepXml and
        /// sClinicalXML = Y, the XML in the clinical folder's XML\. bDataFile (dataFileFlag) tells
        /// that the record's data file lines need no outcome of their own.
        /// </summary>
        public bool export(bool bError, bool bKeepXml, bool bDataFile)
        {
            bErrorFound = bError;
            dataFileFlag = bDataFile;
            XmlDocument outcome = exportDoc.DocumentElement != null ? exportDoc : doc;
            Utility.updateExportLog(zenvoriaSystem.sqlDbConnection, outcome, strMessage ?? string.Empty, bError ? "Error" : "Success",
                strHASCodeName ?? string.Empty, getTextForTag(doc, "HHSOS_ID"), uuid);
            if (bKeepXml && systemXmlFlag)
            {
                log.logXML(outcome, zenvoriaSystem.getSystemValue("sClinicalFolder"), uuid);
            }
            logMessage(bError);
            return !bError;
        }

        /// <summary>
        /// Appends one fixed-width line to this record type's data file in the clinical folder, and
        /// records the outcome unless that is done already (dataFileFlag).
        /// </summary>
        public bool export(string line)
        {
            string folder = zenvoriaSystem.getSystemValue("sClinicalFolder");
            log.createDir(folder);
            File.AppendAllText(folder + GetType().Name + ".txt", line + Environment.NewLine);
            return dataFileFlag || export(false, true, true);
        }

        /// <summary>
        /// Fills an entity record's HasEntity (physician, referrer, facility, insurance) with the type
        /// and the tags they all carry; the code comes from codeTag.
        /// </summary>
        private protected void parseEntity(HasEntity entity, string entityType, string codeTag)
        {
            entity.zenvoriaSystem = zenvoriaSystem;
            entity.strEntityType = entityType;
            entity.strAddress1 = getTextForTag(doc, "ADDRESS");
            entity.strAddress2 = getTextForTag(doc, "ADDRESS2");
            entity.strCity = getTextForTag(doc, "CITY");
            entity.strStateCode = getTextForTag(doc, "STATE");
            entity.strZipCode = getTextForTag(doc, "ZIP_CODE");
            entity.strEmailAddr = getTextForTag(doc, "EMAIL");
            entity.strEntityCode = getTextForTag(doc, codeTag);
            entity.Foreign_Id = getIntForTag(doc, "HHSOS_ID");
            entity.strIsActive = getTextForTag(doc, "STATUS");
            entity.phones.Add("B", getTextForTag(doc, "PHONE_NUM"));
            entity.phones.Add("F", getTextForTag(doc, "FAX_NUM"));
        }

        /// <summary>
        /// Inserts or updates an entity record's Adm_Entity row and phones, as HASCaregivers does for
        /// users; the caller records the outcome.
        /// </summary>
        private protected bool exportEntity(HasEntity entity, string container)
        {
            exportDoc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><HHSOS><" + container + "></" + container + "></HHSOS>");
            exportDoc.SelectSingleNode("/HHSOS/" + container).AppendChild(exportDoc.ImportNode(doc.DocumentElement, true));
            entity.strIfacePath = zenvoriaSystem.getSystemValue("sClinicalFolder");
            bool exported = entity.Export();
            strMessage = entity.strMessage;
            return exported;
        }

        public void logMessage()
        {
            logMessage(bErrorFound);
        }

        public void logMessage(bool bError)
        {
            logRecord(log, zenvoriaSystem.getSystemValue("sClinicalFolder"),
                string.Format("{0} {1} {2} {3}: {4}", GetType().Name, bError ? "Error" : "Success", uuid, strHASCodeName, strMessage));
        }

        /// <summary>
        /// Writes a record's outcome line to its type's SOS log; SOSSysLog for a type that names none.
        /// </summary>
        protected virtual void logRecord(Utilities log, string path, string msg)
        {
            log.Add(path, msg);
        }

        private static XmlNodeList tagList(XmlNode node, string tag)
        {
            XmlDocument root = node as XmlDocument;
            return root != null ? root.GetElementsByTagName(tag) : ((XmlElement)node).GetElementsByTagName(tag);
        }
    }
}
