/*
 * Checks and updates the billing and document-tracking state of patient cert periods and orders in
 * SQL Server, using the connection held by a shared Orders object. IsBilled looks up the cert
 * period, three document-category IDs and an order by foreign ID, then decides whether an already
 * billed final claim blocks a change. IsBilled2 only checks an order's second billing link. verify
 * normalizes the tracking code and confirms that the code and a matching cert exist; for 485 it
 * then refreshes the order signature flag and the 485 record, and for every code it recomputes
 * whether all documents were received. Refusals are reported through the Orders message text, and
 * only IsBilled catches exceptions, so database errors in the other methods reach the caller.
 */
using System;
using System.Data.SqlClient;
using System.Text;

namespace MelraFen
{
    class HasOrders
    {
        /// <summary>
        /// Set to true by verify once a query returns rows; as a field, its value carries over
        /// between calls on the same instance.
        /// </summary>
        bool bResult = false;
        /// <summary>
        /// Every query runs on this object's zenvoriaSystem connection, and verify reads its
        /// tracking fields and writes back strMessage and strTrackingItem.
        /// </summary>
        Orders ordersTracking;
        /// <summary>
        /// Shared query text buffer; each method that uses it clears it first, since the previous
        /// query's text would otherwise be prefixed.
        /// </summary>
        StringBuilder sql = new StringBuilder();
        /// <summary>
        /// command and rdr are reassigned and disposed by each using block, so after a block they
        /// refer to disposed objects.
        /// </summary>
        SqlCommand command;
        SqlDataReader rdr;
        public int iEntityId = 0;

        // Constructor:
        public HasOrders(Orders orders)
        {
            // Shares the caller's Orders instance, so message and tracking-code changes made here
            // are visible to the caller.
            ordersTracking = orders;
        }

        public HasOrders(Common.ZENVORIASystem zenvoriaSys)
        {
            // Builds its own Orders so the class can run with only a system connection.
            ordersTracking = new Orders();
            ordersTracking.zenvoriaSystem = zenvoriaSys;
        }

