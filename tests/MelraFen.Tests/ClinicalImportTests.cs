/*
 * Runs each clinical import job end to end against a freshly seeded test database. Every test
 * seeds reference rows with Clinic.Seed and builds an XML record of one type. It passes the record
 * to Import, then checks the returned flag, the message, the Sys_ExportLog rows read by Outcome,
 * and the table rows or fixed-width file lines the job wrote. Clinic holds the seed, a wrapper
 * that returns the message, the outcome reader and the box-11 note line format.
 * ClinicalImportTests holds one fact per record type plus the XML envelope builders. Steps inside
 * a fact share one database, so later steps see the rows earlier ones changed.
 */
extern alias prog;
using System;
using System.IO;
using System.Linq;
using Xunit;
using Record = prog::MelraFen.Exportable;

namespace MelraFen.Tests
{
    /// <summary>
    /// Reference rows for the clinical jobs: patient DEMO1 (admit DEMO1-01 on 10/01/2026, Medicare
    /// first) with cert 10/01/2026-11/29/2026 and its 485 order, doctor DRSEED, employee 1001, the
    /// OASIS agency AGENCY1 (taxonomy HHA0001), charges, care type RN, categories, and the ICD-10
    /// codes I10 and E11.9 in ZENVORIA. Runs before anything reads the agency's settings.
    /// </summary>
    internal static class Clinic
    {
        /// <summary>
        /// The seeded descriptions for I10 and E119. The note assertions build their expected
        /// box-11 text from these same constants, so a change here moves both sides together.
        /// </summary>
        public const string I10 = "Essential (primary) hypertension", E119 = "Type 2 diabetes mellitus without complications";

