/*
 * Imports the dual-coded diagnoses of one patient certification period into order notes. parseXml
 * loads the DIAGNOSIS_DATA XML and collects ICD_10 and ICD_9 code and onset-date pairs. validate
 * confirms the admit ID, finds the certification and its patient order, and looks up each code in
 * Adm_Diagnosis to build dxExportList. export formats that list into fixed-width note text and
 * upserts it into Pat_Order_Note. Calls must follow that order, and each step writes failures to
 * strMessage, which later steps check before acting. The shared command and rdr fields carry each
 * query, and the bIsDCWICD10 flag, set by validate, steers which diagnosis rows getDiagnosis
 * reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Text;
using System.Windows.Forms;
using Common;
using System.Data.SqlClient;

namespace MelraFen
{
    class DualCoding : HASExportable
    {
        #region private
        private string strPatientCode;	
        private string strPatientMR;
        private string strUUID;
        private DateTime startDate;
        private DateTime endDate;
        /// <summary>
        /// Keyed by code with dots removed; the value is the onset date read beside that code. A
        /// repeated code keeps the last date read.
        /// </summary>
        private Dictionary<string, DateTime> icd9DxList = new Dictionary<string, DateTime>();
        private Dictionary<string, DateTime> icd10DxList = new Dictionary<string, DateTime>();
        /// <summary>
        /// Maps each validated code to its description followed by one marker character, A for
        /// ICD-10 and 9 for ICD-9, which export uses to choose the note.
        /// </summary>
        private Dictionary<string, string> dxExportList = new Dictionary<string, string>();
        private Utilities log = new Utilities(); 
        /// <summary>
        /// Set by validate before each pass, so getDiagnosis filters to rows with a nonzero
        /// Order_No during the ICD-10 pass and to rows with Order_No 0 during the ICD-9 pass.
        /// </summary>
        private bool bIsDCWICD10;
        private HasPatient hasPatient;
        /// <summary>
        /// patCertId comes from the certificate lookup in validate and patOrderId from
        /// getPatientOrder. UpdateOrderRecord writes its notes under patOrderId.
        /// </summary>
        private int patCertId;
        private int patOrderId;

        #endregion

        /// <summary>
        /// When no row matches, the description stays empty and the expiry keeps the sentinel date,
        /// which validate reads as code not found. With several matching rows the last one read
        /// wins. A matching row with a null Expire_Date yields the default DateTime, so any real
        /// onset date compares as later than the expiry. Errors go to strMessage instead of being
        /// thrown, so callers must check it after each call.
        /// </summary>
        private void getDiagnosis(string dxCode, out string description, out DateTime expireDate, bool isSurgical = false)
        {
            expireDate = DateTime.Parse("1899/12/30");
            description = string.Empty;
            try
            {
                StringBuilder sqlCommand = new StringBuilder();
                sqlCommand.Append("select * from Adm_Diagnosis ");
                sqlCommand.Append("where Diagnosis_Code = @dxCode ");
                if (bIsDCWICD10)
                {
                    sqlCommand.Append("and Order_No <> 0 ");
                }
                else
                {
                    sqlCommand.Append("and Order_No = 0 ");
                }
                if (isSurgical) 
                {
                    sqlCommand.Append("and Is_Surgical = 'Y' ");
                }
                else
                {
                    sqlCommand.Append("and Is_Surgical = 'N' ");
                }
                command = new SqlCommand(sqlCommand.ToString(), zenvoriaSystem.sqlDbConnection);
                command.Parameters.AddWithValue("@dxCode", (object)dxCode ?? DBNull.Value);
                rdr = command.ExecuteReader();
                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        description = (rdr["Description"] as string ?? string.Empty).Trim();
                        expireDate = (rdr["Expire_Date"] as DateTime?).GetValueOrDefault();
                    }
                }
            }
            catch (Exception ex)
            {
                strMessage = string.Format("DxImport -1 Patient Order Note update failed admit {0}: {1}", strPatientMR, ex.Message);
            }
            finally
            {
                Utility.CleanupDataAccess(rdr, command);
            }
        }

        /// <summary>
        /// Reads the order for the certification found by validate. With several rows the last
        /// Pat_Order_ID read is kept, and a null value becomes 0. When there are no rows, it sets a
        /// message naming the admit and period and returns false.
        /// </summary>
        private bool getPatientOrder()
        {
            bool hasRows = false;
            try
            {
                using (command = new SqlCommand("select Pat_Order_ID from Pat_Order where Pat_Cert_ID = @patCertId", zenvoriaSystem.sqlDbConnection))
                {
                    command.Parameters.AddWithValue("@patCertId", patCertId);
                    using (rdr = command.ExecuteReader())
                    {
                        hasRows = rdr.HasRows;
                        while (rdr.Read())
                        {
                            patOrderId = (rdr["Pat_Order_ID"] as int?).GetValueOrDefault();
                        }
                    }
                }
                if (!hasRows)
                {
                    strMessage = string.Format("DxImport - No Patient Order record found: for admit {0} with cert start date {1:MM/dd/yyyy} and end date {2:MM/dd/yyyy} ", strPatientMR, startDate, endDate);
                }
            }
            catch (Exception ex)
            {
                strMessage = string.Format("DxImport -2 Patient Order Note update failed admit {0}: {1}", strPatientMR, ex.Message);
            }
            return hasRows;
        }

        public override void parseXml(string xml, ZENVORIASystem zenvoriaSys)
        {
            zenvoriaSystem = zenvoriaSys;
            doc.LoadXml(xml);

            // Each parse clears both code lists, so the object holds only the latest document's
            // diagnoses.
            icd10DxList.Clear();
            icd9DxList.Clear();
            XMLSOS xmlSOS = new XMLSOS(doc);
            strUUID = xmlSOS.strUUID;
            int iUniqueKey = getIntForTag(doc, "DIAGNOSIS_DATA_GUID");
            strPatientCode = getTextForTag(doc, "PATIENT_CODE");
            string patientMRNumber = getTextForTag(doc, "PATIENT_MR_NUMBER");
            startDate = getDateForTag(doc, "PERIOD_START_DATE", Utility.dateFormat.YYYYMMDD);
            endDate = getDateForTag(doc, "PERIOD_END_DATE", Utility.dateFormat.YYYYMMDD);
            int patChartNbr = getIntForTag(doc, "PATIENT_CHART_NUMBER");
            // Builds the admit ID from the patient code, a hyphen and the chart number padded to
            // two digits: code ABC with chart 7 gives ABC-07.
            strPatientMR = string.Format("{0}-{1:00}", strPatientCode, patChartNbr);

            // All 18 code elements are read from every ICD_10 block, and a missing one throws a
            // NullReferenceException at InnerText. Dots are removed, so A12.3 is stored as A123.
            // Empty codes all land on the empty key, which validate skips, and codes from several
            // blocks merge into one list.
            foreach (XmlNode node in doc.SelectNodes("/DIAGNOSIS_DATA/ICD_10"))
            {
                icd10DxList[node["PRIMARY_DIAGNOSIS_CODE"].InnerText.Replace(".","")] = getDateForTag(node, "PRIMARY_DIAGNOSIS_CODE_DATE", Utility.dateFormat.YYYYMMDD);
                icd10DxList[node["DIAGNOSIS_CODE_2"].InnerText.Replace(".","")] = getDateForTag(node, "DIAGNOSIS_CODE_2_DATE", Utility.dateFormat.YYYYMMDD);
                icd10DxList[node["DIAGNOSIS_CODE_3"].InnerText.Replace(".","")] = getDateForTag(node, "DIAGNOSIS_CODE_3_DATE", Utility.dateFormat.YYYYMMDD);
                icd10DxList[node["DIAGNOSIS_CODE_4"].InnerText.Replace(".","")] = getDateForTag(node, "DIAGNOSIS_CODE_4_DATE", Utility.dateFormat.YYYYMMDD);
                icd10DxList[node["DIAGNOSIS_CODE_5"].InnerText.Replace(".","")] = getDateForTag(node, "DIAGNOSIS_CODE_5_DATE", Utility.dateFormat.YYYYMMDD);
                icd10DxList[node["DIAGNOSIS_CODE_6"].InnerText.Replace(".","")] = getDateForTag(node, "DIAGNOSIS_CODE_6_DATE", Utility.dateFormat.YYYYMMDD);
                icd10DxList[node["DIAGNOSIS_CODE_7"].InnerText.Replace(".","")] = getDateForTag(node, "DIAGNOSIS_CODE_7_DATE", Utility.dateFormat.YYYYMMDD);
                icd10DxList[node["DIAGNOSIS_CODE_8"].InnerText.Replace(".","")] = getDateForTag(node, "DIAGNOSIS_CODE_8_DATE", Utility.dateFormat.YYYYMMDD);
                icd10DxList[node["DIAGNOSIS_CODE_9"].InnerText.Replace(".","")] = getDateForTag(node, "DIAGNOSIS_CODE_9_DATE", Utility.dateFormat.YYYYMMDD);
                icd10DxList[node["DIAGNOSIS_CODE_10"].InnerText.Replace(".", "")] = getDateForTag(node, "DIAGNOSIS_CODE_10_DATE", Utility.dateFormat.YYYYMMDD);
                icd10DxList[node["DIAGNOSIS_CODE_11"].InnerText.Replace(".", "")] = getDateForTag(node, "DIAGNOSIS_CODE_11_DATE", Utility.dateFormat.YYYYMMDD);
                icd10DxList[node["DIAGNOSIS_CODE_12"].InnerText.Replace(".", "")] = getDateForTag(node, "DIAGNOSIS_CODE_12_DATE", Utility.dateFormat.YYYYMMDD);
                icd10DxList[node["DIAGNOSIS_CODE_13"].InnerText.Replace(".", "")] = getDateForTag(node, "DIAGNOSIS_CODE_13_DATE", Utility.dateFormat.YYYYMMDD);
                icd10DxList[node["DIAGNOSIS_CODE_14"].InnerText.Replace(".", "")] = getDateForTag(node, "DIAGNOSIS_CODE_14_DATE", Utility.dateFormat.YYYYMMDD);
                icd10DxList[node["DIAGNOSIS_CODE_15"].InnerText.Replace(".", "")] = getDateForTag(node, "DIAGNOSIS_CODE_15_DATE", Utility.dateFormat.YYYYMMDD);
                icd10DxList[node["DIAGNOSIS_CODE_16"].InnerText.Replace(".", "")] = getDateForTag(node, "DIAGNOSIS_CODE_16_DATE", Utility.dateFormat.YYYYMMDD);
                icd10DxList[node["DIAGNOSIS_CODE_17"].InnerText.Replace(".", "")] = getDateForTag(node, "DIAGNOSIS_CODE_17_DATE", Utility.dateFormat.YYYYMMDD);
                icd10DxList[node["DIAGNOSIS_CODE_18"].InnerText.Replace(".", "")] = getDateForTag(node, "DIAGNOSIS_CODE_18_DATE", Utility.dateFormat.YYYYMMDD);
            }

            // ICD_9 blocks follow the same 18-slot layout but go into their own list.
            foreach (XmlNode node in doc.SelectNodes("/DIAGNOSIS_DATA/ICD_9"))
            {
                icd9DxList[node["PRIMARY_DIAGNOSIS_CODE"].InnerText.Replace(".","")] = getDateForTag(node, "PRIMARY_DIAGNOSIS_CODE_DATE", Utility.dateFormat.YYYYMMDD);
                icd9DxList[node["DIAGNOSIS_CODE_2"].InnerText.Replace(".","")] = getDateForTag(node, "DIAGNOSIS_CODE_2_DATE", Utility.dateFormat.YYYYMMDD);
                icd9DxList[node["DIAGNOSIS_CODE_3"].InnerText.Replace(".","")] = getDateForTag(node, "DIAGNOSIS_CODE_3_DATE", Utility.dateFormat.YYYYMMDD);
                icd9DxList[node["DIAGNOSIS_CODE_4"].InnerText.Replace(".","")] = getDateForTag(node, "DIAGNOSIS_CODE_4_DATE", Utility.dateFormat.YYYYMMDD);
                icd9DxList[node["DIAGNOSIS_CODE_5"].InnerText.Replace(".","")] = getDateForTag(node, "DIAGNOSIS_CODE_5_DATE", Utility.dateFormat.YYYYMMDD);
                icd9DxList[node["DIAGNOSIS_CODE_6"].InnerText.Replace(".","")] = getDateForTag(node, "DIAGNOSIS_CODE_6_DATE", Utility.dateFormat.YYYYMMDD);
                icd9DxList[node["DIAGNOSIS_CODE_7"].InnerText.Replace(".","")] = getDateForTag(node, "DIAGNOSIS_CODE_7_DATE", Utility.dateFormat.YYYYMMDD);
                icd9DxList[node["DIAGNOSIS_CODE_8"].InnerText.Replace(".","")] = getDateForTag(node, "DIAGNOSIS_CODE_8_DATE", Utility.dateFormat.YYYYMMDD);
                icd9DxList[node["DIAGNOSIS_CODE_9"].InnerText.Replace(".","")] = getDateForTag(node, "DIAGNOSIS_CODE_9_DATE", Utility.dateFormat.YYYYMMDD);
                icd9DxList[node["DIAGNOSIS_CODE_10"].InnerText.Replace(".", "")] = getDateForTag(node, "DIAGNOSIS_CODE_10_DATE", Utility.dateFormat.YYYYMMDD);
                icd9DxList[node["DIAGNOSIS_CODE_11"].InnerText.Replace(".", "")] = getDateForTag(node, "DIAGNOSIS_CODE_11_DATE", Utility.dateFormat.YYYYMMDD);
                icd9DxList[node["DIAGNOSIS_CODE_12"].InnerText.Replace(".", "")] = getDateForTag(node, "DIAGNOSIS_CODE_12_DATE", Utility.dateFormat.YYYYMMDD);
                icd9DxList[node["DIAGNOSIS_CODE_13"].InnerText.Replace(".", "")] = getDateForTag(node, "DIAGNOSIS_CODE_13_DATE", Utility.dateFormat.YYYYMMDD);
                icd9DxList[node["DIAGNOSIS_CODE_14"].InnerText.Replace(".", "")] = getDateForTag(node, "DIAGNOSIS_CODE_14_DATE", Utility.dateFormat.YYYYMMDD);
                icd9DxList[node["DIAGNOSIS_CODE_15"].InnerText.Replace(".", "")] = getDateForTag(node, "DIAGNOSIS_CODE_15_DATE", Utility.dateFormat.YYYYMMDD);
                icd9DxList[node["DIAGNOSIS_CODE_16"].InnerText.Replace(".", "")] = getDateForTag(node, "DIAGNOSIS_CODE_16_DATE", Utility.dateFormat.YYYYMMDD);
                icd9DxList[node["DIAGNOSIS_CODE_17"].InnerText.Replace(".", "")] = getDateForTag(node, "DIAGNOSIS_CODE_17_DATE", Utility.dateFormat.YYYYMMDD);
                icd9DxList[node["DIAGNOSIS_CODE_18"].InnerText.Replace(".", "")] = getDateForTag(node, "DIAGNOSIS_CODE_18_DATE", Utility.dateFormat.YYYYMMDD);
            }
        }
        /// <summary>
        /// Stops at the first failure, in this order: admit ID, certificate, patient order, then
        /// each ICD-10 code, then each ICD-9 code.
        /// </summary>
        public override void validate()
        {
            try
            {
                string diagDescription = string.Empty;
                DateTime diagExpireDate;
                hasPatient = new HasPatient(zenvoriaSystem);
                if (!hasPatient.validAdmitId(strPatientCode, strPatientMR))
                {
                    strMessage = string.Format("DxImport - Dual Coding: Invalid Admit ID found: {0} for Patient: {1}", strPatientMR, strPatientCode);
                    return;
                }
                Cert485 cert = new Cert485(zenvoriaSystem);
                // getCertID reports an error as -1, with its own text in lastErrorMsg, and no
                // match as 0. Any other value is taken as the certificate ID.
                patCertId = cert.getCertID(strPatientMR, startDate, endDate);
                if (patCertId == -1)
                {
                    strMessage = cert.lastErrorMsg;
                    return;
                }
                else if (patCertId == 0)
                {
                    strMessage = string.Format("DxImport - Dual Coding: No valid cert found for admit {0} with start date {1:MM/dd/yyyy} and end date {2:MM/dd/yyyy} ", strPatientMR, startDate, endDate);
                    return;
                }
                if (!getPatientOrder()) return;

                dxExportList.Clear();
                // The ICD-10 pass runs with the flag true, so lookups match rows with a nonzero
                // Order_No. The flag is set false before the ICD-9 pass.
                bIsDCWICD10 = true;
                foreach (KeyValuePair<string, DateTime> icd10 in icd10DxList)
                {
                    if (!string.IsNullOrEmpty(icd10.Key))
                    {
                        getDiagnosis(icd10.Key, out diagDescription, out diagExpireDate, false);
                        // A lookup error recorded by getDiagnosis ends validation immediately.
                        if (!string.IsNullOrEmpty(strMessage)) return;
                        // A code is rejected when its onset is later than its expiry or equals the
                        // sentinel date. The expiry keeps the sentinel only when no row was found,
                        // which separates code not found from onset past expiry. For example, an
                        // onset one day after the stored expiry gives the second message.
                        if (icd10.Value > diagExpireDate || icd10.Value == DateTime.Parse("1899/12/30"))
                        {
                            if (diagExpireDate == DateTime.Parse("1899/12/30")) 
                            {
                                strMessage = string.Format("DxImport - Dual Coding: Diagnosis code {0} not found. Patient Dx data not imported: {1} admit: {2} DX not imported", icd10.Key, strPatientCode, strPatientMR);
                            }
                            else
                            {
                                strMessage = string.Format("DxImport - Dual Coding: Diagnosis onset {0:MM/dd/yyyy} is after Diagnosis expiration {1:MM/dd/yyyy} for patient: {2}-{3} DX not imported", icd10.Value, diagExpireDate, strPatientCode, strPatientMR);
                            }
                            return;
                        }
                        // The A marker tells export that this description belongs in the ICD-10
                        // note.
                        dxExportList[icd10.Key] = diagDescription.Trim() + "A";
                    }
                }
                bIsDCWICD10 = false;
                foreach (KeyValuePair<string, DateTime> icd9 in icd9DxList)
                {
                    if (!string.IsNullOrEmpty(icd9.Key))
                    {
                        getDiagnosis(icd9.Key, out diagDescription, out diagExpireDate, false);
                        if (!string.IsNullOrEmpty(strMessage)) return;
                        if (icd9.Value > diagExpireDate || icd9.Value == DateTime.Parse("1899/12/30"))
                        {
                            if (diagExpireDate == DateTime.Parse("1899/12/30"))
                            {
                                strMessage = string.Format("DxImport - Dual Coding: Diagnosis code {0} not found. Patient Dx data not imported: {1} admit: {2} DX not imported", icd9.Key, strPatientCode, strPatientMR);
                            }
                            else
                            {
                                strMessage = string.Format("DxImport - Dual Coding: Diagnosis onset {0:MM/dd/yyyy} is after Diagnosis expiration {1:MM/dd/yyyy} for patient: {2}-{3} DX not imported", icd9.Value, diagExpireDate, strPatientCode, strPatientMR);
                            }
                            return;
                        }
                        // The 9 marker sends this entry to the ICD-9 note.
                        dxExportList[icd9.Key] = diagDescription + "9";
                    }
                }
            }
            catch (Exception ex)
            {
                // Unexpected errors are logged as failures right away, as well as being left in
                // strMessage.
                strMessage = string.Format("DxImport - Dual Coding: 3 Patient Order Note update failed admit {0}: {1}", strPatientMR, ex.Message);
                logMessage(true);
            }
        }
        public override bool export()
        {
            DateTime dateCompare = DateTime.Parse("2015/10/06");
            // Returns false at once when validation left a message, before any note is written or
            // logged.
            if (!string.IsNullOrEmpty(strMessage))
            {
                return false;
            }
            StringBuilder icd10Notes = new StringBuilder();
            StringBuilder icd9Notes = new StringBuilder();
 
            try
            {
                foreach (KeyValuePair<string, string> kvp in dxExportList)
                {
                    // Each line is the code padded to 10 characters, then the description with its
                    // marker stripped, padded or cut to exactly 46 characters, then a newline.
                    // Code A123 with a 60-character description gives 10 plus 46 characters and
                    // the newline.
                    if (kvp.Value.Substring(kvp.Value.Length - 1) == "A")
                    {
                        icd10Notes.Append(String.Format("{0}{1}\n", kvp.Key.PadRight(10), kvp.Value.Substring(0, kvp.Value.Length - 1).PadRight(46).Substring(0, 46)));
                    }
                    else
                    {
                        icd9Notes.Append(String.Format("{0}{1}\n", kvp.Key.PadRight(10), kvp.Value.Substring(0, kvp.Value.Length - 1).PadRight(46).Substring(0, 46)));
                    }
                }
                // Certification periods that start before dateCompare get both notes, ICD-9 in box
                // 11 and ICD-10 in box 13. Later periods get only the ICD-10 note in box 11, and
                // their ICD-9 lines are not written.
                if (startDate < dateCompare)
                {
                    if (!string.IsNullOrEmpty(icd9Notes.ToString()))
                    {
                        UpdateOrderRecord(icd9Notes.ToString(), "11");
                    }
                    if (!string.IsNullOrEmpty(icd10Notes.ToString()))
                    {
                        UpdateOrderRecord(icd10Notes.ToString(), "13");
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(icd10Notes.ToString()))
                    {
                        UpdateOrderRecord(icd10Notes.ToString(), "11");
                    }
                }
             }
            catch (Exception ex)
            {
                // A write failure sets the message and returns false; the finally block still runs
                // and logs that message as an error.
                strMessage = string.Format("DxImport - Dual Coding: 4 Patient Order Note update failed admit {0}: {1}", strPatientMR, ex.Message);
                return false;
            }
            finally
            {
                Utility.CleanupDataAccess(command);
                // Success is logged with a summary naming the admit and period. Any message set
                // while writing is logged as an error instead.
                if (String.IsNullOrEmpty(strMessage))
                {
                    strMessage = string.Format("DxImport - Dual Coding: Updated for admit {0} with start date {1:MM/dd/yyyy} and end date {2:MM/dd/yyyy} ", strPatientMR, startDate, endDate);
                    logMessage(false);
                }
                else
                {
                    logMessage(true);
                }

            }
            return true;
        }
        /// <summary>
        /// Upserts one note per order and box. An existing row for patOrderId and boxNumber gets
        /// new text and a new modified time; otherwise a row is inserted. The modified time is
        /// DateTime.Now passed through DateTimeEx.Truncate with one second's ticks. Errors are not
        /// caught here and reach the catch block in export.
        /// </summary>
        private void UpdateOrderRecord(string noteData, string boxNumber)
        {
            StringBuilder strBuild = new StringBuilder();
            strBuild.Append("IF EXISTS ( SELECT Pat_Order_Note_ID FROM Pat_Order_Note where Pat_Order_ID = @patOrderId and Box_No = @boxNo  ) ");
            strBuild.Append("UPDATE Pat_Order_Note SET Note = @note, Modified_Date = @modifiedDate ");
            strBuild.Append("WHERE Pat_Order_ID = @patOrderId and Box_No = @boxNo ");
            strBuild.Append("ELSE INSERT INTO Pat_Order_Note (Pat_Order_ID, Box_No, Note, Modified_Date) ");
            strBuild.Append("VALUES (@patOrderId, @boxNo, @note, @modifiedDate )");
            command = new SqlCommand(strBuild.ToString(), zenvoriaSystem.sqlDbConnection);
            command.Parameters.AddWithValue("@patOrderId", patOrderId);
            command.Parameters.AddWithValue("@boxNo", (object)boxNumber ?? DBNull.Value);
            command.Parameters.AddWithValue("@note", (object)noteData ?? DBNull.Value);
            command.Parameters.AddWithValue("@modifiedDate", DateTimeEx.Truncate(DateTime.Now, TimeSpan.TicksPerSecond));
            command.ExecuteNonQuery();
            Utility.CleanupDataAccess(command);

        }

        /// <summary>
        /// Reports whether the box 11 note of the current order starts with a code whose
        /// Adm_Diagnosis row has a nonzero Order_No, the same test getDiagnosis uses in the ICD-10
        /// pass. SQL Server's SUBSTRING from position 0 with length 10 returns the first nine
        /// characters, which are trimmed and joined to Diagnosis_Code. With no joined row, the
        /// result stays false.
        /// </summary>
        private bool isOrderDxICD10()
        {
            bool dxIsIcd10 = false;
            try
            {
                StringBuilder sqlCommand = new StringBuilder();
                sqlCommand.Append("select LTRIM(RTRIM(SUBSTRING(po.note,0,10))) as dx1, dx.Order_No ");
                sqlCommand.Append("FROM Pat_Order_Note po ");
                sqlCommand.Append("inner join Adm_Diagnosis dx on dx.Diagnosis_Code = LTRIM(RTRIM(SUBSTRING(po.note,0,10))) ");
                sqlCommand.AppendFormat("where po.Pat_Order_ID = {0} and po.Box_No = '11' ", patOrderId);
                command = new SqlCommand(sqlCommand.ToString(), zenvoriaSystem.sqlDbConnection);
                rdr = command.ExecuteReader();
                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        if ((rdr["Order_No"] as int?).GetValueOrDefault() != 0) {
                            dxIsIcd10 = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                strMessage = string.Format("DxImport - Dual Coding: Patient Order Note read failed admit {0}: {1}", strPatientMR, ex.Message);
            }
            finally
            {
                Utility.CleanupDataAccess(rdr, command);
            }
            return dxIsIcd10;
        }

        /// <summary>
        /// Diagnosis records are written through LogDiagnosis.
        /// </summary>
        protected override void logRecord(Utilities log, string path, string msg)
        {
            log.LogDiagnosis(path, msg);
        }
    }
}
