/*
 * Imports one diagnosis record from XML into patient order data through three calls made in order.
 * parseXml reads the patient, period, physician and up to 25 diagnosis codes into fields. validate
 * resolves the doctor, the admit and each code against the database. export checks the
 * certification period, saves the order notes and writes the export document. If the input carries
 * an ICD_10 element, all three calls hand off to a DualCoding object instead. Errors pass from
 * step to step in strMessage and bErrorFound, and the later steps run their database checks only
 * while bErrorFound is still false.
 */
namespace MelraFen
{
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.Text;
    using System.Xml;
    using Common;

    internal class Diagnosis : HASExportable
    {
        private Utilities log = new Utilities();
        private String strPatientCode;
        private String strPatientMR;
        private String strDoctorCode;
        private String dxGuid;

        /// <summary>
        /// Filled by getPrimaryDiagnosis from the primary insurance and diagnosis row, then read in
        /// that same call to check Medicare PPS clinical groups.
        /// </summary>
        private String Is_PPS, PPS_Type, Clinical_Group;

        /// <summary>
        /// Raw NOA_NOE text, passed unchanged to the billing check in validate.
        /// </summary>
        private string noaNoeFlag;
        private DateTime startDate;
        private DateTime endDate;
        private DateTime admitDate;
        private DateTime effectiveDate;
        private HasPatient hasPatient;
        private HasEntity hasEntity;
        private Int32 patient_ID;
        private Int32 admit_ID;
        /// <summary>
        /// OASIS reason; parseXml sets it to 5 when the tag yields 0.
        /// </summary>
        private Int32 RFA;
        /// <summary>
        /// Set only when the input has an ICD_10 element; when it is set, validate and export
        /// delegate to it.
        /// </summary>
        private DualCoding dualcoding;

        /// <summary>
        /// Maps each diagnosis code, with its dots removed, to its date. The primary is inserted
        /// first, and validate skips any empty keys that come from blank slots.
        /// </summary>
        private Dictionary<string, DateTime> dxList = new Dictionary<string, DateTime>();
        /// <summary>
        /// Diagnosis_ID to date, built by validate from dxList.
        /// </summary>
        private Dictionary<int, DateTime> dxIdList = new Dictionary<int, DateTime>();
        /// <summary>
        /// Maps each code to its description with an A appended; built by validate and passed to
        /// getPatOrder in export.
        /// </summary>
        private Dictionary<string, string> dxNoteList = new Dictionary<string, string>();