        /// <summary>
        /// Inserts every reference row and returns the same db, so a test can write using (var db =
        /// Clinic.Seed(new TestDb())). The insert…select statements chain from one row to the next:
        /// admit from every patient, insurance from admit crossed with Ins_Master, cert from admit,
        /// and the 485 order from the cert. With one row in each source table, each step adds
        /// exactly one row.
        /// </summary>
        public static TestDb Seed(TestDb db)
        {
            // The ICD rows go into ZENVORIA through a leading use. The rest of the seed runs
            // wherever db.Exec points. Clinical_Group is filled here because DiagnosisRefusals
            // clears it for I10 to get the missing-clinical-group error.
            db.Exec("use ZENVORIA insert into Adm_Diagnosis (Diagnosis_Code, Description, Expire_Date, Order_No, Icd_Version, Is_Surgical, Clinical_Group) values ('I10', @p0, '2099-12-31', 1, 10, 'N', 'MMTA_CARDIAC')", I10);
            db.Exec("use ZENVORIA insert into Adm_Diagnosis (Diagnosis_Code, Description, Expire_Date, Order_No, Icd_Version, Is_Surgical, Clinical_Group) values ('E119', @p0, '2099-12-31', 2, 10, 'N', 'MMTA_ENDO')", E119);
            // The final insert gives the cert its 485 order with Foreign_ID 7000. The diagnosis
            // and order tests look that order up by this id. The document type is found by
            // category code '485'.
            db.Exec(@"insert into Sys_System (Description, Text) values ('sCareType01', 'RN Registered Nurse')
                insert into Adm_Category (Category_Type, Category_Code, Is_Active) values ('Location of Care', 'HOME', 'Y')
                insert into Adm_Category (Category_Type, Category_Code, Is_Active) values ('Level of Care', 'RHC', 'Y')
                insert into Adm_Category (Category_Type, Category_Code, Is_Active) values ('Document Type', 'ORDER', 'Y')
                insert into Adm_Category (Category_Type, Category_Code, Is_Active) values ('Document Type', 'CO', 'Y')
                insert into Adm_Category (Category_Type, Category_Code, Is_Active) values ('Document Type', 'VO', 'Y')
                insert into Adm_Category (Category_Type, Category_Code, Is_Active) values ('Document Type', '485', 'Y')
                insert into Adm_Entity (Entity_Type, Entity_Code, Name_Last, Is_Active) values ('Doctor', 'DRSEED', 'Seed', 'Y')
                insert into Adm_Entity (Entity_Type, Entity_Code, Name_Last, Is_Active) values ('Employee', '1001', 'Nurse', 'Y')
                insert into Adm_Entity (Entity_Type, Entity_Code, Name_Last, Taxonomy_Code, Is_Active) values ('OASIS Agency', 'AGENCY1', 'Agency', 'HHA0001', 'Y')
                insert into Adm_Entity (Entity_Type, Entity_Code, Name_Last, Is_Active) values ('Insurance', 'MEDICARE', 'Medicare', 'Y')
                insert into Ins_Master (Entity_ID, Insurance_Code, Plan_Code, Is_PPS, PPS_Type) select Entity_ID, 'MEDICARE', 'Master', 'Y', 'Medicare' from Adm_Entity where Entity_Code = 'MEDICARE'
                insert into Chg_Master (Charge_Code, Modality_ID, Is_Active, Is_Billable) values ('SN01', 1, 'Y', 'Y')
                insert into Chg_Master (Charge_Code, Modality_ID, Is_Active, Is_Billable) values ('HHA01', 2, 'Y', 'Y')
                insert into Chg_Master (Charge_Code, Modality_ID, Is_Active, Is_Billable) values ('PC01', 3, 'Y', 'Y')
                insert into Chg_Master (Charge_Code, Modality_ID, Is_Active, Is_Billable) values ('HM01', 4, 'Y', 'Y')
                insert into Pat_Master (Patient_Code, Soc_Sec_No, Name_Full) values ('DEMO1', '123-45-6789', 'Demo, Dana')
                insert into Pat_Admit (Patient_ID, Sequence, Med_Rec_No, Admit_Date) select Patient_ID, 1, 'DEMO1-01', '2026-10-01' from Pat_Master
                insert into Pat_Insurance (Patient_ID, Admit_ID, Sequence, Insurance_ID) select pa.Patient_ID, pa.Admit_ID, 1, im.Insurance_ID from Pat_Admit pa, Ins_Master im
                insert into Pat_Cert_Period (Patient_ID, Admit_ID, Start_Date, End_Date) select Patient_ID, Admit_ID, '2026-10-01', '2026-11-29' from Pat_Admit
                insert into Pat_Order (Patient_ID, Admit_ID, Pat_Cert_ID, Order_Date, Cat_DocType_ID, Foreign_ID)
                    select Patient_ID, Admit_ID, Pat_Cert_ID, '2026-10-01', (select Category_ID from Adm_Category where Category_Code = '485'), 7000 from Pat_Cert_Period");
            return db;
        }

        /// <summary>
        /// Wraps the Record-returning Import so a test gets only the flag and the record's
        /// errorMessage. The message is read even on success, which lets callers write
        /// Assert.True(ok, message). This relies on the inner Import always setting record, because
        /// errorMessage is read without a check.
        /// </summary>
        public static bool Import(this TestDb db, string recordType, string xml, out string message)
        {
            Record record;
            bool ok = db.Import(recordType, xml, out record);
            message = record.errorMessage;
            return ok;
        }

        /// <summary>The outcome rows of a record: "Success: message" or "Error: message", one per row.</summary>
        public static string[] Outcome(this TestDb db, string uuid)
        {
            // Opens its own connection to the AGENCY catalog under db.DataFolder, using the
            // program's SqlClient through the prog alias.
            using (var c = new prog::System.Data.SqlClient.SqlConnection("Data Source=" + db.DataFolder + ";Initial Catalog=AGENCY"))
            using (var q = c.CreateCommand())
            {
                c.Open();
                // Rows for the uuid come back in reader order. A uuid with no logged rows gives an
                // empty array.
                q.CommandText = "select Message_Type, Message from Sys_ExportLog where UUID = '" + uuid + "'";
                using (var r = q.ExecuteReader())
                {
                    var rows = new System.Collections.Generic.List<string>();
                    while (r.Read())
                    {
                        // Message is trimmed, and Convert.ToString turns a DBNull message into an
                        // empty string. Message_Type is read with GetString, so it must not be
                        // null. Example: type "Success" with message "Admit# DEMO1-01 " becomes
                        // "Success: Admit# DEMO1-01".
                        rows.Add(r.GetString(0) + ": " + Convert.ToString(r[1]).Trim());
                    }
                    return rows.ToArray();
                }
            }
        }

        /// <summary>
        /// Builds one box-11 note line: the code padded to 10, the description padded to 46, then
        /// "\n", so each line is 57 characters. Example: Note("I10", I10) gives "I10", seven
        /// spaces, the 32-character description, 14 spaces and a newline. Codes are passed without
        /// their dot, and PadRight never truncates a longer value.
        /// </summary>
        public static string Note(string code, string description)
        {
            return code.PadRight(10) + description.PadRight(46) + "\n";
        }
    }

    /// <summary>
    /// One fact per clinical record type. Each fact seeds its own database and builds its records
    /// from the templates and helpers below.
    /// </summary>
    public class ClinicalImportTests
    {
        /// <summary>
        /// The patient block for assessments and notes. {0} is the admit number, which tests switch
        /// to DEMO1-09 to reach the no-match paths.
        /// </summary>
        private const string Patient = "<PATIENT_ACCOUNT_NUM>DEMO1</PATIENT_ACCOUNT_NUM><PATIENT_MR_NUM_ADMIT>{0}</PATIENT_MR_NUM_ADMIT>";

