/*
 * Validates and looks up patient data for an import against the pat_master, admission, category
 * and entity tables. Each lookup builds a parameterized query in the inherited sql builder, runs
 * it through the shared command and reader on zenvoriaSystem's connection, and keeps the last row
 * it reads. valdate drives most of the rest: it runs a profile through a chain of checks, most of
 * which are skipped once bErrorFound is set, and returns ErrorMsg. Admission questions go through
 * the HasAdmits instance made in the constructor; its admitRec and admitDataList are read only
 * after the matching admits call has filled them.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text;
using System.Diagnostics;
using Common;

namespace MelraFen
{
    /// <summary>
    /// sql, command, rdr, zenvoriaSystem, ErrorMsg and bErrorFound are not declared here and come
    /// from Validation; every query below reuses the same command and rdr fields, so each call
    /// replaces the objects left by the one before.
    /// </summary>
    internal class HasPatient : Validation
    {
        const string serviceLogPath = @"c:\windows\temp\";
        #region Class properties ********************************************
        private string sLogFileName;
        /// <summary>
        /// hDate is used for the discharge and admit dates in valdate, while hasDate is kept
        /// separate for the institution start and stop dates.
        /// </summary>
        private HasDate hDate = new HasDate();
        /// <summary>
        /// Rebuilt at the start of each valdate call with the current system before the team check
        /// uses it.
        /// </summary>
        private Category category;
        private HasDate hasDate = new HasDate();
        /// <summary>
        /// These four fields cache the result of the last validAdmitId or name lookup; the out
        /// overload of validAdmitId copies them to its caller.
        /// </summary>
        private int admitid;
        private int patientid;
        private string patientName;
        private DateTime admitDate;
        /// <summary>
        /// Scratch list holding the dash-separated pieces of a private-duty MR number while it is
        /// shortened.
        /// </summary>
        private List<string> chartNo = new List<string>();
        /// <summary>
        /// Set to true by valdate when the system value sPrivateDuty is Y and never set back to
        /// false in this class, so it stays on for the instance; it skips county and discharge-date
        /// checks and gives a blank discharge reason the code OT.
        /// </summary>
        private bool bPrivateDutyFlag;
        public HasAdmits admits;
        //code is ssn; values Pat Id, Dx Id
        public Dictionary<int, int[]> patDxList = new Dictionary<int, int[]>();

        /// <summary>
        /// nameFirst through SocSecNo are filled by valdate through the ref overload of getName
        /// with the stored patient's values.
        /// </summary>
        public string nameFirst = string.Empty;
        public string nameLast = string.Empty;
        public int patId;
        public DateTime DOB;
        public string SocSecNo = string.Empty;


        #endregion

        /// <summary>
        /// The same system object is handed to HasAdmits so admission lookups use the same
        /// connection.
        /// </summary>
        public HasPatient(ZENVORIASystem zenvoriaSys)
        {
            zenvoriaSystem = zenvoriaSys;
            admits = new HasAdmits(zenvoriaSys);
        }

        /// <summary>
        /// get patient name for incoming hl7 message
        /// </summary>
        public string getName(string patCode)
        {
            // Cleared so an unknown code returns an empty name; patientid is not cleared, so with
            // no matching row it keeps its previous value.
            patientName = string.Empty;
            sql.Clear();
            sql.Append("select patient_id, name_full from pat_master where patient_code = @patCode");
            using(command = new SqlCommand(sql.ToString(), zenvoriaSystem.sqlDbConnection))
            {
                command.Parameters.AddWithValue("@patCode", patCode);
                using (rdr = command.ExecuteReader())
                {
                    // If several rows share the code, the last one read wins; a DBNull column
                    // fails the as cast and becomes an empty name or id 0.
                    while (rdr.Read())
                    {
                        patientName = (rdr["name_full"] as string) ?? "";
                        patientid = (rdr["patient_id"] as int?) ?? 0;
                    }
                }
            }

            return patientName;
        }

        /// <summary>
        /// Unlike the single-argument overload, the ref values are overwritten only when a row is
        /// found, so with no row the caller's values come back unchanged, except SocSecNo, which
        /// has its dashes removed either way.
        /// </summary>
        public void getName(string patCode, ref string nameFirst, ref string nameLast, ref DateTime DOB, ref string SocSecNo, ref int patId)
        {
            sql.Clear();
            sql.Append("select Patient_ID, Name_First, Name_Last, Name_Full, Birth_Date, Soc_Sec_No from pat_master where patient_code = @patCode");
            using (command = new SqlCommand(sql.ToString(), zenvoriaSystem.sqlDbConnection))
            {
                command.Parameters.AddWithValue("@patCode", patCode);
                using (rdr = command.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        nameFirst = ((rdr["Name_First"] as string) ?? "").Trim();
                        nameLast = ((rdr["Name_Last"] as string) ?? "").Trim();
                        SocSecNo = ((rdr["Soc_Sec_No"] as string) ?? "").Trim();
                        DOB = (rdr["Birth_Date"] as DateTime?) ?? default(DateTime);
                        patId = (rdr["Patient_ID"] as int?) ?? 0;
                    }
                }
                SocSecNo = SocSecNo.Replace("-", ""); //remove dashes
            }
        }

        public int getPatId(string patCode)
        {
            // Reset first so an unknown patient code returns 0 instead of an id cached by an
            // earlier call.
            patientid = 0;
            sql.Clear();
            sql.Append("select patient_id from pat_master where patient_code = @patCode");
            using (command = new SqlCommand(sql.ToString(), zenvoriaSystem.sqlDbConnection))
            {
                command.Parameters.AddWithValue("@patCode", patCode);
                using (rdr = command.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        patientid = (rdr["patient_id"] as int?) ?? 0;
                    }
                }
            }
            return patientid;
        }

        /// <summary>
        /// Clears the list before asking admits to load this account's admissions, so entries from
        /// an earlier call are dropped before valdate reads it.
        /// </summary>
        private void getAdmitData(string patientAccount)
        {
            admits.admitDataList.Clear();
            admits.getPatientAdmitData(patientAccount);
        }

        /// <summary>
        /// interface function; does family doc truly need the admit id? Family doc has expanded out the Medical Rec Number
        /// to myriad of custom rows
        /// </summary>
        public bool validAdmitId(string patientAccount, string admitId, out int admit_id, out int patient_id, out DateTime admit_Date)
        {
            // The out values are zero or default unless the two-argument check succeeds, in which
            // case they are copied from the fields it cached.
            bool isValid = false;
            admit_id = 0;
            patient_id = 0;
            admit_Date = default(DateTime);

            // The account is passed as the patient code and admitId as the MR number.
            if (validAdmitId(patientAccount, admitId))
            {
                admit_id = admitid;
                patient_id = patientid;
                admit_Date = admitDate;
                isValid = true;
            }
            return isValid;
        }

        /// <summary>
        /// check whether this Med Rec is found for our patient and store the admit info if so
        /// </summary>
        public bool validAdmitId(string patCode, string patMedRec)
        {
            // Blank input returns false without touching the cached admit fields.
            if (string.IsNullOrEmpty(patMedRec) || string.IsNullOrEmpty(patCode))
                return false;
            // admitid is zeroed before the lookup; the result is true only when admitRec holds a
            // positive AdmitId, and patientid and admitDate are copied from admitRec either way.
            admitid = 0;
            admits.getAdmitId(patCode, patMedRec);
            admitid = admits.admitRec.AdmitId;
            patientid = admits.admitRec.PatientId;
            admitDate = admits.admitRec.AdmitDate;
            return (admitid > 0 ? true : false);
        }

        /// <summary>
        /// verify the incoming admit for the patient.
        /// ordinarily, an imcoming visit message is not going to trigger the inclusion of admit data or edits.
        /// this is possible due to workflow or a snafu, however. so we do some sanity checks before importing.
        /// if there are problems, we throw out the visit message
        /// </summary>
        public bool VerifyAdmit(string patientAccount, string admitID, string chgDate)
        {
            // The visit-within-admit check runs first and its own message is kept; only if it
            // passes is the patient checked for a stored SSN.
            string strErr;
            if (!admits.VisitWithinAdmit(patientAccount, admitID, chgDate, out strErr))
            {
                this.ErrorMsg = strErr;
                return false;
            }
            if (!ValidPatient(patientAccount))
            {
                this.ErrorMsg = string.Format("Patient {0} not found", patientAccount);
                return false;
            }
            return true;
        }

        /// <summary>
        /// get patients soc sec number
        /// </summary>
        public string getSSNo(string patCode)
        {
            // Starts empty so an unknown code gives an empty string; if several rows match, the
            // last one read wins.
            string socsec = "";
            sql.Clear();
            sql.Append("select Soc_Sec_No from pat_master where patient_code = @patCode");
            using (command = new SqlCommand(sql.ToString(), zenvoriaSystem.sqlDbConnection))
            {
                command.Parameters.AddWithValue("@patCode", patCode);
                using (rdr = command.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        socsec = (rdr["Soc_Sec_No"] as string) ?? "";
                    }
                    // Dashes are removed after the loop, so the result matches the nine-digit form
                    // valdate checks.
                    socsec = socsec.Replace("-", ""); //remove hyphen
                }
            }
            return socsec;
        }

        /// <summary>
        /// Disallow imcoming SSN if it is the same as another patient's
        /// </summary>
        public string checkDupSSNo(string ssno, string patCode)
        {
            // Returns the code of the last other patient holding this SSN, or empty when there is
            // none; patCode itself is excluded so the patient's own record never counts as a
            // duplicate.
            string dupPatCode = string.Empty;

            Utilities utils = new Utilities();
            // FormatSSNo rewrites ssno in place before it is compared with Soc_Sec_No.
            utils.FormatSSNo(ref ssno);
            sql.Clear();
            sql.Append("SELECT Patient_Code FROM dbo.Pat_Master where Soc_Sec_No = @SSNo and Patient_Code <> @patCode");
            using (command = new SqlCommand(sql.ToString(), zenvoriaSystem.sqlDbConnection))
            {
                command.Parameters.AddWithValue("@patCode", patCode);
                command.Parameters.AddWithValue("@SSNo", ssno);
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        dupPatCode = (reader["Patient_Code"] as string) ?? "";
                    }
                }
            }
            return dupPatCode;
        }

        /// <summary>
        /// interface function to check validity of soc sec number
        /// </summary>
        public bool ValidPatient(string patCode)
        {
            // A patient counts as valid only when a pat_master row exists and its SSN is not
            // empty, since getSSNo returns empty both for no row and for a blank SSN.
            if (string.IsNullOrEmpty(getSSNo(patCode)))
                return false;
            else
                return true;
        }

        /// <summary>
        /// validate incoming unit code
        /// </summary>
        public bool IsUnitValid(string unitCode)
        {
            bool isValid = false;

            sql.Clear();
            sql.Append("select Entity_Code from Adm_Entity where Entity_Type = 'unit' and Entity_Code = @unitCode");
            using (command = new SqlCommand(sql.ToString(), zenvoriaSystem.sqlDbConnection))
            {
                command.Parameters.AddWithValue("@unitCode", unitCode);
                using (rdr = command.ExecuteReader())
                {
                    // Any matching unit row makes the code valid; activity is not checked here.
                    isValid = rdr.HasRows;
                }
            }
            return isValid;
        }

        /// <summary>
        /// is the institution populated and does it exist in our database
        /// </summary>
        public bool isInstitutionValid(string Institution)
        {
            // Institution is optional, so a blank value passes without a query.
            if (string.IsNullOrEmpty(Institution))
            {
                return true;
            }

            bool isValid = false;
            sql.Clear();
            sql.Append("select Entity_Id from adm_entity where Entity_Type = 'institute' and Entity_Code =  @Institution");
            using (command = new SqlCommand(sql.ToString(), zenvoriaSystem.sqlDbConnection))
            {
                command.Parameters.AddWithValue("@Institution", Institution);
                using (rdr = command.ExecuteReader())
                {
                    isValid = rdr.HasRows;
                }
            }
            return isValid;
        }

        /// <summary>
        /// validate discharge reason code
        /// </summary>
        public bool IsDCReasonValid(ref string code)
        {
            // Code 1 is treated as no reason; under private duty a blank reason becomes OT. The
            // ref parameter lets the rewritten code reach the caller, so with private duty a 1
            // ends up as OT in HasProfile.dischargeReason.
            if (code == "1")
                code = "";
            if (bPrivateDutyFlag && string.IsNullOrEmpty(code))
                code = "OT";
            string isActive = "N";
            if (!string.IsNullOrEmpty(code))
            {
                sql.Clear();
                sql.Append("select Is_Active from adm_category where category_type = 'Discharge Reason' and category_code = @Code");
                using (command = new SqlCommand(sql.ToString(), zenvoriaSystem.sqlDbConnection))
                {
                    command.Parameters.AddWithValue("@Code", code);
                    using (rdr = command.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            isActive = (rdr["Is_Active"] as string) ?? "";
                        }
                    }
                }
            }
            // True only when the category row reads Y; a blank code outside private duty never
            // queries and stays N, so it fails.
            return isActive == "Y" ? true : false;
        }

        /// <summary>
        /// validate incoming county code
        /// </summary>
        public bool IsCountyValid(string County)
        {
            // Private duty accepts any county, including a blank one, without a query.
            if (bPrivateDutyFlag)
            {
                return true;
            }
            bool isValid = false;
            sql.Clear();
            sql.Append("select Category_ID from Adm_Category where Category_Type = 'county' and Category_Code =  @County");
            using (command = new SqlCommand(sql.ToString(), zenvoriaSystem.sqlDbConnection))
            {
                command.Parameters.AddWithValue("@County", County);
                using (rdr = command.ExecuteReader())
                {
                    isValid = rdr.HasRows;
                }
            }
            return isValid;
        }

        /// <summary>
        /// validate the "ADT" style patient information
        /// </summary>
        public string valdate(HASProfile HasProfile)
        {
            double dbcheckssn;
            string strTemp;
            DateTime dateTemp;
            int dateTempIndex;
            Utilities utilityroutine = new Utilities();
            StateCodes stateUtility = new StateCodes();

            // The private-duty and duplicate-patient settings are read from the profile's system
            // on each call.
            category = new Category(zenvoriaSystem);
            if (HasProfile.zenvoriaSystem.getSystemValue("sPrivateDuty") == "Y")
                bPrivateDutyFlag = true;
            string sAllowDupPats = HasProfile.zenvoriaSystem.getSystemValue("sAllowDupPats");

            sLogFileName = Process.GetCurrentProcess().ProcessName + ".log";

            #region Diagnosis
            Diagnosis diags = new Diagnosis();
            diags.zenvoriaSystem = zenvoriaSystem;
            // Every non-blank diagnosis is checked regardless of bErrorFound, so when several are
            // bad the last one's message is the one left in ErrorMsg.
            foreach (string sDiag in HasProfile.dxList)
            {
                if(!string.IsNullOrEmpty(sDiag))
                if (!diags.getDiagnosis(sDiag, out strTemp, out dateTemp, out dateTempIndex, false))
                {
                    ErrorMsg = "Invalid Diagnosis Code entered: " + sDiag;
                }
            }
            #endregion

            #region Team Checks
            // The team, when given, must exist as a Team Group category and be active.
            if (!bErrorFound && !string.IsNullOrEmpty(HasProfile.teamName))
            {
                // validate team group code
                if (!category.verify("Team Group", HasProfile.teamName) || !category.Is_Active)
                {
                    ErrorMsg = string.Format("has invalid or inactive Team Name Code attached: {0}", HasProfile.teamName);
                }
            }
            #endregion

            #region Discharge Date/Reason
            // Skipped for private duty; otherwise a discharge date must be valid, must come with
            // an active reason (which may rewrite HasProfile.dischargeReason), and must not fall
            // before the admit date.
            if (!bErrorFound && !string.IsNullOrEmpty(HasProfile.dischargeDate) && !bPrivateDutyFlag)
            {
                // discharge date verification
                hDate.dateString = HasProfile.dischargeDate;
                if (!hDate.isValid)
                {
                    ErrorMsg = string.Format("invalid discharge Date: {0}", HasProfile.dischargeDate);
                }
                if (!bErrorFound && !IsDCReasonValid(ref HasProfile.dischargeReason))
                {
                    ErrorMsg = string.Format("discharge date found but discharge reason is missing or inactive.");
                }
                DateTime admitDay;
                DateTime dischargeDay;
                Utility.convertDeVeroDate(HasProfile.dischargeDate, out dischargeDay);
                Utility.convertDeVeroDate(HasProfile.admitDate, out admitDay);
                // Only a discharge strictly before admission fails, so discharge on the admit day
                // passes.
                if (!bErrorFound && dischargeDay < admitDay)
                {
                    ErrorMsg = string.Format("discharge date {0:MM/dd/yyyy} must be after admit date {1:MM/dd/yyyy}.", dischargeDay, admitDay);
                }
            }
            #endregion

            #region Institution

            // isInstitutionValid passes a blank institution, so the date block below runs only for
            // a non-blank, known one.
            if (!bErrorFound && !isInstitutionValid(HasProfile.institution))
            {
                // validate institution code
                ErrorMsg = "Invalid Institution code: " + HasProfile.institution;
            }
            if (!bErrorFound && !string.IsNullOrEmpty(HasProfile.institution))
            {
                #region Set institution start and stop dates
                // A blank start date defaults to today and a blank stop date to 12/31/2099; both
                // dates are written back into the profile through stripDate.
                HasProfile.institutionStartDate1 = HasProfile.institutionStartDate1.Trim();
                DateTime startDate;
                DateTime stopDate;
                if (!string.IsNullOrEmpty(HasProfile.institutionStartDate1))
                {
                    hasDate.dateString = HasProfile.institutionStartDate1;
                    if (!hasDate.isValid)
                    {
                        ErrorMsg = "Invalid Institution Start Date";
                    }
                    HasProfile.institutionStartDate1 = hasDate.stripDate(hasDate.dateObject);
                    startDate = hasDate.dateObject;
                }
                else
                {
                    DateTime defDateTime = DateTime.Today;
                    HasProfile.institutionStartDate1 = hasDate.stripDate(defDateTime);
                    startDate = defDateTime;
                }
                HasProfile.institutionStopDate1 = HasProfile.institutionStopDate1.Trim();
                if (!string.IsNullOrEmpty(HasProfile.institutionStopDate1))
                {
                    hasDate.dateString = HasProfile.institutionStopDate1;
                    if (!hasDate.isValid)
                    {
                        ErrorMsg = "Invalid Institution Stop Date";
                    }
                    HasProfile.institutionStopDate1 = hasDate.stripDate(hasDate.dateObject);
                    stopDate = hasDate.dateObject;
                }
                else
                {
                    HasProfile.institutionStopDate1 = "12312099";
                    stopDate = new DateTime(2099, 12, 31);
                }
                // The comparison is strict, so equal start and stop dates fail.
                if (stopDate <= startDate && !bErrorFound)
                {
                    ErrorMsg = string.Format("Institution Stop Date {0:MM/dd/yyyy} must be greater than Start Date {1:MM/dd/yyyy}", stopDate, startDate);

                }
                #endregion

            }

            #endregion

            #region Validate Address Info - state, county
            if (!bErrorFound && !stateUtility.validateStateCode(HasProfile.patientState))
            {
                ErrorMsg = "Patient state code is missing or invalid: " + HasProfile.patientState;
            }

            if (!bErrorFound && !IsCountyValid(HasProfile.County))
            {
                ErrorMsg = "Missing or invalid county code. Patient not imported: " + HasProfile.County;
            }
            #endregion

            #region Patient Specific Validations, MR Check, SSN validation, etc.

            // The account must be present and, next, free of the characters ContainSpecialChars
            // rejects.
            if (!bErrorFound && string.IsNullOrEmpty(HasProfile.patientAccount))
            {
                ErrorMsg = "Patient code not included in export";
            }
            if (!bErrorFound && utilityroutine.ContainSpecialChars(HasProfile.patientAccount))
            {
                ErrorMsg = ("Invalid patient code");
            }

            // This runs even after an error: any SSN that is not exactly nine characters or does
            // not parse as a number is replaced with 999999999, which the duplicate check below
            // skips.
            if (HasProfile.patientSSN.Length != 9 || !double.TryParse(HasProfile.patientSSN, out dbcheckssn))
            {
                HasProfile.patientSSN = "999999999";
            }

            // verify not the same SSN as another patient
            if (!bErrorFound && HasProfile.patientSSN != "999999999" && sAllowDupPats != "Y")
            {
                // Skipped when sAllowDupPats is Y; the message reports the incoming MR number and
                // the other patient's code.
                string anotherPatCode = checkDupSSNo(HasProfile.patientSSN, HasProfile.patientAccount);
                if (!string.IsNullOrEmpty(anotherPatCode))
                {
                    ErrorMsg = string.Format("Another patient exists with the same SS#. Admit#: {0} Existing: {1}", HasProfile.patientMRNum, anotherPatCode.Trim());
                }
            }

            #endregion

            #region Admit ID/Patient account checks  *** admits
            // DOB is reset before getName, whose ref values change only when the account exists,
            // so the public fields describe the stored patient if there is one.
            DOB = new DateTime();
            getName(HasProfile.patientAccount, ref nameFirst, ref nameLast, ref DOB, ref SocSecNo, ref patId);
            bool isExistingAdmit = false;
            bool isAllAdmitsDischarged = true;
            bool isDischargedAdmit = false;
            DateTime newAdmitDate = new DateTime();

            // verify admit date as best we can
            hDate.dateString = HasProfile.admitDate;
            // If the admit date is invalid, newAdmitDate stays default(DateTime), whose Year is 1,
            // which turns off the same-day test below.
            if (hDate.isValid)
            {
                newAdmitDate = hDate.dateObject;
            }

            // verify discharge date if it exists
            hDate.dateString = HasProfile.dischargeDate;
            DateTime dateObj = new DateTime();
            if (hDate.isValid)
            {
                dateObj = hDate.dateObject;
            }

            // Blanks anywhere in the MR number are rejected.
            if (!bErrorFound && HasProfile.patientMRNum.Contains(" "))
            {
                // no blanks allowed
                ErrorMsg = "Patient MR can not contain imbedded blanks";
            }

            // Private-duty MR numbers over 12 characters are shortened to the first piece cut to 9
            // characters, a dash and the second piece; ABCDEFGHIJK-12 becomes ABCDEFGHI-12, pieces
            // after the second are dropped, and a result still over 12 characters fails the next
            // check.
            if (!bErrorFound && HasProfile.patientMRNum.Length > 12 && bPrivateDutyFlag && HasProfile.patientMRNum.Contains("-"))
            {
                // make 12 chars for chart
                chartNo.Clear();
                chartNo.AddRange(HasProfile.patientMRNum.Split('-'));
                HasProfile.patientMRNum = string.Format("{0}-{1}", chartNo[0].Substring(0, Math.Min(9, chartNo[0].Length)), chartNo[1]);
            }

            // verify med rec num vs length
            if (!bErrorFound && HasProfile.patientMRNum.Length > 12)
            {
                // too long cannot import
                ErrorMsg = string.Format("Patient MR can not contain more than 12 characters Admit#: {0}", HasProfile.patientMRNum);
            }
            // The account is limited to 12 characters like the MR number.
            if (!bErrorFound && HasProfile.patientAccount.Length > 12)
            {
                // account number vs length
                ErrorMsg = "Patient account number cannot contain more than 12 characters";
            }

            // Stays 0 when an earlier error skips the lookup.
            int foundAdmitId = 0;
            if (!bErrorFound)
            {
                // get admit data from current database
                foundAdmitId = admits.getAdmitId(HasProfile.patientAccount, HasProfile.patientMRNum);
                // admitDataList is looked up by admit id below; a DischargeDate whose Year is 1 is
                // default(DateTime) and marks an admit that is still open.
                getAdmitData(HasProfile.patientAccount);
            }

            if (!bErrorFound && admits.admitDataList.Count != 0)
            {
                // after analyzing all patient admits, determine whether we can add a new admit
                // verify the last admit has been discharged in our system before proceeding
                if (foundAdmitId != 0 && HasProfile.dischargeDate == "" && admits.admitDataList[foundAdmitId].DischargeDate.Year != 1)
                {
                    // patient may not be discharged because it's not the latest date
                    foreach (var kvp in admits.admitDataList)
                    {
                        // An incoming message with no discharge date, for an admit already
                        // discharged here, is refused when any stored admit started later.
                        if (kvp.Value.AdmitDate > admits.admitDataList[foundAdmitId].AdmitDate)
                        {
                            ErrorMsg = string.Format("cannot discharge this admit. The active admission must be the last one.  Admit# : {0}", HasProfile.patientMRNum);
                        }
                    }
                }

                // analyze all admit data from our system including whether time frame correct, whether patient admitted, etc
                foreach (var kvp in admits.admitDataList)
                {
                    // determine whether there are any existing active admits
                    if (kvp.Value.DischargeDate.Year == 1)
                        isAllAdmitsDischarged = false;
                }

                // determine whether the incoming admit exists already
                if (admits.admitDataList.ContainsKey(foundAdmitId))
                {
                    // The incoming admit is an update when its id is among the patient's stored
                    // admits.
                    isExistingAdmit = true;
                    DateTime tmpDisDate = admits.admitDataList[foundAdmitId].DischargeDate; // find the discharge date
                    // A Year above 1 means a real discharge date is stored.
                    if (tmpDisDate.Year > 1)					// if the patient is discharged
                        isDischargedAdmit = true;
                }

                // error if there exists an active admit and incoming isn't an update
                if (!bErrorFound && !isAllAdmitsDischarged && !isExistingAdmit)
                {
                    // control goes here if in our system there is an active discharge and incoming admit is not an update
                    ErrorMsg = string.Format("current admit must be discharged before adding a new one.  Admit# : {0}", HasProfile.patientMRNum);
                }
                // A discharged admit may be updated only with the same admit date; an invalid
                // incoming date (Year 1) never matches, so it is refused.
                if (!bErrorFound && isExistingAdmit && isDischargedAdmit)
                {
                    // in case we have a discharged admit, don't allow updates unless admit date matches
                    if (admits.admitDataList[foundAdmitId].AdmitDate != newAdmitDate)
                    {
                        ErrorMsg = string.Format("cannot alter admission date for discharged admissions.  Admit#: {0}", HasProfile.patientMRNum);
                    }
                }
                // For a new admit, each stored admit is compared; an open admit has a Year 1
                // discharge date, so it can never trigger the overlap test and is handled by the
                // active-admit rule above.
                if (!isExistingAdmit)
                {
                    // control goes here in case we have an active admission and incoming admit is an update
                    // we need to make sure not to overlap discharge dates with existing admits
                    foreach (var kvp in admits.admitDataList)
                    {
                        // Stored admit from day 10 to day 20: a new admit on day 10 fails here.
                        if (kvp.Value.AdmitDate == newAdmitDate && newAdmitDate.Year != 1)
                        {
                            ErrorMsg = string.Format("patients can't have multiple admits on the same day.  Admit#: {0}", HasProfile.patientMRNum);
                        }
                        // allow same day overlap
                        if ((newAdmitDate > kvp.Value.AdmitDate && newAdmitDate < kvp.Value.DischargeDate))
                        {
                            // With the same stored admit, day 15 fails here; day 20 passes because
                            // the upper test is strict, which is the same-day overlap the comment
                            // allows.
                            ErrorMsg = string.Format("patients can't have overlapping admits.  Admit#: {0}", HasProfile.patientMRNum);
                        }
                    }
                }
            }

            // validate discharge date against scheduled visits
            if (!string.IsNullOrEmpty(HasProfile.dischargeDate) && string.IsNullOrEmpty(ErrorMsg))
            {
                // Guarded by an empty ErrorMsg rather than bErrorFound; counts visits on the open
                // admit with this MR number that are dated after the requested discharge.
                sql.Clear();
                sql.Append("select count(*) found ");
                sql.Append("from Pat_Admit pa ");
                sql.Append("inner join Chg_Detail cd on cd.Admit_ID = pa.Admit_ID and cd.Sched_Status_SVU = 'V' and cd.Date_Provided > @DateProvided ");
                sql.Append("where pa.Med_Rec_No = @MedRecNo and pa.Disch_Date is null and (cd.Sched_Status_SVU = 'V' or cd.Sched_Status_SVU = 'U' )");
                using (command = new SqlCommand(sql.ToString(), zenvoriaSystem.sqlDbConnection))
                {
                    command.Parameters.AddWithValue("@MedRecNo", HasProfile.patientMRNum);
                    // The discharge string is read as a number and laid out with the ##/##/####
                    // mask, so eight digits become two, two and four separated by slashes.
                    command.Parameters.AddWithValue("@DateProvided", string.Format("{0:##/##/####}", Convert.ToInt64(HasProfile.dischargeDate)));
                    using (rdr = command.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            // Any counted visit refuses the discharge.
                            if (((rdr["found"] as int?) ?? 0) != 0)
                            {
                                ErrorMsg = string.Format("Patient cannot be discharged. Completed visits found after requested discharge date.  Admit#: {0}", HasProfile.patientMRNum);
                            }
                        }
                    }
                }
            }

            #endregion

            #region Validate Dates
            // Date of death is optional; only a non-blank value that fails IsDateValid is
            // rejected.
            if (!bErrorFound && !string.IsNullOrWhiteSpace(HasProfile.patientDateOfDeath) && !utilityroutine.IsDateValid(HasProfile.patientDateOfDeath))
            {
                // validate date of death
                ErrorMsg = "Patient death date is an invalid.";
            }

            #endregion

            #region Validate Unit
            // The unit is always looked up when no error is set, so a blank unit fails unless such
            // a unit row exists.
            if (!bErrorFound && !IsUnitValid(HasProfile.unit))
            {
                ErrorMsg = "This unit code is not valid." + HasProfile.unit;
            }
            #endregion


            // ErrorMsg holds the message of the last check that failed.
            return ErrorMsg;
        }

        /// <summary>
        /// Fills patDxList with the diagnoses of the admit identified by patMedRec, ordered by
        /// Sequence, and returns whether any rows came back; blank input returns false before the
        /// list is touched.
        /// </summary>
        public bool patientDx(string patCode, string patMedRec)
        {
            if (string.IsNullOrEmpty(patMedRec) || string.IsNullOrEmpty(patCode))
                return false;
            bool found = false;

            // Cleared so a call that finds nothing leaves the list empty.
            patDxList.Clear();
            // This local builder hides the inherited sql field for this method.
            StringBuilder sql = new StringBuilder();
            sql.Append("select patdx.Pat_Diagnosis_ID,  patdx.Diagnosis_ID, patdx.Sequence  ");
            sql.Append("from Pat_Diagnosis patdx  ");
            sql.Append("inner join Pat_Master pm on pm.Patient_Code = @patientCode  ");
            sql.Append("inner join Pat_Admit pa on pa.Med_Rec_No = @patMedRec  ");
            sql.Append("where patdx.Patient_ID = pa.Patient_ID  and patdx.Admit_ID = pa.Admit_ID  ");
            sql.Append("order by patdx.Sequence ");

            using (command = new SqlCommand(sql.ToString(), zenvoriaSystem.sqlDbConnection))
            {
                command.Parameters.AddWithValue("@patientCode", patCode);
                command.Parameters.AddWithValue("@patMedRec", patMedRec);
                using (rdr = command.ExecuteReader())
                {
                    // HasRows is read before the loop, so found reflects whether the query
                    // returned anything.
                    found = rdr.HasRows;
                    while (rdr.Read())
                    {
                        int[] values = new int[2];
                        values[0] = (rdr["Pat_Diagnosis_ID"] as int?) ?? 0;
                        values[1] = (rdr["Diagnosis_ID"] as int?) ?? 0;
                        // Keyed by Sequence, with a null Sequence becoming 0, and each value holds
                        // the Pat_Diagnosis_ID then the Diagnosis_ID; two rows with the same
                        // Sequence make Dictionary.Add throw ArgumentException.
                        patDxList.Add((rdr["Sequence"] as int?) ?? 0, values);
                    }
                }
            }

            return found;
        }
    }
}
