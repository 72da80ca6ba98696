/*
 * Runs the entity import jobs end to end through TestDb.Import, then reads the stored rows back
 * with SQL. Rec wraps a body of tags in a record root, Import runs one record and asserts whether
 * it was accepted, and Field and License each read one stored value. The tests check that a second
 * record with the same code updates the row in place instead of adding one, and that each refusal
 * leaves no row behind and gives an exact message. Two tests also call HasInsMaster, HasEntity and
 * Employee directly on the connection that the import uses.
 */
extern alias prog;
using System;
using Xunit;

namespace MelraFen.Tests
{
    /// <summary>The entity jobs (physicians, referrers, Facilities, insurances, users) as the service runs them.</summary>
    public class EntityImportTests
    {
        private static string Rec(string root, string body)
        {
            // Every record gets a new Guid as its uuid and a fixed HHSOS_ID of 1, and the body is
            // pasted in after HHSOS_ID as it stands, so callers must pass well-formed tags.
            return "<" + root + " uuid=\"" + Guid.NewGuid() + "\" version=\"release2.0\"><HHSOS_ID>1</HHSOS_ID>" + body + "</" + root + ">";
        }

        /// <summary>
        /// Returns the imported record even when a refusal was expected, so tests can read its
        /// errorMessage.
        /// </summary>
        private static prog::MelraFen.Exportable Import(TestDb db, string type, string root, string body, bool expected)
        {
            prog::MelraFen.Exportable rec;
            // The Import call in the first argument runs before rec.errorMessage is read for the
            // failure text, so rec is already assigned when its message is taken.
            Assert.True(expected == db.Import(type, Rec(root, body), out rec), rec.errorMessage);
            return rec;
        }

        private static object Field(TestDb db, string column, string type, string code)
        {
            // Only the column name is spliced into the SQL text, so callers must pass a literal
            // column name; type and code follow the text for @p0 and @p1.
            return db.Exec("select " + column + " from Adm_Entity where Entity_Type = @p0 and Entity_Code = @p1", type, code);
        }

        /// <summary>
        /// Each row pairs a job with its root, code tag and name tag, and with the Entity_Type it
        /// is stored under: physicians become Doctor, referrers become Referral and Facilities
        /// become Institute. Facilities carry their name in NAME and the others in LAST_NAME.
        /// </summary>
        [Theory]
        [InlineData("physicians", "PHYSICIAN", "PHYSICIAN_CODE", "LAST_NAME", "Doctor")]
        [InlineData("referrers", "REFERRER", "REFERRER_CODE", "LAST_NAME", "Referral")]
        [InlineData("Facilities", "FACILITY", "FACILITY_CODE", "NAME", "Institute")]
        public void RecordInsertsEntityAndSameCodeUpdatesIt(string type, string root, string codeTag, string nameTag, string entityType)
        {
            using (var db = new TestDb())
            {
                // Shared body: code E01, a known state and a 5-digit zip, so every entity type
                // passes validation and only the name differs between the two imports.
                string rest = "<" + codeTag + ">E01</" + codeTag + "><FIRST_NAME>Ann</FIRST_NAME><STATE>NY</STATE><ZIP_CODE>12207</ZIP_CODE>";
                Import(db, type, root, rest + "<" + nameTag + ">Smith</" + nameTag + ">", true);
                Assert.Equal("Smith", Field(db, "Name_Last", entityType, "E01"));
                Import(db, type, root, rest + "<" + nameTag + ">Jones</" + nameTag + ">", true);
                // The second import with code E01 changes Name_Last from Smith to Jones in place
                // rather than adding a row.
                Assert.Equal(1, db.Count("Adm_Entity", "Entity_Code = 'E01'"));
                Assert.Equal("Jones", Field(db, "Name_Last", entityType, "E01"));
                // The insert and the update each log a success, which gives two log rows.
                Assert.Equal(2, db.Count("Sys_ExportLog", "Message_Type = 'Success'"));
            }
        }

