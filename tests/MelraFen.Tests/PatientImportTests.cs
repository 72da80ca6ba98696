/*
 * Runs HASProfile patient records through TestDb.Import and then checks Pat_Master, Pat_Admit,
 * Pat_Insurance and Sys_ExportLog. Seeded adds the county, unit and EVV insurance that a default
 * record refers to. Patient builds a record from default tags plus per-test overrides, and
 * AssertRefused checks that a record is refused with an exact message and adds no patient. The
 * tests show that importing the same record twice adds nothing new, that each validation failure
 * leaves the tables unchanged, and that an SSN stored by one import blocks it for another patient.
 */
extern alias prog;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace MelraFen.Tests
{
    /// <summary>The patient job: HASProfile records validated by HasPatient.valdate and created by NewPatients.</summary>
    public class PatientImportTests
    {
        /// <summary>The reference rows valdate and NewPatients look up: county 001, unit MAIN, EVV insurance INS1.</summary>
        private static TestDb Seeded()
        {
            // Returned undisposed: each caller owns the database through its own using block.
            var db = new TestDb();
            db.Exec("insert into Adm_Category (Category_Type, Category_Code, Description, Is_Active) values ('county', '001', 'County', 'Y')");
            db.Exec("insert into Adm_Entity (Entity_Type, Entity_Code, Name_Last, Is_Active) values ('unit', 'MAIN', 'Main Office', 'Y')");
            db.Exec("insert into Adm_Entity (Entity_Type, Entity_Code, Name_Last, Is_Active) values ('Insurance', 'INS1', 'Plan', 'Y')");
            // The select ties the Ins_Master row to INS1's Entity_ID and flags it Is_EVV 'Y', so
            // the default INSURANCE_CODE resolves to an EVV payer.
            db.Exec("insert into Ins_Master (Entity_ID, Insurance_Code, Plan_Code, Description, Is_EVV) "
                + "select Entity_ID, 'INS1', 'Master', 'Plan', 'Y' from Adm_Entity where Entity_Code = 'INS1'");
            return db;
        }

        /// <summary>A patient record; each override replaces a tag's value, or drops the tag when null.</summary>
        private static string Patient(params (string tag, string value)[] overrides)
        {
            // Together the defaults form a record that Seeded's rows accept. Dates are MMDDYYYY,
            // so ADMIT_DATE 12012026 appears as 12/01/2026 in the messages.
            var tags = new List<(string tag, string value)>
            {
                ("PATIENT_CODE", "P1"), ("PATIENT_MR_NUM", "P1-01"), ("LAST_NAME", "Newcomer"), ("ADMIT_DATE", "12012026"),
                ("INSURANCE_CODE", "INS1"), ("EVV_CLIENT_STATE_ID", "TX000123"), ("STATE", "TX"), ("COUNTY", "001"), ("UNIT", "MAIN")
            };
            foreach (var o in overrides)
            {
                // Removing the tag first makes an override replace it rather than add a second
                // copy. For example, ("STATE", "XX") removes STATE and appends STATE XX at the
                // end, so tag order can change.
                tags.RemoveAll(t => t.tag == o.tag);
                if (o.value != null)
                {
                    tags.Add(o);
                }
            }
            // HHSOS_ID 101 is asserted to end up in Pat_Master.Foreign_ID.
            return "<PATIENT uuid=\"" + Guid.NewGuid() + "\" version=\"release2.0\"><HHSOS_ID>101</HHSOS_ID>"
                + string.Concat(tags.Select(t => "<" + t.tag + ">" + t.value + "</" + t.tag + ">")) + "</PATIENT>";
        }

        private static void AssertRefused(TestDb db, string expected, params (string, string)[] overrides)
        {
            // The count is taken before the import, so the check afterwards holds even when
            // earlier imports in the test already created patients.
            int patients = db.Count("Pat_Master");
            prog::MelraFen.Exportable rec;
            // expected doubles as the failure text, so a record that is wrongly accepted reports
            // which refusal was missing.
            Assert.False(db.Import("patients", Patient(overrides), out rec), expected);
            Assert.Equal(expected, rec.errorMessage);
            Assert.Equal(patients, db.Count("Pat_Master"));
        }

        [Fact]
        public void NewPatientCreatesMasterAdmitAndInsuranceOnce()
        {
            using (var db = Seeded())
            {
                // The same record is imported twice: the second pass must find the patient, admit
                // and insurance that the first pass made and add none, and must return the same
                // message.
                for (int i = 0; i < 2; i++)
                {
                    prog::MelraFen.Exportable rec;
                    Assert.True(db.Import("patients", Patient(), out rec), rec.errorMessage);
                    Assert.Equal("Patient P1 Admit#: P1-01 imported", rec.errorMessage);
                    Assert.Equal(1, db.Count("Pat_Master"));
                    Assert.Equal(1, db.Count("Pat_Master", "Patient_Code = 'P1' and Name_Last = 'Newcomer' and Foreign_ID = 101"));
                    Assert.Equal(1, db.Count("Pat_Admit"));
                    // The admit gets Sequence 1, with the PATIENT_MR_NUM that was sent as its
                    // Med_Rec_No.
                    Assert.Equal(1, db.Count("Pat_Admit pa join Pat_Master pm on pm.Patient_ID = pa.Patient_ID", "pa.Med_Rec_No = 'P1-01' and pa.Sequence = 1"));
                    Assert.Equal(1, db.Count("Pat_Insurance"));
                    // The EVV_CLIENT_STATE_ID value becomes the Claim_No of the sequence 1
                    // insurance on INS1.
                    Assert.Equal(1, db.Count("Pat_Insurance pi join Pat_Admit pa on pa.Admit_ID = pi.Admit_ID and pa.Patient_ID = pi.Patient_ID "
                        + "join Ins_Master im on im.Insurance_ID = pi.Insurance_ID", "im.Insurance_Code = 'INS1' and pi.Sequence = 1 and pi.Claim_No = 'TX000123'"));
                }
                Assert.Equal(2, db.Count("Sys_ExportLog", "Message_Type = 'Success'"));

                db.Exec("update Pat_Insurance set Claim_No = null, End_Date = @p0", DateTime.Now.AddDays(30)); // coverage still active
                // Copies the one insurance row as Sequence 2 of the same admit and payer, giving
                // two active EVV rows with blank claim numbers.
                db.Exec("insert into Pat_Insurance (Patient_ID, Admit_ID, Sequence, Insurance_ID) select Patient_ID, Admit_ID, 2, Insurance_ID from Pat_Insurance");
                prog::MelraFen.Exportable again;
                Assert.True(db.Import("patients", Patient(), out again), again.errorMessage);
                Assert.Equal(2, db.Count("Pat_Insurance", "Claim_No = 'TX000123'")); // each active EVV payer
            }
        }

        [Fact]
        public void InvalidStateIsRefusedAndCreatesNothing()
        {
            using (var db = Seeded())
            {
                AssertRefused(db, "Patient state code is missing or invalid: XX", ("STATE", "XX"));
                // The state check fails before any admit or insurance row is written.
                Assert.Equal(0, db.Count("Pat_Admit") + db.Count("Pat_Insurance"));
                // The error is logged with the patient code P1 as its HAS_Code.
                Assert.Equal(1, db.Count("Sys_ExportLog", "Message_Type = 'Error' and HAS_Code = 'P1' and Message like 'Patient state code is missing or invalid: XX'"));
            }
        }

        [Fact]
        public void ValdateRefusesBadCodesReferencesDatesAndSecondAdmit()
        {
            using (var db = Seeded())
            {
                AssertRefused(db, "Patient code not included in export", ("PATIENT_CODE", null));
                AssertRefused(db, "Invalid patient code", ("PATIENT_CODE", "P#1"));
                // P123456789012 is 13 characters, one over the limit of 12.
                AssertRefused(db, "Patient account number cannot contain more than 12 characters", ("PATIENT_CODE", "P123456789012"));
                AssertRefused(db, "Patient MR can not contain imbedded blanks", ("PATIENT_MR_NUM", "P1 01"));
                // P1-0123456789 is also 13 characters, and the message ends with the MR that was
                // sent.
                AssertRefused(db, "Patient MR can not contain more than 12 characters Admit#: P1-0123456789", ("PATIENT_MR_NUM", "P1-0123456789"));
                AssertRefused(db, "Missing or invalid county code. Patient not imported: 999", ("COUNTY", "999"));
                AssertRefused(db, "This unit code is not valid.NOPE", ("UNIT", "NOPE"));
                // INSTITUTION is not a default tag, so this override appends it.
                AssertRefused(db, "Invalid Institution code: NOPE", ("INSTITUTION", "NOPE"));

                // A discharge needs an active reason and may not precede the admit.
                db.Exec("insert into Adm_Category (Category_Type, Category_Code, Is_Active) values ('Discharge Reason', 'DC', 'Y')");
                db.Exec("insert into Adm_Category (Category_Type, Category_Code, Is_Active) values ('Discharge Reason', 'OLD', 'N')");
                const string noReason = "discharge date found but discharge reason is missing or inactive.";
                AssertRefused(db, noReason, ("DISCHARGE_DATE", "12152026"));
                // OLD exists as a reason but is inactive, so it counts the same as a missing one.
                AssertRefused(db, noReason, ("DISCHARGE_DATE", "12152026"), ("DISCHARGE_REASON", "OLD"));
                AssertRefused(db, "discharge date 11/01/2026 must be after admit date 12/01/2026.", ("DISCHARGE_DATE", "11012026"), ("DISCHARGE_REASON", "DC"));

                // P2 has an active admit P2-01 (and an SSN stored as HAS keeps it): no second admit, no second patient with that SSN.
                db.Exec("insert into Pat_Master (Patient_Code, Soc_Sec_No, Name_Last, Name_Full) values ('P2', '123-45-6789', 'Existing', 'Existing, Ann')");
                db.Exec("insert into Pat_Admit (Patient_ID, Sequence, Med_Rec_No, Admit_Date) select Patient_ID, 1, 'P2-01', '2026-10-01' from Pat_Master where Patient_Code = 'P2'");
                AssertRefused(db, "current admit must be discharged before adding a new one.  Admit# : P2-02", ("PATIENT_CODE", "P2"), ("PATIENT_MR_NUM", "P2-02"));
                AssertRefused(db, "Another patient exists with the same SS#. Admit#: P1-01 Existing: P2", ("SSN", "123-45-6789"));
                // None of the refused records above added an admit.
                Assert.Equal(0, db.Count("Pat_Admit", "Med_Rec_No <> 'P2-01'"));
                var patient = new prog::MelraFen.HasPatient(db.System);
                // getName returns Name_Full for a known code and an empty string for an unknown
                // one.
                Assert.Equal("Existing, Ann", patient.getName("P2"));
                Assert.Equal("", patient.getName("P9"));

                // An institution stay may stop after it starts, or run on when no stop date is given.
                db.Exec("insert into Adm_Entity (Entity_Type, Entity_Code, Name_Last, Is_Active) values ('Institute', 'HOSP1', 'Hospital', 'Y')");
                AssertRefused(db, "Institution Stop Date 12/01/2026 must be greater than Start Date 12/15/2026",
                    ("INSTITUTION", "HOSP1"), ("INSTITUTION_START_DATE", "12152026"), ("INSTITUTION_STOP_DATE", "12012026"));
                prog::MelraFen.Exportable rec;
                Assert.True(db.Import("patients", Patient(("INSTITUTION", "HOSP1"), ("INSTITUTION_START_DATE", "12152026")), out rec), rec.errorMessage);
            }
        }

        [Fact]
        public void ImportedPatientsSsnBlocksAnotherPatient()
        {
            using (var db = Seeded())
            {
                prog::MelraFen.Exportable rec;
                // P1 is imported with an SSN, so the later patient is matched against the value
                // that this import stored.
                Assert.True(db.Import("patients", Patient(("SSN", "987-65-4321")), out rec), rec.errorMessage);
                AssertRefused(db, "Another patient exists with the same SS#. Admit#: P3-01 Existing: P1",
                    ("PATIENT_CODE", "P3"), ("PATIENT_MR_NUM", "P3-01"), ("SSN", "987-65-4321"));
            }
        }
    }
}
