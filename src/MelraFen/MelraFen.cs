/*
 * Runs as a Windows service that reads a list of agency databases at start, starts a background
 * polling thread for each agency that has a clinical folder, and starts a daily maintenance timer.
 * MelraFen owns the Connector array and the count of started connectors, and both OnStart's
 * failure path and OnStop walk that same count to clear each connector's bShouldRun flag. Each
 * Connector sets up its database through HHWebToHAS, polls, and closes its connection when polling
 * ends or fails. Every 24 hours, ArchiveMaintance deletes old export-log rows in each agency
 * database, trims SOS*.txt log files and deletes old XML archive files. NewPatients inserts or
 * finds a patient, an admission and an insurance row, then stamps EVV claim numbers.
 */
using System;
using Common;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using System.Text.RegularExpressions;
using System.Windows.Forms.VisualStyles;

namespace MelraFen
{
    public class MelraFen : ServiceBase
    {
        /// <summary>
        /// Registry key that supplies DeVeroStatInterval and DeVeroXMLRetainDays in OnStart and is
        /// handed to every Connector; this string carries the hive prefix, while the cleanup call
        /// in OnStart passes a path without it.
        /// </summary>
        private string regPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\EvvaVex\ZENVORIA\Preferences\ZENVORIAServices";
        /// <summary>
        /// Folder for the service log file; ArchiveMaintance repeats the same literal and writes to
        /// a fixed MelraFen.log name there.
        /// </summary>
        private const string serviceLogPath = @"c:\windows\temp\";
        private string sLogFileName;
        public const int SECOND = 1000;//1 second (1000 milliseconds)
        public const int MINUTE = SECOND * 60;//60 seconds in a minute
        /// <summary>
        /// Filled by findAgencies in OnStart, then handed as the same collection to
        /// ArchiveMaintance, so it also holds agencies that were skipped for polling.
        /// </summary>
        private System.Collections.ObjectModel.Collection<ZENVORIASystem> agencyList = new System.Collections.ObjectModel.Collection<ZENVORIASystem>();
        private Utilities log;
        /// <summary>
        /// Number of connectors actually started. It is the next free slot in connect and
        /// connectorThreads and bounds every loop over them, because slots for skipped agencies
        /// stay null at the end of the arrays.
        /// </summary>
        private int iAgencyCount;
        /// <summary>
        /// Sized to the full agency count in OnStart; only the first iAgencyCount entries are
        /// filled.
        /// </summary>
        public Thread[] connectorThreads;
        public Connector[] connect;
        private ArchiveMaintance maintenance;
        private System.ComponentModel.IContainer components;

        public MelraFen()
        {
            this.InitializeComponent();
            log = new Utilities();
        }

        /// <summary>
        /// All work runs synchronously here, so the service reports as started only after the
        /// 15-second wait, the agency lookup and every thread launch, with each launch followed by
        /// a 250 ms pause.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            EventLogging.writeEventLog("Starting Service", 'I');
            // Blocks for 15 seconds before any setup; the per-agency pauses below add to this
            // before OnStart returns.
            Thread.Sleep(15000);

            Int32 intervalValue;
            string info = string.Format("Version: {0}", Regex.Replace(System.Windows.Forms.Application.ProductVersion, "[^0-9]", ""));
            // The log name follows the process name, which has no .exe suffix; a process named
            // MelraFen writes MelraFen.log.
            sLogFileName = System.Diagnostics.Process.GetCurrentProcess().ProcessName + ".log";

            Utility.writeLog(serviceLogPath, sLogFileName
                , "Service Starting " + info, false);

            // cleanup
            RegistryData regVal = new RegistryData();
            // Removes this whole key tree at every start, so values left under it by a previous
            // run are gone before polling begins.
            regVal.deleteKeyTree(@"SOFTWARE\EvvaVex\ZENVORIA\Preferences\DeVeroConnStatus");

