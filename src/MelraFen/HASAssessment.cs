/*
 * Maps one assessment XML message into a fixed-width export record, or hands it to the "poc_data"
 * exportable when it carries POC_DATA. The caller runs parseXml, then validate, then export, which
 * is the order process485 uses on the delegate. parseXml fills the public fields. validate checks
 * the patient, runs Oasis, pads the fields and builds exportString. export reads strErrMsg and
 * exportString from validate and chooses what to write.
 */
using Common;
using System;

namespace MelraFen
{
    internal class HASAssessment : HASExportable
    {
        /// <summary>
        /// Created in parseXml and used by validate for the admit-id check, so validate cannot run
        /// before parseXml.
        /// </summary>
        private HasPatient hasPatient;
        /// <summary>
        /// Set only by validate, and only once the patient and Oasis checks pass; export writes it
        /// when an assessment record is present.
        /// </summary>
        private string exportString;
        /// <summary>
        /// Error text shared by the three steps: process485 or validate sets it, and export turns
        /// it into the outgoing message.
        /// </summary>
        private string strErrMsg;
        public string patientAcct;
        public string patientMRNum;
        public string episodeNum;
        public string episodeStartDate;
        public string episodeEndDate;
        public string hippsCode;
        public string hippsVersion;
        public string inactivatedFlag;
        public string grouperClaimKey;
        public string submitterID;
        public string employeeID;
        public string validated;
        public string effectiveDate;
        public string RFA;
        public string setType;
        public string setVersion;
        public string foreignID;
        public string assessmentRec;
        public string m0090;
        public string Completed;
        public bool Is485;
        public bool Is485Valid;
        /// <summary>
        /// A message that contains any POC_DATA element is not read as an assessment here; every
        /// assessment field then stays unset and validate returns at once.
        /// </summary>
        public override void parseXml(string xml, Common.ZENVORIASystem zenvoriaSys)
        {
            zenvoriaSystem = zenvoriaSys;
            hasPatient = new HasPatient(zenvoriaSystem);
            doc.LoadXml(xml);
            Is485 = false;
            Is485Valid = false;
            if (doc.GetElementsByTagName("POC_DATA").Count > 0)
            {
                Is485 = true;
                Is485Valid = this.process485(xml);
                return;
            }
            string accountNum = getTextForTag(doc, "PATIENT_ACCOUNT_NUM", 0);
            string mrNumAdmit = getTextForTag(doc, "PATIENT_MR_NUM_ADMIT", 0);
            string episode = getTextForTag(doc, "EPISODE_NUM", 0);
            string episodeStart = getTextForTag(doc, "EPISODE_START_DATE", 0);
            string episodeEnd = getTextForTag(doc, "EPISODE_END_DATE", 0);
            string hipps = getTextForTag(doc, "HIPPS_CODE", 0);
            string hippsVer = getTextForTag(doc, "HIPPS_VERSION", 0);
            string inactivated = getTextForTag(doc, "INACTIVATED_FLAG", 0);
            string claimKey = getTextForTag(doc, "GROUPER_CLAIM_KEY", 0);
            string submitter = getTextForTag(doc, "OASIS_SUBMITTER", 0);
            string owner = getTextForTag(doc, "OWNER", 0);
            string validatedFlag = getTextForTag(doc, "VALIDATED", 0);
            m0090 = getTextForTag(doc, "M0090", 0);
            string effective = getTextForTag(doc, "EFFECTIVE_DATE", 0);
            string rfa = getTextForTag(doc, "RFA", 0);
            string type = getTextForTag(doc, "SET_TYPE", 0);
            string version = getTextForTag(doc, "SET_VERSION", 0);
            string hhsosId = getTextForTag(doc, "HHSOS_ID", 0);
            string record = getTextForTag(doc, "ASSESSMENT_RECORD", 0);
            Completed = getTextForTag(doc, "COMPLETED", 0);
            // Account and admit numbers are upper-cased before they are checked and padded; the
            // other fields keep their case.
            patientAcct = accountNum.ToUpper();
            patientMRNum = mrNumAdmit.ToUpper();
            episodeNum = episode;
            episodeStartDate = episodeStart;
            episodeEndDate = episodeEnd;
            hippsCode = hipps;
            hippsVersion = hippsVer;
            inactivatedFlag = inactivated;
            grouperClaimKey = claimKey;
            submitterID = submitter;
            employeeID = owner;
            validated = validatedFlag;
            effectiveDate = effective;
            RFA = rfa;
            setType = type;
            setVersion = version;
            foreignID = hhsosId;
            assessmentRec = record;
            // Looked up with the raw account text, not the upper-cased copy.
            strHASCodeName = hasPatient.getName(accountNum);
        }
        /// <summary>
        /// For a 485 message the delegate already exported during parseXml, so this only reports
        /// its result and any error text.
        /// </summary>
        public override bool export()
        {
            if (Is485)
            {
                this.strMessage = this.strErrMsg;
                if (!Is485Valid)
                {
                    return false;
                }
                return true;
            }
            // The incoming document is wrapped in an HHSOS/ASSESSMENTS envelope so both the error
            // path and the HIS path export the same shape.
            this.exportDoc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><HHSOS><ASSESSMENTS></ASSESSMENTS></HHSOS>");
            this.exportDoc.SelectSingleNode("/HHSOS/ASSESSMENTS").AppendChild(this.exportDoc.ImportNode(doc.DocumentElement, true));
            // An error left by validate goes out as an error export and stops before exportString
            // is used.
            if (!string.IsNullOrEmpty(strErrMsg))
            {
                this.strMessage = string.Format("Admit#: {0}, {1}", this.patientMRNum.Trim(), this.strErrMsg);
                this.export(true);
                return false;
            }
            // assessmentRec has been padded with spaces by this point, so the trim catches a
            // record that was empty or blank; such a message is reported as processed without
            // writing a record.
            if (string.IsNullOrEmpty(assessmentRec.Trim()))
            {
                this.strMessage = string.Format("Processed HIS No Assessment Admit#: {0}", this.patientMRNum.Trim());
                if (this.systemXmlFlag)
                {
                    this.export(false, true);
                }
                else
                {
                    logMessage();
                }
            }
            else
            {
                this.export(exportString);
            }
            return true;
        }
        /// <summary>
        /// Every early return leaves exportString unset and strErrMsg holding the reason, which
        /// export then reports.
        /// </summary>
        public override void validate()
        {
            if (Is485)
            {
                return;
            }
            if (!hasPatient.validAdmitId(patientAcct.Trim(), patientMRNum.Trim()))
            {
                this.strErrMsg = "Invalid Patient or Admit Code on 485";
                return;
            }
            Oasis oasis = new Oasis(this);
            if (!oasis.verify())
            {
                this.strErrMsg = oasis.lastErrorMsg;
                return;
            }
            // The widths below set each field's slot in the record; changing one also changes the
            // expected total.
            char pRepChar = ' ';
            int exportStringLen = 5136;
            int acctLen = 12;
            int mrNumLen = 12;
            int episodeNumLen = 3;
            int episodeStartLen = 8;
            int episodeEndLen = 8;
            int hippsCodeLen = 5;
            int hippsVersionLen = 5;
            int inactivatedLen = 1;
            int claimKeyLen = 18;
            int submitterLen = 12;
            int employeeLen = 12;
            int validatedLen = 1;
            patientAcct = validateLength(patientAcct, acctLen, pRepChar);
            patientMRNum = validateLength(patientMRNum, mrNumLen, pRepChar);
            episodeNum = validateLength(episodeNum, episodeNumLen, pRepChar);
            episodeStartDate = validateLength(episodeStartDate, episodeStartLen, pRepChar);
            episodeEndDate = validateLength(episodeEndDate, episodeEndLen, pRepChar);
            hippsCode = validateLength(hippsCode, hippsCodeLen, pRepChar);
            hippsVersion = validateLength(hippsVersion, hippsVersionLen, pRepChar);
            inactivatedFlag = validateLength(inactivatedFlag, inactivatedLen, pRepChar);
            grouperClaimKey = validateLength(grouperClaimKey, claimKeyLen, pRepChar);
            submitterID = validateLength(submitterID, submitterLen, pRepChar);
            employeeID = validateLength(employeeID, employeeLen, pRepChar);
            validated = validateLength(validated, validatedLen, pRepChar);
            effectiveDate = validateLength(effectiveDate, 8, pRepChar);
            RFA = validateLength(RFA, 3, pRepChar);
            setType = validateLength(setType, 10, pRepChar);
            setVersion = validateLength(setVersion, 5, pRepChar);
            foreignID = validateLength(foreignID, 12, pRepChar);
            // assessmentRec is padded to its slot even when it is blank, which is why export trims
            // it before testing.
            assessmentRec = validateLength(assessmentRec, 5000, pRepChar);
            // A missing COMPLETED value defaults to "Y".
            if (string.IsNullOrEmpty(Completed))
            {
                Completed = "Y";
            }
            strErrMsg = "";
            // Field order here is the record layout and differs from the order of the padding
            // calls above.
            exportString = patientAcct + patientMRNum + effectiveDate + RFA + episodeNum + episodeStartDate + episodeEndDate + hippsCode + hippsVersion + inactivatedFlag + grouperClaimKey + submitterID + employeeID + validated + setType + setVersion + foreignID + assessmentRec + Completed;
            // The padded widths add up to 5135, so the record reaches 5136 only when each field
            // fills exactly its width and Completed is a single character, for example "Y".
            if (exportString.Length != exportStringLen)
            {
                strErrMsg = "ExportString did not build properly.";
            }
        }
        /// <summary>
        /// Returns whether the delegate's export succeeded and keeps its error text, or the
        /// exception text, in strErrMsg for export to report.
        /// </summary>
        private bool process485(string xml)
        {
            Exportable newExportable = CONFIG.getNewExportable("poc_data");
            try
            {
                newExportable.parseXml(xml, zenvoriaSystem);
                newExportable.validate();
                if (!newExportable.export())
                {
                    strErrMsg = newExportable.errorMessage;
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                strErrMsg = "An error occured while processing a 485" + ex;
                return false;
            }
        }

        /// <summary>
        /// Routes this exporter's log lines to the assessment log.
        /// </summary>
        protected override void logRecord(Utilities log, string path, string msg)
        {
            log.LogAssessment(path, msg);
        }
    }
}
