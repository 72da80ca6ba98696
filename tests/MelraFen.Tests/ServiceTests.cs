/*
 * Drives the service's background jobs end to end against a throwaway database folder, a fake
 * clinical web server on loopback, and Mono's file-backed registry and event log. Each test first
 * writes the registry settings (Configure) and the agency's clinical settings (Clinical), then
 * starts the piece under test. That is the whole service through its protected OnStart, one
 * Connector loop on its own thread through RunPoller, the private static maintenance method
 * through reflection, or the validation client against a raw TCP listener. Assertions then read
 * back what the jobs left: database rows, registry values, files in the clinical folder and
 * requests FakeHHWeb recorded.
 */
extern alias prog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using Microsoft.Win32;
using prog::Common;
using Xunit;
using ArchiveMaintance = prog::MelraFen.ArchiveMaintance;
using Connector = prog::MelraFen.Connector;
using Service = prog::MelraFen.MelraFen;

namespace MelraFen.Tests
{
    /// <summary>The service's jobs as it joins them: start and stop, one poll cycle, the drop folder, the daily maintenance; the OASIS validation call.</summary>
    public class ServiceTests
    {
        /// <summary>
        /// Key the service reads its default data source, default database and XML retention days
        /// from; Start removes its retention value afterwards so later tests see none.
        /// </summary>
        const string Config = @"HKEY_LOCAL_MACHINE\SOFTWARE\HomeCare Accounting Solutions\ZENVORIA\CurrentConfig";
        /// <summary>
        /// The poller writes here, under the agency database name, the time of its last status
        /// write; Poll deletes the tree first to tell a fresh value from an old one.
        /// </summary>
        const string ConnStatus = @"HKEY_LOCAL_MACHINE\SOFTWARE\EvvaVex\ZENVORIA\Preferences\DeVeroConnStatus\"; // spelled as getData writes it
        /// <summary>
        /// Digits is appended to form the DSN name the service looks up; e.g. a process named
        /// "mono-sgen64" gives "MelraFenTests64".
        /// </summary>
        const string DataSource = "MelraFenTests"; // DefaultDataSource: not mssqlauth...
        /// <summary>
        /// {0} fills the uuid attribute and {1} PHYSICIAN_CODE; the acknowledgment must echo the
        /// uuid, and the imported Adm_Entity row carries the code as Entity_Code.
        /// </summary>
        const string Physician = "<PHYSICIAN uuid=\"{0}\" version=\"release2.0\"><HHSOS_ID>1</HHSOS_ID><PHYSICIAN_CODE>{1}</PHYSICIAN_CODE>"
            + "<FIRST_NAME>John</FIRST_NAME><LAST_NAME>Smith</LAST_NAME><STATE>NY</STATE><ZIP_CODE>12207</ZIP_CODE></PHYSICIAN>";

        /// <summary>The digits of the process name, as findAgencies appends them to DefaultDataSource.</summary>
        static readonly string Digits = new string(Process.GetCurrentProcess().ProcessName.Where(c => "01234567890".Contains(c)).ToArray());

        /// <summary>
        /// Subclassed only to reach the protected OnStart and OnStop, so the service runs in this
        /// process without a service controller.
        /// </summary>
        sealed class TestService : Service
        {
            public void StartService() { OnStart(new string[0]); }
            public void StopService() { OnStop(); }
        }

        /// <summary>Registry settings of this process's service: the default database through the ODBC DSN of DefaultDataSource + digits.</summary>
        static void Configure(TestDb db)
        {
            // With DefaultDatabase, this names where the service finds its companies; Start lists
            // its agency in ZENVORIA's Sys_Company.
            Registry.SetValue(Config, "DefaultDataSource", DataSource);
            Registry.SetValue(Config, "DefaultDatabase", "ZENVORIA");
            // The DSN's Server must be this test's data folder, so the service's connection
            // reaches the databases TestDb built.
            Odbc(DataSource + Digits, db.DataFolder);
        }