        /// <summary>
        /// Returns false when a change must be refused because a final claim was billed, or when
        /// any step throws; otherwise returns true, including when no cert period matches. rfa,
        /// effectiveDate and noaNoeFlag choose which document category the change is checked
        /// against.
        /// </summary>
        public bool IsBilled(string patientMR, DateTime startDate, DateTime effectiveDate, int rfa, string noaNoeFlag, string foreignID)
        {
            try
            {
                bool bCODocAttached = false;
                Int32 PatOrderID = 0;
                Int32 iPatCertId = 0;
                Int32 DocType = 0;
                Int32 VODocType = 0;
                Int32 POC485DocType = 0;
                Int32 DocTypeToCheck = 0;
                DateTime dFinalBillDate = new DateTime();
                DateTime dFinalBillDate_P2 = new DateTime();


                sql.Clear();

                sql.Append("select pcp.Pat_Cert_ID, pcp.Final_Bill_Date, pcp.Final_Bill_Date_P2 ");
                sql.Append("from Pat_Cert_Period pcp ");
                sql.Append("inner join Pat_Admit pa on pa.Med_Rec_No = @patientMR ");
                sql.Append("where pcp.Admit_ID = pa.Admit_ID and pcp.Start_Date = @startDate ");

                using (command = new SqlCommand(sql.ToString(), ordersTracking.zenvoriaSystem.sqlDbConnection))
                {
                    command.Parameters.AddWithValue("@patientMR", patientMR);
                    command.Parameters.AddWithValue("@startDate", startDate);

                    using (rdr = command.ExecuteReader())
                    {
                        // If several cert periods match, the values from the last row read are
                        // kept.
                        while (rdr.Read())
                        {
                            iPatCertId = rdr["Pat_Cert_ID"] as int? ?? 0;
                            // A NULL bill date becomes DateTime.MinValue, whose Year is 1; the
                            // checks below treat Year > 1 as billed.
                            dFinalBillDate = rdr["Final_Bill_Date"] as DateTime? ?? DateTime.MinValue;
                            dFinalBillDate_P2 = rdr["Final_Bill_Date_P2"] as DateTime? ?? DateTime.MinValue;
                        }
                    }
                }

                // With no cert period for this patient and start date there is nothing billed to
                // block, so the change is allowed.
                if (iPatCertId == 0)
                {
                    return true;
                }

                sql.Clear();

                // Returns one row holding the category IDs for codes CO, VO and 485 under
                // 'Document Type'; a missing code leaves its ID 0.
                sql.Append("Select Category_ID as CO, ");
                sql.Append("(Select Category_ID from Adm_Category Where Category_Type = @DocType and Category_Code = @VO) as VO, ");
                sql.Append("(Select Category_ID from Adm_Category Where Category_Type = @DocType and Category_Code = @485) as POC485 ");
                sql.Append("from Adm_Category ");
                sql.Append("Where Category_Type = @DocType and Category_Code = @CO ");

                using (command = new SqlCommand(sql.ToString(), ordersTracking.zenvoriaSystem.sqlDbConnection))
                {
                    command.Parameters.AddWithValue("@DocType", "Document Type");
                    command.Parameters.AddWithValue("@CO", "CO");
                    command.Parameters.AddWithValue("@VO", "VO");
                    command.Parameters.AddWithValue("@485", "485");

                    using (rdr = command.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            DocType = rdr["CO"] as int? ?? 0;
                            VODocType = rdr["VO"] as int? ?? 0;
                            POC485DocType = rdr["POC485"] as int? ?? 0;
                        }
                    }
                }


                sql.Clear();

                sql.Append("Select Pat_Order_ID, ");
                // CODocAttached counts the orders on this cert that have the CO category,
                // whichever order matched the foreign ID.
                sql.Append("(select count(*) from Pat_Order where Pat_Cert_ID = @patCertID and Cat_DocType_ID = @docType) as CODocAttached ");
                sql.Append("from Pat_Order ");
                sql.Append("where Foreign_ID =  @foreignID");

                using (command = new SqlCommand(sql.ToString(), ordersTracking.zenvoriaSystem.sqlDbConnection))
                {
                    command.Parameters.AddWithValue("@DocType", DocType);
                    command.Parameters.AddWithValue("@patCertID", iPatCertId);
                    command.Parameters.AddWithValue("@foreignID", foreignID);

                    using (rdr = command.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            // If no order has this foreign ID, PatOrderID stays 0 and the 485
                            // checks below are skipped.
                            PatOrderID = rdr["Pat_Order_ID"] as int? ?? 0;
                            var iCODocAttached = rdr["CODocAttached"] as int? ?? 0;
                            if (iCODocAttached == 0)
                            {
                                bCODocAttached = false;
                            }
                            else
                            {
                                bCODocAttached = true;
                            }
                        }
                    }
                }
                //
                //if rfa is 1/4 set doc type to be POC, if rfa is 3 and effective date >= startDate - 5 days set doc type to POC,  
                //if effective date is greater start date and rfa is 3, set doc type to CO
                //
                if (rfa == 1 || rfa == 4)
                {
                    DocTypeToCheck = POC485DocType;
                }
                else if ((rfa == 3) && (effectiveDate >= startDate.AddDays(-5)))
                {
                    DocTypeToCheck = POC485DocType;
                }
                else
                {
                    DocTypeToCheck = DocType;
                }

                // For rfa 3 with the cert starting on day 10: effective day 7 is within five days
                // before, so 485 stays; day 3 falls to CO through the else; day 12 is after the
                // start, and this override makes it CO.
                if ((rfa == 3) && (effectiveDate > startDate))
                {
                    DocTypeToCheck = DocType;
                }

                // Overrides every rfa choice and ignores case; a null flag throws, and the catch
                // below turns that into false.
                if (noaNoeFlag.ToLower() == "true")
                {
                    DocTypeToCheck = VODocType;
                }

