using Common;

namespace MelraFen
{
    internal class LevelOfCare : HASExportable
    {
        private HasPatient hasPatient;
        private Utilities log = new Utilities();
        public string strPatCode;
        public string strPatMR;
        public string strLevelCode;
        public string strEffectiveDate;

        public override void parseXml(string xml, ZENVORIASystem zenvoriaSys)
        {
            zenvoriaSystem = zenvoriaSys;
            hasPatient = new HasPatient(zenvoriaSystem);
            doc.LoadXml(xml);
            strPatCode = getTextForTag(doc, "PATIENT_CODE");
            strPatMR = getTextForTag(doc, "PATIENT_MR_NUM_ADMIT");
            strLevelCode = getTextForTag(doc, "LEVEL_CODE");
            strEffectiveDate = getTextForTag(doc, "EFFECTIVE_DATE");
            strHASCodeName = hasPatient.getName(strPatCode);
        }

        public override void validate()
        {
            Category category = new Category(zenvoriaSystem);
            if (!hasPatient.validAdmitId(strPatCode, strPatMR))
                strMessage = string.Format("No match found for Admit#: {0}", strPatMR);
            else if (!category.verify("Level of Care", strLevelCode) || !category.Is_Active)
                strMessage = string.Format("invalid or inactive Level of Care code: {0}", strLevelCode);
        }

        public override bool export()
        {
            exportDoc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><HHSOS><LEVELOFCARE></LEVELOFCARE></HHSOS>");
            exportDoc.SelectSingleNode("/HHSOS/LEVELOFCARE").AppendChild(exportDoc.ImportNode(doc.DocumentElement, true));
            bool bError = !string.IsNullOrEmpty(strMessage);
            if (!bError)
            {
                strMessage = string.Format("Level of Care {0} effective {1} patient: {2} admit: {3}", strLevelCode, strEffectiveDate, strPatCode, strPatMR);
                ZENVORIASystemLog sysLog = new ZENVORIASystemLog();
                sysLog.sqlConnect = zenvoriaSystem.sqlDbConnection;
                sysLog.BillingModule = ZENVORIASystemLog.ModuleName.Level;
                sysLog.Update(strMessage);
            }
            log.LogLevel(zenvoriaSystem.getSystemValue("sClinicalFolder"), strMessage);
            return export(bError, false, false);
        }
    }
}
