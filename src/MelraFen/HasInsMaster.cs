/*
 * Writes an entity's master insurance record to SQL. Update looks up the Ins_Master row by entity
 * ID, then either updates that row or inserts a new one. Both branches then stamp the entity's
 * Adm_Entity row with the EVV payer and plan pair and the current Windows user. One StringBuilder
 * and one command field are reused for each statement in turn, and the public bUpdated field is
 * left telling the caller which branch ran.
 */
using System;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using Common;

namespace MelraFen
{
    public class HasInsMaster
    {
        /// <summary>
        /// Shared buffer for every statement; each query clears it first so no text from an earlier
        /// statement is carried into the next.
        /// </summary>
        private readonly StringBuilder sql = new StringBuilder();
        private SqlConnection sqlConnect;
        private SqlCommand command;
        private SqlDataReader rdr;
        /// <summary>
        /// True after Update when an existing Ins_Master row was found and updated, false when a
        /// new row was inserted.
        /// </summary>
        public bool bUpdated;
        public string strType;
        public string strPhoneNumber;
        public string strExtension;

        /// <summary>
        /// Stores the connection without opening it, so the caller must pass an open connection
        /// because the commands run on it directly.
        /// </summary>
        public HasInsMaster(SqlConnection sqlConn)
        {
            sqlConnect = sqlConn;
        }