                // Changes effective before 2020 skip all billing checks and return true.
                if (effectiveDate.Year >= 2020)
                {
                    // For CO changes only the second final bill date matters, and no matching
                    // order is needed.
                    if (DocType == DocTypeToCheck && dFinalBillDate_P2.Year > 1)
                    {
                        ordersTracking.strMessage = "Dx Update failed. Final Claim has already been billed";
                        return false;
                    }
                    else if (PatOrderID != 0)
                    {
                        // For 485: any billed date with no CO document on the cert blocks the
                        // change.
                        if (POC485DocType == DocTypeToCheck)
                        {
                            if (dFinalBillDate.Year > 1 || dFinalBillDate_P2.Year > 1)
                            {
                                if (bCODocAttached == false)
                                {
                                    ordersTracking.strMessage = "Dx Update failed. Final Claim has already been billed";
                                    return false;
                                }
                            }
                        }

                        if (POC485DocType == DocTypeToCheck && dFinalBillDate.Year == 1 && dFinalBillDate_P2.Year > 1 && bCODocAttached == false)
                        {
                            ordersTracking.strMessage = "Dx Update failed. Final Claim has already been billed";
                            return false;
                        }

                        // A set first final bill date blocks a 485 change even when a CO document
                        // is attached.
                        if (POC485DocType == DocTypeToCheck && dFinalBillDate.Year != 1)
                        {
                            ordersTracking.strMessage = "Dx Update failed. Final Claim has already been billed";
                            return false;
                        }

                    }

                }

            }
            catch (Exception e)
            {
                // Puts the patient MR, error message, inner exception and stack trace into
                // strMessage, logs it as an 'E' event with the database name, and treats the
                // failure as not allowed.
                ordersTracking.strMessage = string.Format(" Admit {0}: {1} {2} {3}", patientMR, e.Message, e.InnerException, e.StackTrace);
                Common.EventLogging.writeEventLog("DB: '" + ordersTracking.zenvoriaSystem.dbName + "' SetupDataBase msg: '" + ordersTracking.strMessage + "'", 'E', "");
                return false;
            }