        /// <summary>
        /// Wraps a diagnosis body in the DIAGNOSIS_DATA envelope with code="ICD10", guid 10701 and
        /// the seeded cert's period in yyyyMMdd form. EFFECTIVE_DATE is in MMddyyyy form. Tests
        /// patch the guid to 7000 to reach the seeded 485 order.
        /// </summary>
        private static string Dx(string uuid, string body)
        {
            return "<DIAGNOSIS_DATA uuid=\"" + uuid + "\" version=\"release2.0\" code=\"ICD10\"><HHSOS_ID>10701</HHSOS_ID><DIAGNOSIS_DATA_GUID>10701</DIAGNOSIS_DATA_GUID>"
                + "<PATIENT_CODE>DEMO1</PATIENT_CODE><PATIENT_MR_NUMBER>DEMO1</PATIENT_MR_NUMBER><PATIENT_CHART_NUMBER>1</PATIENT_CHART_NUMBER><PHYSICIAN_CODE>DRSEED</PHYSICIAN_CODE>"
                + "<PERIOD_START_DATE>20261001</PERIOD_START_DATE><PERIOD_END_DATE>20261129</PERIOD_END_DATE><EFFECTIVE_DATE>10012026</EFFECTIVE_DATE>" + body + "</DIAGNOSIS_DATA>";
        }

        [Fact]
        public void Diagnoses()
        {
            // The steps run in a fixed order: an update by guid, a dual-coded record, then a note
            // update made to fail. Each step relies on the previous one's rows.
            using (var db = Clinic.Seed(new TestDb()))
            {
                string message;
                // The plan of care order named by the record's guid (Foreign_ID 7000) takes its date, doctor and box-11 note.
                db.Exec("insert into Pat_Order_Note (Pat_Order_ID, Box_No, Note) select Pat_Order_ID, 11, 'old' from Pat_Order where Foreign_ID = 7000");
                // With guid 7000 and effective date 10022026, the order takes that date and
                // DRSEED. E11.9 arrives with a dot but the expected note uses E119. The primary
                // code is listed first.
                Assert.True(db.Import("diagnoses", Dx("dx1", "<PRIMARY_DIAGNOSIS_CODE>E11.9</PRIMARY_DIAGNOSIS_CODE><PRIMARY_DIAGNOSIS_CODE_DATE>20261001</PRIMARY_DIAGNOSIS_CODE_DATE>"
                    + "<DIAGNOSIS_CODE_2>I10</DIAGNOSIS_CODE_2><DIAGNOSIS_CODE_2_DATE>20261001</DIAGNOSIS_CODE_2_DATE>")
                    .Replace(">10701</DIAGNOSIS_DATA_GUID>", ">7000</DIAGNOSIS_DATA_GUID>").Replace(">10012026<", ">10022026<"), out message), message);
                Assert.Equal(new[] { "Success: Updated for admit DEMO1-01" }, db.Outcome("dx1"));
                Assert.Equal(1, db.Count("Pat_Order", "Foreign_ID = 7000 and Order_Date = '2026-10-02' and Ent_Doctor_ID = (select Entity_ID from Adm_Entity where Entity_Code = 'DRSEED')"));
                Assert.Equal(Clinic.Note("E119", Clinic.E119) + Clinic.Note("I10", Clinic.I10),
                    db.Exec("select Note from Pat_Order_Note where Box_No = 11 and Pat_Order_ID = (select Pat_Order_ID from Pat_Order where Foreign_ID = 7000)"));

                // Dual coding: the ICD-10 codes (Adm_Diagnosis rows of the agency with an Order_No) become the 485 note, box 11.
                db.Exec("insert into Adm_Diagnosis (Diagnosis_Code, Description, Expire_Date, Order_No, Icd_Version, Is_Surgical) values ('I10', @p0, '2099-12-31', 1, 10, 'N')", Clinic.I10);
                // The second row for each code adds Adm_Diagnosis entries without a
                // Clinical_Group, alongside the seeded ones.
                db.Exec("insert into Adm_Diagnosis (Diagnosis_Code, Description, Expire_Date, Order_No, Icd_Version, Is_Surgical) values ('E119', @p0, '2099-12-31', 2, 10, 'N')", Clinic.E119);
                // Empty tags for codes 3 through 18 (Range(3, 16) yields 16 numbers starting at
                // 3). The expected note has only two lines, so empty codes must add nothing.
                string others = string.Concat(Enumerable.Range(3, 16).Select(i => "<DIAGNOSIS_CODE_" + i + "/>"));
                // Here I10 is primary, so the expected note lists I10 before E119, the reverse of
                // the first import. This shows the note is replaced, not appended.
                Assert.True(db.Import("diagnoses", Dx("dc1", "<ICD_10><PRIMARY_DIAGNOSIS_CODE>I10</PRIMARY_DIAGNOSIS_CODE><PRIMARY_DIAGNOSIS_CODE_DATE>20261001</PRIMARY_DIAGNOSIS_CODE_DATE>"
                    + "<DIAGNOSIS_CODE_2>E11.9</DIAGNOSIS_CODE_2><DIAGNOSIS_CODE_2_DATE>20261001</DIAGNOSIS_CODE_2_DATE>" + others + "</ICD_10>"), out message), message);
                Assert.Equal(Clinic.Note("I10", Clinic.I10) + Clinic.Note("E119", Clinic.E119),
                    db.Exec("select Note from Pat_Order_Note where Box_No = 11 and Pat_Order_ID = (select Pat_Order_ID from Pat_Order where Foreign_ID = 7000)"));

                // An order whose note fails to update is refused, not reported as updated.
                db.Exec("alter table Pat_Order_Note drop column Modified_Date");
                // With Modified_Date dropped, writing the note fails in SQL. The import must
                // return false, not report the order as updated.
                Assert.False(db.Import("diagnoses", Dx("dx2", "<PRIMARY_DIAGNOSIS_CODE>I10</PRIMARY_DIAGNOSIS_CODE>").Replace(">10701</DIAGNOSIS_DATA_GUID>", ">7000</DIAGNOSIS_DATA_GUID>"), out message));
                // Single() also asserts that exactly one outcome row was logged for dx2.
                Assert.StartsWith("Error: Pat_Order_ID failed", db.Outcome("dx2").Single());
            }
        }

