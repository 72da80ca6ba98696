/*
 * Reads and maintains rows of the Chg_Master charge table in the database named by the supplied
 * ZENVORIASystem, over that system's shared SqlConnection, which must already be open. Lookups fill
 * a caller-owned dictionary of charge id to trimmed description, report whether a code or id
 * exists, or list which requested codes are missing. One path also inserts a scheduled-visit
 * charge when it is absent. The sql builder, command and reader are instance fields reused by
 * every method, so calls on one instance must run one after another.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Common
{
    class ChargeMaster
    {
        protected StringBuilder sql = new StringBuilder();
        private SqlCommand cmd;
        private SqlDataReader rdr;
        private ZENVORIASystem zenvoriaSystem;

        public ChargeMaster(ZENVORIASystem system)
        {
            this.zenvoriaSystem = system;
        }

        public void getChargebyCode(string codes, ref Dictionary<int, string> chargeList)
        {
            chargeList.Clear();
            sql.Clear();
            List<string> codeList = splitCodes(codes);
            StringBuilder paramNames = new StringBuilder();
            for (int i = 0; i < codeList.Count; i++)
            {
                if (i > 0)
                    paramNames.Append(", ");
                paramNames.Append("@code" + i);
            }
            sql.AppendFormat("use [{0}] ", zenvoriaSystem.dbName);
            sql.AppendFormat("select Charge_Id, Description from Chg_Master where Is_Active = 'Y' and Charge_Code in ({0})", paramNames.ToString());
            cmd = new SqlCommand(sql.ToString(), zenvoriaSystem.sqlDbConnection);
            for (int i = 0; i < codeList.Count; i++)
            {
                cmd.Parameters.AddWithValue("@code" + i, codeList[i]);
            }
            try
            {
                rdr = cmd.ExecuteReader();
                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        // A null Charge_Id becomes key 0 and a null Description becomes an empty
                        // string. Dictionary.Add throws if two rows give the same key.
                        chargeList.Add((rdr["Charge_Id"] as int? ?? default(int)), ((rdr["Description"] as string ?? "").Trim()));
                    }
                }
            }
            finally
            {
                Utility.CleanupDataAccess(rdr, cmd);
            }
        }

        /// <summary>
        /// Splits on commas, trims each piece, strips one pair of surrounding single quotes and
        /// turns doubled quotes inside into single ones. For example, "'A1', 'B''2', C3" gives A1,
        /// B'2 and C3.
        /// </summary>
        private static List<string> splitCodes(string codes)
        {
            List<string> list = new List<string>();
            foreach (string part in (codes ?? string.Empty).Split(','))
            {
                string code = part.Trim();
                if (code.Length >= 2 && code.StartsWith("'") && code.EndsWith("'"))
                {
                    code = code.Substring(1, code.Length - 2).Replace("''", "'");
                }
                list.Add(code);
            }
            return list;
        }

        /// <summary>
        /// Gives the same result shape as getChargebyCode but filters on Modality_ID. The integer
        /// is formatted into the SQL text rather than passed as a parameter.
        /// </summary>
        public void getChargebyModality(int modality, ref Dictionary<int, string> chargeList)
        {
            chargeList.Clear();
            sql.Clear();
            sql.AppendFormat("use [{0}] ", zenvoriaSystem.dbName);
            sql.AppendFormat("select Charge_Id, Description from Chg_Master where Is_Active = 'Y' and Modality_ID = {0}", modality);
            cmd = new SqlCommand(sql.ToString(), zenvoriaSystem.sqlDbConnection);
            try
            {
                rdr = cmd.ExecuteReader();
                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        chargeList.Add((rdr["Charge_Id"] as int? ?? default(int)), ((rdr["Description"] as string ?? "").Trim()));
                    }
                }
            }
            finally
            {
                Utility.CleanupDataAccess(rdr, cmd);
            }
        }

        /// <summary>
        /// Returns true only when a Chg_Master row with this Charge_ID exists and its id is
        /// positive. Any failure is written to ExportLog.txt in the sClinicalFolder folder and
        /// yields false, and the finally block releases the reader and command in every case.
        /// </summary>
        public bool checkChargeId(string chgId)
        {
            int chargeId = 0;
            bool exists = false;
            try
            {
                StringBuilder stringBuilder = new StringBuilder();
                stringBuilder.AppendFormat("use [{0}] ", zenvoriaSystem.dbName);
                stringBuilder.Append("select Charge_ID FROM Chg_Master where Charge_ID = @chargeId");
                cmd = new SqlCommand(stringBuilder.ToString(), zenvoriaSystem.sqlDbConnection);
                cmd.Parameters.AddWithValue("@chargeId", (object)chgId ?? DBNull.Value);
                rdr = cmd.ExecuteReader();
                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        chargeId = (rdr["Charge_ID"] as int? ?? default(int));
                    }
                }
                if (chargeId > 0)
                {
                    exists = true;
                }
            }
            catch (Exception exception)
            {
                Utility.writeLog(zenvoriaSystem.getSystemValue("sClinicalFolder"), "ExportLog.txt", "PostVisits Admit Lookup: " + exception.Message, true);
            }
            finally
            {
                Utility.CleanupDataAccess(rdr, cmd);
            }
            return exists;
        }

        /// <summary>
        /// With bVerified false and an empty chgCode, this makes sure a SCHDVISIT charge exists:
        /// the batch selects its id if an active row is there, and otherwise inserts it as active,
        /// non-billable, modality 1, stamped with the Windows user. In all other cases it returns
        /// whether an active row with chgCode exists. Neither batch has a use prefix, so the
        /// connection must already be on the agency database.
        /// </summary>
        public bool isChgValid(string chgCode, bool bVerified = true)
        {
            bool isValid = false;
            sql.Clear();
            // insert new Other priced chg or verify existing chg for auto chg posting
            if (!bVerified && string.IsNullOrEmpty(chgCode))
            {
                sql.Append("if exists (select charge_id from Chg_Master where Is_Active = 'Y' and Charge_Code = @chargeCode) ");
                sql.Append("select charge_id from Chg_Master where Is_Active = 'Y' and Charge_Code = @chargeCode ");
                sql.Append("else insert into Chg_Master (Charge_Code, Description, Modality_ID, Is_Active, Is_Billable, Modified_User, Modified_Date) ");
                sql.Append("values (@chargeCode, @description, @modality, @active, @billable, @modifiedUser, @modifiedDate) ");
                using (cmd = new SqlCommand(sql.ToString(), zenvoriaSystem.sqlDbConnection))
                {
                    cmd.Parameters.AddWithValue("@chargeCode", "SCHDVISIT");
                    cmd.Parameters.AddWithValue("@description", "Scheduled Visit ");
                    cmd.Parameters.AddWithValue("@modality", "1");
                    cmd.Parameters.AddWithValue("@active", "Y");
                    cmd.Parameters.AddWithValue("@billable", "N");
                    cmd.Parameters.AddWithValue("@modifiedUser", Utility.getWindowsUserId());
                    // Truncating to one second's ticks means the stored time has its
                    // fractional seconds dropped.
                    cmd.Parameters.AddWithValue("@modifiedDate", DateTime.Now.Truncate(TimeSpan.TicksPerSecond));
                    using (rdr = cmd.ExecuteReader())
                    {
                        // Set as soon as the batch executes, whichever of the select or insert
                        // branches ran. An error in either branch throws out of the method
                        // instead.
                        isValid = true;
                    }
                }

            }
            else
            {
                sql.Append("select charge_id from Chg_Master where Is_Active = 'Y' and Charge_Code = @chargeCode");
                using (cmd = new SqlCommand(sql.ToString(), zenvoriaSystem.sqlDbConnection))
                {
                    cmd.Parameters.AddWithValue("@chargeCode", chgCode);
                    using (rdr = cmd.ExecuteReader())
                    {
                        isValid = rdr.HasRows;
                    }

                }
            }
            return isValid;
        }

        /// <summary>
        /// Returns the codes from chgList that have no active Chg_Master row, keeping input order
        /// and repeats; for example, [A, B, C] with only A and C active gives [B]. chgList must
        /// hold at least one code, because the trailing comma is cut off by length.
        /// </summary>
        public List<string> validateChargeList(List<string> chgList)
        {
            String chgCodes = String.Empty;
            List<string> dbChgCode = new List<string>();
            List<string> missingChgCode = new List<string>();
            int index = 0;
            foreach (var item in chgList)
            {
                chgCodes += string.Format(" @chg{0},", index++);
            }
            chgCodes = chgCodes.Substring(0, chgCodes.Length - 1);
            sql.Clear();
            sql.AppendFormat("use [{0}] ", zenvoriaSystem.dbName);
            sql.AppendFormat("select Charge_Code from Chg_Master where Is_Active = 'Y' and Charge_Code in ({0}) ", chgCodes);
            using (cmd = new SqlCommand(sql.ToString(), zenvoriaSystem.sqlDbConnection))
            {
                for (int i = 0; i < chgList.Count; i++)
                {
                    cmd.Parameters.AddWithValue("@chg" + i, (object)chgList[i] ?? DBNull.Value);
                }
                using (rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        dbChgCode.Add(((rdr["Charge_Code"] as string ?? "").Trim()));
                    }
                }
            }
            // Sorting lets each input code be found with BinarySearch, where a negative result
            // means no active row returned it. Matching is exact against the trimmed database
            // value, so input with extra spaces or different casing counts as missing.
            dbChgCode.Sort();
            foreach (var item in chgList)
            {
                if (dbChgCode.BinarySearch(item) < 0)
                {
                    missingChgCode.Add(item);
                }
            }
            return missingChgCode;
        }
    }
}