            return true;
        }

        /// <summary>
        /// True when the last order read with this foreign ID has a nonzero Bil_Master_ID_P2; no
        /// row or a NULL gives false. Database errors are not caught here.
        /// </summary>
        public bool IsBilled2(string foreignID)
        {
            int BilMasterID_P2 = 0;

            sql.Clear();
            sql.Append("select Bil_Master_ID_P2 from Pat_Order where Foreign_ID = @foreignID");

            using (command = new SqlCommand(sql.ToString(), ordersTracking.zenvoriaSystem.sqlDbConnection))
            {
                command.Parameters.AddWithValue("@foreignID", foreignID);

                using (rdr = command.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        BilMasterID_P2 = rdr["Bil_Master_ID_P2"] as int? ?? 0;
                    }
                }
            }

            return BilMasterID_P2 != 0;
        }

        /// <summary>
        /// Uses the tracking item, patient MR and cert start from ordersTracking; returns false
        /// with strMessage set when the code or a matching cert is not found, and otherwise updates
        /// flags and returns true.
        /// </summary>
        public bool verify()
        {
            int certId = 0;
            sql.Clear();

            //
            //  NOA tracking items same as VO
            //
            if (ordersTracking.strTrackingItem == "NOA")
            {
                ordersTracking.strTrackingItem = "VO";
            }
            // Likewise POC is stored as 485; both rewrites persist on the shared Orders object, so
            // the caller and the rest of this method see the normalized code.
            if (ordersTracking.strTrackingItem == "POC")
            {
                ordersTracking.strTrackingItem = "485";
            }

            sql.Append("select Category_ID ");
            sql.Append("from Adm_Category ");
            sql.Append("where Category_Type = 'Document Type' and Category_Code = @CategoryCode ");

            using (command = new SqlCommand(sql.ToString(), ordersTracking.zenvoriaSystem.sqlDbConnection))
            {
                command.Parameters.AddWithValue("@CategoryCode", ordersTracking.strTrackingItem);

                using (rdr = command.ExecuteReader())
                {
                    // Only the code's existence is checked; the category ID itself is not read.
                    if (!rdr.HasRows)
                    {
                        ordersTracking.strMessage = string.Format("Tracking item: {0} is not a valid document code for Admit#: {1}.",
                            ordersTracking.strTrackingItem,
                            ordersTracking.strPatMR);
                        return false;

                    }

                    bResult = true;
                }
            }

            if (!bResult)
            {
                return bResult;
            }
            sql.Clear();

            // For codes other than 485 and CTI, the cert qualifies with any order or with none,
            // through the left join. For 485 and CTI, the where clause on po.Cat_DocType_ID
            // requires an order with the 485 category.
            if (ordersTracking.strTrackingItem != "485" && ordersTracking.strTrackingItem != "CTI")
            {
                sql.Append("select po.Pat_Order_ID, pcp.Pat_Cert_ID ");
                sql.Append("from Pat_Cert_Period pcp ");
                sql.Append("inner join Pat_Admit pa on pa.Med_Rec_No = @patMR ");
                sql.Append("left outer join Pat_Order po on po.Pat_Cert_ID = pcp.Pat_Cert_ID ");
                sql.Append("where pcp.Admit_ID = pa.Admit_ID and pcp.Start_Date = @startDate ");
            }

            if (ordersTracking.strTrackingItem == "485" || ordersTracking.strTrackingItem == "CTI")
            {
                sql.Append("select po.Pat_Order_ID, pcp.Pat_Cert_ID ");
                sql.Append("from Pat_Cert_Period pcp ");
                sql.Append("inner join Pat_Admit pa on pa.Med_Rec_No = @patMR ");
                sql.Append("left outer join Pat_Order po on po.Pat_Cert_ID = pcp.Pat_Cert_ID ");
                sql.Append("where pcp.Admit_ID = pa.Admit_ID and po.Cat_DocType_ID = ");
                sql.Append("(Select Category_ID from Adm_Category Where Category_Type = 'Document Type' and Category_Code = '485') ");
                sql.Append("and pcp.Start_Date = @startDate ");
            }

            using (command = new SqlCommand(sql.ToString(), ordersTracking.zenvoriaSystem.sqlDbConnection))
            {
                command.Parameters.AddWithValue("@patMR", ordersTracking.strPatMR);
                // strCertStart is converted to a date for the parameter; the same conversion
                // formats the error message below.
                command.Parameters.AddWithValue("@startDate", Common.Utility.convertDateString(ordersTracking.strCertStart));

                using (rdr = command.ExecuteReader())
                {
                    if (!rdr.HasRows)
                    {
                        ordersTracking.strMessage = string.Format("Matching cert or order not found for Cert Start: {0:MM/dd/yyyy} or Order Start: {1:MM/dd/yyyy}",
                            Common.Utility.convertDateString(ordersTracking.strCertStart),
                            Common.Utility.convertDateString(ordersTracking.strOrderDate));
                        return false;
                    }

                    bResult = true;
                    while (rdr.Read())
                    {
                        // The last row read supplies certId, which every update below targets.
                        certId = rdr["Pat_Cert_ID"] as int? ?? 0;
                    }
                }
            }
            // Only the 485 code refreshes the signature flag and the 485 record; CTI shares the
            // stricter query but not these updates.
            if (ordersTracking.strTrackingItem == "485")
            {
                updatePocSignature(certId);
                create485Update();
            }
            updateAllDocs(certId);
            return bResult;
        }


        //***************************************************************************
        //
        // Create 485 Update  
        //
        //***************************************************************************
        void create485Update()
        {
            // Builds the 485 update from the shared Orders fields: cert dates parsed as
            // MM/DD/YYYY, the doctor's entity ID looked up by strDoctorId, and Y/N signed flags
            // based on whether the sent and return dates are present.
            DateTime dCertStart;
            DateTime dCertEnd;
            int iDoctorEntityId;
            string strPateSigned;
            string strPhysicianSigned;

            Cert485 hasCert485 = new Cert485(ordersTracking.zenvoriaSystem);

            dCertStart = Common.Utility.convertDate(ordersTracking.strCertStart, (int)Common.Utility.dateFormat.MMDDYYYY);
            dCertEnd = Common.Utility.convertDate(ordersTracking.strCertEnd, (int)Common.Utility.dateFormat.MMDDYYYY);
            HasEntity hasEntity = new HasEntity { zenvoriaSystem = ordersTracking.zenvoriaSystem };
            iDoctorEntityId = hasEntity.getEntityId("Doctor", ordersTracking.strDoctorId);

            strPateSigned = "N";
            strPhysicianSigned = "N";

            // Any non-empty sent date counts as signed; its value is not parsed.
            if (!string.IsNullOrEmpty(ordersTracking.strSentDate))
            {
                strPateSigned = "Y";
            }

            if (!string.IsNullOrEmpty(ordersTracking.strReturnDate))
            {
                strPhysicianSigned = "Y";
            }

            hasCert485.update485(ordersTracking.strPatCode, ordersTracking.strPatMR, dCertStart, dCertEnd, iDoctorEntityId, strPateSigned, strPhysicianSigned);
        }

        void updatePocSignature(int certId)
        {

            // Uses its own builder rather than the shared sql field.
            StringBuilder sqlSub = new StringBuilder();
            DateTime rDate;
            string updateMe = string.Empty;

            sqlSub.Append("select pd.Received_Date from Pat_Cert_Period pcp inner join Pat_Document pd on pcp.Pat_Cert_ID = pd.Pat_Cert_ID and pcp.Pat_Cert_ID = @certID");


            using (command = new SqlCommand(sqlSub.ToString(), ordersTracking.zenvoriaSystem.sqlDbConnection))
            {
                command.Parameters.AddWithValue("@certID", certId);

                using (rdr = command.ExecuteReader())
                {
                    // updateMe reflects only the last document row read; with no documents it
                    // keeps its initial value.
                    while (rdr.Read())
                    {
                        // A NULL Received_Date becomes default(DateTime), year 1, so it counts as
                        // not received, like any date before 1800.
                        rDate = (rdr["Received_Date"] as DateTime?).GetValueOrDefault();
                        if (rDate.Year < 1800)
                        {
                            updateMe = "N";
                        }
                        else
                        {
                            updateMe = "Y";
                        }
                    }
                }
            }

            sqlSub.Clear();
            // Sets Is_Signed on every order of the cert and stamps Modified_Date with the current
            // local time truncated to whole seconds.
            sqlSub.Append("update Pat_Order set Is_Signed = @CheckboxValue, Modified_Date = @modDate where Pat_Cert_ID = @certID ");

            using (command = new SqlCommand(sqlSub.ToString(), ordersTracking.zenvoriaSystem.sqlDbConnection))
            {
                command.Parameters.AddWithValue("@CheckboxValue", updateMe);
                command.Parameters.AddWithValue("@modDate", Common.DateTimeEx.Truncate(DateTime.Now, TimeSpan.TicksPerSecond));
                command.Parameters.AddWithValue("@certID", certId);
                command.ExecuteNonQuery();
            }

        }

        void updateAllDocs(int certId)
        {
            // Starts at Y, so a cert with no document rows is marked as having all documents
            // received.
            string updateMe = "Y";
            StringBuilder sqlSub = new StringBuilder();

            sqlSub.Append("select pd.Received_Date from Pat_Cert_Period pcp inner join Pat_Document pd on pcp.Pat_Cert_ID = pd.Pat_Cert_ID and pcp.Pat_Cert_ID = @certID");


            using (command = new SqlCommand(sqlSub.ToString(), ordersTracking.zenvoriaSystem.sqlDbConnection))
            {
                command.Parameters.AddWithValue("@certID", certId);

                using (rdr = command.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        var rDate = (rdr["Received_Date"] as DateTime?).GetValueOrDefault();
                        // A single missing or pre-1800 date makes the result N for good; for
                        // example, rows with one valid date and one NULL give N.
                        if (rDate.Year < 1800)
                        {
                            updateMe = "N";
                        }
                    }
                }
            }

            sqlSub.Clear();
            // Writes the flag to the cert period with a Modified_Date truncated to whole seconds.
            sqlSub.Append("update Pat_Cert_Period set Docs_Rcvd =  @AllDocReceived, Modified_Date = @modDate where Pat_Cert_ID = @certID ");

            using (command = new SqlCommand(sqlSub.ToString(), ordersTracking.zenvoriaSystem.sqlDbConnection))
            {
                command.Parameters.AddWithValue("@AllDocReceived", updateMe);
                command.Parameters.AddWithValue("@modDate", Common.DateTimeEx.Truncate(DateTime.Now, TimeSpan.TicksPerSecond));
                command.Parameters.AddWithValue("@certID", certId);
                command.ExecuteNonQuery();
            }
        }

    }
}