        /// <summary>Writes an ODBC DSN's Server under the key as RegistryData spells it (ODBC\\ODBC.INI): Mono keeps one cached key
        /// a spelled path, so a value written under ODBC\ODBC.INI reaches RegistryData only after Mono saved it, and not at all
        /// once RegistryData has read that DSN.</summary>
        static void Odbc(string dsn, string server)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ODBC\\ODBC.INI\" + dsn))
            {
                key.SetValue("Server", server);
            }
        }

        /// <summary>The agency's clinical interface settings (HHWebToHAS.SetupDataBase).</summary>
        static void Clinical(TestDb db, string baseUrl, string reLogin)
        {
            // The user, password and site must match the first login body Start expects,
            // "username=user1&password=pw1&customerName=SITE1"; Exec stores the rows in AGENCY's
            // Sys_System.
            var settings = new Dictionary<string, string>
            {
                { "sClinicalServer", Environment.MachineName }, { "sClinicalBaseUrl", baseUrl }, { "sClinicalUserId", "user1" },
                { "sClinicalPW", "pw1" }, { "sClinicalSiteName", "SITE1" }, { "sClinicalRePoll", "1" }, { "sClinicalReLogin", reLogin }
            };
            foreach (var setting in settings)
            {
                db.Exec("insert into Sys_System (Description, Text) values (@p0, @p1)", setting.Key, setting.Value);
            }
        }

        /// <summary>
        /// Polls every 100 ms until the condition holds or the deadline passes, then checks once
        /// more so a condition turning true at the deadline still counts; with seconds = 5 that is
        /// at most about 50 checks. Some callers ignore the result and use it only as a bounded
        /// pause.
        /// </summary>
        static bool WaitFor(Func<bool> condition, int seconds = 30)
        {
            for (DateTime until = DateTime.Now.AddSeconds(seconds); !condition() && DateTime.Now < until;)
            {
                Thread.Sleep(100);
            }
            return condition();
        }