        [Fact]
        public void DiagnosisRefusals()
        {
            // Each refusal uses its own uuid, and the database changes build up. From dx2 on, I10
            // has no clinical group, yet dx4 still reports the billed error.
            using (var db = Clinic.Seed(new TestDb()))
            {
                string message;
                // Z99.9 is not seeded. The message shows the dot removed (Z999), and the whole
                // record is refused even though its primary code exists.
                Assert.False(db.Import("diagnoses", Dx("dx1", "<PRIMARY_DIAGNOSIS_CODE>I10</PRIMARY_DIAGNOSIS_CODE><DIAGNOSIS_CODE_2>Z99.9</DIAGNOSIS_CODE_2>"), out message));
                Assert.Equal(new[] { "Error: Diagnosis code Z999 not found. Admit: DEMO1-01 DX not imported" }, db.Outcome("dx1"));
                // A diagnosis whose plan of care order is not there updates nothing, and says so.
                Assert.False(db.Import("diagnoses", Dx("dx5", "<PRIMARY_DIAGNOSIS_CODE>I10</PRIMARY_DIAGNOSIS_CODE>"), out message));
                Assert.Equal(new[] { "Error: No Patient Order record found for Dx 10701" }, db.Outcome("dx5"));

                // The update runs in ZENVORIA, where the ICD rows were seeded.
                db.Exec("use ZENVORIA update Adm_Diagnosis set Clinical_Group = null where Diagnosis_Code = 'I10'");
                Assert.False(db.Import("diagnoses", Dx("dx2", "<PRIMARY_DIAGNOSIS_CODE>I10</PRIMARY_DIAGNOSIS_CODE>"), out message));
                Assert.Equal(new[] { "Error: Invalid Primary DX Code I10 found - No Clinical Group" }, db.Outcome("dx2"));

                // Replace swaps only the code attribute, since "ICD10" appears nowhere else in the
                // envelope.
                Assert.False(db.Import("diagnoses", Dx("dx3", "<PRIMARY_DIAGNOSIS_CODE>I10</PRIMARY_DIAGNOSIS_CODE>").Replace("ICD10", "ICD9"), out message));
                Assert.Equal(new[] { "Error: ICD10 Attributes not found." }, db.Outcome("dx3"));

                // A final bill date on the cert makes its order count as already billed.
                db.Exec("update Pat_Cert_Period set Final_Bill_Date_P2 = '2026-12-15'");
                Assert.False(db.Import("diagnoses", Dx("dx4", "<PRIMARY_DIAGNOSIS_CODE>I10</PRIMARY_DIAGNOSIS_CODE>"), out message));
                Assert.Equal(new[] { "Error: Dx Update failed. Patient Order for this Dx has already been billed" }, db.Outcome("dx4"));
            }
        }

        private static string Oasis(string uuid, string body)
        {
            // The assessment envelope with HHSOS_ID 10801. That id reappears in the export line
            // and as the plan-of-care order's Foreign_ID.
            return "<ASSESSMENT uuid=\"" + uuid + "\" version=\"release2.0\"><HHSOS_ID>10801</HHSOS_ID>" + string.Format(Patient, "DEMO1-01") + body + "</ASSESSMENT>";
        }

