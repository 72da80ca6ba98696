/*
 * Keeps an employee's gender and birthday license in step with the entity's current values.
 * Update_License_DOB first looks up the entity's existing birthday license row and the category ID
 * that matches its gender code. It then updates the entity's Sex_ID when a gender category was
 * found. Finally it either updates that license's Start_Date or inserts a new birthday license.
 * The commands run in order on the base class's connection, and bSuccess reflects the last command
 * that ran.
 */
namespace MelraFen.Database
{
    using System;
    using System.Data.SqlClient;
    using System.Text;

    public class Employee : HasEntity
    {
        /// <summary>
        /// cmd and rdr are reused by each statement in turn and disposed by their using blocks.
        /// </summary>
        private SqlCommand cmd;
        private SqlDataReader rdr;

        /// <summary>
        /// Insert BDay License 
        /// </summary>
        public void Update_License_DOB()
        {
            try
            {
                // Zero means not found; both IDs stay zero when no row comes back or a column is
                // NULL.
                int licenseNo = 0;
                int iGender = 0;
                StringBuilder query = new StringBuilder();

                query.Append("select al.License_ID, acSex.Category_ID as genderId ");
                query.Append("from Adm_Entity ae ");
                query.Append("Left Outer Join Adm_Entity ae2 on ae.Unit_ID = ae2.Entity_ID ");
                query.Append("Left Outer Join Adm_Category ac on ac.Category_ID = ae.Sex_ID ");
                // The BDAY category join limits the license join to birthday licenses, and the
                // acSex join turns the gender code in @Gender into its category ID.
                query.Append("Left Outer Join Adm_Category ac2 on ac2.Category_Code = 'BDAY' ");
                query.Append("Left Outer Join Adm_License al on al.Entity_ID = ae.Entity_ID and al.Cat_Renewal_ID = ac2.Category_ID ");
                query.Append("Left Outer Join Adm_Category acSex on acSex.Category_Code = @Gender and acSex.Category_Type = 'sex' ");
                query.Append("where ae.Entity_ID = @EntityId ");
                using (cmd = new SqlCommand(query.ToString(), this.zenvoriaSystem.sqlDbConnection))
                {
                    cmd.Parameters.AddWithValue("@EntityId", this.iEntityId);
                    cmd.Parameters.AddWithValue("@Gender", this.strGender);
                    using (rdr = cmd.ExecuteReader()) { 
                        // If several rows come back, the values from the last one win.
                        while (rdr.Read()) {
                            // as int? yields null for DBNull, which then becomes 0.
                            licenseNo = (rdr["License_ID"] as int? ?? default(int));
                            iGender = (rdr["genderId"] as int? ?? default(int));
                        }
                    }
                }

                query.Clear();
                query.Append("update Adm_Entity set Sex_ID = @genderId where Entity_ID = @EntityId ");
                // Skipped when the gender code matched no sex category, so Sex_ID keeps its old
                // value.
                if (iGender != 0)
                {
                    using (cmd = new SqlCommand(query.ToString(), this.zenvoriaSystem.sqlDbConnection))
                    {
                        cmd.Parameters.AddWithValue("@genderId", iGender);
                        cmd.Parameters.AddWithValue("@EntityId", this.iEntityId);
                        this.bSuccess = cmd.ExecuteNonQuery() > 0;
                    }
                }

                query.Clear();
                // An existing birthday license is updated in place; otherwise a new one is
                // inserted.
                if (licenseNo != 0)
                {
                    query.Append("update Adm_License set Start_Date = @BDay, Modified_Date = getDate() ");
                    query.Append("where License_ID = @licenseNo and Entity_ID = @EntityId ");
                    using (cmd = new SqlCommand(query.ToString(), this.zenvoriaSystem.sqlDbConnection))
                    {
                        cmd.Parameters.AddWithValue("@BDay", this.strDOB);
                        cmd.Parameters.AddWithValue("@EntityId", this.iEntityId);
                        cmd.Parameters.AddWithValue("@licenseNo", licenseNo);
                        this.bSuccess = cmd.ExecuteNonQuery() > 0;
                    }
                }
                else //need to insert the BDay License into the Adm_License table
                {
                    query.Append("insert into Adm_License(Entity_ID, Start_Date, Modified_Date, Cat_Renewal_ID) ");
                    // INSERT ... SELECT adds one row for each Adm_Category row coded bday; if
                    // there is none, nothing is inserted and bSuccess becomes false.
                    query.Append("select @EntityId, @DOB, @ModifiedDate, Category_ID from Adm_Category where Category_Code = 'bday' ");
                    using (cmd = new SqlCommand(query.ToString(), this.zenvoriaSystem.sqlDbConnection))
                    {
                        cmd.Parameters.AddWithValue("@EntityId", this.iEntityId);
                        cmd.Parameters.AddWithValue("@DOB", this.strDOB);
                        cmd.Parameters.AddWithValue("@ModifiedDate", DateTime.Now);
                        this.bSuccess = cmd.ExecuteNonQuery() > 0;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure in any step sets bSuccess to false and is logged with message, inner
                // exception and stack trace instead of being rethrown.
                this.bSuccess = false;
                Common.EventLogging.writeEventLog(string.Format("HasEntity.Export.Employee {0}, {1}, {2}", ex.Message, ex.InnerException, ex.StackTrace), 'E', "");
            }
        }
    }
}