        /// <summary>Runs Connector.StartPolling on a thread (status every 10 minutes) while whilePolling runs, then stops it.</summary>
        static void RunPoller(TestDb db, Action whilePolling)
        {
            // All fields are set before the thread starts; dbLogInterval 10 is the status interval
            // named in the summary, long enough that Poll sees a single status write.
            var connector = new Connector { zenvoriaSystem = db.System, regPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\EvvaVex\ZENVORIA\Preferences\ZENVORIAServices", dbLogInterval = 10, bShouldRun = true };
            var poller = new Thread(connector.StartPolling);
            poller.Start();
            try
            {
                whilePolling();
            }
            finally
            {
                // Clearing bShouldRun is the only stop signal; being in finally, it runs even when
                // an assertion in whilePolling fails, and Join fails the test if the loop is still
                // running after 15 s.
                connector.bShouldRun = false;
                Assert.True(poller.Join(15000), "the poller did not stop");
            }
        }

        /// <summary>
        /// Returns no files while the folder does not exist, so a snapshot taken before any entry
        /// still works with EventLogSince.
        /// </summary>
        static string[] EventLogFiles()
        {
            return Directory.Exists(TestDb.EventLogFolder) ? Directory.GetFiles(TestDb.EventLogFolder, "*.log", SearchOption.AllDirectories) : new string[0];
        }

        /// <summary>The text of the event log entries written since (Mono's local log: one file a entry, Application/N.log).</summary>
        static string EventLogSince(string[] before)
        {
            // Except against the earlier snapshot keeps only files created since; joining them
            // lets one Contains search every new entry.
            return string.Join("\n", EventLogFiles().Except(before).Select(File.ReadAllText));
        }

        /// <summary>
        /// Starts the whole service with one agency and checks that OnStart builds one connector
        /// for it, its poller logs in and reports the agency count, maintenance takes the 45
        /// retention days and the agency, and its daily timer runs; OnStop must then end the poller
        /// and log the stop.
        /// </summary>
        [Fact]
        public void Start()
        {
            using (var db = new TestDb())
            using (var web = new FakeHHWeb(token => "<HHSOS></HHSOS>"))
            {
                Configure(db);
                Registry.SetValue(Config, "DeVeroXMLRetainDays", "45");
                Clinical(db, web.BaseUrl, "1");
                // The company's DataSource carries the digits, matching the DSN name Configure
                // wrote.
                db.Exec("use ZENVORIA insert into Sys_Company ([DataBase], DataSource) values ('AGENCY', @p0)", DataSource + Digits);
                string[] before = EventLogFiles();
                var service = new TestService();
                service.StartService();
                // The maintenance object and its timer are private, hence reflection; timerField
                // is kept so finally can dispose the timer even when an assertion fails first.
                var maintenance = (ArchiveMaintance)typeof(Service).GetField("maintenance", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service);
                FieldInfo timerField = typeof(ArchiveMaintance).GetField("twentyFourHourTimer", BindingFlags.NonPublic | BindingFlags.Instance);
                try
                {
                    Assert.Equal("AGENCY", Assert.Single(service.connect).zenvoriaSystem.dbName);
                    Assert.True(WaitFor(() => web.Logins.Count > 0), "the poller did not log in");
                    Assert.Contains("username=user1&password=pw1&customerName=SITE1", web.Logins[0]);
                    Assert.Contains("Agencies polling: 1", EventLogSince(before));

                    Assert.Equal(45, maintenance.iDayToRetainXML);
                    Assert.Equal("AGENCY", Assert.Single(maintenance.agencyList).dbName);
                    // The timer field may be set after StartService returns, so it is polled for
                    // up to 5 s; 86400000 ms = 24 × 60 × 60 × 1000, one day.
                    Assert.True(WaitFor(() => timerField.GetValue(maintenance) != null, 5), "the maintenance timer was not started");
                    var timer = (System.Timers.Timer)timerField.GetValue(maintenance);
                    Assert.True(timer.Enabled && timer.Interval == 86400000, "the maintenance timer is not a running daily timer");
                }
                finally
                {
                    service.StopService();
                    ((System.Timers.Timer)timerField.GetValue(maintenance))?.Dispose();
                    // Substring(19) drops "HKEY_LOCAL_MACHINE\" (18 letters plus the backslash) to
                    // get the path under LocalMachine; false means no exception if the value is
                    // already gone.
                    Registry.LocalMachine.OpenSubKey(Config.Substring(19), true).DeleteValue("DeVeroXMLRetainDays", false);
                }
                // connectorThreads[0] is the poller thread started for the single connector;
                // joining it after StopService checks the stop reached it within 15 s.
                Assert.True(service.connectorThreads[0].Join(15000), "OnStop did not stop the poller");
                Assert.Contains("Service Stopped", EventLogSince(before));
            }
        }

        /// <summary>
        /// One poller runs against a server that rejects token T1 and serves one physician record
        /// to the next token once. The test checks the re-login, import, acknowledgment, entity
        /// log, and that the status time is written once and not again within dbLogInterval.
        /// </summary>
        [Fact]
        public void Poll()
        {
            const string record = "<HHSOS><PHYSICIANS>" + Physician + "</PHYSICIANS></HHSOS>";
            var served = new List<string>();
            using (var db = new TestDb())
            using (var web = new FakeHHWeb(token =>
            {
                served.Add(token);
                // A token's first getData gets the record and any later one an empty reply; e.g.
                // T1 → Invalid Token, T2 first → record, T2 again → empty.
                return token == "T1" ? "<HHSOS><ERROR>Invalid Token</ERROR></HHSOS>"
                    : served.Count(t => t == token) == 1 ? string.Format(record, "p-uuid-1", "DR01") : "<HHSOS></HHSOS>";
            }))
            {
                Configure(db);
                Clinical(db, web.BaseUrl, "0");
                Registry.LocalMachine.DeleteSubKeyTree(ConnStatus.Substring(19), false);
                // One second back, so a status time written at whole-second precision during this
                // second still falls in range.
                DateTime start = DateTime.Now.AddSeconds(-1);
                string polled = null;

                RunPoller(db, () =>
                {
                    Assert.True(WaitFor(() => web.Acks.Count > 0), "no acknowledgment came");
                    int polls = served.Count;
                    WaitFor(() => served.Count > polls); // the next poll: the cycle of the record, its status write too, is over
                    polled = Registry.GetValue(ConnStatus, "AGENCY", null) as string;
                    // An old time lets the last assertion detect any rewrite during the next
                    // cycle.
                    Registry.SetValue(ConnStatus, "AGENCY", "2000-01-01 00:00:00");
                    polls = served.Count;
                    WaitFor(() => served.Count > polls + 1); // one more whole cycle, within dbLogInterval
                });

                // T1 was rejected as Invalid Token, so the poller logged in again and used T2: two
                // logins in all.
                Assert.Equal(new[] { "T1", "T2" }, served.Take(2));
                Assert.Equal(2, web.Logins.Count);
                Assert.Equal(1, db.Count("Adm_Entity", "Entity_Type = 'Doctor' and Entity_Code = 'DR01'"));
                var ack = new XmlDocument();
                ack.LoadXml(Assert.Single(web.Acks));
                var element = (XmlElement)ack.SelectSingleNode("/HHSOS/PHYSICIANS/PHYSICIAN");
                Assert.NotNull(element);
                Assert.Equal("p-uuid-1", element.GetAttribute("uuid"));
                Assert.Equal("true", element.GetAttribute("success"));
                Assert.Contains("HASPhysicians Success p-uuid-1", File.ReadAllText(db.ClinicalFolder + @"\SOSEntityLog.txt")); // its type's SOS log
                // The success is logged only in the entity log, so the system log, if present,
                // must not mention this uuid.
                Assert.False(File.Exists(db.ClinicalFolder + @"\SOSSysLog.txt") && File.ReadAllText(db.ClinicalFolder + @"\SOSSysLog.txt").Contains("p-uuid-1"));
                Assert.NotNull(polled);
                Assert.InRange(DateTime.Parse(polled), start, DateTime.Now);
                Assert.Equal("2000-01-01 00:00:00", Registry.GetValue(ConnStatus, "AGENCY", null)); // not again before dbLogInterval
            }
        }

        /// <summary>
        /// The poller's local drop folder: a truncated XML file is waited out until it disappears
        /// without stopping the loop, then a complete file dropped later must be imported as doctor
        /// DR02 and deleted.
        /// </summary>
        [Fact]
        public void LocalDropFolder()
        {
            using (var db = new TestDb())
            using (var web = new FakeHHWeb(token => "<HHSOS></HHSOS>"))
            {
                Configure(db);
                Clinical(db, web.BaseUrl, "0");
                string drop = Path.Combine(db.ClinicalFolder, "drop.xml"), cut = Path.Combine(db.ClinicalFolder, "cut.xml");
                File.WriteAllText(cut, "<HHSOS><PHYSICIANS>"); // a file cut short: refused, the poller goes on

                RunPoller(db, () =>
                {
                    // The drop file is written only after the cut file is gone, so the bad file is
                    // handled first; these waits are not asserted, and the checks after RunPoller
                    // decide the outcome.
                    WaitFor(() => !File.Exists(cut));
                    File.WriteAllText(drop, "<HHSOS><PHYSICIANS>" + string.Format(Physician, "p-uuid-2", "DR02") + "</PHYSICIANS></HHSOS>");
                    WaitFor(() => !File.Exists(drop) && db.Count("Adm_Entity", "Entity_Code = 'DR02'") > 0);
                });

                Assert.False(File.Exists(drop), "the dropped file was not deleted");
                Assert.Equal(1, db.Count("Adm_Entity", "Entity_Type = 'Doctor' and Entity_Code = 'DR02'"));
            }
        }

        /// <summary>
        /// Calls the private static HasLogMaintenance with 30 days' retention. Export log rows from
        /// 181 days ago must go and from 179 days ago stay; SOS lines and archived XML files from
        /// 31 days ago must go and from 29 days ago stay; dLastLogMaintc# must be restamped.
        /// </summary>
        [Fact]
        public void Maintenance()
        {
            using (var db = new TestDb())
            {
                Configure(db);
                Odbc(DataSource, db.DataFolder); // lastAsciiLogMaintDate reads the default database through the DSN without the digits
                DateTime start = DateTime.Now.AddSeconds(-1);
                db.Exec("use ZENVORIA insert into Sys_System (Description, Date) values ('dLastLogMaintc#', @p0)", DateTime.Now.AddDays(-15)); // the logs are due again
                db.Exec("insert into Sys_ExportLog (Message_Type, UUID, Export_Date) values ('Success', 'old', @p0)", DateTime.Now.AddDays(-181));
                db.Exec("insert into Sys_ExportLog (Message_Type, UUID, Export_Date) values ('Success', 'new', @p0)", DateTime.Now.AddDays(-179));
                string sos = Path.Combine(db.ClinicalFolder, "SOSTest.txt");
                // Five lines dated 31 days ago and 100 dated 29 days ago, each
                // "yyyy-MM-dd-10:00:00" then a tab; only the 100 newer lines may remain.
                File.WriteAllLines(sos, Enumerable.Range(0, 5).Select(i => DateTime.Now.AddDays(-31).ToString("yyyy-MM-dd") + "-10:00:00\t old " + i)
                    .Concat(Enumerable.Range(0, 100).Select(i => DateTime.Now.AddDays(-29).ToString("yyyy-MM-dd") + "-10:00:00\t new " + i)));
                string archive = Path.Combine(db.ClinicalFolder, "XML\\"); // the code's sClinicalFolder + "XML\\": one folder named XML\ here
                string oldXml = Path.Combine(archive, "old.xml"), newXml = Path.Combine(archive, "new.xml");
                Directory.CreateDirectory(archive);
                File.WriteAllText(oldXml, "<HHSOS/>");
                // Last write times, not names, make a file old: 31 days against the 30 passed
                // below.
                File.SetLastWriteTime(oldXml, DateTime.Now.AddDays(-31));
                File.WriteAllText(newXml, "<HHSOS/>");
                File.SetLastWriteTime(newXml, DateTime.Now.AddDays(-29));

                // Static method, so the target is null; the arguments are the retention days and
                // the agencies to clean.
                typeof(ArchiveMaintance).GetMethod("HasLogMaintenance", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { 30, new Collection<ZENVORIASystem> { db.System } });

                Assert.Equal(0, db.Count("Sys_ExportLog", "UUID = 'old'"));
                Assert.Equal(1, db.Count("Sys_ExportLog", "UUID = 'new'"));
                string[] kept = File.ReadAllLines(sos);
                Assert.Equal(100, kept.Length);
                Assert.All(kept, line => Assert.Contains(" new ", line));
                Assert.False(File.Exists(oldXml), "the old archive file was kept");
                Assert.True(File.Exists(newXml), "the new archive file was deleted");
                // The scalar Exec returns is the stored Date, which must fall within this test's
                // run.
                Assert.InRange(Convert.ToDateTime(db.Exec("use ZENVORIA select Date from Sys_System where Description = 'dLastLogMaintc#'")), start, DateTime.Now);
            }
        }

        /// <summary>
        /// A loopback listener on port 20103 plays the validation server: it reads a request framed
        /// by a 4-digit ASCII length and answers with a 5-digit length prefix and the reply split
        /// into two writes half a second apart, so the client must assemble a reply arriving in
        /// more than one segment.
        /// </summary>
        [Fact]
        public void OasisValidation()
        {
            const string reply = "<Response><ReturnCode>100</ReturnCode></Response>";
            var listener = new TcpListener(IPAddress.Loopback, 20103);
            listener.Start();
            var validator = System.Threading.Tasks.Task.Run(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (NetworkStream stream = client.GetStream())
                {
                    var reader = new BinaryReader(stream);
                    // Reads the 4 ASCII digits, e.g. "0009", then that many request bytes, which
                    // are discarded.
                    reader.ReadBytes(int.Parse(Encoding.ASCII.GetString(reader.ReadBytes(4))));
                    // The reply has 49 characters, so the answer is "00049" plus reply, 54 bytes:
                    // 20 written first, then the other 34.
                    byte[] answer = Encoding.ASCII.GetBytes(reply.Length.ToString("00000") + reply);
                    stream.Write(answer, 0, 20);
                    Thread.Sleep(500); // the rest in a later segment
                    stream.Write(answer, 20, answer.Length - 20);
                }
            });
            try
            {
                string errMsg = null;
                // errMsg is the assertion message, so a failure shows the client's reason.
                Assert.True(new prog::MelraFen.OasisValidate().ValidateOasis("B1 record", "iface", ref errMsg), errMsg);
            }
            finally
            {
                // Waits at most 5 s for the server task; stopping the listener frees the fixed
                // port even when validation failed.
                validator.Wait(5000);
                listener.Stop();
            }
        }

