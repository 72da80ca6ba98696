/*
 * Reads admissions from Pat_Admit joined to Pat_Master by patient code. It loads either one
 * admission chosen by Med_Rec_No into admitRec or all of a patient's admissions into
 * admitDataList, and checks whether a charge date lies within an admission. VisitWithinAdmit calls
 * getAdmitId first and then reads the dates that call left in admitRec.
 */
using Common;

using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

namespace MelraFen
{
    /// <summary>
    /// Holds one admission row. The shown queries fill only the ID, sequence, Med_Rec_No, admit and
    /// discharge dates and foreign ID, plus the patient ID from getAdmitId. Null date columns
    /// become DateTime's default, whose year is 1.
    /// </summary>
    class HasAdmitRec
    {
        public int AdmitId;
        public int PatientId;
        public string MedRecNo = string.Empty;
        public int Sequence;
        public DateTime AdmitDate;
        public DateTime DischargeDate;
        public int DischargeReasonId;
        public int DischargeDispId;
        public int DischargeConditionId;
        public string ReferenceNo = string.Empty;
        public string FaceSheet = string.Empty;
        public string AdmitLabel = string.Empty;
        public string AdmitSource = string.Empty;
        public int ReferralId;
        public DateTime ReferralDate;
        public int DiagGroupId;
        public string DischargeSummary = string.Empty;
        public DateTime ROCDate;
        public int UnitId;
        public int TeamId;
        public int FacilityId;
        public DateTime CreateDate;
        public string CreateUser = string.Empty;
        public DateTime Modified_Date;
        public string ModifiedUser = string.Empty;
        public int ForeignId;
        public DateTime Benefit_Date;
        public DateTime NOE_Date;
        public bool Is_Hospice;
    }
    class HasAdmits : Validation
    {
        private HasDate hDate = new HasDate();
        /// <summary>
        /// All admissions loaded by getPatientAdmitData, keyed by AdmitId. Entries accumulate
        /// across calls.
        /// </summary>
        public Dictionary<int, HasAdmitRec> admitDataList = new Dictionary<int, HasAdmitRec>();

        /// <summary>
        /// The admission found by the latest getAdmitId call. Each call replaces it with a new
        /// object.
        /// </summary>
        public HasAdmitRec admitRec;

        public HasAdmits(ZENVORIASystem zenvoriaSys)
        {
            zenvoriaSystem = zenvoriaSys;
        }
        /// <summary>
        ///  Opens the Pat_Admit record corresponding to the sent parameters.  If successful it populates the data fields in the
        ///  instanced object and returns the Admit_ID, otherwise admitRec.AdmitId stays 0 and 0 is returned.
        /// </summary>
        /// <param name="patCode">Patient Code = Account No</param>
        /// <param name="patMedRec"> MR number of this admission</param>
        public int getAdmitId(string patCode, string patMedRec)
        {
            admitRec = new HasAdmitRec();
            admitRec.AdmitId = 0;
            sql.Clear();
            sql.Append("select pa.admit_Id, pa.sequence, pa.Med_Rec_No, pa.Admit_Date, pa.Disch_Date, pa.Foreign_Id, pa.Patient_ID ");
            sql.Append("from pat_master pm ");
            sql.Append("inner join Pat_Admit pa on pm.Patient_ID = pa.Patient_ID and Med_Rec_No = @patMedRec ");
            sql.Append("where Patient_Code = @patCode ");
            using (command = new SqlCommand(sql.ToString(), zenvoriaSystem.sqlDbConnection))
            {
                command.Parameters.AddWithValue("@patMedRec", patMedRec);
                command.Parameters.AddWithValue("@patCode", patCode);

                using (rdr = command.ExecuteReader())
                {
                    // When several rows match, each row overwrites the fields, so the last one
                    // read is kept.
                    while (rdr.Read())
                    {
                        admitRec.AdmitId = (rdr["admit_Id"] as int?) ?? 0;
                        admitRec.PatientId = (rdr["Patient_ID"] as int?) ?? 0;
                        admitRec.Sequence = (rdr["sequence"] as int?) ?? 0;
                        admitRec.MedRecNo = rdr["Med_Rec_No"] as string ?? "";
                        admitRec.AdmitDate = (rdr["Admit_Date"] as DateTime?) ?? new DateTime();
                        admitRec.DischargeDate = (rdr["Disch_Date"] as DateTime?) ?? new DateTime();
                        admitRec.ForeignId = (rdr["Foreign_Id"] as int?) ?? 0;
                    }
                }
            }
            return admitRec.AdmitId;
        }