            //get the agency list
            ZENVORIADataBase db = new ZENVORIADataBase();
            db.sysValue = "sClinicalFolder";
            // Reset before the loop; it serves as the next array slot and ends as the started
            // count.
            iAgencyCount = 0;
            try
            {
                db.findAgencies(ref agencyList);
            }
            catch (Exception ex)
            {
                // A failed agency lookup is logged and rethrown, so OnStart fails before any
                // thread is created.
                EventLogging.writeEventLog("DB Connect Failed: " + ex.Message, 'E');
                throw new Exception("DB Connect Failed: " + ex.Message);
            }
            
            try
            {
                regVal.regPath = regPath;
                // A missing or non-numeric DeVeroStatInterval falls back to 10; the value is
                // passed unchanged to each Connector as dbLogInterval.
                if (!Int32.TryParse(regVal.readReg("DeVeroStatInterval"), out intervalValue))
                {
                    intervalValue = 10;
                }

                // Both arrays are sized for every agency even though some are skipped: with 5
                // agencies of which 2 lack a clinical folder, slots 0-2 are filled and slots 3-4
                // stay null.
                connectorThreads = new Thread[agencyList.Count];
                connect = new Connector[agencyList.Count];

                foreach (ZENVORIASystem system in agencyList)
                {
                    // An agency without a clinical folder gets no connector and does not advance
                    // iAgencyCount.
                    if (string.IsNullOrEmpty(system.getSystemValue("sClinicalFolder")))
                    {
                        continue;
                    }

                    EventLogging.writeEventLog("Starting agency: '" + system.dbName + "'", 'I');

                    string agencyInfo = "Starting Agency DB: '" + system.sqlDbConnection.Database +
                                   "' DB Name: '" + system.sqlDbConnection.Database +
                                   "' DB Source: '" + system.sqlDbConnection.DataSource + "'";
                    Utility.writeLog(serviceLogPath, sLogFileName
                        , agencyInfo, true);

                    //create our poller instance
                    connect[iAgencyCount] = new Connector
                    {
                        strDbConnection = system.dbConnect,
                        dbName = system.getSystemValue("sClinicalDatabase"),
                        regPath = this.regPath,
                        dbLogInterval = intervalValue,
                        bShouldRun = true,
                        zenvoriaSystem = system,
                        svc = this
                    };

                    //create our thread
                    connectorThreads[iAgencyCount] = new Thread(connect[iAgencyCount].StartPolling);

                    //start it running
                    connectorThreads[iAgencyCount].Start();

                    // Advanced only after the thread has started, so if building or starting a
                    // connector throws, the catch below clears flags only on connectors whose
                    // threads are running.
                    iAgencyCount = iAgencyCount + 1;
                    // Spaces agency starts 250 ms apart; with 8 polled agencies this adds 2
                    // seconds to OnStart.
                    Thread.Sleep(250);
                }
                EventLogging.writeEventLog("Agencies polling: " + iAgencyCount.ToString(), 'I');

                //start the daily maintenance
                if (!Int32.TryParse(regVal.readReg("DeVeroXMLRetainDays"), out int retainDays))
                {
                    // Defaults to 30 days when DeVeroXMLRetainDays is missing or non-numeric; it
                    // governs XML files and SOS log lines but not the export-log table.
                    retainDays = 30;
                }
                // Receives the full agencyList, so the export-log cleanup also runs on databases
                // of agencies that are not polled.
                maintenance = new ArchiveMaintance { agencyList = agencyList, iDayToRetainXML = retainDays, bShouldRun = true };
                // StartTimer returns right after starting its timer, so this thread ends almost at
                // once; the first maintenance pass runs 24 hours later.
                new Thread(maintenance.StartTimer).Start();
            }
            catch (Exception ex)
            {
                // Only the connectors that were started are told to stop; the exception is then
                // rethrown so the service start fails.
                for (int i = 0; i < iAgencyCount; i++)
                {
                    connect[i].bShouldRun = false;
                }
                EventLogging.writeEventLog("Thread failed: " + ex.Message, 'E');
                throw new Exception("Thread Launch failed: " + ex);
            }

            base.OnStart(args);

            Utility.writeLog(serviceLogPath, sLogFileName, "Exit OnStart ", true);
        }

