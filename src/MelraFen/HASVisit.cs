/*
 * Checks whether an incoming visit charge may be imported, and answers billing questions about
 * existing charges, by querying charge, admit, charge-master and employee data. valdate runs its
 * checks in a fixed order and returns the first failure as text, or an empty string when all pass.
 * It stores the verified flag that ValidCharge then passes to the charge master, so ValidCharge
 * depends on valdate having set it first. The three SQL queries here share the base class's
 * builder, command and reader and use the system's main connection.
 */
namespace MelraFen
{
    using System;
    using System.Data.SqlClient;

    internal class HASVisit : Validation
    {
        //-------------------------------------------------------------------------------
        /// <summary>
        /// HASVisit constructor
        /// </summary>
        public HASVisit(Common.ZENVORIASystem zenvoriaSys)
        {
            // The patient and entity helpers are built once here and reused by every valdate call.
            this.zenvoriaSystem = zenvoriaSys;
            this.patient = new HasPatient(zenvoriaSys);
            this.entity = new HasEntity();
            this.entity.zenvoriaSystem = this.zenvoriaSystem;
        }

        //-------------------------------------------------------------------------------
        public bool ValidCharge(string chargeCode)
        {
            Common.ChargeMaster cm = new Common.ChargeMaster(this.zenvoriaSystem);
            // bVerified holds the value from the last valdate call, and is false before any call.
            return cm.isChgValid(chargeCode, this.bVerified);
        }
        //-------------------------------------------------------------------------------
        public void getChgStatus(string key, out bool isBilled, out bool isPayrollPosted)
        {
            // Both flags start false and are set only to true, so any matching row flagged Y sets
            // them; null columns count as N.
            isPayrollPosted = false;
            isBilled = false;

            sql.Clear();
            sql.Append("select Is_Payroll_Posted, Is_Billed ");
            sql.Append("from Chg_Detail ");
            sql.Append("where Foreign_Key = @fKey");
            using (command = new SqlCommand(sql.ToString(), this.zenvoriaSystem.sqlDbConnection))
            {
                command.Parameters.AddWithValue("@fKey", key);
                using (rdr = command.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        if ((rdr["Is_Billed"] as string ?? "N") == "Y")
                        {
                            isBilled = true;
                        }
                        if ((rdr["Is_Payroll_Posted"] as string ?? "N") == "Y")
                        {
                            isPayrollPosted = true;
                        }
                    }
                }
            }
        }

        public string valdate(string patientAcct, string admitID, string empId, string dateOfService, string chargeCode, string foreignKey, string numberOfUnits
                        , string timeOfService, string chargeType, string credit_debit, bool bVerifiedVisit = true)
        {
            // The flag is stored first because ValidCharge, called below, reads it.
            this.bVerified = bVerifiedVisit;
            DateTime visitDate;
            Common.Utility.convertDeVeroDate(dateOfService, out visitDate);

            bool bChgBilled;
            bool bChgPayrollPosted;
            // Billing is checked before payroll, so a charge that is both billed and posted is
            // reported as billed.
            this.getChgStatus(foreignKey, out bChgBilled, out bChgPayrollPosted);
            if (bChgBilled)
            {
                return string.Format("Visit already billed Date: {0:MM/dd/yyyy} Chg: {1} Time: {2} Emp: {3}", visitDate, chargeCode, timeOfService, empId);
            }
            else if (bChgPayrollPosted)
            {
                return "Visit already posted to payroll";
            }

            // The visit date is passed to the admit check as MM/dd/yyyy text, and the helper's
            // error message is returned as it is.
            if (!this.patient.VerifyAdmit(patientAcct, admitID, visitDate.ToString("MM/dd/yyyy")))
            {
                return this.patient.ErrorMsg;
            }
            if (!this.ValidCharge(chargeCode))
            {
                return "Invalid or Inactive Charge Code";
            }
            if (!this.entity.ValidEntity("employee", empId))
            {
                return "Invalid Employee Code: " + empId;
            }
            // A termination date on or before the visit rejects the charge, but one that formats
            // as 01/01/0001 (the DateTime default) means no date is set.
            if (this.entity.terminateDate <= visitDate 
                && this.entity.terminateDate.ToString("MM/dd/yyyy") != "01/01/0001"
                )
            {
                return string.Format("Employee termination date {0:MM/dd/yyyy} prior to visit date {1:MM/dd/yyyy}", this.entity.terminateDate, visitDate);
            }
            // The numeric checks apply only to verified charges of type V. For example, a time of
            // 0930 passes and 9:30 fails.
            if (chargeType == "V" && this.bVerified)
            {
                try
                {
                    Convert.ToInt64(timeOfService);
                }
                catch (Exception e)
                {
                    return string.Format("Charge not imported: Time of Service is not numeric: {0}", e.Message);
                }

                try
                {
                    Convert.ToInt64(numberOfUnits);
                }
                catch (Exception e)
                {
                    return string.Format("Charge not imported: # of units is not numeric: {0}", e.Message);
                }
            }
            // An empty string means every check passed.
            return "";
        }

        /// <summary>
        /// Returns true when the admit has any verified charge (status V) provided after the
        /// discharge date.
        /// </summary>
        public bool getVerifiedVisits(Int32 admitID, DateTime dischargeDate)
        {

            bool bFound = false;

            sql.Clear();
            sql.Append("select count(*) found From chg_detail where Admit_ID = @admitId and Sched_Status_SVU = 'V' and Date_Provided > @dischargeDate ");
            using (command = new SqlCommand(sql.ToString(), this.zenvoriaSystem.sqlDbConnection))
            {
                command.Parameters.AddWithValue("@admitId", admitID);
                command.Parameters.AddWithValue("@dischargeDate", dischargeDate);
                using (rdr = command.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        // count(*) returns exactly one row, and any non-zero count sets the
                        // result.
                        if ((rdr["found"] as int? ?? 0) != 0)
                        {
                            bFound = true;
                        }
                    }
                }
            }
            return bFound;
        }

        /// <summary>
        /// Returns true when the patient, found by code, has any billed charge provided between the
        /// two dates, with both ends included.
        /// </summary>
        public bool getChgStatus(string patientId, DateTime startDate, DateTime endDate)
        {
            bool bFound = false;
            sql.Clear();
            sql.Append("select count(*) found from Chg_Detail cd inner join Pat_Master pm on cd.Patient_ID = pm.Patient_ID where pm.Patient_Code = @patientId ");
            sql.Append("and cd.Is_Billed = 'Y' and cd.Date_Provided between @startDate and @endDate ");
            using (command = new SqlCommand(sql.ToString(), this.zenvoriaSystem.sqlDbConnection))
            {
                command.Parameters.AddWithValue("@patientId", patientId);
                // The dates are sent as MM/dd/yyyy text, so any time part is dropped before the
                // comparison.
                command.Parameters.AddWithValue("@startDate", startDate.ToString("MM/dd/yyyy"));
                command.Parameters.AddWithValue("@endDate", endDate.ToString("MM/dd/yyyy"));
                using (rdr = command.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        if ((rdr["found"] as int? ?? 0) != 0)
                        {
                            bFound = true;
                        }
                    }
                }
            }

            return bFound;
        }
        //---------- private and protected members ----------
        private HasEntity entity;
        private HasPatient patient;
        /// <summary>
        /// Set by valdate and read by ValidCharge.
        /// </summary>
        private bool bVerified;
    }
}
