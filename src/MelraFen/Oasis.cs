/*
 * Checks one imported HASAssessment record before import and reports the first failure through
 * lastErrorMsg. verify runs its checks in a fixed order. It checks record length by type and set
 * version, the completed and validated flags, and the hospice admit date. It then checks the
 * effective and episode dates, conflicts with existing certification periods through Cert485, the
 * assessment date window, and the agency code and stored validation status. Validated OASIS
 * records also go through HIPPS and claim key rules and a billed-RAP comparison. Each failing
 * check sets lastErrorMsg and returns false. The helpers share assessmentType, setVersion,
 * certForeignID and certAssessDate with verify, so they depend on verify having set those fields
 * first.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Data.SqlTypes;
using Common;

namespace MelraFen
{
    /// <summary>
    /// Derives from Validation, which supplies the sql, command and rdr members used by the query
    /// code below; those members are reused by each query in turn.
    /// </summary>
    internal class Oasis : Validation
    {
        /// <summary>
        /// The record being checked; its zenvoriaSystem supplies the SQL connection and the system
        /// settings read during verify.
        /// </summary>
        HASAssessment assessment;
        /// <summary>
        /// Trimmed setType, compared with "HOSPICE" and "OASIS"; set at the start of verify and
        /// read again by verifyAgencyID to pick a column offset.
        /// </summary>
        string assessmentType;
        /// <summary>
        /// Parsed set version, 0 when the set type is blank; it picks the expected record length
        /// and the fixed column offsets, e.g. 2.11 takes every "&gt; 2" branch and needs 3256
        /// characters.
        /// </summary>
        double setVersion;
        /// <summary>
        /// certForeignID and certAssessDate are filled by getAssessmentByCert from the row it reads
        /// and keep their earlier values when no row is found.
        /// </summary>
        int certForeignID;
        DateTime certAssessDate;
        /// <summary>
        /// Filled from assessment.m0090 during verify; its value decides whether the version check
        /// fails and whether the RAP logic runs.
        /// </summary>
        DateTime m0090;

        //  HasDate objects
        private HasDate hDate = new HasDate();

        /// <summary>
        /// Only stores the reference; no check runs until verify is called.
        /// </summary>
        public Oasis(HASAssessment assessment)
        {
            this.assessment = assessment;
        }
        /// <summary>
        /// Holds the message of the most recent failed check; a successful verify does not clear
        /// it, so read it only after a false result.
        /// </summary>
        public string lastErrorMsg { get; private set; }
        /// <summary>
        /// Stops at the first failing check, so later checks can rely on earlier ones having
        /// passed, e.g. fixed-offset reads expect a record whose length was already checked.
        /// </summary>
        public bool verify()
        {
            // Stays at the DateTime default (year 1) when assessmentRec is blank, in which case
            // the window check below is skipped as well.
            DateTime assessDate = new DateTime();

            // these are used to return results
            DateTime certStartDate;
            DateTime certEndDate;

            bool wrongLength = false;
            // first thing to do is to make sure the Oasis passed us is the proper length
            // do some manipulation to get to the set version
            assessmentType = assessment.setType.Trim();
            // A blank set type gives version 0; otherwise assessment.setVersion must parse as a
            // double or double.Parse throws.
            if (string.IsNullOrEmpty(assessmentType))
            {
                setVersion = 0;
            }
            else
            {
                setVersion = double.Parse(assessment.setVersion);
            }

            // Runs only for a non-empty record. Expected lengths: HOSPICE needs 2301 whatever the
            // version, OASIS 2.0 needs 1446, OASIS 2.11 needs 3256; any other type passes.
            if (assessment.assessmentRec.Length != 0)
            {
                if (wrongLength == false && assessmentType == "HOSPICE" && assessment.assessmentRec.Length != 2301)
                    wrongLength = true;
                if (wrongLength == false && assessmentType == "OASIS" && setVersion < 2.1 && assessment.assessmentRec.Length != 1446)
                    wrongLength = true;
                if (wrongLength == false && assessmentType == "OASIS" && setVersion > 2 && assessment.assessmentRec.Length != 3256)
                    wrongLength = true;
                if (wrongLength)
                {
                    lastErrorMsg = string.Format("Not Imported Assessment: patitent-{0} assessment record is incorrect length ", assessment.patientMRNum);
                    return false;
                }
            }

            // Only a record marked completed but not validated is rejected here; every other flag
            // combination continues.
            if (assessment.Completed == "Y" && assessment.validated != "Y")
            {
                lastErrorMsg = "Assessment completed but not validated.";
                return false;
            }

            if (assessmentType == "HOSPICE")
            {
                // Hospice admissions before this cutoff are rejected below.
                DateTime minHospAdmitDate = DateTime.Parse("2014/07/01");

                // Takes 8 characters at a fixed offset as yyyyMMdd and rebuilds them as
                // year/month/day for TryParse: characters 0-3 are the year, 4-5 the month, 6-7 the
                // day.
                string admitDate = assessment.assessmentRec.Substring(437, 8).Trim();
                if (string.IsNullOrEmpty(admitDate))
                {
                    lastErrorMsg = string.Format("missing Hospice Admit date");
                    return false;
                }

                DateTime hospAdmitDate;

                if (!DateTime.TryParse(
                        string.Format("{0}/{1}/{2}",
                                      admitDate.Substring(0, 4),
                                      admitDate.Substring(4, 2),
                                      admitDate.Substring(6, 2)),
                                      out hospAdmitDate))
                {
                    lastErrorMsg = string.Format("invalid Hospice Admit date: {0:MM/dd/yyyy}", admitDate);
                    return false;
                }

                if (hospAdmitDate < minHospAdmitDate)
                {
                    lastErrorMsg = string.Format("Hospice Admit date must be on or after 7/1/2014: {0:MM/dd/yyyy}", admitDate);
                    return false;
                }
            }

            // The effective date is parsed through the shared hDate only when the record has text;
            // a value HasDate rejects stops verification.
            if (!string.IsNullOrEmpty(assessment.assessmentRec.Trim()))
            {
                hDate.dateString = assessment.effectiveDate.Trim();
                if (hDate.isValid)
                    assessDate = hDate.dateObject;
                else
                {
                    lastErrorMsg = string.Format("has invalid assess date: {0:MM/dd/yyyy}", (assessment.effectiveDate));
                    return false;
                }
            }

            // Start and end both go through the same hDate, so its dateObject always reflects the
            // most recent dateString assigned.
            hDate.dateString = assessment.episodeStartDate;
            if (hDate.isValid)
                certStartDate = hDate.dateObject;
            else
            {
                lastErrorMsg = string.Format("invalid Episode Start Date: {0}", assessment.episodeStartDate);
                return false;
            }

            hDate.dateString = assessment.episodeEndDate;
            if (hDate.isValid)
                certEndDate = hDate.dateObject;
            else
            {
                lastErrorMsg = string.Format("invalid Episode End Date: {0}", assessment.episodeEndDate);
                return false;
            }
            // Equal start and end dates fail too; the end must be strictly later.
            if (!(certEndDate > certStartDate))
            {
                lastErrorMsg = string.Format("Episode Start Date must be before the End Date. Start Date: {0:MM/dd/yyyy} - End Date: {1:MM/dd/yyyy}",
                                    certStartDate.ToShortDateString(), certEndDate.ToShortDateString());
                return false;
            }
            // Receives the unadjusted episode dates as short date strings and returns false when
            // they conflict with stored periods for this account and MR number.
            Cert485 cert = new Cert485(assessment.zenvoriaSystem);
            if (!cert.certDateCheck(assessment.patientAcct, assessment.patientMRNum, certStartDate.ToShortDateString(), certEndDate.ToShortDateString()))
            {
                lastErrorMsg = string.Format("Episode Start Date conflicts with existing start / end dates. Start Date: {0:MM/dd/yyyy} - End Date: {1:MM/dd/yyyy}",
                                                    certStartDate.ToShortDateString(), certEndDate.ToShortDateString());
                return false;
            }

            // RFA "03" moves the allowed start back 5 days and "04" back 10; the end stays put.
            // With RFA "04", an assessment 8 days before episode start passes and one 11 days
            // before fails.
            if (assessment.RFA.Trim() == "03")
            {
                certStartDate = certStartDate.AddDays(-5);
            }
            if (assessment.RFA.Trim() == "04")
            {
                certStartDate = certStartDate.AddDays(-10);
            }
            // Inclusive on both ends: an assessment dated exactly on the start or end passes.
            if (!string.IsNullOrEmpty(assessment.assessmentRec.Trim()))
            {
                if (assessDate < certStartDate || assessDate > certEndDate)
                {
                    lastErrorMsg = string.Format("Assessment Date {0:MM/dd/yyyy} must be beteween the Cert Start and End Dates or the 5 and 10 day windows for RFA 3 or RFA 4. RFA: {3} Start Date: {1} - End Date: {2}", assessDate.Date, certStartDate.ToShortDateString(), certEndDate.ToShortDateString(), assessment.RFA.Trim());
                    return false;
                }
            }

            if (!string.IsNullOrEmpty(assessment.assessmentRec.Trim()))
            {
                hDate.dateString = assessment.effectiveDate.Trim();
                if (hDate.isValid)
                    assessDate = hDate.dateObject;
                else
                {
                    lastErrorMsg = string.Format("has invalid assess date: {0:MM/dd/yyyy}", assessDate.ToShortDateString());
                    return false;
                }
            }

            // Filled by the RAP query; a cmInitialBillingDate still at year 1 means no bill date
            // was found.
            int certId = 0;
            string hipps = string.Empty;
            DateTime cmInitialBillingDate = new DateTime();

            // verify Agency Codes
            if (!string.IsNullOrEmpty(assessment.assessmentRec.Trim()))
            {
                // Agency and status checks run only for a non-blank record, since verifyAgencyID
                // reads fixed columns from it.
                if (!verifyAgencyID())
                    return false;

                if (!verifyStatus())
                    return false;
            }

            // set the m0090 date
            Utility.convertDeVeroDate(assessment.m0090, out m0090);


            // The remaining rules apply only to validated OASIS records; hospice and unvalidated
            // records return true after the checks above.
            if (assessmentType == "OASIS" && assessment.validated.Trim() == "Y")
            {
                #region OASIS_RECORD
                DateTime dateMax = DateTime.Parse("2015/01/01");
                DateTime dateHipps = DateTime.Parse("2020/01/01");
                string transactionType = string.Empty;
                string hippsCode = assessment.hippsCode.Trim();
                string claimKey = assessment.grouperClaimKey.Trim();
                // RFA must be numeric or Convert.ToInt32 throws; "03" becomes 3 for the switch
                // below.
                int reasonForAssess = Convert.ToInt32(assessment.RFA.Trim());
                // Versions below 2.11 are refused for m0090 on or after dateMax.
                if (setVersion < 2.11 && m0090 >= dateMax)
                {
                    lastErrorMsg = string.Format("Version: {0} for m0090 prior to : 01/01/2015",
                        assessment.setVersion);
                    return false;
                }

                // HIPPS is not required for RFA 6 and above or for assessments on or after
                // dateHipps. Otherwise a "1" in one flag column, transaction type "00", or "NA" in
                // another column also clears it, at offsets chosen by set version.
                bool noHippsNeeded = false;
                if (reasonForAssess >= 06 || assessDate >= dateHipps)
                    noHippsNeeded = true;
                else
                {
                    // now get field positions and transaction types for StateClinicalData.
                    if (setVersion > 2)
                    {
                        transactionType = assessment.assessmentRec.Substring(420, 2).Trim();
                        if (assessment.assessmentRec.Substring(963, 1).Trim() == "1" || transactionType == "00" || assessment.assessmentRec.Substring(461, 2).Trim() == "NA")
                            noHippsNeeded = true;
                    }
                    else
                    {
                        transactionType = assessment.assessmentRec.Substring(319, 2).Trim();
                        if (assessment.assessmentRec.Substring(867, 1).Trim() == "1" || transactionType == "00" || assessment.assessmentRec.Substring(778, 2).Trim() == "NA")
                            noHippsNeeded = true;
                    }

                    // if no hipps needed already determined true
                    // otherwise lets check for certification and who is bill RAP etc
                    if (noHippsNeeded == false)
                    {
                        // When a stored assessment is found, the later assignment wins: an
                        // assessment dated before the found one clears the requirement even if its
                        // foreign ID matches certForeignID.
                        bool foundAssess = getAssessmentByCert(assessment.patientAcct, assessment.patientMRNum);
                        if (foundAssess == false)
                            noHippsNeeded = false;  // may not be necessary... 
                        // foreignID must be numeric here or Convert.ToInt32 throws.
                        if (foundAssess == true && Convert.ToInt32(assessment.foreignID) == certForeignID)
                            noHippsNeeded = false;
                        if (foundAssess == true && assessDate < certAssessDate)
                            noHippsNeeded = true;
                    }
                }

                // verify Hipps / Claim Required
                if (string.IsNullOrEmpty(hippsCode) &&
                    noHippsNeeded == false)
                {
                    // With HIPPS required, checks fail in order: missing code, then a code without
                    // claim key, then a code without HIPPS version.
                    lastErrorMsg = string.Format("Assessment Date: {0:MM/dd/yyyy} Missing HIPPS code.", assessDate);
                    return false;
                }
                if (!string.IsNullOrEmpty(hippsCode) &&
                    noHippsNeeded == false && string.IsNullOrEmpty(claimKey))
                {
                    lastErrorMsg = string.Format("Assessment Date: {0:MM/dd/yyyy} Missing ClaimKey.", assessDate);
                    return false;
                }
                if (!string.IsNullOrEmpty(hippsCode) &&
                    noHippsNeeded == false && string.IsNullOrEmpty(assessment.hippsVersion.Trim()))
                {
                    lastErrorMsg = string.Format("Assessment Date: {0:MM/dd/yyyy} Missing HIPPS Version.", assessDate);
                    return false;
                }

                // Only RFA 1, 3 and 4 before dateHipps reach these rules. When sClinicalHIPPSReq
                // is "N" and the transaction type starts with "0", verify returns true at once and
                // skips the RAP logic; types "10", "11" and "01" fail.
                if (string.IsNullOrEmpty(hippsCode) ||
                    string.IsNullOrEmpty(claimKey))
                {
                    switch (reasonForAssess)
                    {
                        case 01:
                        case 03:
                        case 04:
                            if (assessDate < dateHipps) // rules does not apply after this date
                            {
                                if (assessment.zenvoriaSystem.getSystemValue("sClinicalHIPPSReq") == "N" && transactionType.StartsWith("0"))
                                    return true;    // we don't care this is a void or delete - let it thru
                                if (transactionType == "10" || transactionType == "11" || transactionType == "01")
                                {
                                    lastErrorMsg = string.Format("Assessment Date: {0:MM/dd/yyyy} HIPPS and ClaimKey are required.", assessDate);
                                    return false;
                                }
                            }
                            break;
                    }
                }
                #endregion
                // The RAP comparison runs only for m0090 years before the year in this condition.
                if (m0090.Year < 2020) //Hipps and claimkey no longer tracked
                {
                    #region RAP Logic
                    // Reads cert id, HIPPS code and initial bill date of the stored assessment
                    // with the same foreign ID; if several rows come back, the last one read wins,
                    // and nulls become 0, empty and year 1.
                    sql.Clear();
                    sql.Append("select pa.Pat_Cert_ID, pa.Hipps_Code, pcp.Initial_Bill_Date ");
                    sql.Append("from Pat_Assessment pa ");
                    sql.Append("inner join Pat_Cert_Period pcp on pcp.Pat_Cert_ID = pa.Pat_Cert_ID ");
                    sql.Append("where pa.Foreign_ID =  @fKey");
                    using (command = new SqlCommand(sql.ToString(), assessment.zenvoriaSystem.sqlDbConnection))
                    {
                        command.Parameters.AddWithValue("@fKey", assessment.foreignID);

                        using (rdr = command.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                certId = (rdr["Pat_Cert_ID"] as int? ?? default(int));
                                hipps = (rdr["Hipps_Code"] as string ?? string.Empty).Trim();
                                cmInitialBillingDate = (rdr["Initial_Bill_Date"] as DateTime? ?? default(DateTime));
                            }
                        }
                    }
                    //if current hipps doesn't match last billed hipps and advanced bill date has populated. Once billed.. cannot re-import hipps that doesn't match.
                    if (cmInitialBillingDate.Year != 1 && hipps != hippsCode)
                    {
                        // Reached only when that cert has a bill date and the stored HIPPS differs
                        // from the incoming one; 0 stays when the lookup returns no row.
                        int rfaId = 0;

                        sql.Clear();
                        sql.Append("select top (1) pa.Foreign_ID ");
                        sql.Append("from Pat_Assessment pa ");
                        sql.Append("inner join Pat_Master pm on pm.Patient_Code = @PatCode ");
                        sql.Append("inner join Pat_Admit pAdmit on pAdmit.Med_Rec_No = @PatAdmitCode ");
                        sql.Append("inner join Pat_Cert_Period pcert on pcert.Admit_ID = pAdmit.Admit_ID ");
                        sql.Append("where pm.Patient_ID = pa.Patient_ID ");
                        sql.Append("and pa.Admit_ID = pcert.Admit_ID ");
                        sql.Append("and pcert.Pat_Cert_ID = @PatCertID ");
                        sql.Append("and pa.Reason_For_Assess in (1, 3, 4) and pa.Validation_Status not in ('I', 'Z') ");
                        using (command = new SqlCommand(sql.ToString(), assessment.zenvoriaSystem.sqlDbConnection))
                        {
                            command.Parameters.AddWithValue("@PatCode", assessment.patientAcct);
                            command.Parameters.AddWithValue("@PatAdmitCode", assessment.patientMRNum);
                            command.Parameters.AddWithValue("@PatCertID", certId);
                            using (rdr = command.ExecuteReader())
                            {
                                while (rdr.Read())
                                {
                                    rfaId = (rdr["Foreign_ID"] as int? ?? default(int));
                                }
                            }
                        }

                        // this import does not match last RFA import, reject
                        if (rfaId.ToString() == assessment.foreignID)
                        {
                            // Rejected when that foreign ID, compared as text, equals this
                            // assessment's foreign ID, since a billed RAP may not take a different
                            // HIPPS.
                            lastErrorMsg = string.Format("RAP was billed with hipps {0} current hipps {1} update not allowed ",
                                                            hipps, assessment.hippsCode);
                            return false;
                        }
                    }
                    #endregion
                }

            }

            // Every applicable check passed.
            return true;
        }
        /// <summary>
        /// Ordered by Assess_Date then Reason_For_Assess with TOP 1, so it yields the earliest
        /// assessment with RFA under 6 for the patient's cert periods on this admission. It sets
        /// the cert fields only when a row exists. The reader and command are not in using blocks,
        /// so Utility.CleanupDataAccess is called for them before returning.
        /// </summary>
        private bool getAssessmentByCert(string patCode, string admitCode)
        {
            bool foundAssess = false;

            StringBuilder sql = new StringBuilder();
            sql.Append("select top 1 pAssess.Assess_Date, pAssess.Foreign_ID ");
            sql.Append("from pat_cert_period pcert  ");
            sql.Append("inner join Pat_Master pm on pm.Patient_Code = @PatCode ");
            sql.Append("inner join Pat_Admit pAdmit on pAdmit.Med_Rec_No = @PatAdmitCode ");
            sql.AppendFormat("inner join Pat_Assessment pAssess on pcert.Pat_Cert_ID = pAssess.Pat_Cert_ID ");
            sql.Append("where pm.Patient_Id = pcert.Patient_id and pcert.Admit_ID = pAdmit.Admit_ID and reason_for_assess < 6 ");
            sql.Append("order by pAssess.Assess_Date, Reason_For_Assess ");
            command = new SqlCommand(sql.ToString(), assessment.zenvoriaSystem.sqlDbConnection);
            // A null account or MR number is sent as an empty string.
            command.Parameters.AddWithValue("@PatCode", patCode ?? string.Empty);
            command.Parameters.AddWithValue("@PatAdmitCode", admitCode ?? string.Empty);
            rdr = command.ExecuteReader();
            if (rdr.HasRows)
            {
                foundAssess = true;
                while (rdr.Read())
                {
                    certForeignID = (rdr["Foreign_ID"] as int? ?? default(int));
                    certAssessDate = (rdr["Assess_Date"] as DateTime? ?? default(DateTime));
                }
            }
            Utility.CleanupDataAccess(rdr, command);
            return foundAssess;
        }
        /// <summary>
        /// "DONOTSEND" (any case, spaces removed) or "-1" (spaces removed) skips agency checks; an
        /// empty submitter ID fails. Otherwise the record's agency code must equal the
        /// Taxonomy_Code stored for that submitter.
        /// </summary>
        private bool verifyAgencyID()
        {
            if (assessment.submitterID.ToUpper().Replace(" ", "") == "DONOTSEND")
                return true;  // no further checking needed
            if (assessment.submitterID.Replace(" ", "") == "-1")
                return true; // this states no scrubbing record found but due to setting flags as no checks needed we let it go thru
            if (string.IsNullOrEmpty(assessment.submitterID))
            {
                lastErrorMsg = "Oasis Agency Code missing";
                return false; // fail missing agency id
            }

            // now the agency is valid so we check for the match on the Taxonomy code on the oasis
            string taxonomyCode = string.Empty; // this is the expected code on the oasis and should be on file
            // Reads the taxonomy code for the OASIS Agency entity; the last row read wins and it
            // stays empty when none is found.
            sql.Clear();
            sql.Append("select Taxonomy_Code from Adm_Entity where entity_type = 'OASIS Agency' and Entity_Code = @submitterID");
            using (command = new SqlCommand(sql.ToString(), assessment.zenvoriaSystem.sqlDbConnection))
            {
                command.Parameters.AddWithValue("@submitterID", assessment.submitterID);
                using (rdr = command.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        taxonomyCode = (rdr["Taxonomy_Code"] as string ?? string.Empty).Trim();
                    }
                }

            }
            // 16 characters at an offset chosen by type: hospice, set version above 2, or older
            // OASIS.
            string oasisAgencyCode;
            if (assessmentType == "HOSPICE")
                oasisAgencyCode = assessment.assessmentRec.Substring(37, 16).Trim();
            else if (setVersion > 2)
                oasisAgencyCode = assessment.assessmentRec.Substring(38, 16).Trim();
            else
                oasisAgencyCode = assessment.assessmentRec.Substring(53, 16).Trim();

            if (oasisAgencyCode == taxonomyCode)
                return true; // all is well

            // The placeholder only makes the error message readable; the comparison above already
            // failed.
            if (string.IsNullOrEmpty(taxonomyCode))
                taxonomyCode = "value not found"; // sql return would be blank so put this for message clarity

            lastErrorMsg = string.Format("Oasis Agency Code missing or mismatched: {0} and {1}",
                oasisAgencyCode, taxonomyCode);
            return false;
        }
        /// <summary>
        /// Re-checks the effective date so hDate.dateObject holds it for the messages. It then
        /// reads the stored Validation_Status for this foreign ID, where the last row wins. No row
        /// leaves the status empty, which passes.
        /// </summary>
        private bool verifyStatus()
        {
            string oasisStatus = string.Empty;
            bool retVal = true;

            hDate.dateString = assessment.effectiveDate;
            if (!hDate.isValid)
            {
                lastErrorMsg = string.Format("has invalid assess date: {0}", assessment.effectiveDate);
                return false;
            }

            sql.Clear();
            sql.Append("select Validation_Status from pat_assessment where Foreign_ID = @fKey");
            using (command = new SqlCommand(sql.ToString(), assessment.zenvoriaSystem.sqlDbConnection))
            {
                command.Parameters.AddWithValue("@fKey", assessment.foreignID);
                using (rdr = command.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        oasisStatus = rdr.GetString(0).Trim();
                    }
                }
            }

            // Statuses A, R, X and Z reject the import, each with its own message; any other
            // status passes.
            switch (oasisStatus)
            {
                case "A":
                    lastErrorMsg = "assess date: {0} OASIS not imported as it has been Accepted by the state";
                    lastErrorMsg = string.Format(lastErrorMsg, hDate.dateObject.Date.ToString("MM/dd/yyyy"));
                    retVal = false;
                    break;
                case "R":
                    lastErrorMsg = "assess date: {0} OASIS Rejected by the state. To send correction/s, unlock the OASIS without increment count in HAS ";
                    lastErrorMsg = string.Format(lastErrorMsg, hDate.dateObject.Date.ToString("MM/dd/yyyy"));
                    retVal = false;
                    break;
                case "X":
                    lastErrorMsg = "assess date: {0} OASIS has already been sent to State";
                    lastErrorMsg = string.Format(lastErrorMsg, hDate.dateObject.Date.ToString("MM/dd/yyyy"));
                    retVal = false;
                    break;
                case "Z":
                    lastErrorMsg = "assess date: {0} Inactivated OASIS has already been sent to State";
                    lastErrorMsg = string.Format(lastErrorMsg, hDate.dateObject.Date.ToString("MM/dd/yyyy"));
                    retVal = false;
                    break;

                default:
                    break;
            }
            return retVal;
        }
    }
}