        [Fact]
        public void Assessment()
        {
            using (var db = Clinic.Seed(new TestDb()))
            {
                // rec is 3256 characters: "B1" padded to 38, the agency taxonomy HHA0001, padding
                // to 3255, then "Z". The trailing Z makes any trimming or cutting of the record
                // show up in the comparison.
                string rec = ("B1".PadRight(38) + "HHA0001").PadRight(3255) + "Z", message;
                Assert.True(db.Import("assessments", Oasis("oa1", "<EPISODE_NUM>1</EPISODE_NUM><EPISODE_START_DATE>10012026</EPISODE_START_DATE><EPISODE_END_DATE>11292026</EPISODE_END_DATE>"
                    + "<EFFECTIVE_DATE>10022026</EFFECTIVE_DATE><M0090>10022026</M0090><RFA>01</RFA><SET_TYPE>OASIS</SET_TYPE><SET_VERSION>2.30</SET_VERSION><VALIDATED>Y</VALIDATED>"
                    + "<INACTIVATED_FLAG>N</INACTIVATED_FLAG><OASIS_SUBMITTER>AGENCY1</OASIS_SUBMITTER><OWNER>1001</OWNER><COMPLETED>N</COMPLETED><ASSESSMENT_RECORD>" + rec + "</ASSESSMENT_RECORD>"), out message), message);

                string[] lines = File.ReadAllLines(db.ClinicalFolder + "HASAssessment.txt");
                Assert.Single(lines);
                // 5136 is the 5135 characters compared below plus the one-character COMPLETED
                // flag.
                Assert.Equal(5136, lines[0].Length);
                // The layout is: patient 12, admit 12, the 10022026 date 8, RFA 3, episode 3,
                // episode start 8, episode end 8, blanks 10, inactivated flag 1, blanks 18,
                // submitter 12, owner 12, validated 1, set type 10, version 5, HHSOS id 12, then
                // the record padded to 5000. That is 135 + 5000 = 5135.
                Assert.Equal("DEMO1".PadRight(12) + "DEMO1-01".PadRight(12) + "10022026" + "01 " + "1  " + "10012026" + "11292026" + new string(' ', 10) + "N" + new string(' ', 18)
                    + "AGENCY1".PadRight(12) + "1001".PadRight(12) + "Y" + "OASIS".PadRight(10) + "2.30 " + "10801".PadRight(12) + rec.PadRight(5000), lines[0].Substring(0, 5135));
                Assert.True(lines[0][5135] == 'N', "the last column is the record's COMPLETED flag");
                Assert.True(db.Outcome("oa1").Length == 1 && db.Outcome("oa1")[0].StartsWith("Success"), "an exported assessment leaves its Success row in Sys_ExportLog");
            }
        }

        [Fact]
        public void PlanOfCare()
        {
            using (var db = Clinic.Seed(new TestDb()))
            {
                // The episode follows the seeded cert. POC_DATA holds the doctor, the order's
                // effective date and the two diagnosis codes for box 11.
                const string Poc = "<EPISODE_START_DATE>11302026</EPISODE_START_DATE><EPISODE_END_DATE>01282027</EPISODE_END_DATE><POC_DATA><PHYSICIAN_CODE>DRSEED</PHYSICIAN_CODE>"
                    + "<EFFECTIVE_DATE>11302026</EFFECTIVE_DATE><PRIMARY_DIAGNOSIS_CODE>I10</PRIMARY_DIAGNOSIS_CODE><DIAGNOSIS_CODE_2>E11.9</DIAGNOSIS_CODE_2></POC_DATA>";
                string message;
                Assert.True(db.Import("assessments", Oasis("poc1", Poc), out message), message);
                Assert.Equal(new[] { "Success: 485 Imported: Admit#: DEMO1-01 cert 11/30/2026-01/28/2027 order 11/30/2026" }, db.Outcome("poc1"));
                // Finding a cert by the new dates shows the import created a second cert beside
                // the seeded one.
                object cert = db.Exec("select Pat_Cert_ID from Pat_Cert_Period where Start_Date = '2026-11-30' and End_Date = '2027-01-28'");
                Assert.NotNull(cert);
                // The new 485 order's Foreign_ID is the envelope's HHSOS_ID, 10801.
                Assert.Equal(1, db.Count("Pat_Order", "Pat_Cert_ID = @p0 and Foreign_ID = 10801 and Order_Date = '2026-11-30' and Cat_DocType_ID = (select Category_ID from Adm_Category where Category_Code = '485')"
                    + " and Ent_Doctor_ID = (select Entity_ID from Adm_Entity where Entity_Code = 'DRSEED')", cert));
                Assert.Equal(Clinic.Note("I10", Clinic.I10) + Clinic.Note("E119", Clinic.E119),
                    db.Exec("select n.Note from Pat_Order_Note n inner join Pat_Order o on o.Pat_Order_ID = n.Pat_Order_ID where n.Box_No = 11 and o.Pat_Cert_ID = @p0", cert));

                // Replace changes the admit inside the patient block, and DEMO1-09 does not exist.
                // The test checks the exact message and that the Error row repeats it.
                Assert.False(db.Import("assessments", Oasis("poc2", Poc).Replace("DEMO1-01", "DEMO1-09"), out message));
                Assert.Equal("Admit#: DEMO1-09, Invalid Patient or Admit Code on 485", message);
                Assert.Equal(new[] { "Error: " + message }, db.Outcome("poc2"));
            }
        }

