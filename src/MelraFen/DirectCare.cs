/*
 * Turns one visit-note XML record, already loaded by a VisitNotes object, into a direct-care visit
 * export. parseXml reads the parent charge and each MODALITY child into parallel lists of charge
 * codes and time windows. validate checks the date, quantity, visit and charge codes, and that
 * every child window fits inside the parent visit. export copies the record into the export
 * document. The calls must run in that order, since validate uses the lists and ChargeMaster that
 * parseXml sets, and each step stops or branches on any message left in strMessage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Windows.Forms;
using Common;
using System.Data.SqlClient;
using System.Globalization;  

namespace MelraFen
{
    class DirectCare : HASExportable
    {
        #region public
        public string patientAcct;
        public string patientMRNum;
        public string employeeId;
        public string foreignKey;
        #endregion
        #region private
        private DateTime dateProvided = new DateTime();
        private DateTime visitStartDateTime = new DateTime();
        private DateTime visitEndDateTime = new DateTime();
        private DateTime serviceEndDate = new DateTime();
        private DateTime serviceStartDate = new DateTime();
        private DateTime dt = new DateTime();
        private List<string> chargeCodes = new List<string>();
        private List<string> invalidChargeCodes = new List<string>();
        /// <summary>
        /// Parallel to chargeCodes by index. Each value is start|end|year, with both times as
        /// MM/dd/yyyy HH:mm. A year of 1 marks an end time that failed to parse, and validate skips
        /// the range check for that entry.
        /// </summary>
        private List<KeyValuePair<string, string>> start_end_Times = new List<KeyValuePair<string, string>>();
        private HASVisit hasVisit;
        private VisitNotes visitNotes;  
        private ChargeMaster chargeMaster;
        private HasPatient hasPatient;
        #endregion
        /// <summary>
        /// Shares the VisitNotes system and its already-loaded document, so parsing needs no XML
        /// string.
        /// </summary>
        public DirectCare(VisitNotes vn)
        {
            visitNotes = vn;
            zenvoriaSystem = vn.zenvoriaSystem;
            doc = visitNotes.doc;
        }
        public override void parseXml(string xml, ZENVORIASystem zenvoriaSys) { }
        public void parseXml()
        {
            chargeCodes.Clear();
            start_end_Times.Clear(); 
            invalidChargeCodes.Clear();
            hasPatient = new HasPatient(zenvoriaSystem);
            chargeMaster = new ChargeMaster(zenvoriaSystem);
            patientAcct = getTextForTag(doc, "PATIENT_ACCOUNT_NUM");
            patientMRNum = getTextForTag(doc, "PATIENT_MR_NUM_ADMIT");
            employeeId = getTextForTag(doc, "EMPLOYEE_ID");
            foreignKey  = getTextForTag(doc, "HHSOS_ID");
            dateProvided = DateTimeEx.stringToDate(DateTime.Now, getTextForTag(doc, "DATE_OF_SERVICE"));
            chargeCodes.Add(getTextForTag(doc, "CHARGE_CODE"));
            // A missing or non-HHmm TIME_OF_SERVICE sets the message and ends parsing before any
            // modality is read, and validate then returns at once.
            if(!DateTime.TryParseExact(getTextForTag(doc, "TIME_OF_SERVICE"), "HHmm", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
            {
                strMessage = String.Format("charge code: {0} has an invalid or missing start time value: {1} ", chargeCodes[0], getTextForTag(doc, "TIME_OF_SERVICE"));
                return;
            }
            // NUMBER_OF_UNITS counts minutes: a 0930 start with 45 units gives a 09:30 to 10:15
            // visit on the service date.
            visitStartDateTime = dateProvided.Add(dt.TimeOfDay);
            visitEndDateTime = visitStartDateTime.AddMinutes(getIntForTag(doc, "NUMBER_OF_UNITS"));
            start_end_Times.Add(new KeyValuePair<string, string>(chargeCodes[0], visitStartDateTime.ToString("MM/dd/yyyy HH:mm") + "|" + visitEndDateTime.ToString("MM/dd/yyyy HH:mm") + "|" + dt.Year.ToString()));
            // The three MODALITY_* lists are read by the same index, so index i-1 there matches
            // chargeCodes[i], since slot 0 holds the parent charge. Every modality needs all three
            // elements.
            for (int i = 1; i < doc.GetElementsByTagName("MODALITY").Count+1; i++)
            {
                chargeCodes.Add(doc.GetElementsByTagName("MODALITY_CODE").Item(i-1).InnerText.Trim());
                if(!DateTime.TryParseExact(doc.GetElementsByTagName("MODALITY_START_TIME").Item(i - 1).InnerText.Trim(), "HHmm", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                {
                    dt = new DateTime();
                }
                serviceStartDate = dateProvided.Add(dt.TimeOfDay);
                // A parsed time earlier in the day than the visit start is taken as after
                // midnight: with a 22:00 visit start, a 0100 modality start becomes 01:00 the next
                // day. Unparsed times keep year 1 and are not shifted.
                if (dt.Year != 1 && dt.TimeOfDay < visitStartDateTime.TimeOfDay)
                {
                    serviceStartDate = serviceStartDate.AddDays(1);
                }
                if (!DateTime.TryParseExact(doc.GetElementsByTagName("MODALITY_END_TIME").Item(i - 1).InnerText.Trim(), "HHmm", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                {
                    dt = new DateTime();
                }
                serviceEndDate = dateProvided.Add(dt.TimeOfDay);
                if (dt.Year != 1 && dt.TimeOfDay < visitStartDateTime.TimeOfDay)
                {
                    serviceEndDate = serviceEndDate.AddDays(1);
                }
                // The year field comes from the end-time parse only, so a modality with a bad
                // start time and a good end time is still range-checked.
                start_end_Times.Add(new KeyValuePair<string, string>(chargeCodes[i], serviceStartDate.ToString("MM/dd/yyyy HH:mm") + "|" + serviceEndDate.ToString("MM/dd/yyyy HH:mm") + "|" + dt.Year.ToString()));
            }
        
            strHASCodeName = hasPatient.getName(patientAcct);
        }
        public override void validate()
        { 
            if (!String.IsNullOrEmpty(strMessage)) { return; }
            // The quantity and date checks both run, and a bad date replaces the quantity message.
            // Every later step runs only while no message is set.
            if (getIntForTag(doc, "NUMBER_OF_UNITS") == 0 && !String.IsNullOrEmpty(getTextForTag(doc, "CHARGE_CODE"))) { strMessage = String.Format("Parent charge may not have a qty of 0 "); }
            if (dateProvided == new DateTime()) { strMessage = String.Format("Invalid or missing Date of Service {0}", getTextForTag(doc, "DATE_OF_SERVICE")); }
            if (String.IsNullOrEmpty(strMessage) && chargeCodes.Count == 0) { strMessage = String.Format("All charge codes missing from export "); }
            if (String.IsNullOrEmpty(strMessage))
            {
                hasVisit = new HASVisit(zenvoriaSystem);
                // An empty string back from the visit check lets validation continue; any text
                // becomes the rejection message.
                strMessage = hasVisit.valdate(patientAcct, patientMRNum, employeeId, dateProvided.ToString("MMddyyyy"), chargeCodes[0], foreignKey, "0", "0", "V", String.Empty, true);
            }
            if (String.IsNullOrEmpty(strMessage))
            {
                invalidChargeCodes = chargeMaster.validateChargeList(chargeCodes);
                if (invalidChargeCodes.Count != 0) { strMessage = String.Format("following charge codes are invalid: {0} ", String.Join(", ",invalidChargeCodes)); }
            }
            bool parentCode = true;
            if (String.IsNullOrEmpty(strMessage))
            {
                DateTime serviceStart; DateTime serviceEnd;
                TimeSpan sumTimesTS = new TimeSpan();
                foreach (KeyValuePair<string, string> entry in start_end_Times)
                {
                    string[] s = entry.Value.Split('|');
                    serviceStart = DateTime.ParseExact(s[0], "MM/dd/yyyy HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None);
                    serviceEnd = DateTime.ParseExact(s[1], "MM/dd/yyyy HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None);
                    // Each checked window must lie within the parent visit; the parent entry
                    // equals that window and so passes. The first modality outside it ends
                    // validation with a message naming its code and times.
                    if (s[2] != "1")
                    {
                        if (serviceStart < visitStartDateTime || serviceEnd > visitEndDateTime)
                        {
                            strMessage = String.Format("Modality code: {0} has a start/end time outside of visit start/end: {1}-{2} ", entry.Key, s[0], s[1]);
                            return;
                        }
                    }
                    if (parentCode) parentCode = false; else  sumTimesTS += serviceEnd - serviceStart;
                }
            }
   
        }
        public override bool export()
        {
            bool exportResult = true;
            exportDoc.LoadXml(@"<?xml version=""1.0"" encoding=""utf-8""?><HHSOS><NOTES></NOTES></HHSOS>");
            ((XmlElement)exportDoc.SelectSingleNode(@"/HHSOS/NOTES")).AppendChild(exportDoc.ImportNode(doc.DocumentElement, true));
            // A pending message sends the record through the base export with its first flag set
            // and makes the call return false. Otherwise the message is first replaced by an
            // import summary.
            if (!String.IsNullOrEmpty(strMessage))
            {
                export(true, false, false);
                exportResult = false;
            }
            else
            {
                strMessage = String.Format("DirectCare Visit Imported: patient- {0} visit- {1:MM/dd/yyyy} FK- {2}",
                     patientAcct, dateProvided, foreignKey);
                export(false, false, false);
            }
            return exportResult;
        }

        protected override void logRecord(Utilities log, string path, string msg)
        {
            log.LogVisit(path, msg);
        }
    }
}