        /// <summary>
        /// Created in export; its lastErrorMsg supplies strMessage when a certification check
        /// fails.
        /// </summary>
        private Cert485 certRec;
        //-------------------------------------------------------------------------------
        /// <summary>
        /// Parse the XML and populate class data.
        /// </summary>
        /// <param name="xml"></param>
        /// <param name="zenvoriaSys"></param>
        //-------------------------------------------------------------------------------
        public override void parseXml(String xml, ZENVORIASystem zenvoriaSys)
        {
            // The patient and entity helpers are rebuilt on every parse so that they use the
            // system passed in here.
            this.zenvoriaSystem = zenvoriaSys;
            hasPatient = new HasPatient(this.zenvoriaSystem);
            hasEntity = new HasEntity();
            hasEntity.zenvoriaSystem = this.zenvoriaSystem;

            // High-ASCII characters are stripped before loading, and doc keeps this cleaned
            // record, which export later copies into the export document.
            xml = Common.Utility.StripHighAscii(xml);
            doc.LoadXml(xml);
            // Any ICD_10 element switches the whole record to dual coding: DualCoding parses the
            // same text, this object keeps only its message, and its own fields stay unset.
            if (doc.GetElementsByTagName("ICD_10").Count > 0)
            {
                this.dualcoding = new DualCoding();
                this.dualcoding.parseXml(xml, this.zenvoriaSystem);
                this.strMessage = this.dualcoding.strMessage;
                return;
            }
            noaNoeFlag = getTextForTag(doc, "NOA_NOE");
            Int32 guid = getIntForTag(doc, "DIAGNOSIS_DATA_GUID");
            strPatientCode = getTextForTag(doc, "PATIENT_CODE");

            Int32 medRecNum = getIntForTag(doc, "PATIENT_CHART_NUMBER");
            // The MR key joins the MR number and the chart number padded to two digits. For
            // example, MR 12345 with chart 3 gives 12345-03, while chart 123 stays 123.
            strPatientMR = String.Format("{0}-{1:00}", getTextForTag(doc, "PATIENT_MR_NUMBER"), medRecNum);
            // Period dates are read as YYYYMMDD, but EFFECTIVE_DATE is read as MMDDYYYY.
            startDate = getDateForTag(doc, "PERIOD_START_DATE", Common.Utility.dateFormat.YYYYMMDD, 0);
            endDate = getDateForTag(doc, "PERIOD_END_DATE", Common.Utility.dateFormat.YYYYMMDD, 0);
            effectiveDate = getDateForTag(doc, "EFFECTIVE_DATE", Common.Utility.dateFormat.MMDDYYYY, 0);
            strDoctorCode = getTextForTag(doc, "PHYSICIAN_CODE");
            // The GUID is kept as text; it is passed to the billing check in validate and to
            // getPatOrder in export.
            dxGuid = getTextForTag(doc, "DIAGNOSIS_DATA_GUID");
            RFA = getIntForTag(doc, "OASIS_REASON");
            if (RFA == 0)
            {
                RFA = 5;
            }
            strHASCodeName = hasPatient.getName(strPatientCode);
            XmlAttribute attrib = doc.FirstChild.Attributes["code"];
            // The root element must carry code="ICD10". Otherwise the record is marked in error
            // and no codes are read, so validate skips its checks.
            if (attrib == null || attrib.Value != "ICD10")
            {
                strMessage = string.Format("ICD10 Attributes not found. ");
                bErrorFound = true;
                return;
            }
            // Cleared so that a repeated parse does not keep codes from an earlier record.
            dxList.Clear();
            String diagnosisCode;
            // Codes are keyed with dots removed (for example A12.3 becomes A123). A primary code
            // that is empty after this stops the parse with an error.
            if (!String.IsNullOrEmpty(getTextForTag(doc, "PRIMARY_DIAGNOSIS_CODE").Replace(".", "")))
            {
                dxList[getTextForTag(doc, "PRIMARY_DIAGNOSIS_CODE").Replace(".", "")] = getDateForTag(doc, "PRIMARY_DIAGNOSIS_CODE_DATE", Common.Utility.dateFormat.YYYYMMDD, 0);
            }
            else
            {
                strMessage = string.Format("Primary Diagnosis not found. ");
                bErrorFound = true;
                return;
            }
            // Slots 2 through 25 give up to 24 secondary codes, each with a matching _DATE tag.
            for (Int32 i = 2; i <= 25; i++)
            {
                diagnosisCode = "DIAGNOSIS_CODE_" + i.ToString();
                String diagnosisCodeDate = "DIAGNOSIS_CODE_" + i.ToString() + "_DATE";

                // A secondary code already in the list, including a repeat of the primary, has its
                // code and date nodes blanked in doc, so the exported copy of the record no longer
                // carries the repeat.
                if (dxList.ContainsKey(getTextForTag(doc, diagnosisCode).Replace(".", "")))
                {
                    XmlNode dxNode = doc.SelectSingleNode("/DIAGNOSIS_DATA/" + diagnosisCode);
                    if (dxNode != null)
                    {
                        dxNode.InnerText = "";
                        dxNode = doc.SelectSingleNode("/DIAGNOSIS_DATA/" + diagnosisCodeDate);
                        dxNode.InnerText = "";
                    }
                }
                // Every slot is written, under whatever text the tag yields after any blanking;
                // validate skips the empty keys.
                dxList[getTextForTag(doc, diagnosisCode).Replace(".", "")] = getDateForTag(doc, diagnosisCodeDate, Common.Utility.dateFormat.YYYYMMDD, 0);
            }
        }
        //-------------------------------------------------------------------------------
        /// <summary>
        /// validate any data required before allowing data export
        /// </summary>
        //-------------------------------------------------------------------------------
        public override void validate()
        {
            // Dual-coded records are validated entirely by DualCoding.
            if (this.dualcoding != null)
            {
                this.dualcoding.validate();
                this.strMessage = this.dualcoding.strMessage;
                return;
            }

            try
            {
                // A parse error skips every lookup; strMessage already holds the parse message.
                if (!bErrorFound)
                {
                    // An id of 0 from the Doctor lookup means the physician code is unknown.
                    if (hasEntity.getEntityId("Doctor", strDoctorCode) == 0)
                    {
                        strMessage = "Dx Update failed. Doctor code is not found ";
                        bErrorFound = true;
                        return;
                    }

                    // The billing check applies only to periods starting in 2020 or later.
                    if (startDate.Year >= 2020)
                    {
                        HasOrders hasOrders = new HasOrders(this.zenvoriaSystem);
                        if (!hasOrders.IsBilled(strPatientMR, startDate, effectiveDate, RFA, noaNoeFlag, dxGuid))
                        {
                            strMessage = "Dx Update failed. Patient Order for this Dx has already been billed ";
                            bErrorFound = true;
                            return;
                        }
                    }

                        // On success this fills admit_ID, patient_ID and admitDate from the
                        // patient code and the MR key.
                        if (!hasPatient.validAdmitId(strPatientCode, strPatientMR, out admit_ID, out patient_ID, out admitDate))
                    {
                        strMessage = "Invalid Admit ID found: " + strPatientMR + " ";
                        bErrorFound = true;
                        return;
                    }
                    // Both maps are rebuilt from dxList on every call.
                    dxIdList.Clear();
                    dxNoteList.Clear();
                    String sDiagnosis;
                    DateTime dtExpire;
                    Int32 dxId;
                    bool bPrimary = true;
                    // The first non-empty key enumerated is checked as the primary, because
                    // parseXml adds the primary code first. Any code that fails stops the loop and
                    // leaves the maps partly filled.
                    foreach (KeyValuePair<string, DateTime> dx in dxList)
                    {
                        if (!String.IsNullOrEmpty(dx.Key))
                        {
                            if (bPrimary)
                            {
                                bPrimary = false;
                                // getPrimaryDiagnosis sets strMessage itself when it fails, so no
                                // message is set here.
                                if (getPrimaryDiagnosis(dx.Key, out sDiagnosis, out dtExpire, out dxId))
                                {
                                    // Two codes that resolve to the same Diagnosis_ID share one
                                    // entry, and the later date wins.
                                    dxIdList[dxId] = dx.Value;
                                    dxNoteList[dx.Key] = sDiagnosis + "A";
                                }
                                else
                                {
                                    bErrorFound = true;
                                    return;
                                }
                            }
                            else
                            {
                                if (getDiagnosis(dx.Key, out sDiagnosis, out dtExpire, out dxId))
                                {
                                    dxIdList[dxId] = dx.Value;
                                    dxNoteList[dx.Key] = sDiagnosis + "A";
                                }
                                else
                                {
                                    strMessage = "Diagnosis code " + dx.Key + " not found. Admit: " + strPatientMR + " DX not imported";
                                    bErrorFound = true;
                                    return;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception thrown here becomes a message tagged with the admit key and marks
                // the record in error.
                strMessage = string.Format(" Admit {0}: {1}", strPatientMR, e.Message);
                bErrorFound = true;
            }
        }
        //-------------------------------------------------------------------------------
        /// <summary>
        /// exports new XmlDocument
        /// </summary>
        //-------------------------------------------------------------------------------
        public override bool export()
        {
            // Dual-coded records export through DualCoding; its message is copied and logged only
            // when its export fails.
            if (this.dualcoding != null)
            {
                bool ok = true;
                if (!this.dualcoding.export())
                {
                    ok = false;
                    this.strMessage = this.dualcoding.strMessage;
                    logMessage(true);
                }
                return ok;
            }

            // The certification checks run only when nothing failed earlier.
            if (!bErrorFound)
            {
                certRec = new Cert485(this.zenvoriaSystem);
                // When no cert exists for the period (id 0), certDateCheck runs. If it fails,
                // strMessage is filled but bErrorFound is left unchanged.
                if (certRec.getCertID(strPatientMR, startDate, endDate) == 0)
                {
                    if (!certRec.certDateCheck(strPatientCode, strPatientMR, startDate.ToShortDateString(), endDate.ToShortDateString()))
                    {
                        strMessage = certRec.lastErrorMsg;
                    }
                }
                // Order notes are saved only if no cert message was set. They come from
                // dxNoteList, so validate must have run first.
                if (string.IsNullOrEmpty(strMessage) && !certRec.getPatOrder(dxGuid, strDoctorCode, effectiveDate, dxNoteList))
                {
                    strMessage = certRec.lastErrorMsg;
                }
            }
            // The shared command is cleaned up here because the lookups store their commands in
            // that field.
            Common.Utility.CleanupDataAccess(command);

            // The export document always wraps a copy of the parsed record in HHSOS/DIAGNOSES,
            // whether or not errors occurred.
            exportDoc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><HHSOS><DIAGNOSES></DIAGNOSES></HHSOS>");
            ((XmlElement)exportDoc.SelectSingleNode("/HHSOS/DIAGNOSES")).AppendChild(exportDoc.ImportNode(doc.DocumentElement, true));
            // An empty message means success: a summary replaces it and the first export flag is
            // false; otherwise that flag is true. Cert failures therefore set the flag while the
            // return value still follows bErrorFound alone.
            if (string.IsNullOrEmpty(strMessage))
            {
                strMessage = string.Format("Updated for admit {0} ", strPatientMR, startDate, endDate);
                export(false, false, false);
            }
            else
            {
                export(true, false, false);
            }
            return (!bErrorFound);
        }
        //---------- private member functions -------------
        //-------------------------------------------------------------------------------
        /// <summary>
        /// get the diagnosis dxCode and OrderNo for dxId
        /// </summary>
        /// <param name="dxId"></param>
        /// <param name="dxCode"></param>
        /// <param name="OrderNo"></param>
        /// <returns></returns>
        //-------------------------------------------------------------------------------
        public bool getDiagnosis(int dxId, out string dxCode, out int OrderNo)
        {
            bool success = false;
            dxCode = String.Empty;
            // -1 marks that no row was found; a row with a null Order_No gives 0.
            OrderNo = -1;
            try
            {
                StringBuilder sql = new StringBuilder();
                sql.Append("select Diagnosis_Code, Order_No from Adm_Diagnosis ");
                sql.Append("where Diagnosis_ID = @dxId ");
                SqlConnection sqlConn;
                // The default connection is used when the default database name is ZENVORIA;
                // otherwise the system's own connection is used.
                if (zenvoriaSystem.defaultDBName == "ZENVORIA")
                {
                    sqlConn = zenvoriaSystem.defaultSqlDbConnection;
                }
                else
                {
                    sqlConn = zenvoriaSystem.sqlDbConnection;
                }
                // The command is kept in the shared field so the finally block can clean it up
                // together with the reader.
                using (this.command = new SqlCommand(sql.ToString(), sqlConn))
                {
                    command.Parameters.AddWithValue("@dxId", dxId);
                    using (rdr = command.ExecuteReader())
                    {
                        // If several rows match, the values from the last row read are kept.
                        while (rdr.Read())
                        {
                            dxCode = (rdr["Diagnosis_Code"] as string ?? string.Empty).Trim();
                            OrderNo = rdr["Order_No"] as int? ?? 0;
                        }
                        // HasRows is still readable after the loop, so success is true when any
                        // row matched.
                        success = rdr.HasRows;
                    }
                }
            }
            catch (Exception e)
            {
                // A query failure sets strMessage, logs it and leaves success false.
                strMessage = string.Format("Diagnosis database query failed for admit {0}: {1}", strPatientMR, e.Message);
                logMessage(true);

            }
            finally
            {
                Common.Utility.CleanupDataAccess(rdr, command);
            }
            return success;
        }

        /// <summary>
        /// Looks up an ICD-10 code with the surgical flag set to N, or to Y when isSurgical is
        /// true, and returns its description, expiry and id; the last matching row wins.
        /// </summary>
        public bool getDiagnosis(string dxCode, out string description, out DateTime expireDate, out Int32 dxId,  bool isSurgical = false)
        {
            bool success = false;
            expireDate = DateTime.MinValue;
            description = String.Empty;
            dxId = 0;
            try
            {
                // The shared builder is cleared first because the other queries in this object
                // reuse it.
                sql.Clear();
                sql.Append("select Diagnosis_ID, Description, Expire_Date from Adm_Diagnosis ");
                sql.Append("where Diagnosis_Code = @dxCode ");
                sql.Append("and Icd_Version = 10 ");
                if (isSurgical)
                {
                    sql.Append("and Is_Surgical = 'Y' ");
                }
                else
                {
                    sql.Append("and Is_Surgical = 'N' ");
                }
                SqlConnection sqlConn;
                if (zenvoriaSystem.defaultDBName == "ZENVORIA")
                {
                    sqlConn = zenvoriaSystem.defaultSqlDbConnection;
                }
                else
                {
                    sqlConn = zenvoriaSystem.sqlDbConnection;
                }
                using (this.command = new SqlCommand(sql.ToString(), sqlConn))
                {
                    command.Parameters.AddWithValue("@dxCode", dxCode);
                    using (rdr = command.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            description = (rdr["Description"] as string ?? string.Empty).Trim();
                            // A null expiry becomes DateTime.MinValue, and a null id becomes 0.
                            expireDate = rdr["Expire_Date"] as DateTime? ?? DateTime.MinValue;
                            dxId = rdr["Diagnosis_ID"] as int? ?? 0;
                        }
                        success = rdr.HasRows;
                    }
                }
            }
            catch (Exception e)
            {
                // Failures are logged and reported through strMessage; validate then adds its own
                // not-found message over it.
                strMessage = "Diagnosis database query failed for admit " + strPatientMR + ": " + e.Message;
                logMessage(true);
            }
            return success;
       }
        //-------------------------------------------------------------------------------
        /// <summary>
        /// getPrimaryDiagnosis returns all of the necessary information related
        /// to the primary diagnosis.
        /// </summary>
        /// <param name="dxCode"></param>
        /// <param name="description"></param>
        /// <param name="expireDate"></param>
        /// <returns></returns>
        //-------------------------------------------------------------------------------
        public bool getPrimaryDiagnosis(string dxCode, out string description, out DateTime expireDate, out Int32 dxId,  bool isSurgical = false)
        {
            bool success = false;
            expireDate = DateTime.MinValue;
            description = String.Empty;
            dxId = 0;
            try
            {
                SqlConnection sqlConn;
                if (zenvoriaSystem.defaultDBName == "ZENVORIA")
                {
                    sqlConn = zenvoriaSystem.sqlDbConnection;
                }
                else
                {
                    sqlConn = zenvoriaSystem.sqlDbConnection;
                }
                sql.Clear();
                // The query reads the patient's sequence-1 insurance together with the diagnosis
                // row. A match therefore needs both the patient, found by the code and MR key from
                // parseXml, and the code.
                sql.Append("select im.Is_PPS, im.PPS_Type, ad.Diagnosis_ID, ad.Diagnosis_Code, ad.Description, ad.Clinical_Group, ad.Expire_Date ");
                sql.Append("from Pat_Master pm ");
                sql.Append("inner join Pat_Admit pa on pa.Patient_ID = pm.Patient_ID ");
                sql.Append("inner join Pat_Insurance pi on pi.Patient_ID = pa.Patient_ID and pi.Admit_ID = pa.Admit_ID and pi.Sequence = 1 ");
                sql.Append("inner join Ins_Master im on im.Insurance_ID = pi.Insurance_ID ");
                // With the ZENVORIA default database, the diagnosis table is named with its
                // database prefix.
                if (zenvoriaSystem.defaultDBName == "ZENVORIA")
                {
                    sql.Append("left outer join [zenvoria].dbo.Adm_Diagnosis ad on ad.Diagnosis_Code = @dxCode ");
                }
                else
                {
                    sql.Append("left outer join Adm_Diagnosis ad on ad.Diagnosis_Code = @dxCode ");
                }
                sql.Append("where pm.Patient_Code = @patCode and pa.Med_Rec_No = @medRec ");
                sql.Append("and Icd_Version = 10 ");
                using (this.command = new SqlCommand(sql.ToString(), sqlConn))
                {
                    command.Parameters.AddWithValue("@patCode", strPatientCode);
                    command.Parameters.AddWithValue("@medRec", strPatientMR);
                    command.Parameters.AddWithValue("@dxCode", dxCode);
                    using (rdr = command.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            dxId = rdr["Diagnosis_ID"] as int? ?? 0;
                            description = (rdr["Description"] as string ?? string.Empty).Trim();
                            expireDate = rdr["Expire_Date"] as DateTime? ?? DateTime.MinValue;
                            // These fields keep the last row's values for the PPS check below.
                            Is_PPS = (rdr["Is_PPS"] as string ?? string.Empty).Trim();
                            PPS_Type = (rdr["PPS_Type"] as string ?? string.Empty).Trim();
                            Clinical_Group = (rdr["Clinical_Group"] as string ?? string.Empty).Trim();
                        }
                        success = rdr.HasRows;
                    }
                }
                if (!success)
                {
                    // "Not found" covers both an unknown code and a patient with no sequence-1
                    // insurance, so the message names both.
                    strMessage = "Diagnosis code " + dxCode + " not found or Patient Insurance missing Admit: " + strPatientMR + " DX not imported";
                    return false;
                }
                else if (startDate.Year >= 2020)
                {
                    // For periods from 2020 onward, a Medicare PPS primary insurance requires the
                    // code to have a Clinical_Group; without one the method returns false even
                    // though the row was found.
                    if (Is_PPS == "Y" && PPS_Type == "Medicare" && String.IsNullOrEmpty(Clinical_Group))
                    {
                        strMessage = "Invalid Primary DX Code " + dxCode + " found - No Clinical Group";
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                // On an exception, success stays false and the message is logged.
                strMessage = "Diagnosis database query failed for admit " + strPatientMR + ": " + e.Message;
                logMessage(true);
            }
            return success;
        }

        protected override void logRecord(Utilities log, string path, string msg)
        {
            // Routes this record's log lines to the diagnosis log.
            log.LogDiagnosis(path, msg);
        }
    }
}