        [Fact]
        public void Authorizations()
        {
            using (var db = Clinic.Seed(new TestDb()))
            {
                // The detail template, where {0} is the detail ID. Basis Visits and period Weekly
                // show up in the export as the letters V and W.
                string detail = "<DETAIL><ID>{0}</ID><ACTION>A</ACTION><DISCIPLINE>RN</DISCIPLINE><BILLING_CODE>SN01</BILLING_CODE><AUTHORIZED>10</AUTHORIZED>"
                    + "<BASIS>Visits</BASIS><PERIOD>Weekly</PERIOD><DURATION>9</DURATION></DETAIL>", message;
                // The authorization template: {0} is the uuid and {1} the detail elements placed
                // inside AUTHORIZATION.
                string auth = "<PATIENT_AUTHORIZATION uuid=\"{0}\" version=\"release2.0\"><HHSOS_ID>10901</HHSOS_ID><PATIENT_CODE>DEMO1</PATIENT_CODE>"
                    + "<PATIENT_MR_NUM>DEMO1-01</PATIENT_MR_NUM><INSURANCE_CODE>MEDICARE</INSURANCE_CODE><AUTHORIZATION><ID>501</ID><ACTION>A</ACTION><AUTHORIZATION_NUM>AUTH-0001</AUTHORIZATION_NUM>"
                    + "<START_DATE>10/01/2026</START_DATE><END_DATE>11/29/2026</END_DATE><NOTES>By phone</NOTES>{1}</AUTHORIZATION></PATIENT_AUTHORIZATION>";
                // Two details give two export lines and two outcome rows.
                Assert.True(db.Import("authorizations", string.Format(auth, "au1", string.Format(detail, 601) + string.Format(detail, 602)), out message), message);

                // head holds every field before the detail id: patient, admit and insurance at 12
                // each, four blanks, start and end as MMddyyyy, the authorization number at 30, 60
                // blanks, notes at 255, then action, id, detail action, discipline and billing
                // code at 12 each. It ends with "10  VW9   ": authorized padded to 4, the basis
                // and period letters, and duration padded to 4.
                string head = "DEMO1".PadRight(12) + "DEMO1-01".PadRight(12) + "MEDICARE".PadRight(12) + "    " + "10012026" + "11292026" + "AUTH-0001".PadRight(30)
                    + new string(' ', 60) + "By phone".PadRight(255) + "A".PadRight(12) + "501".PadRight(12) + "A".PadRight(12) + "RN".PadRight(12) + "SN01".PadRight(12) + "10  VW9   ";
                // Each line ends with its detail id padded to 12, followed by the record's uuid.
                Assert.Equal(new[] { head + "601".PadRight(12) + "au1", head + "602".PadRight(12) + "au1" }, File.ReadAllLines(db.ClinicalFolder + "HASAuths.txt"));
                Assert.Equal(new[] { "Success: Admit# DEMO1-01", "Success: Admit# DEMO1-01" }, db.Outcome("au1"));

                Assert.False(db.Import("authorizations", string.Format(auth, "au2", string.Format(detail, 603).Replace("SN01", "XX99")), out message));
                Assert.Equal(new[] { "Error: Admit# DEMO1-01 Charge CodeXX99 is invalid" }, db.Outcome("au2"));
                // The refused record appended nothing, so the file still has only au1's two lines.
                Assert.Equal(2, File.ReadAllLines(db.ClinicalFolder + "HASAuths.txt").Length);

                // Every detail is checked; a record without an authorization is refused; a detail may leave out its basis and period.
                Assert.False(db.Import("authorizations", string.Format(auth, "au3", string.Format(detail, 603) + string.Format(detail, 604).Replace("SN01", "XX99")), out message));
                // Renaming the element to NOTE leaves the record with no AUTHORIZATION element.
                Assert.False(db.Import("authorizations", string.Format(auth, "au4", "").Replace("<AUTHORIZATION>", "<NOTE>").Replace("</AUTHORIZATION>", "</NOTE>"), out message));
                Assert.True(db.Import("authorizations", string.Format(auth, "au5", string.Format(detail, 605).Replace("<BASIS>Visits</BASIS><PERIOD>Weekly</PERIOD>", "<BASIS/><PERIOD/>")), out message), message);
                // After skipping au1's two lines, only au5's line is left. So neither au3, which
                // had a valid 603 beside the bad 604, nor au4 wrote anything. Empty basis and
                // period become two blanks in place of "VW".
                Assert.Equal(new[] { head.Replace("10  VW9   ", "10    9   ") + "605".PadRight(12) + "au5" }, File.ReadAllLines(db.ClinicalFolder + "HASAuths.txt").Skip(2));
            }
        }