        [Fact]
        public void InsuranceInsertsThenUpdatesEntityAndInsMaster()
        {
            using (var db = new TestDb())
            {
                const string evv = "<INSURANCE_CODE>HMO1</INSURANCE_CODE><STATE>TX</STATE><EVV_PAYER_ID>TXPAYER</EVV_PAYER_ID><EVV_PLAN_ID>PLAN1</EVV_PLAN_ID>";
                Import(db, "insurances", "INSURANCE", evv + "<NAME>Demo Plan</NAME><AUTH_REQUIRED>true</AUTH_REQUIRED>", true);
                object entityId = Field(db, "Entity_ID", "Insurance", "HMO1");
                // Taxonomy_Code holds EVV_PAYER_ID and EVV_PLAN_ID joined by a colon.
                Assert.Equal("TXPAYER:PLAN1", Field(db, "Taxonomy_Code", "Insurance", "HMO1"));
                // AUTH_REQUIRED true gives 'NYN' in Bill_Edit_Types, and the later false import
                // gives 'NNN', so only the middle letter follows that flag here.
                Assert.Equal(1, db.Count("Ins_Master", "Entity_ID = @p0 and Insurance_Code = 'HMO1' and Description = 'Demo Plan' and Bill_Edit_Types = 'NYN'", entityId));

                Import(db, "insurances", "INSURANCE", evv + "<NAME>Renamed Plan</NAME><AUTH_REQUIRED>false</AUTH_REQUIRED>", true);
                Assert.Equal(1, db.Count("Adm_Entity", "Entity_Type = 'Insurance'"));
                Assert.Equal("Renamed Plan", Field(db, "Name_Last", "Insurance", "HMO1"));
                // The second import rewrites the Ins_Master row of the same Entity_ID instead of
                // adding one.
                Assert.Equal(1, db.Count("Ins_Master"));
                Assert.Equal(1, db.Count("Ins_Master", "Entity_ID = @p0 and Description = 'Renamed Plan' and Bill_Edit_Types = 'NNN'", entityId));

                // A new insurance takes its auth-required flag in any case; one HasInsMaster updates one entity, then inserts another's row.
                Import(db, "insurances", "INSURANCE", "<INSURANCE_CODE>HMO2</INSURANCE_CODE><NAME>Second Plan</NAME><AUTH_REQUIRED>True</AUTH_REQUIRED>", true);
                // HMO2 is sent with no STATE tag and is still accepted.
                Assert.Equal(1, db.Count("Ins_Master", "Insurance_Code = 'HMO2' and Bill_Edit_Types = 'NYN'"));
                // HMO3 is written straight into Adm_Entity, so it has no Ins_Master row before the
                // direct Update calls.
                db.Exec("insert into Adm_Entity (Entity_Type, Entity_Code, Name_Last, Is_Active) values ('Insurance', 'HMO3', 'Third', 'Y')");
                var master = new prog::MelraFen.HasInsMaster(db.System.sqlDbConnection);
                // No entity code is set here; the call targets the row that HMO1's import already
                // made for this Entity_ID.
                master.Update(new prog::MelraFen.HasEntity { iEntityId = Convert.ToInt32(entityId), strNameLast = "Renamed Plan", strAuthReq = "false" });
                master.Update(new prog::MelraFen.HasEntity { iEntityId = Convert.ToInt32(Field(db, "Entity_ID", "Insurance", "HMO3")), strEntityCode = "HMO3", strNameLast = "Third", strAuthReq = "false" });
                Assert.Equal(1, db.Count("Ins_Master", "Insurance_Code = 'HMO3' and Description = 'Third'"));
            }
        }

        [Theory]
        [InlineData("physicians", "PHYSICIAN")]
        [InlineData("referrers", "REFERRER")]
        [InlineData("Facilities", "FACILITY")]
        [InlineData("insurances", "INSURANCE")]
        public void RecordWithoutCodeIsRefused(string type, string root)
        {
            using (var db = new TestDb())
            {
                // The body carries both LAST_NAME and NAME and a valid state, so the missing code
                // tag is the only reason to refuse for every root.
                var rec = Import(db, type, root, "<FIRST_NAME>Ann</FIRST_NAME><LAST_NAME>Smith</LAST_NAME><NAME>Smith</NAME><STATE>NY</STATE>", false);
                Assert.Equal("record contained no entity code", rec.errorMessage);
                // With no wildcard, like matches the whole message exactly.
                Assert.Equal(1, db.Count("Sys_ExportLog", "Message_Type = 'Error' and Message like 'record contained no entity code'"));
                Assert.Equal(0, db.Count("Adm_Entity"));
                Assert.Equal(0, db.Count("Ins_Master"));
            }
        }

