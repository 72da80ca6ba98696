/*
 * Holds one entity record (names, address, identifiers, phones and flags) and saves it to the
 * Adm_Entity table, updating the row whose Entity_Type and Entity_Code match or inserting a new
 * one. Callers fill the public fields and set zenvoriaSystem, whose connection and settings every
 * query uses. Validate and the property setters record problems in strMessage, and Export skips
 * all database work when that message is set. Export looks up the existing row, picks the update
 * or insert path, calls UpdateDB and then writes the phones. UpdateDB builds parameterised SQL
 * through buildSQL, re-reads the Entity_ID, and for Employees also writes state ID licenses and
 * queues a notification message.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using MelraFen.Database;
using System.Text.RegularExpressions;
using System.Text;
using MelraFen.Models;

namespace MelraFen
{
    /// <summary>
    /// Instances keep state between calls: the lookup in Export fills iEntityId, terminateDate and
    /// the Medicare flags that UpdateDB then reads, so one instance should be used for one record
    /// at a time.
    /// </summary>
    public class HasEntity
    {
        /// <summary>
        /// Supplies sqlDbConnection, dbName and the system settings; it must be assigned before any
        /// method that queries the database.
        /// </summary>
        public Common.ZENVORIASystem zenvoriaSystem;
        private Utilities utils = new Utilities();
        /// <summary>
        /// Empty means no error so far; the setters, Validate and UpdateDB overwrite it, and Export
        /// returns false whenever it is not empty.
        /// </summary>
        public string strMessage = String.Empty;
        public string strEvvPayerId;
        public string strEvvPlanId;
        public string strEntityType;
        public string strEntityCode;
        public string strNameFirst;
        public string strNameMiddle;
        public string strNameLast;
        public string strNamePrefix;
        public string strNameSuffix;
        public string strAuthReq;
        public string strIsAggregator = "N";
        public string strFullName;
        public string strAddress1;
        public string strAddress2;
        public string strCity;
        public string strEmailAddr;
        public string strContact;
        public string strTaxonomyCode;
        public string strProviderNo;
        public string strLicenseStop;
        public string strSocSecNo;
        public string strFedTaxID;
        public string strMedicareNo;
        public string strMedicaidNo;
        public string strAdmSchedLinkID;
        public string strEntityRefID;
        public string strSpecialty;
        public string strTerminateDate;
        /// <summary>
        /// UpdateDB rewrites this field in place: "I" becomes "N" and any other value, including
        /// empty, becomes "Y".
        /// </summary>
        public string strIsActive;
        /// <summary>
        /// Column names addressed by position: UpdateDB passes strColnames[n] to buildSQL and
        /// builds the insert column list in this array's order, so reordering entries changes which
        /// value lands in which column.
        /// </summary>
        private string[] strColnames;
        /// <summary>
        /// Set in Export from the Windows user id and written to Modified_User.
        /// </summary>
        private string strUserId;
        private string strState;
        private string strZip;
        /// <summary>
        /// This and strPinNo are written with their values only when the sEvvVendor setting is
        /// "MCG+"; otherwise UpdateDB passes empty strings, which buildSQL turns into NULL.
        /// </summary>
        public string strEvvUserName = String.Empty;
        public string strPinNo = String.Empty;
        /// <summary>
        /// A value that stateCodes rejects leaves the previous state in place and only sets
        /// strMessage, so a bad assignment does not clear an earlier valid state.
        /// </summary>
        public string strStateCode
        {
            get { return strState; }
            set
            {
                if(!stateCodes.validateStateCode(value))
                {
                    strMessage = String.Format("Missing or invalid state code");
                    return;
                }
                strState = value;
            }
        }
        /// <summary>
        /// For Institute and Insurance the zip is reduced to digits and reformatted, so
        /// strEntityType must be set before this property is assigned, or the value is stored
        /// unchanged.
        /// </summary>
        public string strZipCode
        {
            get { return strZip; }
            set
            {
                if (strEntityType == "Institute" || strEntityType == "Insurance")
                {
                    // Example: "12345-6789" becomes "123456789" (9 digits) and is stored as "12345
                    // 6789"; "1234" has 4 digits, so strMessage is set and strZip keeps its old
                    // value.
                    string truncZip = Regex.Replace(value, "[^0-9]", "");
                    switch (truncZip.Length)
                    {
                        case 0:
                        case 5:
                            strZip = truncZip;
                            break;
                        case 9:
                            strZip = String.Format("{0} {1}", truncZip.Substring(0, 5), truncZip.Substring(5, 4));
                            break;
                        default:
                            strMessage = String.Format("If zip is entered it must be either 5 or 9 characters long.");
                            break;
                    }
                }
                else
                {
                    // Other entity types store the value exactly as given, with no length check.
                    strZip = value;
                }
             }
        }
        public string strCounty_ID;
        public string strPayType;
        public string strAddress_GPS;

        /// <summary>
        /// The command and reader are shared fields reassigned by every query; each using block
        /// disposes them when it ends.
        /// </summary>
        private SqlCommand cmd;
        private SqlDataReader rdr;
        /// <summary>
        /// Holds default(DateTime), year 1, when the stored Terminate_Date is NULL or no row was
        /// found; UpdateDB tests Year == 1 to detect that case.
        /// </summary>
        public DateTime terminateDate;
        /// <summary>
        /// Reused for the state ID and queue statements in UpdateDB; each use clears it before
        /// appending.
        /// </summary>
        protected StringBuilder sqlString = new StringBuilder();
        private List<SqlParameter> sqlParams = new List<SqlParameter>();

        public string strUserName;
        public string strUUID;
        public string strIfacePath;
        public string strGender;
        public string strDOB;

        public bool systemXmlFlag;
        public bool bSuccess;

        private bool bUpdated = true;

        /// <summary>
        /// Keyed by a phone type letter; Export writes only the keys "B", "F", "C" and "H", in that
        /// order, and ignores any other key.
        /// </summary>
        public Dictionary<string, string> phones = new Dictionary<string, string>();

        public Int32 iEntityRefID;

        private Common.StateCodes stateCodes = new Common.StateCodes();

        /// <summary>
        /// The four single-character flags that Employees store packed in Medicare_No; Export fills
        /// the third and fourth from the existing row and UpdateDB sets the first two.
        /// </summary>
        private medicareNoFlags medicareNo = new medicareNoFlags();

        public Int32 iEntityId;
        /// <summary>
        /// May be null; when it has entries and the entity is an Employee, each entry becomes an
        /// open Adm_License row after the entity is saved.
        /// </summary>
        public List<StateID> stateIDsList;

        /// <summary>
        /// Written to the Foreign_Id column on both the update and insert paths; GetEntityId(int)
        /// looks rows up by this value.
        /// </summary>
        public Int32 Foreign_Id;

        /// <summary>
        /// Fills the column name table and starts most string fields as empty, so the ""
        /// comparisons, Trim and Length calls in Validate and UpdateDB see empty rather than null
        /// for those fields.
        /// </summary>
        public HasEntity()
        {
            // 33 entries, indexes 0 to 32; UpdateDB refers to them by these numbers.
            strColnames = new string[33];
            strColnames[0] = "Entity_ID";
            strColnames[1] = "Entity_Type";
            strColnames[2] = "Entity_Code";
            strColnames[3] = "Name_First";
            strColnames[4] = "Name_Middle";
            strColnames[5] = "Name_Last";
            strColnames[6] = "Name_Prefix";
            strColnames[7] = "Name_Suffix";
            strColnames[8] = "Name_Full";
            strColnames[9] = "Address_1";
            strColnames[10] = "Address_2";
            strColnames[11] = "City";
            strColnames[12] = "State";
            strColnames[13] = "Zip";
            strColnames[14] = "Email_Addr";
            strColnames[15] = "Contact";
            strColnames[16] = "Taxonomy_Code";
            strColnames[17] = "Provider_No";
            strColnames[18] = "Soc_Sec_No";
            strColnames[19] = "Fed_Tax_ID";
            strColnames[20] = "Medicare_No";
            strColnames[21] = "Medicaid_No";
            strColnames[22] = "Adm_Sched_Link_ID";
            strColnames[23] = "Entity_Ref_ID";
            strColnames[24] = "Specialty";
            strColnames[25] = "Terminate_Date";
            strColnames[26] = "Modified_User";
            strColnames[27] = "Modified_Date";
            strColnames[28] = "Is_Active";
            strColnames[29] = "County_ID";
            strColnames[30] = "Alias_Name";
            strColnames[31] = "Pin_No";
            strColnames[32] = "GeoCode";

            strEntityType = "";
            strEntityCode = "";
            strNameFirst = "";
            strNameMiddle = "";
            strNameLast = "";
            strNamePrefix = "";
            strNameSuffix = "";
            strAddress1 = "";
            strAddress2 = "";
            strCity = "";
            strState = "";
            strZip = "";
            strEmailAddr = "";
            strContact = "";
            strTaxonomyCode = "";
            strProviderNo = "";
            strSocSecNo = "";
            strFedTaxID = "";
            strMedicareNo = "";
            strMedicaidNo = "";
            strAdmSchedLinkID = "";
            strEntityRefID = "";
            strSpecialty = "";
            strTerminateDate = "";
            strIsActive = "";
            strCounty_ID = "";
            strLicenseStop = "";
            strGender = "";
            strDOB = "";
            strUserName = string.Empty;
            strAddress_GPS = string.Empty;
        }
        /// <summary>
        /// Records a failed check in strMessage and returns; Doctors with invalid characters in
        /// first or last name are rejected, while other types pass true to the same helper on five
        /// name and address fields and ignore its result, so whatever it does to those ref fields
        /// is what gets saved.
        /// </summary>
        public void Validate()
        {
            // An empty code records a message but the checks continue, so a later failure replaces
            // this message text.
            if (strEntityCode == "")
            {
                strMessage = String.Format("record contained no entity code");
            }

            // The 12-character limit matches the length buildSQL enforces for Entity_Code in
            // UpdateDB.
            if (strEntityCode.Length > 12)
            {
                strMessage = String.Format("entity code may not be longer than 12 characters");
                return;
            }

            if (strEntityType == "Doctor")
            {
                if (utils.ContainSpecialCharsAlt(ref strNameLast, false) || utils.ContainSpecialCharsAlt(ref strNameFirst, false))
                {
                    strMessage = string.Format("Invalid characters found in Doctor Name");
                    return;
                }
            }
            else
            {
                utils.ContainSpecialCharsAlt(ref strNameLast, true);
                utils.ContainSpecialCharsAlt(ref strNameFirst, true);
                utils.ContainSpecialCharsAlt(ref strAddress1, true);
                utils.ContainSpecialCharsAlt(ref strAddress2, true);
                utils.ContainSpecialCharsAlt(ref strCity, true);
            }
        }

        /// <summary>
        /// Returns the Entity_ID for the type and code and also stores it in iEntityId; it is 0
        /// when no row matches, and when several match the last row read wins.
        /// </summary>
        public Int32 getEntityId(string strEntityType, string strEntityCode)
        {
            iEntityId = 0;
            string sql = "select Entity_ID from Adm_Entity where Entity_Type = @entityType and Entity_Code = @entityCode ";
            using (cmd = new SqlCommand(sql, zenvoriaSystem.sqlDbConnection))
            {
                cmd.Parameters.AddWithValue("@entityType", strEntityType ?? string.Empty);
                cmd.Parameters.AddWithValue("@entityCode", strEntityCode ?? string.Empty);

                using (rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        iEntityId = rdr.GetInt32(0);
                    }
                }
            }

            return iEntityId;
        }
        /// <summary>
        /// Returns true only when strMessage is empty at the end, so an error recorded earlier by
        /// Validate, a setter, or during UpdateDB yields false.
        /// </summary>
        public bool Export()
        {
            Utilities utils = new Utilities();

            // With a message already set, no lookup, write or phone update happens.
            if (String.IsNullOrEmpty(strMessage))
            {
                // A closed connection gets one reopen attempt; if that fails the failure is logged
                // and rethrown wrapped with the original exception text.
                if (zenvoriaSystem.sqlDbConnection.State != System.Data.ConnectionState.Open)
                {
                    try
                    {
                        utils.Add(strIfacePath, "DB Connection Not Open. ReTrying");
                        zenvoriaSystem.sqlDbConnection.Open();
                    }
                    catch (Exception e)
                    {
                        utils.Add(strIfacePath, "DB Connection Not Open. ReTry Failed");
                        throw new Exception("DB Connection Not Open. ReTry Failed: " + e);
                    }
                }

                string sql = string.Empty;

                strUserId = Common.Utility.getWindowsUserId();

                sql = "select * from Adm_Entity where Entity_Type = @entityType and Entity_Code = @entityCode ";
                using (cmd = new SqlCommand(sql, zenvoriaSystem.sqlDbConnection))
                {
                    cmd.Parameters.AddWithValue("@entityType", strEntityType ?? string.Empty);
                    cmd.Parameters.AddWithValue("@entityCode", strEntityCode ?? string.Empty);

                    using (rdr = cmd.ExecuteReader())
                    {
                        // Reset before reading so that no matching row leaves 0, which selects the
                        // insert path below.
                        iEntityId = 0;
                        while (rdr.Read())
                        {
                            iEntityId = rdr.GetInt32(0);
                            terminateDate = rdr["Terminate_Date"] as DateTime? ?? default(DateTime);
                            // Padding to four characters keeps the Substring calls in range: a
                            // NULL column becomes "NNNN" and "YN" becomes "YNNN", giving "N" for
                            // both carried flags; the first two characters are recomputed by
                            // UpdateDB.
                            string flags = (rdr["Medicare_No"] as string ?? "").PadRight(4, 'N');
                            medicareNo.pessimisticScheduling = flags.Substring(2, 1);
                            medicareNo.staffing = flags.Substring(3, 1);
                        }
                    }
                }

                // A positive id means the row exists and is updated; 0 means a new row is
                // inserted.
                if (iEntityId > 0)
                {
                    bUpdated = true;
                }
                else
                {
                    bUpdated = false;
                }

                // UpdateDB ends by re-reading Entity_ID, so on the insert path iEntityId holds the
                // new row's id before it is handed to HasPhone below.
                UpdateDB();
                if (phones.Count != 0)
                {
                    String thephone = "";
                    // One HasPhone object is reused; its type and number are reset before each
                    // Update call.
                    HasPhone hasPhone = new HasPhone(zenvoriaSystem.sqlDbConnection);
                    hasPhone.strIfacePath = strIfacePath;
                    hasPhone.iEntityId = iEntityId;

                    if (phones.TryGetValue("B", out thephone))
                    {
                        hasPhone.strType = "B";
                        hasPhone.strPhoneNumber = thephone;
                        hasPhone.Update();
                    }

                    if (phones.TryGetValue("F", out thephone))
                    {
                        hasPhone.strType = "F";
                        hasPhone.strPhoneNumber = thephone;
                        hasPhone.Update();
                    }

                    if (phones.TryGetValue("C", out thephone))
                    {
                        hasPhone.strType = "C";
                        hasPhone.strPhoneNumber = thephone;
                        hasPhone.Update();
                    }

                    if (phones.TryGetValue("H", out thephone))
                    {
                        hasPhone.strType = "H";
                        hasPhone.strPhoneNumber = thephone;
                        hasPhone.Update();
                    }
                }
            }
            if (strMessage != "")
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Writes the entity with the update or insert statement chosen by bUpdated, then re-reads
        /// Entity_ID and, for Employees, writes state ID licenses and queues a vendor message;
        /// errors in those last two steps go to strMessage instead of being thrown.
        /// </summary>
        private void UpdateDB()
        {
            string sql;
            string sqlupdt;
            string temp;

            // Clearing restarts parameter numbering at @p0 so the names in this statement match
            // the parameters added to the command.
            sqlParams.Clear();

            if (strIsActive == "I")
            {
                strIsActive = "N";
            }
            else
            {
                strIsActive = "Y";
            }

            if (bUpdated)
            {
                sqlupdt = "update Adm_Entity Set ";
                // The code is stored uppercase, and the where clause below also uppercases the
                // code parameter so the update finds the stored row.
                sqlupdt = buildSQL(sqlupdt, strEntityCode.ToUpper(), strColnames[ 2], 12);
                sqlupdt = buildSQL(sqlupdt, strNameFirst, strColnames[ 3], 20);
                sqlupdt = buildSQL(sqlupdt, strNameMiddle, strColnames[ 4], 20);
                sqlupdt = buildSQL(sqlupdt, strNameLast, strColnames[ 5], 25);
                sqlupdt = buildSQL(sqlupdt, strNamePrefix, strColnames[ 6], 10);
                sqlupdt = buildSQL(sqlupdt, strNameSuffix, strColnames[ 7], 10);
                // Name_Full is "Last, First" when a first name exists, otherwise just the last
                // name; for example "Smith" and "Ann" give "Smith, Ann", truncated to 70
                // characters.
                if (strNameFirst != "")
                {
                    sqlupdt = buildSQL(sqlupdt, strNameLast + ", " + strNameFirst, strColnames[ 8], 70);
                }
                else
                {
                    sqlupdt = buildSQL(sqlupdt, strNameLast, strColnames[ 8], 70);
                }

                // With no second line, the trimmed first line moves into Address_2 and Address_1
                // becomes empty; otherwise the two lines swap, e.g. "12 Main St" and "Apt 4" are
                // saved as Address_1 "Apt 4" and Address_2 "12 Main St"; the fields themselves are
                // changed.
                if (strAddress2.Trim() == "")
                {
                    strAddress2 = strAddress1.Trim();
                    strAddress1 = "";
                }
                else
                {
                    temp = strAddress2;
                    strAddress2 = strAddress1;
                    strAddress1 = temp;
                }

                sqlupdt = buildSQL(sqlupdt, strAddress1, strColnames[ 9], 30);
                sqlupdt = buildSQL(sqlupdt, strAddress2, strColnames[ 10], 30);
                sqlupdt = buildSQL(sqlupdt, strCity, strColnames[ 11], 30);
                sqlupdt = buildSQL(sqlupdt, strState, strColnames[ 12], 2);
                sqlupdt = buildSQL(sqlupdt, strZip, strColnames[ 13], 10);

                // Optional columns are included only when non-empty, so a blank value leaves the
                // stored column unchanged instead of writing NULL.
                if (!String.IsNullOrEmpty(strEmailAddr))
                {
                    sqlupdt = buildSQL(sqlupdt, strEmailAddr, strColnames[ 14], 40);
                }

                if (!String.IsNullOrEmpty(strContact))
                {
                    sqlupdt = buildSQL(sqlupdt, strContact, strColnames[ 15], 30);
                }

                if (!String.IsNullOrEmpty(strTaxonomyCode))
                {
                    sqlupdt = buildSQL(sqlupdt, strTaxonomyCode, strColnames[16], 20);
                }

                if (!String.IsNullOrEmpty(strProviderNo))
                {
                    sqlupdt = buildSQL(sqlupdt, strProviderNo, strColnames[17], 20);
                }

                if (!String.IsNullOrEmpty(strSocSecNo))
                {
                    sqlupdt = buildSQL(sqlupdt, strSocSecNo, strColnames[18], 11);
                }

                if (!String.IsNullOrEmpty(strFedTaxID))
                {
                    sqlupdt = buildSQL(sqlupdt, strFedTaxID, strColnames[19], 20);
                }

                // Employees skip this because their Medicare_No is rebuilt from the flag object
                // further down.
                if (!String.IsNullOrEmpty(strMedicareNo) && strEntityType != "Employee")
                {
                    sqlupdt = buildSQL(sqlupdt, strMedicareNo, strColnames[20], 20);
                }

                if (!String.IsNullOrEmpty(strMedicaidNo))
                {
                    sqlupdt = buildSQL(sqlupdt, strMedicaidNo, strColnames[21], 20);
                }

                if (!String.IsNullOrEmpty(strAdmSchedLinkID))
                {
                    sqlupdt = buildSQL(sqlupdt, strAdmSchedLinkID, strColnames[22], 36);
                }

                if (!String.IsNullOrEmpty(strEntityRefID))
                {
                    sqlupdt = buildSQL(sqlupdt, strEntityRefID, strColnames[23]);
                }

                if (!String.IsNullOrEmpty(strSpecialty))
                {
                    sqlupdt = buildSQL(sqlupdt, strSpecialty, strColnames[24], 30);
                }

                if (strEntityType == "Employee")
                {
                    // Uses the iEntityId found by the lookup in Export, since on this path the row
                    // already exists.
                    Employee employee = new Employee
                    {
                        strDOB = strDOB,
                        zenvoriaSystem = zenvoriaSystem,
                        iEntityId = iEntityId,
                        strGender = strGender
                    };

                    employee.Update_License_DOB();
                    // Terminate_Date is written only when the stored date is NULL (year 1) or the
                    // employee is active, so an inactive employee keeps an existing stored
                    // termination date.
                    if (terminateDate.Year == 1 || strIsActive == "Y")
                    {
                        sqlupdt = buildSQL(sqlupdt, strTerminateDate, strColnames[25]);
                    }

                    // Any pay type other than "contract", in any letter case, sets the contract
                    // flag to "N".
                    if (strPayType.ToLower() == "contract")
                    {
                        medicareNo.contract = "Y";
                    }
                    else
                    {
                        medicareNo.contract = "N";
                    }

                    if (strIsActive == "N")
                    {
                        medicareNo.terminated = "Y";
                    }
                    else
                    {
                        medicareNo.terminated = "N";
                    }
                    // Medicare_No is written as a four-character literal in the order contract,
                    // terminated, pessimistic scheduling, staffing; a non-contract inactive
                    // employee whose row held "NNYN" gets "NYYN", and the trailing ", " keeps the
                    // SET list pattern intact.
                    sqlupdt = sqlupdt + " " + strColnames[ 20] + "='" + medicareNo.contract + medicareNo.terminated + medicareNo.pessimisticScheduling + medicareNo.staffing + "', ";
                }

                // For Doctors the terminate date is always written, so an empty value clears the
                // stored date to NULL.
                if (strEntityType == "Doctor")
                {
                    sqlupdt = buildSQL(sqlupdt, strTerminateDate, strColnames[25]);
                }

                sqlupdt = buildSQL(sqlupdt, strIsActive, strColnames[28], 1);
                sqlupdt = buildSQL(sqlupdt, strUserId, strColnames[26]);
                if (zenvoriaSystem.getSystemValue("sEvvVendor") != null && zenvoriaSystem.getSystemValue("sEvvVendor").Trim() == "MCG+")
                {
                    sqlupdt = buildSQL(sqlupdt, strEvvUserName, strColnames[30], 60);
                    sqlupdt = buildSQL(sqlupdt, strPinNo, strColnames[31], 12);
                }
                else
                {
                    // For other vendors both columns are written as NULL, clearing any stored
                    // alias and pin.
                    sqlupdt = buildSQL(sqlupdt, string.Empty, strColnames[30], 60);
                    sqlupdt = buildSQL(sqlupdt, string.Empty, strColnames[31], 12);
                }

                // On update GeoCode is written only for Institutes; other types keep the stored
                // value.
                if(strEntityType == "Institute")
                {
                    sqlupdt = buildSQL(sqlupdt, strAddress_GPS, strColnames[32], 30);
                }

                // Modified_Date is written as text from the current time truncated to whole
                // seconds.
                sqlupdt = sqlupdt + "Modified_Date='" + Common.DateTimeEx.Truncate(DateTime.Now, TimeSpan.TicksPerSecond).ToString() + "',";
                sqlupdt = sqlupdt + "Foreign_Id='" + Foreign_Id.ToString() + "',";

                // Every piece of the SET list ends with a comma, so replacing the last character
                // with a space ends the list before the where clause.
                char[] charstrippr;
                charstrippr = sqlupdt.ToCharArray();
                charstrippr[sqlupdt.Length - 1] = ' ';
                sql = new string(charstrippr);

                sql = sql + " where Entity_Type = @entityType and Entity_Code = @entityCode";

                using (cmd = new SqlCommand(sql, zenvoriaSystem.sqlDbConnection))
                {
                    cmd.Parameters.AddWithValue("@entityType", strEntityType ?? string.Empty);
                    cmd.Parameters.AddWithValue("@entityCode", strEntityCode.ToUpper());
                    // Parameters are added in the order buildSQL created them, matching the @pN
                    // names embedded in the text.
                    cmd.Parameters.AddRange(sqlParams.ToArray());
                    // bSuccess is true when at least one row was changed.
                    bSuccess = cmd.ExecuteNonQuery() > 0;
                }
            }
            else
            {
                // The column list comes from strColnames minus Entity_ID and Adm_Sched_Link_ID,
                // plus Foreign_Id, and the values below must follow exactly that order.
                sqlupdt = "insert into Adm_Entity (";
                foreach (string label in strColnames)
                {
                    if (label != "Entity_ID" && label != "Adm_Sched_Link_ID")
                    {
                        sqlupdt += label + ",";
                    }
                }
                sqlupdt = sqlupdt + "Foreign_Id,";

                char[] charstrippr;
                charstrippr = sqlupdt.ToCharArray();
                // Replacing the trailing comma with ')' closes the column list.
                charstrippr[sqlupdt.Length - 1] = ')';
                sqlupdt = new string(charstrippr);

                // The first value, @entityType, fills Entity_Type, the first listed column.
                sqlupdt = sqlupdt + " values (@entityType,";
                sqlupdt = buildSQL(sqlupdt, strEntityCode.ToUpper(), strColnames[ 2], 12);
                sqlupdt = buildSQL(sqlupdt, strNameFirst, strColnames[ 3], 20);
                sqlupdt = buildSQL(sqlupdt, strNameMiddle, strColnames[ 4], 20);
                sqlupdt = buildSQL(sqlupdt, strNameLast, strColnames[ 5], 25);
                sqlupdt = buildSQL(sqlupdt, strNamePrefix, strColnames[ 6], 10);
                sqlupdt = buildSQL(sqlupdt, strNameSuffix, strColnames[ 7], 10);
                if (strNameFirst != "")
                {
                    sqlupdt = buildSQL(sqlupdt, strNameLast + ", " + strNameFirst, strColnames[ 8], 70);
                }
                else
                {
                    sqlupdt = buildSQL(sqlupdt, strNameLast, strColnames[ 8], 70);
                }

                if (strAddress2.Trim() == "")
                {
                    strAddress2 = strAddress1.Trim();
                    strAddress1 = "";
                }
                else
                {
                    temp = strAddress2;
                    strAddress2 = strAddress1;
                    strAddress1 = temp;
                }
                sqlupdt = buildSQL(sqlupdt, strAddress1, strColnames[ 9], 30);
                sqlupdt = buildSQL(sqlupdt, strAddress2, strColnames[ 10], 30);
                sqlupdt = buildSQL(sqlupdt, strCity, strColnames[ 11], 30);
                sqlupdt = buildSQL(sqlupdt, strState, strColnames[ 12], 2);
                sqlupdt = buildSQL(sqlupdt, strZip, strColnames[ 13], 10);
                sqlupdt = buildSQL(sqlupdt, strEmailAddr, strColnames[ 14], 40);
                sqlupdt = buildSQL(sqlupdt, strContact, strColnames[ 15], 30);
                sqlupdt = buildSQL(sqlupdt, strTaxonomyCode, strColnames[ 16], 20);
                sqlupdt = buildSQL(sqlupdt, strProviderNo, strColnames[ 17], 20);
                sqlupdt = buildSQL(sqlupdt, strSocSecNo, strColnames[ 18], 11);
                sqlupdt = buildSQL(sqlupdt, strFedTaxID, strColnames[ 19], 20);

                // A new employee starts with both scheduling and staffing flags "N", so an active
                // contract employee gets Medicare_No "YNNN".
                if (strEntityType == "Employee")
                {
                    if(strPayType.ToLower() == "contract")
                    {
                        medicareNo.contract = "Y";
                    }
                    else
                    {
                        medicareNo.contract = "N";
                    }

                    if (strIsActive == "N")
                    {
                        medicareNo.terminated = "Y";
                    }
                    else
                    {
                        medicareNo.terminated = "N";
                    }

                    medicareNo.pessimisticScheduling = "N";
                    medicareNo.staffing = "N";
                    strMedicareNo = medicareNo.contract + medicareNo.terminated + medicareNo.pessimisticScheduling + medicareNo.staffing;
                }

                // Non-employees store strMedicareNo as given, truncated to 20 characters.
                sqlupdt = buildSQL(sqlupdt, strMedicareNo, strColnames[ 20], 20);

                sqlupdt = buildSQL(sqlupdt, strMedicaidNo, strColnames[ 21], 20);
                // buildSQL returns the text unchanged for this label, matching its omission from
                // the column list.
                sqlupdt = buildSQL(sqlupdt, strAdmSchedLinkID, strColnames[ 22], 36);
                sqlupdt = buildSQL(sqlupdt, strEntityRefID, strColnames[ 23]);
                sqlupdt = buildSQL(sqlupdt, strSpecialty, strColnames[ 24], 30);
                sqlupdt = buildSQL(sqlupdt, strTerminateDate, strColnames[ 25]);
                sqlupdt = buildSQL(sqlupdt, strUserId, strColnames[ 26]);
                // This literal timestamp fills Modified_Date, which follows Modified_User in the
                // column order.
                sqlupdt = sqlupdt + "'" + Common.DateTimeEx.Truncate(DateTime.Now, TimeSpan.TicksPerSecond).ToString() + "',";
                sqlupdt = buildSQL(sqlupdt, strIsActive, strColnames[ 28], 1);
                sqlupdt = buildSQL(sqlupdt, strCounty_ID, strColnames[ 29]);

                if (zenvoriaSystem.getSystemValue("sEvvVendor") != null && zenvoriaSystem.getSystemValue("sEvvVendor").Trim() == "MCG+")
                {
                    sqlupdt = buildSQL(sqlupdt, strEvvUserName, strColnames[30], 60);
                    sqlupdt = buildSQL(sqlupdt, strPinNo, strColnames[31], 12);
                }
                else
                {
                    sqlupdt = buildSQL(sqlupdt, string.Empty, strColnames[30], 60);
                    sqlupdt = buildSQL(sqlupdt, string.Empty, strColnames[31], 12);
                }

                sqlupdt = buildSQL(sqlupdt, strAddress_GPS, strColnames[32], 30);
                sqlupdt = buildSQL(sqlupdt, Foreign_Id.ToString(), "Foreign_Id");
                // The values list also ends with a comma, which becomes the closing ')'.
                charstrippr = sqlupdt.ToCharArray();
                charstrippr[sqlupdt.Length - 1] = ')';
                sql = new string(charstrippr);

                using (cmd = new SqlCommand(sql, zenvoriaSystem.sqlDbConnection))
                {
                    cmd.Parameters.AddWithValue("@entityType", strEntityType ?? string.Empty);
                    cmd.Parameters.AddRange(sqlParams.ToArray());
                    bSuccess = cmd.ExecuteNonQuery() > 0;
                }

                // On the insert path iEntityId is still 0, so the new row's id is looked up before
                // the employee's license and DOB update.
                if (strEntityType == "Employee")
                {
                    Employee employee = new Employee
                    {
                        strDOB = strDOB,
                        zenvoriaSystem = zenvoriaSystem,
                        iEntityId = GetEntityId(strEntityType, strEntityCode),
                        strGender = strGender
                    };

                    employee.Update_License_DOB();
                }
            }

            // Both paths re-read the id, so iEntityId is the saved row's Entity_ID, or 0 if the
            // row cannot be found.
            sql = "select * from Adm_Entity where Entity_Type = @entityType and Entity_Code = @entityCode ";
            iEntityId = 0;
            using (cmd = new SqlCommand(sql, zenvoriaSystem.sqlDbConnection))
            {
                cmd.Parameters.AddWithValue("@entityType", strEntityType ?? string.Empty);
                cmd.Parameters.AddWithValue("@entityCode", strEntityCode ?? string.Empty);

                using (rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        iEntityId = rdr["Entity_ID"] as int? ?? default(int);
                    }
                }

                if (stateIDsList != null)
                {
                    if (strEntityType == "Employee" && stateIDsList.Count > 0)
                    {
                        try
                        {
                            int idRenewalType = 0;

                            // For each state ID, a Renewal Type category named "MCDSTATEID" plus
                            // the state code is fetched or created, then the employee's open
                            // license for that category is inserted or updated.
                            foreach (StateID stateId in stateIDsList)
                            {
                                sqlString.Clear();
                                // Either branch returns one row with a Category_ID column: the new
                                // identity after an insert, or the existing category's id.
                                sqlString.Append("if not exists ");
                                sqlString.Append("( ");
                                sqlString.Append("select Category_ID ");
                                sqlString.Append("from Adm_Category ");
                                sqlString.Append("where Category_Type = 'Renewal Type' and Category_Code = @catCode ");
                                sqlString.Append(") ");
                                sqlString.Append("begin ");
                                sqlString.Append("insert into Adm_Category(Category_Type, Category_Code, Description, Is_Active, Modified_User, Modified_Date) ");
                                sqlString.Append("values(@type, @catCode, @desc, @active, @user, @modDate); SELECT CAST(scope_identity() AS int) as Category_ID ");
                                sqlString.Append("end ");
                                sqlString.Append("else ");
                                sqlString.Append("begin ");
                                sqlString.Append("select Category_ID ");
                                sqlString.Append("from Adm_Category ");
                                sqlString.Append("where Category_Type = @type and Category_Code = @catCode ");
                                sqlString.Append("end ");

                                using (cmd = new SqlCommand(sqlString.ToString(), zenvoriaSystem.sqlDbConnection))
                                {
                                    cmd.Parameters.AddWithValue("@type", "Renewal Type");
                                    // For state code "TX" the category code is "MCDSTATEIDTX" and
                                    // the description "Medicaid State ID TX".
                                    cmd.Parameters.AddWithValue("@catCode", "MCDSTATEID" + stateId.StateCode);
                                    cmd.Parameters.AddWithValue("@desc", "Medicaid State ID " + stateId.StateCode);
                                    cmd.Parameters.AddWithValue("@active", "Y");
                                    cmd.Parameters.AddWithValue("@user", Common.Utility.getWindowsUserId());
                                    cmd.Parameters.AddWithValue("@modDate", Common.DateTimeEx.Truncate(DateTime.Now, TimeSpan.TicksPerSecond));

                                    using (rdr = cmd.ExecuteReader())
                                    {
                                        while (rdr.Read())
                                        {
                                            idRenewalType = rdr["Category_ID"] as int? ?? default(int);
                                        }
                                    }
                                }

                                sqlString.Clear();
                                // Only licenses with End_Date NULL count as open; an existing open
                                // license gets the new number and today's date as its start date.
                                sqlString.Append("if not exists ");
                                sqlString.Append("( ");
                                sqlString.Append("select License_ID ");
                                sqlString.Append("from Adm_License ");
                                sqlString.Append("where Entity_ID = @EntityId and Cat_Renewal_ID = @CatRenewalID and End_Date is null ");
                                sqlString.Append(") ");
                                sqlString.Append("begin ");
                                sqlString.Append("insert into Adm_License(Entity_ID, Cat_Renewal_ID, Start_Date, License_No, Modified_Date) ");
                                sqlString.Append("values(@EntityId, @CatRenewalID, @StartDate, @licenseNo, getdate()) ");
                                sqlString.Append("end ");
                                sqlString.Append("else ");
                                sqlString.Append("begin ");
                                sqlString.Append("update Adm_License set License_No = @licenseNo, Start_Date = @StartDate, Modified_Date = getDate() where Entity_ID = @EntityId and Cat_Renewal_ID = @CatRenewalID and End_Date is null ");
                                sqlString.Append("select 'update' ");
                                sqlString.Append("end ");

                                using (cmd = new SqlCommand(sqlString.ToString(), zenvoriaSystem.sqlDbConnection))
                                {
                                    cmd.Parameters.AddWithValue("@EntityId", iEntityId);
                                    cmd.Parameters.AddWithValue("@CatRenewalID", idRenewalType);
                                    cmd.Parameters.AddWithValue("@StartDate", DateTime.Now.Date);
                                    cmd.Parameters.AddWithValue("@licenseNo", stateId.StateId);
                                    cmd.Parameters.AddWithValue("@modDate", Common.DateTimeEx.Truncate(DateTime.Now, TimeSpan.TicksPerSecond));

                                    cmd.ExecuteNonQuery();
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // A failure stops the remaining state IDs and records the message,
                            // which makes Export return false.
                            string strErr = e.Message;
                            strMessage = e.Message;
                        }
                    }
                }

                try
                {
                    string strScopeID;
                    string strVendor;

                    // TryGetValue leaves null for a missing setting, so without an sEvvScope value
                    // nothing is queued.
                    zenvoriaSystem.systemSettingList.TryGetValue("sEvvScope", out strScopeID);
                    zenvoriaSystem.systemSettingList.TryGetValue("sEvvVendor", out strVendor);

                    if (strEntityType == "Employee" && !string.IsNullOrEmpty(strScopeID))
                    {
                        string sMsgName = string.Empty;

                        // Only the "MCG" and "MCG+" vendors map to a message name; any other
                        // vendor queues nothing.
                        switch (strVendor)
                        {
                            case "MCG":
                                sMsgName = "SendEvvResources";
                                break;
                            case "MCG+":
                                sMsgName = "EvvResourceUpdated";
                                break;
                            default:
                                break;
                        }

                        if (sMsgName != string.Empty)
                        {
                            sqlString.Clear();
                            sqlString.Append("insert into Sys_Proxy_Queue (DataBaseName, DataSource, ScopeID, Service, MessageName, HasRecordID, HasTableName) ");
                            sqlString.Append("values (@dbName, @dataSource, @scopeID, @service, @msg, @recordNo, @tableName) ");

                            // The queue row goes through a separate connection opened to the
                            // default data source read from the registry, and records this
                            // system's database name and data source so the row can be located
                            // later.
                            SqlConnection queueCon = new SqlConnection();
                            
                            Common.RegistryData regData = new Common.RegistryData();
                            regData.DfltDataSrc();

                            Common.ZENVORIADataBase zenvoriaDSDB = new Common.ZENVORIADataBase();
                            zenvoriaDSDB.SQLConnect(ref queueCon, regData.DbConnection, regData.DataBase);

                            using (queueCon)
                            using (cmd = new SqlCommand(sqlString.ToString(), queueCon))
                            {
                                cmd.Parameters.AddWithValue("@dbName", zenvoriaSystem.dbName);
                                cmd.Parameters.AddWithValue("@dataSource", zenvoriaSystem.sqlDbConnection.DataSource);
                                cmd.Parameters.AddWithValue("@scopeID", zenvoriaSystem.systemSettingList["sEvvScope"]);
                                cmd.Parameters.AddWithValue("@service", zenvoriaSystem.systemSettingList["sEvvVendor"]);
                                cmd.Parameters.AddWithValue("@msg", sMsgName);
                                cmd.Parameters.AddWithValue("@recordNo", iEntityId.ToString());
                                // "E" marks the record number as an Adm_Entity id.
                                cmd.Parameters.AddWithValue("@tableName", "E");

                                cmd.ExecuteNonQuery();
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any failure while queueing is recorded in strMessage, so Export returns
                    // false even though the entity itself was saved.
                    string strErr = e.Message;
                    string strMore = e.StackTrace;
                    string strSrc = e.Source;

                    strMessage = e.Message;
                }
            }
        }

        /// <summary>
        /// Four single-character flags that UpdateDB concatenates, in the order contract,
        /// terminated, pessimistic scheduling, staffing, into an Employee's Medicare_No.
        /// </summary>
        private class medicareNoFlags
        {
            public string contract { get; set; }
            public string terminated { get; set; }
            public string pessimisticScheduling { get; set; }
            public string staffing { get; set; }
        }

        /// <summary>
        /// Returns ODBC data source names for the current user first, then those for the local
        /// machine.
        /// </summary>
        private List<string> EnumDsn()
        {
            List<string> retour = new List<string>();

            retour.AddRange(EnumDsn(Microsoft.Win32.Registry.CurrentUser));
            retour.AddRange(EnumDsn(Microsoft.Win32.Registry.LocalMachine));

            return retour;
        }

        /// <summary>
        /// Yields every value name under the ODBC Data Sources key; when the key does not exist
        /// nothing is yielded.
        /// </summary>
        private IEnumerable<string> EnumDsn(Microsoft.Win32.RegistryKey rootKey)
        {
            Microsoft.Win32.RegistryKey regKey = rootKey.OpenSubKey("Software\\ODBC\\ODBC.INI\\ODBC Data Sources");
            if (regKey != null)
            {
                foreach (string key in regKey.GetValueNames())
                {
                    string driver = regKey.GetValue(key, "").ToString();
                    yield return key;
                }
            }
        }

        private string buildSQL(string sql, string value, string label, Int32 iMaxLen = 0)
        {
            // This column is never written: no parameter is created and the text is returned
            // unchanged.
            if (label == "Adm_Sched_Link_ID")
            {
                return sql;
            }
            // Over-long values are cut rather than rejected; with a limit of 25 a 30-character
            // last name keeps its first 25 characters.
            if (!String.IsNullOrEmpty(value))
            {
                if (iMaxLen != 0)
                {
                    if (value.Length > iMaxLen)
                    {
                        value = value.Substring(0, iMaxLen);
                    }
                }
            }

            // The name comes from the current count, so the first call yields @p0, the second @p1,
            // and so on.
            string paramName = "@p" + sqlParams.Count.ToString();
            // Null or empty values become DBNull, so a blank field included in the statement
            // stores NULL.
            sqlParams.Add(new SqlParameter(paramName, String.IsNullOrEmpty(value) ? (object)DBNull.Value : value));

            if (bUpdated)
            {
                sql = sql + label + "=" + paramName + ",";
            }
            else
            {
                sql = sql + paramName + ",";
            }

            return (sql);
        }

        /// <summary>
        /// Returns true when a row matches and sets terminateDate and iEntityId from it; with no
        /// match iEntityId stays -1 and terminateDate is DateTime's default.
        /// </summary>
        public bool ValidEntity(string entityType, string entityCode)
        {
            terminateDate = new DateTime();
            bool rtn = false;
            iEntityId = -1;

            string sql = "select entity_id, terminate_date from Adm_Entity where Entity_Type = @entityType and Entity_Code = @entityCode";
            using (cmd = new SqlCommand(sql, zenvoriaSystem.sqlDbConnection))
            {
                cmd.Parameters.AddWithValue("@entityType", entityType ?? string.Empty);
                cmd.Parameters.AddWithValue("@entityCode", entityCode ?? string.Empty);

                using (rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        rtn = true;
                        terminateDate = rdr["terminate_date"] as DateTime? ?? default(DateTime);
                        iEntityId = rdr["entity_id"] as int? ?? default(int);
                    }
                }
            }

            return rtn;
        }

        /// <summary>
        /// Returns the Entity_ID whose Foreign_Id equals the argument and stores it in iEntityId; 0
        /// when none matches, and the last row read when several do.
        /// </summary>
        public int GetEntityId(int foreignID)
        {
            iEntityId = 0;
            string sql = "select entity_id from Adm_Entity where foreign_ID = @fKey";
            using (cmd = new SqlCommand(sql, zenvoriaSystem.sqlDbConnection))
            {
                cmd.Parameters.AddWithValue("@fKey", foreignID);

                using (rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        iEntityId = rdr["entity_id"] as int? ?? default(int);
                    }
                }
            }

            return iEntityId;
        }

        /// <summary>
        /// Reads Entity_ID by column name from a select *; returns 0 when no row matches and also
        /// stores the result in iEntityId.
        /// </summary>
        public int GetEntityId(string strEntityType, string strEntityCode)
        {
            string sql = "select * from Adm_Entity where Entity_Type = @entityType and Entity_Code = @entityCode ";
            iEntityId = 0;
            using (cmd = new SqlCommand(sql, zenvoriaSystem.sqlDbConnection))
            {
                cmd.Parameters.AddWithValue("@entityType", strEntityType ?? string.Empty);
                cmd.Parameters.AddWithValue("@entityCode", strEntityCode ?? string.Empty);

                using (rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        iEntityId = rdr["entity_id"] as int? ?? default(int);
                    }
                }
            }
            return iEntityId;
        }
    }
};
