/*
 * Reads the license rows of the entity passed to the constructor whose renewal category is the one
 * coded DOCLIC, ordered by start date. Each row's ID, category, start date and end date go into
 * four lists that share the same index. It then parses the entity's strLicenseStop text into
 * stopDate and runs a binary search for it over the end dates, after which getCatId returns 1.
 */
using Common;

using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;

namespace MelraFen
{
    class HasLicense
    {
        SqlCommand command;
        SqlDataReader rdr;
        HasEntity entity;
        DateTime stopDate;

        public HasLicense (HasEntity hasEntity)
        {
            entity = hasEntity;
        }
        public int getCatId(string strCatType)
        {
            List<int> licenseId = new List<int>();
            List<int> docLic = new List<int>();
            List<DateTime> startDate = new List<DateTime>();
            List<DateTime> endDate = new List<DateTime>();

            StringBuilder sql = new StringBuilder();
            sql.Append("select license.License_ID,license.Start_Date, license.End_Date, cat.Category_ID ");
            sql.Append("from Adm_License license ");
            sql.Append("left outer join Adm_Category cat on cat.Category_Code = 'DOCLIC' ");
            // The WHERE equality turns the outer join into a match, so licenses without the DOCLIC
            // renewal category are not read.
            sql.AppendFormat("where license.Entity_ID = {0} and license.Cat_Renewal_ID = cat.Category_ID order by license.Start_Date", entity.iEntityId);
            command = new SqlCommand(sql.ToString(), entity.zenvoriaSystem.sqlDbConnection);
            try
            {
                rdr = command.ExecuteReader();
                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        licenseId.Add((rdr["License_ID"] as int?) ?? 0);
                        docLic.Add((rdr["Category_ID"] as int?) ?? 0);
                        startDate.Add((rdr["Start_Date"] as DateTime?) ?? new DateTime());
                        endDate.Add((rdr["End_Date"] as DateTime?) ?? new DateTime());
                    }
                }
                // If DateTime.Parse cannot read the stop text it throws FormatException. The
                // finally still calls CleanupDataAccess, and the exception reaches the caller.
                stopDate = DateTime.Parse(entity.strLicenseStop);
                endDate.BinarySearch(stopDate);
            }
            finally
            {
                Utility.CleanupDataAccess(rdr, command);
            }
            return 1;
        }
    }
}
