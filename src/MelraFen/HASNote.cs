/*
 * Checks and records one visit note that arrives inside a VisitNotes batch. The constructor shares
 * the batch's XmlDocument and system, the parameterless parseXml reads the visit fields from that
 * document, validate asks HASVisit to check them, and export records the outcome from whatever
 * message validate left. The call order is constructor, parseXml(), validate(), export(); the
 * string overload of parseXml does nothing.
 */
using System;
using System.Xml;
using Common;

namespace MelraFen
{
    internal class HASNote : HASExportable
    {
        public string patientAcct;
        public string patientMRNum;
        public string employeeId;
        public string chargeCode;
        public string foreignKey;
        private DateTime dateProvided = new DateTime();
        private VisitNotes visitNotes;
        private HasPatient hasPatient;

        public HASNote(VisitNotes vn)
        {
            visitNotes = vn;
            zenvoriaSystem = vn.zenvoriaSystem;
            // doc is replaced by the batch's own document, so every tag read in this class sees
            // the XML the batch loaded.
            doc = visitNotes.doc;
        }

        public override void parseXml(string xml, ZENVORIASystem zenvoriaSys) { }

        public void parseXml()
        {
            hasPatient = new HasPatient(zenvoriaSystem);
            patientAcct = getTextForTag(doc, "PATIENT_ACCOUNT_NUM");
            patientMRNum = getTextForTag(doc, "PATIENT_MR_NUM_ADMIT");
            employeeId = getTextForTag(doc, "EMPLOYEE_ID");
            chargeCode = getTextForTag(doc, "CHARGE_CODE");
            foreignKey = getTextForTag(doc, "HHSOS_ID");
            dateProvided = DateTimeEx.stringToDate(DateTime.Now, getTextForTag(doc, "DATE_OF_SERVICE"));
            strHASCodeName = hasPatient.getName(patientAcct);
        }

        public override void validate()
        {
            // A default DateTime from stringToDate counts as a missing or unreadable
            // DATE_OF_SERVICE, and the check stops before HASVisit runs.
            if (dateProvided == new DateTime())
            {
                strMessage = String.Format("Invalid or missing Date of Service {0}", getTextForTag(doc, "DATE_OF_SERVICE"));
                return;
            }
            HASVisit hasVisit = new HASVisit(zenvoriaSystem);
            // valdate returns the error text; an empty or null result leaves strMessage empty,
            // which export reads as success.
            strMessage = hasVisit.valdate(patientAcct, patientMRNum, employeeId, dateProvided.ToString("MMddyyyy"), chargeCode, foreignKey,
                getTextForTag(doc, "NUMBER_OF_UNITS"), getTextForTag(doc, "TIME_OF_SERVICE"), "V", String.Empty);
        }

        public override bool export()
        {
            exportDoc.LoadXml(@"<?xml version=""1.0"" encoding=""utf-8""?><HHSOS><NOTES></NOTES></HHSOS>");
            ((XmlElement)exportDoc.SelectSingleNode(@"/HHSOS/NOTES")).AppendChild(exportDoc.ImportNode(doc.DocumentElement, true));
            if (!String.IsNullOrEmpty(strMessage))
            {
                // Both outcomes keep no XML and set dataFileFlag to false.
                return export(true, false, false);
            }
            strMessage = String.Format("Visit Imported: patient- {0} visit- {1:MM/dd/yyyy} chg- {2} FK- {3}",
                patientAcct, dateProvided, chargeCode, foreignKey);
            return export(false, false, false);
        }

        protected override void logRecord(Utilities log, string path, string msg)
        {
            log.LogVisit(path, msg);
        }
    }
}
