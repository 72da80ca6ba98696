/*
 * Looks up a category row in Adm_Category by type and code, using the connection held by the
 * ZENVORIA system passed to the constructor. Both queries clear and reuse the sql builder, command
 * and reader inherited from Validation, so calls on one instance must not overlap. verify also
 * records the row's id and active flag in public fields.
 */
using System.Data.SqlClient;

namespace MelraFen
{
    class Category : Validation
    {
        public int iEntityId;
        public bool Is_Active;
        

        public Category(Common.ZENVORIASystem zenvoriaSys)
        {
            zenvoriaSystem = zenvoriaSys;
        }

        public bool verify(string strCatType, string strCatCode)
        {
            // Resets both fields first, so a miss leaves Is_Active false and iEntityId 0 rather
            // than values from a prior call.
            bool found = false;
            Is_Active = false;
            this.iEntityId = 0;
            
            sql.Clear();
            sql.Append("select Category_ID, Is_Active from Adm_Category");
            sql.Append(" where Category_Type = @catType and Category_Code = @catCode ");

            using (command = new SqlCommand(sql.ToString(), zenvoriaSystem.sqlDbConnection))
            {
                command.Parameters.AddWithValue("@catType", strCatType);
                command.Parameters.AddWithValue("@catCode", strCatCode);

                using (rdr = command.ExecuteReader())
                {
                    // found comes from HasRows before any row is read, so it is true whenever a
                    // row matches, even if its id reads as 0.
                    found = rdr.HasRows;
                    while (rdr.Read())
                    {
                        // A NULL or non-string Is_Active counts as inactive. With several matching
                        // rows, any row marked Y sets the flag.
                        if ((rdr["Is_Active"] as string ?? "") == "Y")
                            Is_Active = true;
                        // A NULL or non-int Category_ID becomes 0, and the last row read wins.
                        this.iEntityId = (rdr["Category_ID"] as int? ?? default(int));
                    }
                }
            }
            return found;
        }

        public int getCatId(string strCatType, string strCatCode)
        {
            int catId = 0;

            sql.Clear();
            sql.Append("select Category_ID from Adm_Category");
            sql.Append(" where Category_Type = @catType and Category_Code = @catCode ");

            using (command = new SqlCommand(sql.ToString(), zenvoriaSystem.sqlDbConnection))
            {
                command.Parameters.AddWithValue("@catType", strCatType);
                command.Parameters.AddWithValue("@catCode", strCatCode);

                using (rdr = command.ExecuteReader())
                {
                    Is_Active = false;
                    while (rdr.Read())
                    {
                        catId = (rdr["Category_ID"] as int? ?? default(int));
                    }
                }
            }
            return catId;
        }
    }
}