        /// <summary>
        /// Adds every admission of the patient, in admit-date order, to admitDataList and returns
        /// the dictionary's total count, which includes entries from earlier calls. Dictionary.Add
        /// throws on an AdmitId that is already present, so loading the same patient twice on one
        /// instance fails.
        /// </summary>
        public int getPatientAdmitData(string patCode)
        {
            sql.Clear();
            sql.Append("select pa.admit_Id, pa.sequence, pa.Med_Rec_No, pa.Admit_Date, pa.Disch_Date, pa.Foreign_Id ");
            sql.Append("from Pat_Admit pa ");
            sql.Append("inner join Pat_Master pm on pm.Patient_ID = pa.Patient_ID ");
            sql.Append("where pm.Patient_Code = @patCode order by pa.Admit_Date");
            using (command = new SqlCommand(sql.ToString(), zenvoriaSystem.sqlDbConnection))
            {
                command.Parameters.AddWithValue("@patCode", patCode);

                using (rdr = command.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        HasAdmitRec rec = new HasAdmitRec();
                        rec.AdmitId = (rdr["admit_Id"] as int?) ?? 0;
                        rec.Sequence = (rdr["sequence"] as int?) ?? 0;
                        rec.MedRecNo = rdr["Med_Rec_No"] as string ?? "";
                        rec.AdmitDate = (rdr["Admit_Date"] as DateTime?) ?? new DateTime();
                        rec.DischargeDate = (rdr["Disch_Date"] as DateTime?) ?? new DateTime();
                        rec.ForeignId = (rdr["Foreign_Id"] as int?) ?? 0;
                        admitDataList.Add(rec.AdmitId, rec);
                    }
                }
            }
            return admitDataList.Count;
        }
        /// <summary>
        /// Returns true when chgDate lies between the admission's admit and discharge dates, both
        /// inclusive. Otherwise it returns false with msg naming the Med_Rec_No, including when no
        /// admission matches.
        /// </summary>
        public bool VisitWithinAdmit(string patCode, string patMedRec, string chgDate, out string msg)
        {
            bool retVal = false;
            msg = "";
            if (getAdmitId(patCode, patMedRec) != 0)
            {
                // These bounds apply when a date column was null. A null discharge date leaves the
                // range open until a far-future day. A null admit date gives a lower bound later
                // than that discharge default, so an admission with neither date never matches.
                DateTime admitDate = DateTime.Parse("12/31/2199");
                DateTime dischDate = DateTime.Parse("12/31/2099");
                DateTime visitDate = this.stringToDate(chgDate);

                // Year 1 marks a null column, as getAdmitId sets it.
                if (admitRec.AdmitDate.Year != 1)
                {
                    admitDate = admitRec.AdmitDate;
                }
                if (admitRec.DischargeDate.Year != 1)
                {
                    dischDate = admitRec.DischargeDate;
                }
                if (visitDate >= admitDate && visitDate <= dischDate)
                {
                    retVal = true;
                }
                else
                {
                    msg = string.Format("Charge date is out of range Admit# {0}", patMedRec);
                }
            }
            else
            {
                msg = string.Format("Matching patient or MR not found Admit# {0}", patMedRec);
            }
            return retVal;
        }

        private DateTime stringToDate(string strDate)
        {
            // Parsing is left to Utility.convertDateString, so that method decides what a
            // malformed chgDate does.
            return Utility.convertDateString(strDate);
        }
    }
}