        [Fact]
        public void ValidateRefusesBadNamesZipsStatesAndCodes()
        {
            using (var db = new TestDb())
            {
                // A doctor's name with a special character is refused; other entities have it blanked out.
                Assert.Equal("Invalid characters found in Doctor Name",
                    Import(db, "physicians", "PHYSICIAN", "<PHYSICIAN_CODE>DR1</PHYSICIAN_CODE><LAST_NAME>Sm!th</LAST_NAME>", false).errorMessage);
                Assert.Equal(0, db.Count("Adm_Entity", "Entity_Type = 'Doctor'"));
                // Rock&amp;Roll reads as Rock&Roll once the XML is parsed, and the ampersand is
                // stored as a space: Rock Roll.
                Import(db, "Facilities", "FACILITY", "<FACILITY_CODE>F1</FACILITY_CODE><NAME>Rock&amp;Roll</NAME>", true);
                Assert.Equal("Rock Roll", Field(db, "Name_Last", "Institute", "F1"));

                // Institutes and insurances take a zip of 5 or 9 digits only; doctors keep theirs as sent.
                Assert.Equal("If zip is entered it must be either 5 or 9 characters long.",
                    Import(db, "Facilities", "FACILITY", "<FACILITY_CODE>F2</FACILITY_CODE><NAME>Clinic</NAME><ZIP_CODE>1234567</ZIP_CODE>", false).errorMessage);
                Assert.Equal(0, db.Count("Adm_Entity", "Entity_Code = 'F2'"));
                // A 9-digit zip sent with a hyphen is accepted and stored with a space in place of
                // the hyphen.
                Import(db, "insurances", "INSURANCE", "<INSURANCE_CODE>I1</INSURANCE_CODE><NAME>Plan</NAME><ZIP_CODE>12345-6789</ZIP_CODE>", true);
                Assert.Equal("12345 6789", Field(db, "Zip", "Insurance", "I1"));
                Import(db, "physicians", "PHYSICIAN", "<PHYSICIAN_CODE>DR2</PHYSICIAN_CODE><LAST_NAME>Smith</LAST_NAME><ZIP_CODE>1234567</ZIP_CODE>", true);
                Assert.Equal("1234567", Field(db, "Zip", "Doctor", "DR2"));

                // An unknown state and a code longer than 12 characters are refused.
                Assert.Equal("Missing or invalid state code",
                    Import(db, "referrers", "REFERRER", "<REFERRER_CODE>R1</REFERRER_CODE><LAST_NAME>Ray</LAST_NAME><STATE>XX</STATE>", false).errorMessage);
                // R1234567890123 is 14 characters, two over the limit of 12.
                Assert.Equal("entity code may not be longer than 12 characters",
                    Import(db, "referrers", "REFERRER", "<REFERRER_CODE>R1234567890123</REFERRER_CODE><LAST_NAME>Ray</LAST_NAME>", false).errorMessage);
                // Neither of the refused referrers is stored.
                Assert.Equal(0, db.Count("Adm_Entity", "Entity_Type = 'Referral'"));
            }
        }

        private static string User(string code, string stateId)
        {
            // Builds a caregiver body with a dashed business phone, an undashed cell phone, status
            // A and one Texas STATE_ID. A null stateId drops only the ID tag and keeps STATE and
            // ORDER.
            return "<CAREGIVER_CODE>" + code + "</CAREGIVER_CODE><FIRST_NAME>Carla</FIRST_NAME><LAST_NAME>Giver</LAST_NAME><STATE>TX</STATE>"
                + "<PHONE_NUM>512-555-0101</PHONE_NUM><CELL_PHONE>5125550102</CELL_PHONE><STATUS>A</STATUS>"
                + "<STATE_IDS><STATE_ID><STATE>TX</STATE>" + (stateId == null ? "" : "<ID>" + stateId + "</ID>") + "<ORDER>1</ORDER></STATE_ID></STATE_IDS>";
        }

