/*
 * Calls the program's rule classes directly on a TestDb seeded by Clinic.Seed, without going
 * through the import jobs. HASVisit.valdate checks visits, Cert485.certDateCheck and update485
 * check cert periods, Oasis.verify checks a parsed HASAssessment, and HasOrders.verify checks an
 * Orders record. Each test adds the rows it needs on top of the seed and asserts either acceptance
 * or an exact message. Verify parses the Xml template afresh for every case and applies one change
 * before verifying, so the cases share no assessment state.
 */
extern alias prog;
using System;
using Xunit;
using prog::MelraFen;

namespace MelraFen.Tests
{
    /// <summary>The rules the clinical jobs rest on, called on the program's classes over the reference rows of Clinic.Seed.</summary>
    public class RuleTests
    {
        [Fact]
        public void VisitRefusals()
        {
            using (var db = Clinic.Seed(new TestDb()))
            {
                // One batch sets up the refusals: every admit is discharged on 11/29/2026, and the
                // charge details keyed BILLED and PAID are marked billed and payroll-posted. OLD01
                // is added as an inactive charge, employee 1002 terminates on 10/03/2026, and
                // patient NOSSN gets an admit but no SSN.
                db.Exec(@"update Pat_Admit set Disch_Date = '2026-11-29'
                    insert into Chg_Detail (Foreign_Key, Is_Billed, Is_Payroll_Posted) values ('BILLED', 'Y', 'N')
                    insert into Chg_Detail (Foreign_Key, Is_Billed, Is_Payroll_Posted) values ('PAID', 'N', 'Y')
                    insert into Chg_Master (Charge_Code, Is_Active) values ('OLD01', 'N')
                    insert into Adm_Entity (Entity_Type, Entity_Code, Terminate_Date) values ('Employee', '1002', '2026-10-03')
                    insert into Pat_Master (Patient_Code) values ('NOSSN')
                    insert into Pat_Admit (Patient_ID, Med_Rec_No, Admit_Date) select Patient_ID, 'NOSSN-01', '2026-10-01' from Pat_Master where Patient_Code = 'NOSSN'");
                // Fixes the 60 and V arguments and an empty last argument; valdate returns an
                // empty string when the visit passes.
                Func<string, string, string, string, string, string, string, string> visit = (patient, admit, employee, date, charge, key, time) =>
                    new HASVisit(db.System).valdate(patient, admit, employee, date, charge, key, "60", time, "V", string.Empty);

                Assert.Equal("", visit("DEMO1", "DEMO1-01", "1001", "10012026", "SN01", "K1", "0900"));
                // Employee 1002 on 10/02, the day before termination, is accepted.
                Assert.Equal("", visit("DEMO1", "DEMO1-01", "1002", "10022026", "SN01", "K1", "0900"));
                // Key BILLED matches the charge detail marked as billed.
                Assert.StartsWith("Visit already billed Date: 10/05/2026 Chg: SN01", visit("DEMO1", "DEMO1-01", "1001", "10052026", "SN01", "BILLED", "0900"));
                Assert.Equal("Visit already posted to payroll", visit("DEMO1", "DEMO1-01", "1001", "10052026", "SN01", "PAID", "0900"));
                Assert.Equal("Matching patient or MR not found Admit# DEMO1-09", visit("DEMO1", "DEMO1-09", "1001", "10052026", "SN01", "K1", "0900"));
                // 09/30 is one day before the first accepted date of 10/01, and 11/30 is one day
                // after the 11/29 discharge.
                Assert.Equal("Charge date is out of range Admit# DEMO1-01", visit("DEMO1", "DEMO1-01", "1001", "09302026", "SN01", "K1", "0900"));
                Assert.Equal("Charge date is out of range Admit# DEMO1-01", visit("DEMO1", "DEMO1-01", "1001", "11302026", "SN01", "K1", "0900"));
                // NOSSN has a patient and an admit, yet the visit is refused as not found.
                Assert.Equal("Patient NOSSN not found", visit("NOSSN", "NOSSN-01", "1001", "10052026", "SN01", "K1", "0900"));
                Assert.Equal("Invalid or Inactive Charge Code", visit("DEMO1", "DEMO1-01", "1001", "10052026", "XX99", "K1", "0900"));
                // An existing but inactive charge code gets the same message as an unknown one.
                Assert.Equal("Invalid or Inactive Charge Code", visit("DEMO1", "DEMO1-01", "1001", "10052026", "OLD01", "K1", "0900"));
                Assert.Equal("Invalid Employee Code: 9999", visit("DEMO1", "DEMO1-01", "9999", "10052026", "SN01", "K1", "0900"));
                // A visit on the termination day itself is refused.
                Assert.Equal("Employee termination date 10/03/2026 prior to visit date 10/03/2026", visit("DEMO1", "DEMO1-01", "1002", "10032026", "SN01", "K1", "0900"));
                Assert.StartsWith("Charge not imported: Time of Service is not numeric", visit("DEMO1", "DEMO1-01", "1001", "10052026", "SN01", "K1", "9am"));
            }
        }

        [Fact]
        public void CertDateCheck()
        {
            using (var db = Clinic.Seed(new TestDb()))
            {
                // Adds admit DEMO1-02, starting 10/15/2026, for each patient in the seed.
                db.Exec("insert into Pat_Admit (Patient_ID, Med_Rec_No, Admit_Date) select Patient_ID, 'DEMO1-02', '2026-10-15' from Pat_Master");
                var cert = new Cert485(db.System);
                Func<string, string, string, bool> check = (admit, start, end) => cert.certDateCheck("DEMO1", admit, start, end);
                // ToShortDateString uses the current culture, so the dates passed in follow that
                // culture's short date format.
                Func<int, int, int, string> day = (y, m, d) => new DateTime(y, m, d).ToShortDateString();

                // 11/30/2026 to 01/28/2027 starts the day after the 10/01 to 11/29 range that the
                // next check accepts.
                Assert.True(check("DEMO1-01", day(2026, 11, 30), day(2027, 1, 28)), cert.lastErrorMsg);
                Assert.True(check("DEMO1-01", day(2026, 10, 1), day(2026, 11, 29)), cert.lastErrorMsg);
                // DEMO1-02's range overlaps DEMO1-01's dates but is accepted, so overlap is
                // checked per admit.
                Assert.True(check("DEMO1-02", day(2026, 10, 15), day(2026, 12, 13)), cert.lastErrorMsg);

                Assert.False(check("DEMO1-01", day(2026, 11, 15), day(2027, 1, 13)));
                Assert.Equal("Invalid 485 Cert date range, possible overlapping dates admit DEMO1-01 Start: 11/15/2026 End: 01/13/2027", cert.lastErrorMsg);
                // A start of 11/29, the last day of the range accepted above, overlaps that range
                // by one day.
                Assert.False(check("DEMO1-01", day(2026, 11, 29), day(2027, 1, 27)));
                // A range starting a month before the accepted 10/01 start is refused.
                Assert.False(check("DEMO1-01", day(2026, 9, 1), day(2026, 10, 15)));
                Assert.False(check("DEMO1-01", "", day(2027, 1, 27)));
                Assert.Equal("Cert start or end date is blank or missing", cert.lastErrorMsg);
                // 13/45/2026 cannot be read as a date, and the message echoes the raw text.
                Assert.False(check("DEMO1-01", "13/45/2026", day(2027, 1, 27)));
                Assert.Equal("Cert start date 13/45/2026 is invalid", cert.lastErrorMsg);
            }
        }

        /// <summary>
        /// An ASSESSMENT for DEMO1-01 with episode 10/01–11/29/2026, assessment date 10/02/2026,
        /// RFA 01 and OASIS 2.30; {0} takes the fixed-width assessment record.
        /// </summary>
        private const string Xml = "<ASSESSMENT uuid=\"oa1\" version=\"release2.0\"><HHSOS_ID>10801</HHSOS_ID><PATIENT_ACCOUNT_NUM>DEMO1</PATIENT_ACCOUNT_NUM>"
            + "<PATIENT_MR_NUM_ADMIT>DEMO1-01</PATIENT_MR_NUM_ADMIT><EPISODE_START_DATE>10012026</EPISODE_START_DATE><EPISODE_END_DATE>11292026</EPISODE_END_DATE>"
            + "<EFFECTIVE_DATE>10022026</EFFECTIVE_DATE><M0090>10022026</M0090><RFA>01</RFA><SET_TYPE>OASIS</SET_TYPE><SET_VERSION>2.30</SET_VERSION><VALIDATED>Y</VALIDATED>"
            + "<OASIS_SUBMITTER>AGENCY1</OASIS_SUBMITTER><ASSESSMENT_RECORD>{0}</ASSESSMENT_RECORD></ASSESSMENT>";

        /// <summary>Oasis.verify on the good assessment of Xml after change: its error, or "" when it passes.</summary>
        private static string Verify(TestDb db, Action<HASAssessment> change, int length = 3256)
        {
            var assessment = new HASAssessment();
            // The record is B1 padded to 38 characters, then HHA0001, then padding to length − 1,
            // then a closing Z, so its total length equals length: 3256 by default and 3255 in the
            // short case.
            assessment.parseXml(string.Format(Xml, ("B1".PadRight(38) + "HHA0001").PadRight(length - 1) + "Z"), db.System);
            change(assessment);
            var oasis = new Oasis(assessment);
            // A refusal with a null lastErrorMsg returns a marker text, so it can never look like
            // a pass.
            return oasis.verify() ? "" : oasis.lastErrorMsg ?? "(refused without a message)";
        }

        [Fact]
        public void OasisLengthRules()
        {
            using (var db = Clinic.Seed(new TestDb()))
            {
                const string Wrong = "Not Imported Assessment: patitent-DEMO1-01 assessment record is incorrect length ";
                Assert.Equal("", Verify(db, a => { }));
                // One character short of the default length is refused.
                Assert.Equal(Wrong, Verify(db, a => { }, 3255));
                // A changed version or set type with these lengths is refused as well.
                Assert.Equal(Wrong, Verify(db, a => a.setVersion = "1.50", 1447));
                Assert.Equal(Wrong, Verify(db, a => a.setType = "HOSPICE", 2300));
                // Completed Y with validated N is refused even at the accepted length.
                Assert.Equal("Assessment completed but not validated.", Verify(db, a => { a.Completed = "Y"; a.validated = "N"; }));
            }
        }

        [Fact]
        public void OasisDateAndAgencyRules()
        {
            using (var db = Clinic.Seed(new TestDb()))
            {
                // Month 13 makes the assessment date invalid.
                Assert.Equal("has invalid assess date: 13452026", Verify(db, a => a.effectiveDate = "13452026"));
                // February 30 does not exist, so the start date is refused.
                Assert.Equal("invalid Episode Start Date: 02302026", Verify(db, a => a.episodeStartDate = "02302026"));
                // An end date equal to the start date is refused.
                Assert.StartsWith("Episode Start Date must be before the End Date.", Verify(db, a => a.episodeEndDate = "10012026"));
                Assert.StartsWith("Episode Start Date conflicts with existing start / end dates.", Verify(db, a => { a.episodeStartDate = "10152026"; a.episodeEndDate = "12132026"; }));
                // 09/30 and 11/30 each fall one day outside the 10/01–11/29 episode.
                Assert.StartsWith("Assessment Date 09/30/2026 must be beteween", Verify(db, a => a.effectiveDate = "09302026"));
                Assert.StartsWith("Assessment Date 11/30/2026 must be beteween", Verify(db, a => a.effectiveDate = "11302026"));
                // With RFA 04, an assessment dated 09/22 is accepted, while RFA 03 on 09/25 is
                // not.
                Assert.Equal("", Verify(db, a => { a.RFA = "04"; a.effectiveDate = "09222026"; }));
                Assert.StartsWith("Assessment Date 09/25/2026 must be beteween", Verify(db, a => { a.RFA = "03"; a.effectiveDate = "09252026"; }));

                // A different submitter is refused, and the message names the agency code from the
                // record.
                Assert.Equal("Oasis Agency Code missing or mismatched: HHA0001 and value not found", Verify(db, a => a.submitterID = "AGENCY2"));
                Assert.Equal("", Verify(db, a => a.submitterID = "DO NOT SEND"));
                // An empty submitter must be refused with some message; the test does not fix its
                // text.
                string noSubmitter = Verify(db, a => a.submitterID = "");
                Assert.True(noSubmitter != "" && noSubmitter != "(refused without a message)", "no OASIS_SUBMITTER: refused with a message, got: " + noSubmitter);

                // Before 2020 a billed RAP's HIPPS code may come again, spaces and all.
                db.Exec(@"insert into Pat_Assessment (Patient_ID, Admit_ID, Pat_Cert_ID, Foreign_ID, Reason_For_Assess, Hipps_Code, Validation_Status)
                    select Patient_ID, Admit_ID, Pat_Cert_ID, 10801, 1, '1AFKS', 'V' from Pat_Cert_Period update Pat_Cert_Period set Initial_Bill_Date = '2026-10-05'");
                Assert.Equal("", Verify(db, a => { a.m0090 = "10022019"; a.hippsCode = "1AFKS "; }));
                // A different HIPPS code after the billed RAP is refused.
                Assert.StartsWith("RAP was billed with hipps 1AFKS current hipps 2BFKS", Verify(db, a => { a.m0090 = "10022019"; a.hippsCode = "2BFKS"; }));

                // A row with the same Foreign_ID and status A gets the assessment refused as
                // already accepted by the state.
                db.Exec("insert into Pat_Assessment (Foreign_ID, Validation_Status) values (10801, 'A')");
                Assert.Equal("assess date: 10/02/2026 OASIS not imported as it has been Accepted by the state", Verify(db, a => { }));
            }
        }

        [Fact]
        public void OrderRules()
        {
            using (var db = Clinic.Seed(new TestDb()))
            {
                // Adds a second cert, from 11/30/2026 to 01/28/2027, for each admit.
                db.Exec("insert into Pat_Cert_Period (Patient_ID, Admit_ID, Start_Date, End_Date) select Patient_ID, Admit_ID, '2026-11-30', '2027-01-28' from Pat_Admit");
                Orders order = null;
                Func<string, string, bool> verify = (item, certStart) =>
                {
                    // Each call builds a new Orders and keeps it in order, so its strMessage can
                    // be read after verify.
                    order = new Orders { zenvoriaSystem = db.System, strTrackingItem = item, strPatMR = "DEMO1-01", strCertStart = certStart, strCertEnd = "11292026", strOrderDate = "10042026" };
                    return new HasOrders(order).verify();
                };

                Assert.True(verify("ORDER", "10012026"), order.strMessage);
                Assert.True(verify("NOA", "11302026"), order.strMessage);
                Assert.True(verify("POC", "10012026"), order.strMessage);
                // POC with the 11/30 cert start is refused, while NOA with the same start passes.
                Assert.False(verify("POC", "11302026"));
                // No cert starts on 10/02, so ORDER is refused, and the message echoes both dates.
                Assert.False(verify("ORDER", "10022026"));
                Assert.Equal("Matching cert or order not found for Cert Start: 10/02/2026 or Order Start: 10/04/2026", order.strMessage);
                Assert.False(verify("XYZ", "10012026"));
                Assert.Equal("Tracking item: XYZ is not a valid document code for Admit#: DEMO1-01.", order.strMessage);
                Assert.True(verify("CO", "10012026"), order.strMessage);

                // The same instance refuses a bad item after a good one.
                var orders = new HasOrders(order);
                order.strTrackingItem = "ORDER";
                Assert.True(orders.verify(), order.strMessage);
                order.strTrackingItem = "XYZ";
                Assert.False(orders.verify());

                // The 485 order of a cert that is not there is not updated.
                Assert.False(new Cert485(db.System).update485("DEMO1", "DEMO1-01", new DateTime(2026, 10, 2), new DateTime(2026, 11, 29), 1, "Y", "Y"));
            }
        }
    }
}
