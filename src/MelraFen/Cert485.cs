/*
 * Maintains cert periods, patient orders and their box-11 order notes in the Pat_Cert_Period,
 * Pat_Order and Pat_Order_Note tables for one admission, and checks whether a cert period has a
 * bill date or clashes with other periods. One path runs certInsert, which checks and creates the
 * period and leaves its ID in patCertId. getPatientOrder then finds or inserts the order for that
 * ID and leaves patOrderId, and getPatientOrderNote writes the note for that order. getPatOrder
 * instead locates an existing order by its Foreign_ID and rewrites its date, doctor and note. All
 * methods share one SQL builder and one pair of command and reader fields, so calls on one
 * instance must run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;

using Common;

namespace MelraFen
{
    class Cert485 : Validation
    {
        /// <summary>
        /// IDs of the current cert period, order and order note, carried from one call to the next:
        /// 0 means not found and -1 means the last lookup threw. getPatientOrder and
        /// getPatientOrderNote read these fields instead of taking the IDs as arguments.
        /// </summary>
        public int patCertId, patOrderId, patOrderNoteId;
        /// <summary>
        /// Trimmed text of the box-11 note found by getPatOrder, or empty when the note column is
        /// null.
        /// </summary>
        public string dxString;
        public DateTime orderDate;

        Utilities util = new Utilities();
        /// <summary>
        /// Message from the latest failure. Successful calls leave it unchanged, so read it only
        /// after a false or negative result.
        /// </summary>
        public string lastErrorMsg { get; private set; }

        /// <summary>
        /// Start-to-end map of the admission's cert periods, cleared and refilled by each
        /// certDateCheck call and still readable after it.
        /// </summary>
        public SortedDictionary<DateTime, DateTime> certDatesList = new SortedDictionary<DateTime, DateTime>();
        /// <summary>
        /// Reused buffer for the fixed-width note text built by getPatOrder and
        /// getPatientOrderNote.
        /// </summary>
        private StringBuilder noteData = new StringBuilder();

        public Cert485(ZENVORIASystem zenvoriaSys)
        {
            // Every command in the class runs on the sqlDbConnection of the system stored here.
            zenvoriaSystem = zenvoriaSys;
        }

        /// <summary>
        /// Returns true when the cert period that starts on startDate for this patient and
        /// admission has an Initial_Bill_Date, and then sets lastErrorMsg to name that date. No row
        /// or a null column leaves initialBillDate at DateTime's default, whose year is 1, so the
        /// result is false.
        /// </summary>
        public bool rapBilled(string patientAcct, string admitID, string startDate)
        {
            bool rapBilled = false;
            DateTime initialBillDate = new DateTime();
            HasDate certData = new HasDate();

            // The start date string goes through HasDate, and its dateObject supplies the year,
            // month and day used in the query.
            certData.dateString = startDate;
            var valid = certData.isValid;

            sql.Clear();
            sql.Append("select pcp.Initial_Bill_Date  ");
            sql.Append("from Pat_Master pm ");
            sql.Append("inner join Pat_Admit pa on pm.Patient_ID = pa.Patient_ID and pa.Med_Rec_No = @admitID ");
            // The start date is written into the SQL text as a zero-padded year-month-day literal,
            // so month 3 and day 7 become 03 and 07.
            sql.AppendFormat("inner join Pat_Cert_Period pcp on pm.Patient_ID = pcp.Patient_ID and pa.Admit_ID = pcp.Admit_ID and pcp.Start_Date = '{0:0000}-{1:00}-{2:00}' ", certData.dateObject.Year, certData.dateObject.Month, certData.dateObject.Day);
            sql.Append("where pm.Patient_Code = @patientAcct ");

            using (command = new SqlCommand(sql.ToString(), zenvoriaSystem.sqlDbConnection))
            {
                // Null keys become empty strings, because a parameter whose value is null is
                // treated as not supplied and the command would fail.
                command.Parameters.AddWithValue("@admitID", admitID ?? string.Empty);
                command.Parameters.AddWithValue("@patientAcct", patientAcct ?? string.Empty);

                using (rdr = command.ExecuteReader())
                {
                    // If several periods match, each row overwrites initialBillDate, so the last
                    // row read decides the result.
                    while (rdr.Read())
                    {
                        initialBillDate = (rdr["Initial_Bill_Date"] as DateTime?) ?? new DateTime();
                    }
                    if (initialBillDate.Year != 1)
                    {
                        rapBilled = true;
                        lastErrorMsg = string.Format("RAP was created with bill date: {0:MM/dd/yyyy}. Updates no longer allowed.", initialBillDate);
                    }
                }
            }
            return rapBilled;
        }
        /// <summary>
        /// Looks up the cert period of the admission with the given Med_Rec_No and exact start and
        /// end dates, and stores the result in patCertId. Returns its Pat_Cert_ID, the last one
        /// read if several match, 0 when none matches, or -1 when the query throws.
        /// </summary>
        public int getCertID(string patMedRec, DateTime startDate, DateTime endDate)
        {
            patCertId = 0;
            try
            {
                sql.Clear();
                sql.Append("select pcp.Pat_Cert_ID ");
                sql.Append("from pat_cert_period pcp ");
                sql.Append("inner join Pat_Admit pa on pa.Admit_ID = pcp.Admit_ID ");
                sql.Append("where pa.Med_Rec_No = @patMedRec and pcp.Start_Date = @startDate and pcp.End_Date = @endDate ");

                using (command = new SqlCommand(sql.ToString(), zenvoriaSystem.sqlDbConnection))
                {
                    command.Parameters.AddWithValue("@patMedRec", patMedRec);
                    command.Parameters.AddWithValue("@startDate", startDate);
                    command.Parameters.AddWithValue("@endDate", endDate);

                    using (rdr = command.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            patCertId = (rdr["Pat_Cert_ID"] as int?) ?? 0;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                lastErrorMsg = string.Format("485 validation failed: " + e.Message);
                // The -1 lets callers tell a failed lookup from a missing row.
                patCertId = -1;
            }
            finally
            {
                Utility.CleanupDataAccess(rdr, command);
            }
            return patCertId;
        }
        /// <summary>
        /// Finds the order whose Foreign_ID equals dxGuid and loads the cert, order and note IDs
        /// and the note text into fields. It then sets the order's date, doctor and document type
        /// and rewrites the note from dxNoteList. Returns true only when an order was found and
        /// every statement ran. It returns false with a message when none matched, or sets
        /// patOrderId to -1 and returns false when anything threw.
        /// </summary>
        public bool getPatOrder(string dxGuid, string strDoctorCode, DateTime effectiveDate, Dictionary<string, string> dxNoteList)
        {
            patOrderId = 0;
            patCertId = 0;
            patOrderId = 0;
            patOrderNoteId = 0;
            try
            {
                sql.Clear();
                sql.Append("select pcp.Pat_Cert_ID, po.Pat_Order_ID, pon.Pat_Order_Note_ID, pon.Note from Pat_Order po ");
                sql.Append("inner join Pat_Order_Note pon on po.Pat_Order_ID = pon.Pat_Order_ID ");
                sql.Append("inner join Pat_Cert_Period pcp on po.Pat_Cert_ID = pcp.Pat_Cert_ID ");
                // The inner joins skip orders that lack a box-11 note or a cert period, so such
                // orders count as not found.
                sql.Append("where pon.Box_No = 11 and po.Foreign_ID = @dxGuid ");
                using (command = new SqlCommand(sql.ToString(), zenvoriaSystem.sqlDbConnection))
                {
                    command.Parameters.AddWithValue("@dxGuid", dxGuid);
                    using (rdr = command.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            patCertId = (rdr["Pat_Cert_ID"] as int?) ?? 0;
                            patOrderId = (rdr["Pat_Order_ID"] as int?) ?? 0;
                            patOrderNoteId = (rdr["Pat_Order_Note_ID"] as int?) ?? 0;
                            dxString = (rdr["Note"] as string ?? string.Empty).Trim();
                        }
                    }
                }

                if (patOrderId != 0)
                {
                    sql.Clear();
                    sql.Append("update Pat_Order set Order_Date = @effectiveDate, Modified_Date = @ModifiedDate, ");
                    // If no Doctor entity has the code, the subquery yields NULL and the order's
                    // doctor is cleared.
                    sql.Append("Ent_Doctor_ID = (select Entity_ID from Adm_Entity where Entity_Type = 'Doctor' and Entity_Code = @doctorCode),  ");
                    sql.Append("Cat_DocType_ID = (select Category_ID from Adm_Category where Category_Type = 'Document Type' and Category_Code = '485') ");
                    sql.Append("where Pat_Order_ID = @patOrderId ");
                    using (command = new SqlCommand(sql.ToString(), zenvoriaSystem.sqlDbConnection))
                    {
                        command.Parameters.AddWithValue("@effectiveDate", effectiveDate);
                        command.Parameters.AddWithValue("@doctorCode", strDoctorCode);
                        command.Parameters.AddWithValue("@patOrderId", patOrderId);
                        command.Parameters.AddWithValue("@ModifiedDate", DateTime.Now.Truncate(TimeSpan.TicksPerSecond));
                        command.ExecuteNonQuery();
                    }

                    // Update Note records
                    noteData.Clear();
                    sql.Clear();
                    foreach (KeyValuePair<string, string> item in dxNoteList)
                    {
                        // Each entry becomes one line: the key padded to 10 characters, then the
                        // value without its last character, padded and cut to exactly 46. For key
                        // A1 and value Fever; the text passed to SafeDBString is Fever plus 41
                        // spaces, after A1 and 8 spaces, and a newline ends the line. An empty
                        // value makes Substring throw, and the catch reports it.
                        noteData.AppendFormat("{0}{1}\n", item.Key.PadRight(10), (Utility.SafeDBString(item.Value.Substring(0, item.Value.Length - 1).PadRight(46).Substring(0, 46))));
                    }

                    // A matched order always came with a note row, so patOrderNoteId is set and
                    // the UPDATE branch normally runs.
                    sql.Append("IF EXISTS ( SELECT Pat_Order_Note_ID FROM Pat_Order_Note where Pat_Order_Note_ID = @patOrderNoteId) ");
                    sql.Append("UPDATE Pat_Order_Note SET Note = @noteData, Modified_Date = @ModifiedDate ");
                    sql.Append("WHERE Pat_Order_Note_ID = @patOrderNoteId ");
                    sql.Append("ELSE INSERT INTO Pat_Order_Note (Pat_Order_ID, Box_No, Note, Modified_Date) ");
                    sql.Append("VALUES (@patOrderId, @boxNo, @noteData, @ModifiedDate )");
                    using (command = new SqlCommand(sql.ToString(), zenvoriaSystem.sqlDbConnection))
                    {
                        command.Parameters.AddWithValue("@patOrderId", patOrderId);
                        command.Parameters.AddWithValue("@patOrderNoteId", patOrderNoteId);
                        command.Parameters.AddWithValue("@noteData", noteData.ToString());
                        command.Parameters.AddWithValue("@boxNo", 11);
                        command.Parameters.AddWithValue("@ModifiedDate", DateTime.Now.Truncate(TimeSpan.TicksPerSecond));
                        command.ExecuteNonQuery();
                    }
                }
                else
                {
                    lastErrorMsg = string.Format("No Patient Order record found for Dx {0}", dxGuid);
                }
            }
            catch (Exception e)
            {
                lastErrorMsg = string.Format("Pat_Order_ID failed: " + e.Message);
                patOrderId = -1;
            }
            return patOrderId > 0;
        }
        /// <summary>
        /// Returns the ID of the order under the given cert period with exactly orderDate and also
        /// stores it in patOrderId. The last row read wins, 0 means none and -1 means an exception.
        /// getPatientOrder uses it to read back the ID of an order it has just inserted.
        /// </summary>
        public int getPatOrderID(int pat_cert_Id, DateTime orderDate)
        {
            patOrderId = 0;
            try
            {
                sql.Clear();
                sql.Append("select Pat_Order_ID from Pat_Order where Pat_Cert_ID = @patCertId and Order_Date = @orderDate");

                using (command = new SqlCommand(sql.ToString(), zenvoriaSystem.sqlDbConnection))
                {
                    command.Parameters.AddWithValue("@patCertId", pat_cert_Id);
                    command.Parameters.AddWithValue("@orderDate", orderDate);

                    using (rdr = command.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            patOrderId = (rdr["Pat_Order_ID"] as int?) ?? 0;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                lastErrorMsg = string.Format("Pat_Order_ID failed: " + e.Message);
                patOrderId = -1;
            }
            return patOrderId;
        }
        /// <summary>
        /// Checks the requested cert range against the admission's existing periods. Blank or
        /// unparsable dates fail before any query. Otherwise every period of the admission is
        /// loaded into certDatesList and handed with the parsed range to
        /// Utility.ValidateStartEndDates, and a false result becomes the overlap message. Database
        /// exceptions are not caught here and reach the caller.
        /// </summary>
        public bool certDateCheck(string patientAcct, string admitID, string startDate, string endDate)
        {
            certDatesList.Clear();

            if (string.IsNullOrEmpty(startDate) || string.IsNullOrEmpty(endDate))
            {
                lastErrorMsg = string.Format("Cert start or end date is blank or missing");
                return false;
            }

            DateTime start, end;
            if (!DateTime.TryParse(startDate, out start))
            {
                lastErrorMsg = string.Format("Cert start date {0} is invalid", startDate);
                return false;
            }
            if (!DateTime.TryParse(endDate, out end))
            {
                lastErrorMsg = string.Format("Cert end date {0} is invalid", endDate);
                return false;
            }

            sql.Clear();
            sql.Append("select pa.Med_Rec_No, pcert.Start_Date, pcert.End_Date ");
            sql.Append("from pat_cert_period pcert ");
            // The patient code and the Med_Rec_No each pick their own row. The WHERE clause then
            // links them and keeps only periods of that patient's admission, ordered by start
            // date.
            sql.AppendFormat("inner join Pat_Master pm on pm.Patient_Code = @patientAcct ");
            sql.AppendFormat("inner join Pat_Admit pa on pa.Med_Rec_No = @admitID ");
            sql.Append("where pm.Patient_Id = pcert.Patient_id and pcert.Admit_ID = pa.Admit_ID order by pcert.Start_Date");
            using (command = new SqlCommand(sql.ToString(), zenvoriaSystem.sqlDbConnection))
            {
                command.Parameters.AddWithValue("@patientAcct", patientAcct);
                command.Parameters.AddWithValue("@admitID", admitID);

                using (rdr = command.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        // Keyed by start date, so two periods with the same start keep only the
                        // last end date read. Null dates map to DateTime's default.
                        certDatesList[(rdr["Start_Date"] as DateTime?) ?? new DateTime()] = (rdr["End_Date"] as DateTime?) ?? new DateTime();
                    }
                }
            }

            if (!Utility.ValidateStartEndDates(certDatesList, start, end, out var gap, out var prevStart))
            {
                lastErrorMsg = string.Format(lastErrorMsg = "Invalid 485 Cert date range, possible overlapping dates admit {0} Start: {1:MM/dd/yyyy} End: {2:MM/dd/yyyy}", admitID, start.Date, end.Date);
                return false;
            }

            return true;
        }
        /// <summary>
        /// Creates the cert period for the admission unless one with the same dates already exists,
        /// and leaves its ID in patCertId for getPatientOrder. certDateCheck first checks the
        /// range; it receives the dates as short date strings and parses them back.
        /// </summary>
        public bool certInsert(string strPatientCode, string strPatientMR, DateTime startDate, DateTime endDate)
        {
            bool retVal = false;
            patCertId = 0;
            try
            {
                patCertId = getCertID(strPatientMR, startDate, endDate);
                // The check short-circuits. A -1 from getCertID skips the date check and returns
                // false. An existing period, with an ID above 0, returns the check's result
                // without inserting. Only an ID of 0 with a passing check leads to the insert.
                if ((retVal = patCertId != -1 && certDateCheck(strPatientCode, strPatientMR, startDate.ToShortDateString(), endDate.ToShortDateString())) && patCertId == 0)
                {
                    sql.Clear();
                    sql.Append("insert INTO Pat_Cert_Period (Patient_ID, Admit_ID, Start_Date, End_Date, Modified_Date) ");
                    // INSERT ... SELECT adds a row only when the patient code and Med_Rec_No match
                    // a Pat_Master and Pat_Admit pair, and takes Patient_ID and Admit_ID from that
                    // pair.
                    sql.Append("select pa.Patient_ID, pa.Admit_ID, @inCertStartDate as Start_Date, @inCertEndDate as End_Date, @ModifiedDate as Modified_Date ");
                    sql.Append("from Pat_Master pm ");
                    sql.Append("inner join Pat_Admit pa on pm.Patient_ID = pa.Patient_ID ");
                    sql.Append("where pm.Patient_Code = @patCode and pa.Med_Rec_No = @patMedRec ");
                    using (command = new SqlCommand(sql.ToString(), zenvoriaSystem.sqlDbConnection))
                    {
                        command.Parameters.AddWithValue("@inCertStartDate", startDate);
                        command.Parameters.AddWithValue("@inCertEndDate", endDate);
                        command.Parameters.AddWithValue("@patCode", strPatientCode);
                        command.Parameters.AddWithValue("@patMedRec", strPatientMR);
                        command.Parameters.AddWithValue("@ModifiedDate", DateTime.Now.Truncate(TimeSpan.TicksPerSecond));
                        command.ExecuteNonQuery();
                    }
                    retVal = true;
                    // The INSERT returns no key, so the new ID is read back with the same date
                    // lookup. It stays 0 if the SELECT matched no admission.
                    patCertId = getCertID(strPatientMR, startDate, endDate);
                }
            }
            catch (Exception e)
            {
                lastErrorMsg = e.Message;
            }
            return retVal;
        }
        /// <summary>
        /// Finds or creates the order on effectiveDate for the cert period in patCertId, so
        /// certInsert or getCertID must have set that field first. Returns true whenever no
        /// exception occurs, and patOrderId then holds the existing or new ID. On an exception
        /// patOrderId is -1 and the result is false.
        /// </summary>
        public bool getPatientOrder(string strPatientCode, string strPatientMR, string strDoctorCode, DateTime effectiveDate, string dxGuid)
        {
            bool retVal = false;
            orderDate = new DateTime();
            patOrderId = 0;
            try
            {
                using (command = new SqlCommand("select Pat_Order_ID from Pat_Order where Pat_Cert_ID = @patCertId and Order_Date = @orderDate", zenvoriaSystem.sqlDbConnection))
                {
                    command.Parameters.AddWithValue("@patCertId", patCertId);
                    command.Parameters.AddWithValue("@orderDate", effectiveDate);

                    using (rdr = command.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            patOrderId = (rdr["Pat_Order_ID"] as int?) ?? 0;
                        }
                    }
                }
                // Only a missing order leads to the insert. An existing order is kept with none of
                // its fields changed.
                if (patOrderId == 0)
                {
                    sql.Clear();
                    sql.Append("insert INTO Pat_Order  ");
                    // A new order gets the literal flags Y, N and N for printed, signed and held,
                    // and single spaces for the three text fields. Prognosis and VSOC_Date are
                    // NULL, and Foreign_ID is dxGuid, which getPatOrder later matches on.
                    sql.Append("(Patient_ID, Admit_ID, Pat_Cert_ID, Order_Date, Ent_Doctor_ID, Is_Printed, Is_Signed, Is_Held, Function_Limits, Activities_Allowed, Mental_Status, Prognosis, VSOC_Date, Cat_DocType_ID, Modified_Date, Foreign_ID)  ");
                    sql.Append("select pa.Patient_ID, pa.Admit_ID, @patCertId as Pat_Cert_ID, @effectiveDate as Order_Date,  ");
                    // top 1 lets a doctor code shared by several entities still yield one value.
                    // No match stores NULL.
                    sql.Append("(select top 1 Entity_ID from Adm_Entity where Entity_Type = 'Doctor' and Entity_Code = @doctorCode) as Ent_Doctor_ID,  ");
                    sql.Append("'Y', 'N', 'N', ' ', ' ', ' ',NULL, NULL,  ");
                    sql.Append("(select Category_ID from Adm_Category where Category_Type = 'Document Type' and Category_Code = '485') as Cat_DocType_ID, ");
                    sql.Append("@ModifiedDate as Modified_Date, @dxGuid as Foreign_ID  ");
                    sql.Append("from Pat_Master pm inner join Pat_Admit pa on pm.Patient_ID = pa.Patient_ID  ");
                    sql.Append("where pm.Patient_Code = @patientCode and pa.Med_Rec_No = @MedRecNo  ");

                    using (command = new SqlCommand(sql.ToString(), zenvoriaSystem.sqlDbConnection))
                    {
                        command.Parameters.AddWithValue("@patientCode", strPatientCode);
                        command.Parameters.AddWithValue("@MedRecNo", strPatientMR);
                        command.Parameters.AddWithValue("@patCertId", patCertId);
                        command.Parameters.AddWithValue("@effectiveDate", effectiveDate);
                        command.Parameters.AddWithValue("@doctorCode", strDoctorCode);
                        command.Parameters.AddWithValue("@dxGuid", dxGuid);
                        command.Parameters.AddWithValue("@ModifiedDate", DateTime.Now.Truncate(TimeSpan.TicksPerSecond));
                        command.ExecuteNonQuery();
                    }
                    retVal = true;
                    // Read back by cert ID and date because the insert returns no key. This stays
                    // 0 if the SELECT matched no admission.
                    patOrderId = getPatOrderID(patCertId, effectiveDate);
                }
                else
                {
                    retVal = true;
                }
                retVal = true;
            }
            catch (Exception e)
            {
                lastErrorMsg = string.Format("DxImport -2 Patient Order update failed {0}", e.Message);
                patOrderId = -1;
            }
            finally
            {
                Utility.CleanupDataAccess(rdr, command);
            }
            return retVal;
        }
        /// <summary>
        /// Writes the box-11 note for the order in patOrderId, which getPatientOrder sets, updating
        /// the note when it exists and inserting it otherwise. Only dxIdList feeds the text, one
        /// fixed-width line per entry, built the same way as in getPatOrder. Returns false with
        /// lastErrorMsg set on any exception.
        /// </summary>
        public bool getPatientOrderNote(string strPatientCode, string strPatientMR, DateTime effectiveDate, Dictionary<string, string> dxIdList)
        {
            bool retVal = false;
            try
            {
                noteData.Clear();
                sql.Clear();
                foreach (KeyValuePair<string, string> item in dxIdList)
                {
                    noteData.AppendFormat("{0}{1}\n", item.Key.PadRight(10), (Utility.SafeDBString(item.Value.Substring(0, item.Value.Length - 1).PadRight(46).Substring(0, 46))));
                }

                // Unlike getPatOrder, this finds the existing note by order ID and box number
                // rather than by note ID.
                sql.Append("IF EXISTS ( SELECT Pat_Order_Note_ID FROM Pat_Order_Note where Pat_Order_ID = @patOrderId and Box_No = 11  ) ");
                sql.Append("UPDATE Pat_Order_Note SET Note = @noteData, Modified_Date = @ModifiedDate ");
                sql.Append("WHERE Pat_Order_ID = @patOrderId and Box_No = @boxNo ");
                sql.Append("ELSE INSERT INTO Pat_Order_Note (Pat_Order_ID, Box_No, Note, Modified_Date) ");
                sql.Append("VALUES (@patOrderId, @boxNo, @noteData, @ModifiedDate )");

                using (command = new SqlCommand(sql.ToString(), zenvoriaSystem.sqlDbConnection))
                {
                    command.Parameters.AddWithValue("@patOrderId", patOrderId);
                    command.Parameters.AddWithValue("@noteData", noteData.ToString());
                    command.Parameters.AddWithValue("@boxNo", 11);
                    command.Parameters.AddWithValue("@ModifiedDate", DateTime.Now.Truncate(TimeSpan.TicksPerSecond));
                    command.ExecuteNonQuery();
                }
                retVal = true;
            }
            catch (Exception e)
            {
                lastErrorMsg = e.Message;
            }
            finally
            {
                Utility.CleanupDataAccess(command);
            }
            return retVal;
        }
        /// <summary>
        /// Sets the doctor and the printed and signed flags on every order under the cert period
        /// with the given Med_Rec_No and exact dates. Nothing is written and false is returned when
        /// the period is missing (0) or the lookup failed (-1), and getCertID's message is kept.
        /// </summary>
        public bool update485(string strPatientCode, string strPatientMR, DateTime startDate, DateTime endDate, int iDoctorId, string strPrintFlag, string strSignFlag)
        {
            bool retVal = false;
            try
            {
                patCertId = getCertID(strPatientMR, startDate, endDate);
                if (patCertId > 0)
                {
                    sql.Clear();
                    sql.Append("update Pat_Order ");
                    sql.Append("set Ent_Doctor_ID = @docId, Is_Printed = @Is_Printed, Is_Signed = @Is_Signed, Modified_Date = @modDate ");
                    sql.Append("where Pat_Cert_ID = @patCertId");
                    using (command = new SqlCommand(sql.ToString(), zenvoriaSystem.sqlDbConnection))
                    {
                        command.Parameters.AddWithValue("@patCertId", patCertId);
                        command.Parameters.AddWithValue("@docId", iDoctorId);
                        command.Parameters.AddWithValue("@Is_Printed", strPrintFlag);
                        command.Parameters.AddWithValue("@Is_Signed", strSignFlag);
                        command.Parameters.AddWithValue("@modDate", DateTime.Now.Truncate(TimeSpan.TicksPerSecond));
                        command.ExecuteNonQuery();
                    }
                    retVal = true;
                }
            }
            catch (Exception e)
            {
                lastErrorMsg = e.Message;
            }
            return retVal;
        }
    }
}