        /// <summary>
        /// Returns true on every path that completes; database failures surface as exceptions from
        /// the SqlClient calls, not as a false result.
        /// </summary>
        public bool Update(HasEntity insEntity)
        {
            Int32 iInsuranceId = 0;
            string strLastName = string.Empty;
            string strBillEditTypes = string.Empty;
            // Both dates stay at DateTime's default (year 1) unless a row supplies a value, and
            // the year-1 checks below depend on that.
            DateTime pdgmDate = new DateTime();
            DateTime finalOnlyDate = new DateTime();
            bUpdated = false;

            // limit field to 30 characters
            if (insEntity.strNameLast.Length > 30)
            {
                // For example, a 35-character last name keeps only its first 30 characters.
                strLastName = insEntity.strNameLast.Substring(0, 30);
            }
            else
            {
                strLastName = insEntity.strNameLast;
            }

            sql.Clear();
            sql.Append("select Insurance_ID, Bill_Edit_Types, PDGM_Date, FinalOnly_Date from Ins_Master where Entity_ID = @EntityId");
            using (command = new SqlCommand(sql.ToString(), sqlConnect))
            {
                command.Parameters.AddWithValue("@EntityId", insEntity.iEntityId);
                // The reader is disposed before any later command runs, because the following
                // statements reuse the same connection.
                using (rdr = command.ExecuteReader())
                {
                    // If several rows share the entity ID, each read overwrites the values, so the
                    // last row wins. If no row is found, bUpdated stays false and control goes to
                    // the insert branch.
                    while (rdr.Read())
                    {
                        bUpdated = true;
                        // Database nulls fail the as-casts and fall back to 0, an empty string or
                        // a year-1 date.
                        iInsuranceId = rdr["Insurance_ID"] as int? ?? default(int);
                        strBillEditTypes = rdr["Bill_Edit_Types"] as string ?? "";
                        pdgmDate = rdr["PDGM_Date"] as DateTime? ?? default(DateTime);
                        finalOnlyDate = rdr["FinalOnly_Date"] as DateTime? ?? default(DateTime);
                    }
                }
            }

            if (bUpdated)
            {
                // The flag is lowered and trimmed first, so " TRUE " matches. The flag sits in the
                // second character of Bill_Edit_Types: for example, "YNN" becomes "YYN", and an
                // empty value starts as "NYN".
                if (insEntity.strAuthReq.ToLower().Trim() == "true")
                {
                    if (String.IsNullOrEmpty(strBillEditTypes))
                    {
                        strBillEditTypes = "NYN";
                    }
                    else
                    {
                        char[] arr = strBillEditTypes.ToCharArray();
                        arr[1] = 'Y';
                        strBillEditTypes = new string(arr);
                    }
                }

                // A "false" flag clears only the second character and leaves an empty value empty;
                // any other text leaves the string unchanged.
                if (insEntity.strAuthReq.ToLower().Trim() == "false" && !String.IsNullOrEmpty(strBillEditTypes))
                {
                    char[] arr = strBillEditTypes.ToCharArray();
                    arr[1] = 'N';
                    strBillEditTypes = new string(arr);
                }

                sql.Clear();
                sql.Append("update Ins_Master ");
                sql.Append("set Description = @lastName, Bill_Edit_Types = @strBillEditTypes, Modified_Date = @currentDate, ");
                sql.Append("Is_EVV_Aggregator = @EvvAggregator ");

                // Year 1 means the column was null, so a fixed default date is written; dates that
                // already exist are kept.
                if (pdgmDate.Year == 1)
                {
                    sql.Append(",PDGM_Date = '01/01/2020' ");
                }

                if (finalOnlyDate.Year == 1)
                {
                    sql.Append(",FinalOnly_Date = '01/01/2022' ");
                }

                sql.Append("where Insurance_ID = @iInsuranceId");

                using (command = new SqlCommand(sql.ToString(), sqlConnect))
                {
                    command.Parameters.AddWithValue("@lastName", strLastName);
                    command.Parameters.AddWithValue("@strBillEditTypes", strBillEditTypes);
                    command.Parameters.AddWithValue("@iInsuranceId", iInsuranceId);
                    command.Parameters.AddWithValue("@EvvAggregator", insEntity.strIsAggregator);
                    command.Parameters.AddWithValue("@currentDate", DateTimeEx.Truncate(DateTime.Now, TimeSpan.TicksPerSecond));
                    command.ExecuteNonQuery();
                }

                // Stores the payer and plan IDs joined by a colon; for example, "P1" and "A2" give
                // "P1:A2".
                sql.Clear();
                sql.Append("update Adm_Entity ");
                sql.Append("set Taxonomy_Code = @evvPayerData, Modified_User = @modifiedUser ");
                sql.Append("where Entity_ID = @entityId ");

                using (command = new SqlCommand(sql.ToString(), sqlConnect))
                {
                    command.Parameters.AddWithValue("@evvPayerData", insEntity.strEvvPayerId + ":" + insEntity.strEvvPlanId);
                    command.Parameters.AddWithValue("@EntityId", insEntity.iEntityId);
                    command.Parameters.AddWithValue("@currentDate", DateTimeEx.Truncate(DateTime.Now, TimeSpan.TicksPerSecond));
                    command.Parameters.AddWithValue("@modifiedUser", Common.Utility.getWindowsUserId());
                    command.ExecuteNonQuery();
                }
            }
            else
            {
                // New rows get "NYN" only for a "true" flag; any other value, including "false" or
                // blank, gives "NNN".
                if (insEntity.strAuthReq.ToLower().Trim() == "true")
                {
                    strBillEditTypes = "NYN";
                }
                else
                {
                    strBillEditTypes = "NNN";
                }

                sql.Clear();
                sql.Append("insert into Ins_Master ");
                sql.Append("(Entity_ID,Insurance_Code,Plan_Code,Description,Cat_InsType_ID,Bill_Form,Cat_InsClass_ID,Provider_No,Submitter_No,");
                sql.Append("GL_AR_Account,GL_Rev_Account,GL_Disc_Account,Is_PPS,PPS_Type,Bill_Unit_Types,Bill_Edit_Types,Timely_Days,Modified_Date,PDGM_Date, Is_EVV, FinalOnly_Date, Is_EVV_Aggregator) ");
                // Every unset column binds to the single @null parameter, which carries DBNull.
                // Plan_Code, Is_PPS and PPS_Type are fixed literals.
                sql.Append("values (@iEntityId,@strEntityCode,'Master',@lastName,@null,@null,@null,@null,@null,@null,@null,@null,'N','Normal',");
                sql.Append("@null,@strBillEditTypes,@null,@currentDate,@pdgmDate,@IsEVV, @finalOnluDate, @EvvAggregator) ");

                using (command = new SqlCommand(sql.ToString(), sqlConnect))
                {
                    command.Parameters.AddWithValue("@null", DBNull.Value);
                    command.Parameters.AddWithValue("@iEntityId", insEntity.iEntityId);
                    command.Parameters.AddWithValue("@strEntityCode", insEntity.strEntityCode);
                    command.Parameters.AddWithValue("@lastName", strLastName);
                    command.Parameters.AddWithValue("@strBillEditTypes", strBillEditTypes);
                    // New rows get the same fixed dates that the update branch writes into null
                    // date columns, and Is_EVV starts as "N".
                    command.Parameters.AddWithValue("@pdgmDate", "01/01/2020");
                    command.Parameters.AddWithValue("@IsEVV", "N");
                    command.Parameters.AddWithValue("@finalOnluDate", "01/01/2022");
                    command.Parameters.AddWithValue("@EvvAggregator", insEntity.strIsAggregator);
                    command.Parameters.AddWithValue("@currentDate", DateTimeEx.Truncate(DateTime.Now, TimeSpan.TicksPerSecond));
                    command.ExecuteNonQuery();
                }

                sql.Clear();
                sql.Append("update Adm_Entity ");
                sql.Append("set Taxonomy_Code = @evvPayerData, Modified_User = @modifiedUser ");
                sql.Append("where Entity_ID = @entityId ");

                using (command = new SqlCommand(sql.ToString(), sqlConnect))
                {
                    command.Parameters.AddWithValue("@evvPayerData", insEntity.strEvvPayerId + ":" + insEntity.strEvvPlanId);
                    command.Parameters.AddWithValue("@EntityId", insEntity.iEntityId);
                    command.Parameters.AddWithValue("@currentDate", DateTimeEx.Truncate(DateTime.Now, TimeSpan.TicksPerSecond));
                    command.Parameters.AddWithValue("@modifiedUser", Common.Utility.getWindowsUserId());
                    command.ExecuteNonQuery();
                }

            }

            return true;
        }
    }
}
