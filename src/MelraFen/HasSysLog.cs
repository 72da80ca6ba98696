/*
 * Adds one row to Sys_Log holding the current Windows user, a fixed Clinical Import label,
 * strAction and the time cut to whole seconds. A failed insert is passed to Utilities.Add with the
 * given path rather than thrown, and the command is handed to CleanupDataAccess afterward.
 */
using System;
using System.Data.SqlClient;
using System.Security.Principal;
using Common;

namespace MelraFen
{
    public class HasSysLog
    {
        private string strUserId = WindowsIdentity.GetCurrent().Name.ToString();
        private SqlConnection sqlConnect;
        private SqlCommand command;
        public string strAction;
        private Utilities utils = new Utilities();
        public HasSysLog(SqlConnection sqlConn)
        {
            sqlConnect = sqlConn;
            // Keeps only the part after the last backslash, so DOMAIN\name becomes name; with no
            // backslash, LastIndexOf gives -1, the increment makes it 0, and the whole name is
            // kept.
            int nIndex = strUserId.LastIndexOf('\\');
            strUserId = strUserId.Substring(++nIndex);
        }

        public void Update(string strIfacePath)
        {
            // The values are positional, so their order must match the column order of Sys_Log.
            string sql = "insert Sys_Log values (@UserId";
            sql += ",'" + "Clinical Import" + "'";
            sql = sql + ",@Action";
            sql = sql + ",@LogDate)";

            try
            {
                command = new SqlCommand(sql, sqlConnect);
                command.Parameters.AddWithValue("@UserId", strUserId);
                command.Parameters.AddWithValue("@Action", (object)strAction ?? DBNull.Value);
                command.Parameters.AddWithValue("@LogDate", Common.DateTimeEx.Truncate(DateTime.Now, TimeSpan.TicksPerSecond));
                command.ExecuteNonQuery();
            }
            catch (Exception Ex)
            {
                utils.Add(strIfacePath, Ex.Message);
            }
            finally
            {
                // Runs whether or not the insert failed.
                Utility.CleanupDataAccess(command);
            }
        }
    }
}