        private static string Note(string uuid, string admit, string body)
        {
            // The note envelope with HHSOS_ID 11001, which the success messages report as FK, and
            // employee 1001.
            return "<NOTE uuid=\"" + uuid + "\" version=\"release2.0\"><HHSOS_ID>11001</HHSOS_ID>" + string.Format(Patient, admit) + "<EMPLOYEE_ID>1001</EMPLOYEE_ID>" + body + "</NOTE>";
        }

        [Fact]
        public void Notes()
        {
            using (var db = Clinic.Seed(new TestDb()))
            {
                const string Visit = "<CHARGE_CODE>SN01</CHARGE_CODE><DATE_OF_SERVICE>10052026</DATE_OF_SERVICE><TIME_OF_SERVICE>0900</TIME_OF_SERVICE><NUMBER_OF_UNITS>60</NUMBER_OF_UNITS>";
                string message;
                Assert.True(db.Import("notes", Note("n1", "DEMO1-01", Visit), out message), message);
                Assert.Equal(new[] { "Success: Visit Imported: patient- DEMO1 visit- 10/05/2026 chg- SN01 FK- 11001" }, db.Outcome("n1"));

                // A direct care visit starting at 0900 with modalities PC01 from 0900 to 1000 and
                // HM01 from 1000 to 1100.
                const string DirectCare = "<CHARGE_CODE>HHA01</CHARGE_CODE><DATE_OF_SERVICE>10062026</DATE_OF_SERVICE><TIME_OF_SERVICE>0900</TIME_OF_SERVICE>"
                    + "<NUMBER_OF_UNITS>120</NUMBER_OF_UNITS><MODALITY><MODALITY_CODE>PC01</MODALITY_CODE><MODALITY_START_TIME>0900</MODALITY_START_TIME><MODALITY_END_TIME>1000</MODALITY_END_TIME></MODALITY>"
                    + "<MODALITY><MODALITY_CODE>HM01</MODALITY_CODE><MODALITY_START_TIME>1000</MODALITY_START_TIME><MODALITY_END_TIME>1100</MODALITY_END_TIME></MODALITY>";
                Assert.True(db.Import("notes", Note("n2", "DEMO1-01", DirectCare), out message), message);
                Assert.Equal(new[] { "Success: DirectCare Visit Imported: patient- DEMO1 visit- 10/06/2026 FK- 11001" }, db.Outcome("n2"));
                // A modality code may come twice; each of its times is checked.
                Assert.True(db.Import("notes", Note("n4", "DEMO1-01", DirectCare.Replace("HM01", "PC01")), out message), message);
                // After both replacements, the first PC01 ends at 1200, later than 1100, where the
                // modalities of the passing records end. The second PC01 is unchanged, so the
                // refusal comes from checking each occurrence of the code.
                Assert.False(db.Import("notes", Note("n5", "DEMO1-01", DirectCare.Replace("HM01", "PC01").Replace(">1000</MODALITY_END", ">1200</MODALITY_END")), out message));
                Assert.StartsWith("Modality code: PC01 has a start/end time outside of visit start/end", message);

                Assert.False(db.Import("notes", Note("n3", "DEMO1-09", Visit), out message));
                Assert.Equal("Matching patient or MR not found Admit# DEMO1-09", message);
                Assert.Equal(new[] { "Error: " + message }, db.Outcome("n3"));
            }
        }

