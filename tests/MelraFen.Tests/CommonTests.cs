/*
 * Checks the Common helpers the import jobs use: registry settings and connection strings built
 * from an ODBC data source, date parsing, reading then deleting a dropped XML file, care type
 * lookup, and converting UTC to agency local time. The registry fact changes machine state, and
 * the time zone fact changes the process's TZ and restores it afterwards.
 */
extern alias prog;
using System;
using System.IO;
using Microsoft.Win32;
using prog::Common;
using Xunit;

namespace MelraFen.Tests
{
    /// <summary>The Common library's helpers as the jobs use them: the registry settings, dates, the drop file, care types.</summary>
    public class CommonTests
    {
        [Fact]
        public void RegistryData_WritesSettingsAndBuildsConnectionsOfAnyDataSource()
        {
            using (var db = new TestDb())
            {
                string dsn = "CT" + Guid.NewGuid().ToString("N").Substring(0, 4); // shorter than nine characters
                // Makes sure the CurrentConfig key exists; CreateSubKey opens it if it is already
                // there.
                Registry.LocalMachine.CreateSubKey(@"SOFTWARE\HomeCare Accounting Solutions\ZENVORIA\CurrentConfig").Close();
                // Registers the DSN with its Server set to the test data folder, which the
                // connection strings must then contain.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ODBC\\ODBC.INI\" + dsn))
                {
                    key.SetValue("Server", db.DataFolder);
                }
                var reg = new RegistryData();

                reg.writeReg("saved", "CommonTests");
                // EndsWith rather than Equal: only the end of the read value is checked.
                Assert.EndsWith("saved", reg.readReg("CommonTests"));
                Assert.Contains(db.DataFolder, reg.CreateDbConnection(dsn, "AGENCY"));
                Assert.Contains("data source=" + db.DataFolder + ";", reg.DataSourceLookup(dsn));
            }
        }

        [Fact]
        public void Utility_ConvertsDatesAndKeepsADropFileItCouldNotRead()
        {
            Assert.Equal(new DateTime(2026, 10, 1), Utility.convertDate("10/01/2026"));
            Assert.Equal(DateTime.MinValue, Utility.convertDate(""));

            using (var db = new TestDb())
            {
                string file = Path.Combine(db.ClinicalFolder, "drop.xml");
                File.WriteAllText(file, "<PATIENT/>");
                string xml;
                // Holding the file with FileShare.None makes the read fail. xml comes back empty
                // and the file stays in place.
                using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    Utility.ReadAndDeleteXml(file, out xml);
                }
                Assert.Equal("", xml);
                // Once the lock is released, the same call returns the content and deletes the
                // file.
                Utility.ReadAndDeleteXml(file, out xml);
                Assert.Equal("<PATIENT/>", xml);
                Assert.False(File.Exists(file));
            }
        }

        [Fact]
        public void ZENVORIASystem_FindsCareTypesBesideOnesWithoutDescription()
        {
            using (var db = new TestDb())
            {
                db.Exec(@"insert into Sys_System (Description, Text) values ('sCareType01', 'RN Registered Nurse')
                    insert into Sys_System (Description, Text) values ('sCareType02', 'PT')
                    insert into Sys_System (Description, Text) values ('sCareType03', '')");

                Assert.True(db.System.findCareType("RN"));
                // PT has no description after its code in Sys_System, so it is not reported as
                // found. The empty sCareType03 entry must not break the lookup.
                Assert.False(db.System.findCareType("PT"));
            }
        }

        [Fact]
        public void TimeZoneIds_TakesAnUnmarkedTimeAsUtcOnAServerOutsideUtc()
        {
            string zone = Environment.GetEnvironmentVariable("TZ");
            // Switches the process to a zone outside UTC. ClearCachedData forces TimeZoneInfo to
            // reread the local zone.
            Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
            TimeZoneInfo.ClearCachedData();
            try
            {
                // 12:00 UTC in January is 07:00 in New York (UTC−5), whatever the server's zone.
                // The result is compared as DateTime.ToString in the current culture.
                Assert.Equal(new DateTime(2026, 1, 15, 7, 0, 0).ToString(), TimeZoneIds.convertUTCtoAgencyLocal("America/New_York", "2026-01-15 12:00:00"));
            }
            finally
            {
                // Restores the previous TZ, which may be null, and clears the cache again so later
                // tests see the original zone.
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }
        }
    }
}
