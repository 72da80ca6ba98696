using Common;

namespace MelraFen
{
    internal class LocationOfCare : HASExportable
    {
        private HasPatient hasPatient;
        private Utilities log = new Utilities();
        public string strPatCode;
        public string strPatMR;
        public string strLocationCode;
        public string strEffectiveDate;

        public override void parseXml(string xml, ZENVORIASystem zenvoriaSys)
        {
            zenvoriaSystem = zenvoriaSys;
            hasPatient = new HasPatient(zenvoriaSystem);
            doc.LoadXml(xml);
            strPatCode = getTextForTag(doc, "PATIENT_CODE");
            strPatMR = getTextForTag(doc, "PATIENT_MR_NUM_ADMIT");
            strLocationCode = getTextForTag(doc, "LOCATION_CODE");
            strEffectiveDate = getTextForTag(doc, "EFFECTIVE_DATE");
            strHASCodeName = hasPatient.getName(strPatCode);
        }

        public override void validate()
        {
            Category category = new Category(zenvoriaSystem);
            if (!hasPatient.validAdmitId(strPatCode, strPatMR))
                strMessage = string.Format("No match found for Admit#: {0}", strPatMR);
            else if (!category.verify("Location of Care", strLocationCode) || !category.Is_Active)
                strMessage = string.Format("invalid or inactive Location of Care code: {0}", strLocationCode);
        }

        public override bool export()
        {
            exportDoc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><HHSOS><LOCATIONOFCARE></LOCATIONOFCARE></HHSOS>");
            exportDoc.SelectSingleNode("/HHSOS/LOCATIONOFCARE").AppendChild(exportDoc.ImportNode(doc.DocumentElement, true));
            bool bError = !string.IsNullOrEmpty(strMessage);
            if (!bError)
            {
                strMessage = string.Format("Location of Care {0} effective {1} patient: {2} admit: {3}", strLocationCode, strEffectiveDate, strPatCode, strPatMR);
                ZENVORIASystemLog sysLog = new ZENVORIASystemLog();
                sysLog.sqlConnect = zenvoriaSystem.sqlDbConnection;
                sysLog.BillingModule = ZENVORIASystemLog.ModuleName.Location;
                sysLog.Update(strMessage);
            }
            log.LogLocation(zenvoriaSystem.getSystemValue("sClinicalFolder"), strMessage);
            return export(bError, false, false);
        }
    }
}