        private static object License(TestDb db, string code)
        {
            // Joins the employee's licenses to their renewal category and returns the License_No
            // whose category is 'Renewal Type' with code 'MCDSTATEIDTX'.
            return db.Exec("select l.License_No from Adm_License l join Adm_Entity e on e.Entity_ID = l.Entity_ID join Adm_Category c on c.Category_ID = l.Cat_Renewal_ID "
                + "where e.Entity_Type = 'Employee' and e.Entity_Code = @p0 and c.Category_Type = 'Renewal Type' and c.Category_Code = 'MCDSTATEIDTX'", code);
        }

        [Fact]
        public void UserImportsAsEmployeeWithPhonesAndStateId()
        {
            using (var db = new TestDb())
            {
                // Seeds one 'sex' category with code F; the Female gender is later asserted to
                // resolve to it through Sex_ID.
                db.Exec("insert into Adm_Category (Category_Type, Category_Code, Is_Active) values ('sex', 'F', 'Y')");
                Import(db, "users", "USER", User("2001", "TXM123456") + "<USER_GENDER>Female</USER_GENDER>", true);
                object entityId = Field(db, "Entity_ID", "Employee", "2001");
                // Name_Full is built as last name, comma, first name.
                Assert.Equal(1, db.Count("Adm_Entity", "Entity_Type = 'Employee' and Entity_Code = '2001' and Name_Full = 'Giver, Carla' and Is_Active = 'Y'"));
                Assert.Equal(1, db.Count("Adm_Phone", "Entity_ID = @p0 and Type = 'B' and Phone_No = '512-555-0101'", entityId));
                // The cell number 5125550102 is stored as 512-555-0102 with type C, while the
                // business number keeps its dashes under type B.
                Assert.Equal(1, db.Count("Adm_Phone", "Entity_ID = @p0 and Type = 'C' and Phone_No = '512-555-0102'", entityId));
                // No fax tag is sent, so no F phone row is made.
                Assert.Equal(0, db.Count("Adm_Phone", "Type = 'F'"));
                Assert.Equal("TXM123456", License(db, "2001"));
                // Medicare_No of an employee holds four flags: contract, terminated, pessimistic scheduling, staffing.
                Assert.Equal("NNNN", Field(db, "Medicare_No", "Employee", "2001"));

                // Sent again (no gender now), a user keeps the stored gender and flags, and another employee's state ID stays.
                object female = db.Exec("select Category_ID from Adm_Category where Category_Type = 'sex'");
                Assert.Equal(female, Field(db, "Sex_ID", "Employee", "2001"));
                Import(db, "users", "USER", User("2002", "TXM222222"), true);
                // The flags are changed outside the import, so the check below shows that a
                // re-import does not reset them.
                db.Exec("update Adm_Entity set Medicare_No = 'NNYY' where Entity_Code = '2001'");
                Import(db, "users", "USER", User("2001", "TXM333333"), true);
                Assert.Equal("TXM333333", License(db, "2001"));
                Assert.Equal("TXM222222", License(db, "2002"));
                Assert.Equal("NNYY", Field(db, "Medicare_No", "Employee", "2001"));
                Assert.Equal(female, Field(db, "Sex_ID", "Employee", "2001"));
                // Exports the stored employee 2001 with a blank pay type; strMessage carries the
                // reason if Export returns false.
                var entity = new prog::MelraFen.HasEntity { zenvoriaSystem = db.System, strEntityType = "Employee", strEntityCode = "2001", strPayType = "", strMedicareNo = "1234567" };
                Assert.True(entity.Export(), entity.strMessage);

                // A state ID or birthday license that cannot be saved is reported, not taken as saved.
                Assert.Contains("@licenseNo", Import(db, "users", "USER", User("2003", null), false).errorMessage);
                var employee = new prog::MelraFen.Database.Employee { zenvoriaSystem = db.System, iEntityId = Convert.ToInt32(entityId), strGender = "F", strDOB = null };
                // With strDOB null, Update_License_DOB is expected to leave bSuccess false.
                employee.Update_License_DOB();
                Assert.False(employee.bSuccess);
            }
        }
    }
}
