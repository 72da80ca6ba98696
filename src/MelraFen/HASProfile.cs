/*
 * Imports a patient profile. parseXml copies the patient's tags into public fields, and validate
 * hands the whole object to HasPatient, which reads those fields and returns any error text.
 * export creates the patient through NewPatients only when that text is empty. The outcome is
 * recorded as Error with no XML kept, or as Success with the XML kept when sClinicalXML is Y.
 */
using System.Collections.Generic;
using System.Xml;
using Common;

namespace MelraFen
{
    internal class HASProfile : HASExportable
    {
        public string patientAccount;
        public string patientMRNum;
        public string patientSSN;
        public string patientLast;
        public string patientUID;
        public string insurancePlan1;
        public string evvClientStateId;
        public List<string> dxList = new List<string>();
        public string teamName;
        public string dischargeDate;
        public string dischargeReason;
        public string admitDate;
        public string institution;
        public string institutionStartDate1;
        public string institutionStopDate1;
        public string patientState;
        public string County;
        public string patientDateOfDeath;
        public string unit;

        public override void parseXml(string xml, ZENVORIASystem zenvoriaSys)
        {
            zenvoriaSystem = zenvoriaSys;
            doc.LoadXml(xml);
            // Patient code and admit number are stored upper-case, and SSN loses its dashes, so
            // 123-45-6789 becomes 123456789.
            patientAccount = getTextForTag(doc, "PATIENT_CODE").ToUpper();
            patientMRNum = getTextForTag(doc, "PATIENT_MR_NUM").ToUpper();
            patientSSN = getTextForTag(doc, "SSN").Replace("-", "");
            patientLast = getTextForTag(doc, "LAST_NAME");
            patientUID = getTextForTag(doc, "HHSOS_ID");
            insurancePlan1 = getTextForTag(doc, "INSURANCE_CODE");
            evvClientStateId = getTextForTag(doc, "EVV_CLIENT_STATE_ID");
            dxList.Clear();
            // Every DIAGNOSIS_CODE element anywhere in the record is collected in document order,
            // trimmed and without dots; empty ones are kept as empty strings.
            foreach (XmlNode dx in doc.GetElementsByTagName("DIAGNOSIS_CODE"))
            {
                dxList.Add(dx.InnerText.Trim().Replace(".", ""));
            }
            teamName = getTextForTag(doc, "TEAM_NAME");
            dischargeDate = getTextForTag(doc, "DISCHARGE_DATE");
            dischargeReason = getTextForTag(doc, "DISCHARGE_REASON");
            admitDate = getTextForTag(doc, "ADMIT_DATE");
            institution = getTextForTag(doc, "INSTITUTION");
            institutionStartDate1 = getTextForTag(doc, "INSTITUTION_START_DATE");
            institutionStopDate1 = getTextForTag(doc, "INSTITUTION_STOP_DATE");
            patientState = getTextForTag(doc, "STATE");
            County = getTextForTag(doc, "COUNTY");
            patientDateOfDeath = getTextForTag(doc, "DATE_OF_DEATH");
            unit = getTextForTag(doc, "UNIT");
            // The patient code labels this record in the export log and the SOS log.
            strHASCodeName = patientAccount;
        }

        public override void validate()
        {
            // The returned text becomes strMessage; empty or null means the profile is valid.
            strMessage = new HasPatient(zenvoriaSystem).valdate(this);
        }

        public override bool export()
        {
            exportDoc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><HHSOS><PATIENTS></PATIENTS></HHSOS>");
            exportDoc.SelectSingleNode("/HHSOS/PATIENTS").AppendChild(exportDoc.ImportNode(doc.DocumentElement, true));
            // A validation error is recorded without any attempt to create the patient.
            if (!string.IsNullOrEmpty(strMessage))
            {
                export(true);
                return false;
            }
            // A failed create replaces the message with its own and is recorded as an Error.
            if (!new NewPatients(this).create())
            {
                strMessage = string.Format("Patient {0} Admit#: {1} was not created", patientAccount, patientMRNum);
                export(true);
                return false;
            }
            strMessage = string.Format("Patient {0} Admit#: {1} imported", patientAccount, patientMRNum);
            export(false, true);
            return true;
        }

        protected override void logRecord(Utilities log, string path, string msg)
        {
            log.LogPatient(path, msg);
        }
    }
}