        [Fact]
        public void Orders()
        {
            using (var db = Clinic.Seed(new TestDb()))
            {
                // The order template, where {0} is the uuid and {1} the patient code.
                const string Order = "<ORDER uuid=\"{0}\" version=\"release2.0\"><HHSOS_ID>11301</HHSOS_ID><ORDER_ID>9001</ORDER_ID><PATIENT_CODE>{1}</PATIENT_CODE>"
                    + "<PATIENT_MR_NUM_ADMIT>DEMO1-01</PATIENT_MR_NUM_ADMIT><PHYSICIAN_CODE>DRSEED</PHYSICIAN_CODE><CAREGIVER_CODE>1001</CAREGIVER_CODE><TRACKING_ITEM>ORDER</TRACKING_ITEM>"
                    + "<ORDER_DATE>10042026</ORDER_DATE><SENT_DATE>10052026</SENT_DATE><RETURNED_DATE>10122026</RETURNED_DATE><EPISODE_NUM>1</EPISODE_NUM>"
                    + "<EPISODE_START_DATE>10012026</EPISODE_START_DATE><EPISODE_END_DATE>11292026</EPISODE_END_DATE></ORDER>";
                string message;
                // A document for the cert with no received date, which leaves the cert's Docs_Rcvd
                // at 'N' after the first order.
                db.Exec("insert into Pat_Document (Pat_Cert_ID, Received_Date) select Pat_Cert_ID, null from Pat_Cert_Period");
                Assert.True(db.Import("orders", string.Format(Order, "or1", "DEMO1"), out message), message);
                Assert.Equal(new[] { "Success: admit: DEMO1-01" }, db.Outcome("or1"));
                Assert.Equal(1, db.Count("Pat_Cert_Period", "Docs_Rcvd = 'N'"));

                // A plan of care item: the cert's 485 order takes the record's doctor and signature, the cert its received documents.
                db.Exec("insert into Adm_Entity (Entity_Type, Entity_Code, Name_Last, Is_Active) values ('Doctor', 'DRZ2', 'Zed', 'Y')");
                db.Exec("update Pat_Document set Received_Date = '2026-10-20'");
                // ">ORDER<" matches only the TRACKING_ITEM value, not the ORDER element's own
                // tags, so the record becomes a POC item. Replacing DRSEED changes only
                // PHYSICIAN_CODE.
                Assert.True(db.Import("orders", string.Format(Order, "or3", "DEMO1").Replace(">ORDER<", ">POC<").Replace("DRSEED", "DRZ2"), out message), message);
                // The seeded 485 order (Foreign_ID 7000) now names DRZ2 and is signed.
                Assert.Equal(1, db.Count("Pat_Order", "Foreign_ID = 7000 and Is_Signed = 'Y' and Ent_Doctor_ID = (select Entity_ID from Adm_Entity where Entity_Code = 'DRZ2')"));
                Assert.Equal(1, db.Count("Pat_Cert_Period", "Docs_Rcvd = 'Y'"));

                Assert.False(db.Import("orders", string.Format(Order, "or2", "NOPE"), out message));
                Assert.Equal("Invalid Patient code found: NOPE", message);
                Assert.Equal(new[] { "Error: " + message }, db.Outcome("or2"));
            }
        }

        /// <summary>
        /// Runs once per care record kind. tag builds the LOCATION_OF_CARE or LEVEL_OF_CARE
        /// element, code is a seeded category of the matching type, name begins the message, and
        /// module is the Sys_Log module name.
        /// </summary>
        [Theory]
        [InlineData("locationofcare", "LOCATION", "HOME", "Location of Care", "Clinical Location")]
        [InlineData("levelofcare", "LEVEL", "RHC", "Level of Care", "Clinical Hospice LOC")]
        public void LocationAndLevelOfCare(string recordType, string tag, string code, string name, string module)
        {
            using (var db = Clinic.Seed(new TestDb()))
            {
                string xml = "<" + tag + "_OF_CARE uuid=\"{0}\" version=\"release2.0\"><HHSOS_ID>11101</HHSOS_ID><PATIENT_CODE>DEMO1</PATIENT_CODE><PATIENT_MR_NUM_ADMIT>{1}</PATIENT_MR_NUM_ADMIT>"
                    + "<" + tag + "_CODE>" + code + "</" + tag + "_CODE><EFFECTIVE_DATE>10012026</EFFECTIVE_DATE></" + tag + "_OF_CARE>", message;
                Assert.True(db.Import(recordType, string.Format(xml, "c1", "DEMO1-01"), out message), message);
                // The message repeats the effective date exactly as it appears in the XML
                // (MMddyyyy).
                string done = name + " " + code + " effective 10012026 patient: DEMO1 admit: DEMO1-01";
                Assert.Equal(new[] { "Success: " + done }, db.Outcome("c1"));
                // The same text is written to Sys_Log under the module, once.
                Assert.Equal(1, db.Count("Sys_Log", "Module_Name = @p0 and Action_Performed = @p1", module, done));

                Assert.False(db.Import(recordType, string.Format(xml, "c2", "DEMO1-09"), out message));
                Assert.Equal("No match found for Admit#: DEMO1-09", message);
                Assert.Equal(new[] { "Error: " + message }, db.Outcome("c2"));
            }
        }
    }
}
