/*
 * Stores one phone number for an entity in Adm_Phone, updating the row with the same entity and
 * type or inserting a new one. Callers set the public fields and then call Update, which runs on
 * the connection given to the constructor and gives 1 on every path that returns.
 */
using System;
using System.Data.SqlClient;
using System.Text;

namespace MelraFen
{
    public class HasPhone
    {
        private SqlConnection sqlConnect;
        private SqlCommand cmd;
        public int iPhoneId;				//Primary key identity/autonumber
        public int iEntityId;				//Entity ID for this phone number
        public int iPatientId;				//Pat ID for this phone number (if any)
        public string strType;				//Type of phone number
        public string strPhoneNumber;		//Phone Number
        public string strExtension;			//Extension (if any)
        public string strIfacePath;

        public HasPhone(SqlConnection sqlConn)
        {
            sqlConnect = sqlConn;
        }

        public int Update()
        {
            Utilities objUtil = new Utilities();

            // The first two characters of ServerVersion are read as the major number; a value
            // starting with 08 gives 8 and takes the bypass, logging a line to strIfacePath.
            if (Convert.ToInt16(sqlConnect.ServerVersion.Substring(0, 2)) < 9)
            {
                objUtil.Add(strIfacePath, "Phone update bypassed due to SQL version");
                return 1;
            }

            // FormatPhone rewrites the number in place; if it comes back as 000-000-0000 nothing
            // is written.
            objUtil.FormatPhone(ref strPhoneNumber);
            if (strPhoneNumber == "000-000-0000")
                return 1;
            StringBuilder sql = new StringBuilder();
            // Every row for that entity and type gets the new number; a new row is inserted with
            // Patient_ID 0.
            sql.Append("IF EXISTS ( select Phone_ID, Phone_No from Adm_Phone where Entity_ID = @EntityId and Type = @Type ) ");
            sql.Append("update Adm_Phone set Phone_No = @PhoneNo, Modified_Date = @ModifiedDate where Entity_ID = @EntityId and Type = @Type ");
            sql.Append("ELSE INSERT INTO Adm_Phone (Entity_ID, Patient_ID, Type, Phone_No, Modified_Date) ");
            sql.Append(" values (@EntityId, 0, @Type, @PhoneNo, @ModifiedDate)");

            using(cmd = new SqlCommand(sql.ToString(),sqlConnect))
            {
                cmd.Parameters.AddWithValue("@EntityId", iEntityId);
                // A null type or number is sent as DBNull so the parameter still exists.
                cmd.Parameters.AddWithValue("@Type", (object)strType ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@PhoneNo", (object)strPhoneNumber ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@ModifiedDate", Common.DateTimeEx.Truncate(DateTime.Now, TimeSpan.TicksPerSecond));
                cmd.ExecuteNonQuery();
            }
            return 1;
        }
    }
}
