/*
 * Checks and records a patient's location of care. parseXml reads the patient, admit number, care
 * code and effective date, and validate checks the admit and that the code is an active category
 * of categoryType. On success, export writes a system log entry before recording the outcome. The
 * protected fields let LevelOfCare reuse all of this with its own tag, category, container and
 * module. Field initializers run before its constructor body, so its values win, and parseXml
 * reads codeTag only after that.
 */
using Common;

namespace MelraFen
{
    internal class LocationOfCare : HASExportable
    {
        private HasPatient hasPatient;
        protected string codeTag = "LOCATION_CODE";
        protected string categoryType = "Location of Care";
        protected string container = "LOCATIONOFCARE";
        protected string moduleName = ZENVORIASystemLog.ModuleName.Location;
        public string strPatCode;
        public string strPatMR;
        public string strCareCode;
        public string strEffectiveDate;

        public override void parseXml(string xml, ZENVORIASystem zenvoriaSys)
        {
            zenvoriaSystem = zenvoriaSys;
            hasPatient = new HasPatient(zenvoriaSystem);
            doc.LoadXml(xml);
            strPatCode = getTextForTag(doc, "PATIENT_CODE");
            strPatMR = getTextForTag(doc, "PATIENT_MR_NUM_ADMIT");
            strCareCode = getTextForTag(doc, codeTag);
            strEffectiveDate = getTextForTag(doc, "EFFECTIVE_DATE");
            strHASCodeName = hasPatient.getName(strPatCode);
        }

        public override void validate()
        {
            Category category = new Category(zenvoriaSystem);
            // The admit check comes first; a care code counts only when verify finds it and
            // Is_Active is set.
            if (!hasPatient.validAdmitId(strPatCode, strPatMR))
                strMessage = string.Format("No match found for Admit#: {0}", strPatMR);
            else if (!category.verify(categoryType, strCareCode) || !category.Is_Active)
                strMessage = string.Format("invalid or inactive {0} code: {1}", categoryType, strCareCode);
        }

        public override bool export()
        {
            exportDoc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><HHSOS><" + container + "></" + container + "></HHSOS>");
            exportDoc.SelectSingleNode("/HHSOS/" + container).AppendChild(exportDoc.ImportNode(doc.DocumentElement, true));
            bool bError = !string.IsNullOrEmpty(strMessage);
            // Only a valid record reaches the system log, tagged with moduleName; neither outcome
            // keeps the XML.
            if (!bError)
            {
                strMessage = string.Format("{0} {1} effective {2} patient: {3} admit: {4}", categoryType, strCareCode, strEffectiveDate, strPatCode, strPatMR);
                ZENVORIASystemLog sysLog = new ZENVORIASystemLog();
                sysLog.sqlConnect = zenvoriaSystem.sqlDbConnection;
                sysLog.BillingModule = moduleName;
                sysLog.Update(strMessage);
            }
            return export(bError, false, false);
        }

        protected override void logRecord(Utilities log, string path, string msg)
        {
            log.LogLocation(path, msg);
        }
    }
}