        /// <summary>
        /// Clears the bShouldRun flag of each started connector and logs; it does not wait for the
        /// threads, which StartPolling marks as background so they do not keep the process alive.
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                Utility.writeLog(serviceLogPath, sLogFileName
                    , "Service Stopping", true);

                for (int i = 0; i < iAgencyCount; i++)
                {
                    connect[i].bShouldRun = false;
                    Utility.writeLog(serviceLogPath, sLogFileName
                        , "Stopping: " + connect[i].dbName, true);
                }

                Utility.writeLog(serviceLogPath, sLogFileName
                    , "Service Stopped", true);
                EventLogging.writeEventLog("Service Stopped", 'I');
            }
            catch (Exception ex)
            {
                // Errors while stopping are only logged, so the stop still completes.
                Utility.writeLog(serviceLogPath, sLogFileName
                    , "OnStop Exception: " + ex.Message, true);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "MelraFen";
        }

        #endregion
    }
}
namespace MelraFen
{
    using Common;
    using global::MelraFen.Database;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Configuration.Install;
    using System.Data.SqlClient;
    using System.Diagnostics;
    using System.IO;
    using System.ServiceProcess;
    using System.Text;
    using System.Timers;
    /// <summary>
    /// Holds one agency's polling settings and runs that agency's poll on its own thread. MelraFen
    /// clears bShouldRun in OnStop and in OnStart's failure path, and this class clears it itself
    /// when setup fails or polling throws.
    /// </summary>
    public class Connector
    {
        public bool bShouldRun;
        public string strDbConnection;
        public string regPath;
        public string dbName;
        public int dbLogInterval;
        public ZENVORIASystem zenvoriaSystem;
        public MelraFen svc;
        private Utilities log;
        /// <summary>
        /// Thread entry point: builds an HHWebToHAS bound to this connector, sets up the database,
        /// and calls poll on this thread only if setup succeeded.
        /// </summary>
        public void StartPolling()
        {
            // Marked as background so this thread does not keep the process alive after the
            // service stops.
            System.Threading.Thread.CurrentThread.IsBackground = true;
            this.log = new Utilities() { regPath = this.regPath };
            HHWebToHAS hhwebToHAS = new HHWebToHAS(this.regPath) { threadClass = this, dbLogInterval = this.dbLogInterval };
            // A false result from SetupDataBase skips polling and leaves bShouldRun false.
            this.bShouldRun = hhwebToHAS.SetupDataBase();
            // Logged whether or not setup succeeded.
            Common.EventLogging.writeEventLog("Polling: " + this.zenvoriaSystem.dbName, 'I', "");
            if (this.bShouldRun)
            {
                try
                {
                    hhwebToHAS.poll();
                }
                catch (Exception ex)
                {
                    // Any error from poll ends polling for this agency, and nothing here restarts
                    // the thread.
                    Common.EventLogging.writeEventLog("An unexpected error occured" + ex.Message, 'E', "");
                    this.bShouldRun = false;
                }
                finally
                {
                    // Runs after poll returns or throws, and closes and disposes the agency's
                    // connection if one exists.
                    if (hhwebToHAS.zenvoriaSystem.sqlDbConnection != null)
                    {
                        hhwebToHAS.zenvoriaSystem.sqlDbConnection.Close();
                        hhwebToHAS.zenvoriaSystem.sqlDbConnection.Dispose();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Runs periodic maintenance for every agency from a 24-hour timer: export-log rows in each
    /// database first, then SOS text logs, then XML archive files.
    /// </summary>
    public class ArchiveMaintance
    {
        public bool bShouldRun;
        /// <summary>
        /// Days to keep SOS log lines and XML files; OnStart sets it.
        /// </summary>
        public int iDayToRetainXML;
        private Timer twentyFourHourTimer;
        public Collection<ZENVORIASystem> agencyList = new Collection<ZENVORIASystem>();
        private const string serviceLogPath = @"c:\windows\temp\";
        /// <summary>
        /// The timer fires every 86,400,000 ms (24 hours) and AutoReset keeps its default, so
        /// passes repeat. The first pass comes a full day after start, and the handler runs on a
        /// thread-pool thread.
        /// </summary>
        public void StartTimer()
        {
            System.Threading.Thread.CurrentThread.IsBackground = true;
            this.twentyFourHourTimer = new Timer(86400000);
            // The lambda reads the iDayToRetainXML and agencyList fields each time it fires, so it
            // sees any later changes to them.
            this.twentyFourHourTimer.Elapsed += ((object x, ElapsedEventArgs z) => HasLogMaintenance(iDayToRetainXML, agencyList));
            this.twentyFourHourTimer.Start();
        }

        /// <summary>
        /// Deletes Sys_ExportLog rows older than 180 days from each agency database over one reused
        /// connection. It then always runs the text-log and XML cleanups, even after a database
        /// error.
        /// </summary>
        private static void HasLogMaintenance(int iDayToRetainXML, Collection<ZENVORIASystem> agencyList)
        {
            // Holds the agency currently being processed so the error message names it.
            string dbLoc = string.Empty;
            SqlConnection con = new SqlConnection();
            try
            {
                ZENVORIADataBase HBSDB = new ZENVORIADataBase();
                // The try wraps the whole loop, so an error on one agency stops the delete for
                // every agency after it.
                foreach (ZENVORIASystem item in agencyList)
                {
                    dbLoc = item.dbName;
                    HBSDB.SQLConnect(ref con, item.dbConnect, item.dbName);
                    // In SQL Server, subtracting an integer from getDate() subtracts that many
                    // days, so this removes rows dated more than 180 days before now.
                    using (SqlCommand cmd = new SqlCommand(@"delete Sys_ExportLog where Export_Date < getDate() - @deleteDaysB4Date", con))
                    {
                        // Allows each delete up to 600 seconds instead of the default 30.
                        cmd.CommandTimeout = 600;
                        // The cutoff is fixed at 180 days; iDayToRetainXML does not apply to this
                        // table.
                        cmd.Parameters.AddWithValue("@deleteDaysB4Date", 180);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                string errorMsg = string.Format("HasLogMaintenance - Database: {0} Error: {1}", dbLoc, ex.Message);
                Common.EventLogging.writeEventLog(errorMsg, 'E', "");
                Utility.writeLog(serviceLogPath, "MelraFen.log", errorMsg, true);
            }
            finally
            {
                // The single connection is disposed whether or not the loop failed.
                con.Dispose();
            }
            // Runs after the database step whatever its outcome; text logs are trimmed before XML
            // files are deleted.
            RunAsciiLogMaint(iDayToRetainXML, agencyList);
            XMLArchiveMaint(iDayToRetainXML, agencyList);
        }
        /// <summary>
        /// Deletes the *.xml files in each agency's clinical-folder XML subfolder whose last write
        /// time is older than the retention period. An error on one file is logged and the
        /// remaining files are still processed.
        /// </summary>
        private static void XMLArchiveMaint(int iDayToRetainXML, Collection<ZENVORIASystem> agencyList)
        {
            // Negated so that AddDays moves back in time: with 30, files last written before now
            // minus 30 days are deleted.
            iDayToRetainXML *= -1;
            foreach (ZENVORIASystem item in agencyList)
            {
                string sFolderPath = item.getSystemValue("sClinicalFolder");
                // The subfolder path is the folder value plus XML\, so the folder value must end
                // with a separator; agencies whose XML folder does not exist are skipped.
                if (!string.IsNullOrEmpty(sFolderPath + "XML\\") && Directory.Exists(sFolderPath + "XML\\"))
                {
                    try
                    {
                        DirectoryInfo di = new DirectoryInfo(sFolderPath + "XML\\");
                        FileInfo[] lstFiles = di.GetFiles("*.xml");
                        foreach (FileInfo fi in lstFiles)
                        {
                            try
                            {
                                // Compares against the local last write time; a file written
                                // exactly at the cutoff is kept.
                                if (fi.LastWriteTime < DateTime.Now.AddDays(iDayToRetainXML))
                                    fi.Delete();
                            }
                            catch (Exception ex)
                            {
                                Utility.writeLog(serviceLogPath, "MelraFen.log", "XMLArchiveMaint error: " + ex.Message, true);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catches failures when listing the folder, so one agency's problem does
                        // not stop the others.
                        Utility.writeLog(serviceLogPath, "MelraFen.log", "XMLArchiveMaint error: " + ex.Message, true);
                    }
                }
            }
        }
        /// <summary>
        /// At most once every 14 days, rewrites each SOS*.txt file in every agency's clinical
        /// folder. It keeps only lines newer than the retention period, plus lines whose first 10
        /// characters do not parse as a date.
        /// </summary>
        private static void RunAsciiLogMaint(int iDayToRetainXML, Collection<ZENVORIASystem> agencyList)
        {
            List<string> output = new List<string>();
            object locker = new object();
            // Used only for lastAsciiLogMaintDate, which gates this run; its connection is
            // disposed at the end.
            ZENVORIADataBase zenvoria = new ZENVORIADataBase();
            // Runs when 14 days have passed since the recorded date, or when that date is still
            // year 1 (DateTime.MinValue), meaning none was recorded; a date 10 days ago skips the
            // whole pass.
            if (zenvoria.lastAsciiLogMaintDate.AddDays(14) <= DateTime.Now || zenvoria.lastAsciiLogMaintDate.Year == 1)
                {
                    // Negated for AddDays: with 30 retention days, the cutoff becomes now minus 30
                    // days.
                    iDayToRetainXML *= -1;
                    foreach (ZENVORIASystem item in agencyList)
                    {
                        string sFolderPath = item.getSystemValue("sClinicalFolder");
                        if (!string.IsNullOrEmpty(sFolderPath))
                        {
                            try
                            {
                                //not archived to say 'ascii' definition since we are simply removing older than X days
                                DateTime fromStringDate;
                                string sLine;
                                foreach (FileInfo fi in Utility.listDirFiles(sFolderPath, "SOS*.txt"))
                                {
                                    try
                                    {
                                        lock (locker) //keep exclusive with running other stuff but probably not required here
                                        {
                                            // output is reused from file to file, so it must be
                                            // cleared before each one.
                                            output.Clear();
                                            int iLines = 0;
                                            using (StreamReader sr = new StreamReader(fi.FullName))
                                            {
                                                while ((sLine = sr.ReadLine()) != null)
                                                {
                                                    iLines++;
                                                    if (!string.IsNullOrEmpty(sLine))
                                                    {
                                                        // On failure TryParse leaves the year-1 MinValue, so
                                                        // lines without a leading date are kept; a line
                                                        // shorter than 10 characters is parsed whole.
                                                        DateTime.TryParse(sLine.Substring(0, Math.Min(10, sLine.Length)), out fromStringDate);//first 10 chars are date in log file write
                                                        // With 30 retention days, a line dated two months
                                                        // back is dropped and one from last week is kept;
                                                        // empty lines are never added, so they disappear
                                                        // from rewritten files.
                                                        if (fromStringDate.Year == 1 || fromStringDate > DateTime.Now.AddDays(iDayToRetainXML))//will include malformed dates
                                                            output.Add(sLine);
                                                    }
                                                }
                                            }
                                            // Files with fewer than 100 lines, empty lines
                                            // included, are left untouched even though output was
                                            // already built.
                                            if (iLines < 100)
                                            {
                                                continue;//no reason to tweak a small file
                                            }
                                            // Writes the kept lines to a .new file beside the
                                            // original, deletes the original, then renames .new
                                            // back to .txt; if any step throws, the error is
                                            // logged and the next file is processed.
                                            string tmpOutFile = fi.FullName.Replace(".txt", ".new");
                                            using (StreamWriter tmpoutputFile = new StreamWriter(tmpOutFile))
                                            {
                                                foreach (string sLns in output)
                                                {
                                                    tmpoutputFile.WriteLine(sLns);
                                                }
                                            }
                                            // The delete must come before the move, because
                                            // File.Move fails when the target already exists.
                                            fi.Delete();
                                            File.Move(tmpOutFile, tmpOutFile.Replace(".new", ".txt"));//move it back into place
                                        }
                                    }
                                    catch (Exception exs)
                                    {
                                        Utility.writeLog(serviceLogPath, "MelraFen.log", "RunAsciiLogMaint error: " + fi.Name + " " + exs.Message, true);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Utility.writeLog(serviceLogPath, "MelraFen.log", "RunAsciiLogMaint error: " + ex.Message, true);
                            }
                            try
                            {
                                // Set after each agency's folder is handled, whether or not any of
                                // its files were rewritten.
                                zenvoria.lastAsciiLogMaintDate = DateTime.Now;
                            }
                            catch (Exception ex)
                            {
                                Utility.writeLog(serviceLogPath, "MelraFen.log", "RunAsciiLogMaint error: " + ex.Message, true);
                            }
                        }
                    }
                }
            // Disposes the helper's connection if it has one; a null connection makes this a
            // no-op.
            zenvoria.sqlDbConnection?.Dispose();
        }
    }

    /// <summary>
    /// Creates a master, admission and insurance row when the profile's patient code is not yet in
    /// Pat_Master, or else finds the existing patient and admission by medical record number.
    /// Either way, it then writes the EVV client state ID into the claim number of that admission's
    /// current EVV insurance rows.
    /// </summary>
    class NewPatients
    {
        /// <summary>
        /// Reassigned and disposed by each using block, so cmd and rdr hold no live object between
        /// statements.
        /// </summary>
        private SqlCommand cmd = null;

        protected SqlDataReader rdr = null;

        protected StringBuilder sql = new StringBuilder();

        private HASProfile profile;

        /// <summary>
        /// Stays 0 unless an insert or lookup sets it; a 0 after the insert branch means the
        /// patient code already existed.
        /// </summary>
        private int patID = 0;

        private int admitID = 0;

        private int iInsuranceId;

        private bool bReturn;

        public NewPatients(HASProfile hasPatient)
        {
            this.profile = hasPatient;
        }

        /// <summary>
        /// Each statement runs as its own command on the profile's open connection, so an exception
        /// partway through leaves earlier inserts in place. The error goes to the event log and
        /// false is returned.
        /// </summary>
        public bool create()
        {
            try
            {
                // Pat_Master
                int count = 0;

                this.sql.Clear();
                this.sql.Append("select count(*) as found from Pat_Master where Patient_Code =  @patCode ");
                using (cmd = new SqlCommand(this.sql.ToString(), this.profile.zenvoriaSystem.sqlDbConnection))
                {
                    cmd.Parameters.AddWithValue("@patCode", this.profile.patientAccount);
                    using (rdr = cmd.ExecuteReader())
                    {
                        // count(*) returns exactly one row; a value that is not an int becomes 0.
                        while (rdr.Read()) { count = (rdr["found"] as int? ?? default(int)); }
                    }
                }

                // Add record to Pat_Master
                if (count == 0)
                {
                    // Inserts happen only for a new patient code; patID and admitID come from
                    // scope_identity() of each insert.
                    this.sql.Clear();
                    this.sql.Append("insert INTO Pat_Master (Patient_Code, Soc_Sec_No, Name_Last, Create_User, Create_Date, Foreign_ID) ");
                    this.sql.Append("VALUES (@patCode, @SSN, @lastName, @user, @dateTime, @ForeignId);SELECT CAST(scope_identity() AS int) " );

                    using (cmd = new SqlCommand(this.sql.ToString(), this.profile.zenvoriaSystem.sqlDbConnection))
                    {
                        cmd.Parameters.AddWithValue("@patCode", this.profile.patientAccount);
                        // The profile's SSN is reformatted in place by reference before binding,
                        // so the profile keeps the formatted value.
                        new Utilities().FormatSSNo(ref this.profile.patientSSN);
                        cmd.Parameters.AddWithValue("@SSN", this.profile.patientSSN);
                        cmd.Parameters.AddWithValue("@lastName", this.profile.patientLast);
                        cmd.Parameters.AddWithValue("@user", "System");
                        cmd.Parameters.AddWithValue("@dateTime", Common.DateTimeEx.Truncate(DateTime.Now, TimeSpan.TicksPerSecond));
                        cmd.Parameters.AddWithValue("@ForeignId", this.profile.patientUID);
                        // The trailing SELECT CAST(scope_identity() AS int) makes ExecuteScalar
                        // return the new Patient_ID.
                        this.patID = (int)cmd.ExecuteScalar();
                    }

                    this.sql.Clear();
                    this.sql.Append("insert INTO Pat_Admit (Patient_ID, Sequence, Med_Rec_No, Create_User, Create_Date) ");
                    this.sql.Append("VALUES (@patID, @Sequence, @MedRecNo, @user, @dateTime);SELECT CAST(scope_identity() AS int)  ");

                    using (cmd = new SqlCommand(this.sql.ToString(), this.profile.zenvoriaSystem.sqlDbConnection))
                    {
                        //get last ID created from above insert
                        cmd.Parameters.AddWithValue("@patID", this.patID);
                        // A new patient always gets admission sequence 1.
                        cmd.Parameters.AddWithValue("@Sequence", 1);
                        cmd.Parameters.AddWithValue("@MedRecNo", this.profile.patientMRNum);
                        cmd.Parameters.AddWithValue("@user", "System");
                        cmd.Parameters.AddWithValue("@dateTime", Common.DateTimeEx.Truncate(DateTime.Now, TimeSpan.TicksPerSecond));
                        this.admitID = (int)cmd.ExecuteScalar();
                    }

                    this.sql.Clear();
                    this.sql.Append("select Insurance_ID from ins_master where insurance_code = @InsCode ");
                    using (cmd = new SqlCommand(this.sql.ToString(), this.profile.zenvoriaSystem.sqlDbConnection))
                    {
                        cmd.Parameters.AddWithValue("@InsCode", this.profile.insurancePlan1);
                        using (rdr = cmd.ExecuteReader())
                        {
                            // If no insurer matches insurancePlan1, iInsuranceId stays 0 and the
                            // insurance row is still inserted with Insurance_ID 0; if several
                            // match, the last row read wins.
                            while (rdr.Read()) { this.iInsuranceId = (rdr["Insurance_ID"] as int? ?? default(int)); }
                        }
                    }


                    this.sql.Clear();
                    this.sql.Append("insert INTO Pat_Insurance (Patient_ID, Admit_ID, Sequence, Insurance_ID, Start_Date, End_Date, Guarantor_ID, Group_Code, Contract_Code, Claim_No, Guarantor_Relation, Copay_Amount, Max_Amount, Modified_Date, Foreign_ID) ");
                    this.sql.Append("VALUES (@patID, @admitID, @Sequence, @InsuranceID, @StartDate, @EndDate, @GuarantorID, @GroupCode, @ContractCode, @ClaimNo, @GuarantorRelation, @CopayAmount, @MaxAmount, @ModifiedDate, @ForeignID) ");
                    using (cmd = new SqlCommand(this.sql.ToString(), this.profile.zenvoriaSystem.sqlDbConnection))
                    {
                        cmd.Parameters.AddWithValue("@patID", this.patID);
                        cmd.Parameters.AddWithValue("@admitID", this.admitID);
                        cmd.Parameters.AddWithValue("@Sequence", 1);
                        cmd.Parameters.AddWithValue("@InsuranceID", this.iInsuranceId);
                        // Only the IDs, sequence and modified date are given values; every other
                        // insurance column is written as NULL.
                        cmd.Parameters.AddWithValue("@StartDate", DBNull.Value);
                        cmd.Parameters.AddWithValue("@EndDate", DBNull.Value);
                        cmd.Parameters.AddWithValue("@GuarantorID", DBNull.Value);
                        cmd.Parameters.AddWithValue("@GroupCode", DBNull.Value);
                        cmd.Parameters.AddWithValue("@ContractCode", DBNull.Value);
                        cmd.Parameters.AddWithValue("@ClaimNo", DBNull.Value);
                        cmd.Parameters.AddWithValue("@GuarantorRelation", DBNull.Value);
                        cmd.Parameters.AddWithValue("@CopayAmount", DBNull.Value);
                        cmd.Parameters.AddWithValue("@MaxAmount", DBNull.Value);
                        cmd.Parameters.AddWithValue("@ModifiedDate", DateTimeEx.Truncate(DateTime.Now, TimeSpan.TicksPerSecond));
                        cmd.Parameters.AddWithValue("@ForeignID", DBNull.Value);
                        cmd.ExecuteNonQuery();
                    }
                }

                //find admitID incase it already existed for patient
                if (patID == 0)
                {
                    // Reached when the patient code already existed. The IDs come from Pat_Admit
                    // by medical record number, and the last row read wins; no match leaves both
                    // at 0, and the update below then changes nothing.
                    this.sql.Clear();
                    this.sql.Append("select pa.Patient_ID, pa.Admit_ID ");
                    this.sql.Append("from Pat_Admit pa ");
                    this.sql.Append("inner join Pat_Master pm on pa.Patient_ID = pm.Patient_ID and pa.Med_Rec_No = @Med_Rec_No ");
                    using (cmd = new SqlCommand(this.sql.ToString(), this.profile.zenvoriaSystem.sqlDbConnection))
                    {
                        cmd.Parameters.AddWithValue("@Med_Rec_No", this.profile.patientMRNum);
                        using (rdr = cmd.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                this.patID = (rdr["Patient_ID"] as int? ?? default(int));
                                this.admitID = (rdr["Admit_ID"] as int? ?? default(int));
                            }
                        }
                    }
                }

                //Put the Master EVV Medicaid ID into Claim No for all HHN Eligible Pyrs Only
                this.sql.Clear();
                // Touches only rows of this admission whose insurer has Is_EVV = 'Y' and whose
                // End_Date is NULL or not yet past.
                this.sql.Append("update Pat_Insurance set Claim_No = @stateID where Pat_Insurance_ID in ");
                this.sql.Append("(select pi.Pat_Insurance_ID ");
                this.sql.Append("from Pat_Insurance pi ");
                this.sql.Append("inner join Ins_Master im on pi.Insurance_ID = im.Insurance_ID and im.Is_EVV = 'Y' and (pi.End_Date >= getdate() or pi.End_Date is null)");
                this.sql.Append("where pi.Patient_ID = @patID and pi.Admit_ID = @admitID)");
                using (cmd = new SqlCommand(this.sql.ToString(), this.profile.zenvoriaSystem.sqlDbConnection))
                {
                    cmd.Parameters.AddWithValue("@stateID", this.profile.evvClientStateId);
                    cmd.Parameters.AddWithValue("@patID", this.patID);
                    cmd.Parameters.AddWithValue("@admitID", this.admitID);
                    cmd.ExecuteNonQuery();
                }
                bReturn = true;
            }
            catch (Exception ex)
            {
                // Writes the database name, message, inner exception and stack trace as one
                // event-log entry.
                EventLogging.writeEventLog(string.Format("{0} ERROR: {1} {2} {3}", this.profile.zenvoriaSystem.dbName, ex.Message, ex.InnerException, ex.StackTrace), 'E', "");
                bReturn = false;
            }
            return bReturn;
        }
    }
    /// <summary>
    /// Entry point when the service control manager starts the process; ServiceBase.Run blocks
    /// until the service stops.
    /// </summary>
    internal static class Program
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] { new MelraFen() };
            ServiceBase.Run(ServicesToRun);
        }
    }

    /// <summary>
    /// Installer tools pick this class up because of RunInstaller(true); it registers the service
    /// under LocalSystem with automatic, delayed start.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        private System.ComponentModel.IContainer components;
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();

            // serviceProcessInstaller1
            serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            serviceProcessInstaller1.Password = null;
            serviceProcessInstaller1.Username = null;

            // serviceInstaller1
            serviceInstaller1.DelayedAutoStart = true;
            serviceInstaller1.Description = "ZENVORIA Service to pull clinical data from Web Servers";
            serviceInstaller1.DisplayName = "MelraFen";
            serviceInstaller1.ServiceName = "MelraFen";
            serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;

            // ProjectInstaller
            Installers.AddRange(new System.Configuration.Install.Installer[] { serviceProcessInstaller1, serviceInstaller1 });
        }
    }
}
