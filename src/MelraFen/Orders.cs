/*
 * Parses one order XML record, checks its patient, admission and dates against the agency
 * database, and exports it wrapped in an HHSOS/ORDERS document. parseXml must run first, because
 * it sets zenvoriaSystem, loads doc and builds the HasPatient helper that validate uses. validate
 * records only the first problem in strMessage. export reads that message, together with the
 * result of HasOrders.verify, to choose between the failure and the success path.
 */
using System;
using Common;

namespace MelraFen
{
    public class Orders : HASExportable
    {
        private HasPatient hasPatient;
        /// <summary>
        /// Its zenvoriaSystem is assigned in parseXml.
        /// </summary>
        private HasEntity caregiversEntity = new HasEntity();
        private Utilities log = new Utilities();
        /// <summary>
        /// Shared date checker: dateValidation sets dateString and then reads isValid, so the
        /// checker holds the last value tested.
        /// </summary>
        private HasDate hasDate = new HasDate();

        public string strOrderId;
        public string strDoctorId;
        public string strSentDate;
        public string strReturnDate;
        public string strPatMR;
        public string strEpisode;
        public string strPatCode;
        public string strEmpCode;
        public string strTrackingItem;
        public string strCertEnd;
        public string strCertStart;
        public string strOrderDate;

        /// <summary>
        /// The patient-name lookup uses the patient code read above, so it has to come last.
        /// </summary>
        public override void parseXml(string xml, ZENVORIASystem zenvoriaSys)
        {
            zenvoriaSystem = zenvoriaSys;
            hasPatient = new HasPatient(zenvoriaSystem);
            caregiversEntity.zenvoriaSystem = zenvoriaSystem;
            doc.LoadXml(xml);
            strOrderId = getTextForTag(doc, "ORDER_ID");
            strPatCode = getTextForTag(doc, "PATIENT_CODE");
            strPatMR = getTextForTag(doc, "PATIENT_MR_NUM_ADMIT");
            strDoctorId = getTextForTag(doc, "PHYSICIAN_CODE");
            strTrackingItem = getTextForTag(doc, "TRACKING_ITEM");
            strSentDate = getTextForTag(doc, "SENT_DATE");
            strReturnDate = getTextForTag(doc, "RETURNED_DATE");
            strEpisode = getTextForTag(doc, "EPISODE_NUM");
            strEmpCode = getTextForTag(doc, "CAREGIVER_CODE");
            strCertStart = getTextForTag(doc, "EPISODE_START_DATE");
            strCertEnd = getTextForTag(doc, "EPISODE_END_DATE");
            strOrderDate = getTextForTag(doc, "ORDER_DATE");
            strHASCodeName = hasPatient.getName(strPatCode);
        }

        /// <summary>
        /// Checks run in a fixed order and stop at the first failure: patient code, admission for
        /// that patient, then the sent, returned, episode-start and episode-end dates. Passing
        /// every check leaves strMessage unchanged.
        /// </summary>
        public override void validate()
        {
            if (!hasPatient.ValidPatient(strPatCode))
            {
                strMessage = string.Format("Invalid Patient code found: {0}", strPatCode);
                return;
            }
            if (!hasPatient.validAdmitId(strPatCode, strPatMR))
            {
                strMessage = string.Format("No match found for Admit#: {0}", strPatMR);
                return;
            }
            if (!dateValidation(strSentDate))
            {
                // The MM/dd/yyyy format has no effect on a string argument, so the raw date text
                // appears in the message.
                strMessage = string.Format("Invalid Sent Date found: {0:MM/dd/yyyy} for Admit#: {1}", strSentDate, strPatMR);
                return;
            }
            if (!dateValidation(strReturnDate))
            {
                strMessage = string.Format("Invalid Return Date found: {0:MM/dd/yyyy} for Admit#: {1}", strReturnDate, strPatMR);
                return;
            }
            if (!dateValidation(strCertStart))
            {
                strMessage = string.Format("Invalid Episode Start Date found: {0:MM/dd/yyyy} for Admit#: {1}", strCertStart, strPatMR);
                return;
            }
            if (!dateValidation(strCertEnd))
            {
                strMessage = string.Format("Invalid Episode End Date found: {0:MM/dd/yyyy} for Admit#: {1}", strCertEnd, strPatMR);
                return;
            }
        }

        /// <summary>
        /// Copies the parsed record under HHSOS/ORDERS. A validation message or a failed verify
        /// takes the export(true, false, false) path and returns false; otherwise strMessage is
        /// replaced with the admission number and export(false, false, false) runs.
        /// </summary>
        public override bool export()
        {
            exportDoc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><HHSOS><ORDERS></ORDERS></HHSOS>");
            exportDoc.SelectSingleNode("/HHSOS/ORDERS").AppendChild(exportDoc.ImportNode(doc.DocumentElement, true));
            HasOrders exportOrder = new HasOrders(this);
            if ((!string.IsNullOrEmpty(strMessage)) || (!exportOrder.verify()))
            {
                export(true, false, false);
                return false;
            }
            strMessage = string.Format("admit: {0}", strPatMR);
            export(false, false, false);
            return true;
        }

        private bool dateValidation(string dateIn)
        {
            bool ret = true;
            // Empty text, or the marker REMOVED after trimming, counts as valid without any
            // parsing; any other value is valid only if HasDate accepts it.
            if ((dateIn.Trim() != "REMOVED") && (!string.IsNullOrEmpty(dateIn)))
            {
                hasDate.dateString = dateIn;
                if (!hasDate.isValid)
                {
                    ret = false;
                }
            }
            return ret;
        }

        /// <summary>
        /// Routes this record's log lines to the order log.
        /// </summary>
        protected override void logRecord(Utilities log, string path, string msg)
        {
            log.LogOrders(path, msg);
        }
    }
}
