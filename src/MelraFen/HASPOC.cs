/*
 * Imports a plan of care (485) record. parseXml reads the patient, episode, physician and
 * diagnosis fields, and validate checks them in turn and looks up each diagnosis. If nothing
 * failed, export writes the certification, the order and the order note through Cert485 before
 * recording the outcome. validate creates the Cert485 that export uses, so it has to run first.
 * The first failing check or step leaves its text in strMessage, which export turns into an Error
 * outcome.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Common;

namespace MelraFen
{
    internal class HASPOC : HASExportable
    {
        private HasPatient hasPatient;
        private HasDate hasDate = new HasDate();
        private Cert485 cert485;
        private List<string> dxCodes = new List<string>();
        private Dictionary<string, string> dxNoteList = new Dictionary<string, string>();
        private DateTime startDate, endDate, effectiveDate;
        public string patientAcct;
        public string patientMRNum;
        public string doctorCode;
        public string foreignKey;
        public string episodeStartDate;
        public string episodeEndDate;
        public string orderDate;

        public override void parseXml(string xml, ZENVORIASystem zenvoriaSys)
        {
            zenvoriaSystem = zenvoriaSys;
            hasPatient = new HasPatient(zenvoriaSystem);
            doc.LoadXml(xml);
            // A record with no POC_DATA gives null here, and the getTextForTag calls on poc below
            // then throw. Patient and episode fields come from anywhere in the document; physician
            // code and effective date come only from under POC_DATA.
            XmlNode poc = doc.GetElementsByTagName("POC_DATA")[0];
            patientAcct = getTextForTag(doc, "PATIENT_ACCOUNT_NUM");
            patientMRNum = getTextForTag(doc, "PATIENT_MR_NUM_ADMIT");
            episodeStartDate = getTextForTag(doc, "EPISODE_START_DATE");
            episodeEndDate = getTextForTag(doc, "EPISODE_END_DATE");
            foreignKey = getTextForTag(doc, "HHSOS_ID");
            doctorCode = getTextForTag(poc, "PHYSICIAN_CODE");
            orderDate = getTextForTag(poc, "EFFECTIVE_DATE");
            // dxCodes always ends with 25 slots: the primary first, then codes 2 to 25. Empty
            // slots are kept and dots are removed, so A12.3 becomes A123.
            dxCodes.Clear();
            dxCodes.Add(getTextForTag(poc, "PRIMARY_DIAGNOSIS_CODE").Replace(".", ""));
            for (int i = 2; i <= 25; i++)
            {
                dxCodes.Add(getTextForTag(poc, "DIAGNOSIS_CODE_" + i).Replace(".", ""));
            }
            strHASCodeName = hasPatient.getName(patientAcct);
        }

        public override void validate()
        {
            cert485 = new Cert485(zenvoriaSystem);
            // The checks run in this order; the first failure sets the message and skips the rest.
            if (!hasPatient.validAdmitId(patientAcct, patientMRNum))
                strMessage = "Invalid Patient or Admit Code on 485";
            else if (!validDate(episodeStartDate, out startDate))
                strMessage = string.Format("invalid Episode Start Date: {0}", episodeStartDate);
            else if (!validDate(episodeEndDate, out endDate))
                strMessage = string.Format("invalid Episode End Date: {0}", episodeEndDate);
            else if (!validDate(orderDate, out effectiveDate))
                strMessage = string.Format("invalid 485 Effective Date: {0}", orderDate);
            else if (cert485.rapBilled(patientAcct, patientMRNum, episodeStartDate))
                strMessage = cert485.lastErrorMsg;
            else if (string.IsNullOrEmpty(dxCodes[0]))
                strMessage = "Primary Diagnosis not found. ";
            else
            {
                HasEntity hasEntity = new HasEntity();
                hasEntity.zenvoriaSystem = zenvoriaSystem;
                // A physician code with no Doctor entity id (0) stops the import before any
                // diagnosis lookup.
                if (hasEntity.getEntityId("Doctor", doctorCode) == 0)
                {
                    strMessage = "485 not imported. Doctor code is not found ";
                    return;
                }
                Diagnosis diagnosis = new Diagnosis();
                diagnosis.zenvoriaSystem = zenvoriaSystem;
                dxNoteList.Clear();
                string description;
                DateTime expireDate;
                int dxId;
                foreach (string dxCode in dxCodes)
                {
                    // Empty slots are skipped; the first code the lookup does not know ends
                    // validation, with that code in the message.
                    if (string.IsNullOrEmpty(dxCode)) continue;
                    if (!diagnosis.getDiagnosis(dxCode, out description, out expireDate, out dxId))
                    {
                        strMessage = string.Format("Diagnosis code {0} not found. Admit: {1} 485 not imported", dxCode, patientMRNum);
                        return;
                    }
                    // Each note is the trimmed description with A appended; a code listed twice
                    // keeps one entry.
                    dxNoteList[dxCode] = description.Trim() + "A";
                }
            }
        }

        public override bool export()
        {
            exportDoc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><HHSOS><ASSESSMENTS></ASSESSMENTS></HHSOS>");
            exportDoc.SelectSingleNode("/HHSOS/ASSESSMENTS").AppendChild(exportDoc.ImportNode(doc.DocumentElement, true));
            // The three Cert485 steps run, in order, only when validation passed. && stops at the
            // first step that returns false, leaving the later steps undone, and its lastErrorMsg
            // becomes the message.
            if (string.IsNullOrEmpty(strMessage)
                && !(cert485.certInsert(patientAcct, patientMRNum, startDate, endDate)
                    && cert485.getPatientOrder(patientAcct, patientMRNum, doctorCode, effectiveDate, foreignKey)
                    && cert485.getPatientOrderNote(patientAcct, patientMRNum, effectiveDate, dxNoteList)))
            {
                strMessage = cert485.lastErrorMsg;
            }
            bool bError = !string.IsNullOrEmpty(strMessage);
            // Errors get an Admit# prefix; success lists the certification period and the order
            // date as MM/dd/yyyy.
            strMessage = bError ? string.Format("Admit#: {0}, {1}", patientMRNum, strMessage)
                : string.Format("485 Imported: Admit#: {0} cert {1:MM/dd/yyyy}-{2:MM/dd/yyyy} order {3:MM/dd/yyyy}", patientMRNum, startDate, endDate, effectiveDate);
            return export(bError, false, false);
        }

        private bool validDate(string dateIn, out DateTime date)
        {
            hasDate.dateString = dateIn;
            bool valid = hasDate.isValid;
            // The shared hasDate is overwritten on each call; an invalid string gives a default
            // DateTime.
            date = valid ? hasDate.dateObject : new DateTime();
            return valid;
        }

        protected override void logRecord(Utilities log, string path, string msg)
        {
            log.Log485(path, msg);
        }
    }
}