        /// <summary>The clinical web service on 127.0.0.1: /login hands out T1, T2...; /getData/ answers from getData(token); /acknowledge/ keeps acknowledgementInfo.</summary>
        sealed class FakeHHWeb : IDisposable
        {
            readonly HttpListener listener = new HttpListener();
            readonly Thread thread;
            readonly Func<string, string> getData;
            public readonly string BaseUrl;
            public readonly List<string> Logins = new List<string>();
            public readonly List<string> Acks = new List<string>();

            /// <summary>
            /// Port 0 lets the system pick a free port, read from LocalEndpoint and released for
            /// the HttpListener prefix.
            /// </summary>
            public FakeHHWeb(Func<string, string> getData)
            {
                this.getData = getData;
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                BaseUrl = "http://127.0.0.1:" + port;
                listener.Prefixes.Add(BaseUrl + "/");
                listener.Start();
                // Background, so a loop still blocked in GetContext cannot keep the test process
                // alive.
                thread = new Thread(Serve) { IsBackground = true };
                thread.Start();
            }

            /// <summary>
            /// Serves requests one at a time, at most 1000, and returns when GetContext throws, as
            /// it does once Dispose stops the listener. Acknowledgments and unknown paths get the
            /// empty "&lt;HHSOS&gt;&lt;/HHSOS&gt;" reply.
            /// </summary>
            void Serve()
            {
                for (int i = 0; i < 1000 && listener.IsListening; i++)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    // Trailing slashes are trimmed so "/getData/" and "/getData" take the same
                    // branch.
                    string path = context.Request.Url.AbsolutePath.TrimEnd('/');
                    string answer = "<HHSOS></HHSOS>";
                    // The lock serializes changes to Logins and Acks and the getData callback; the
                    // login count also numbers the token, so the first login gets T1 and the
                    // second T2.
                    lock (this)
                    {
                        if (path == "/login")
                        {
                            Logins.Add(body);
                            answer = "<hhsos><token>T" + Logins.Count + "</token></hhsos>";
                        }
                        else if (path == "/getData")
                        {
                            // The token arrives as the hhsosSessionKey query parameter.
                            answer = getData(context.Request.QueryString["hhsosSessionKey"]);
                        }
                        else if (path == "/acknowledge")
                        {
                            Acks.Add(Form(body, "acknowledgementInfo"));
                        }
                    }
                    byte[] bytes = Encoding.UTF8.GetBytes(answer);
                    context.Response.ContentType = "text/xml";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            }

            /// <summary>
            /// Parses a form-encoded body: splits on "&amp;", each pair on its first "=", turns "+"
            /// into a space, then percent-decodes; e.g. "a=1&amp;acknowledgementInfo=%3CX%2F%3E"
            /// gives "&lt;X/&gt;". Null when the name is absent.
            /// </summary>
            static string Form(string body, string name)
            {
                return body.Split('&').Select(pair => pair.Split(new[] { '=' }, 2)).Where(pair => pair[0] == name)
                    .Select(pair => Uri.UnescapeDataString(pair[1].Replace('+', ' '))).FirstOrDefault();
            }

            /// <summary>
            /// Stopping the listener ends the GetContext that Serve is blocked in; Join waits up to
            /// 5 s for the loop to return.
            /// </summary>
            public void Dispose()
            {
                listener.Stop();
                listener.Close();
                thread.Join(5000);
            }
        }
    }
}
