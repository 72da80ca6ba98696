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
        private string regPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\EvvaVex\ZENVORIA\Preferences\ZENVORIAServices";
        private const string serviceLogPath = @"c:\windows\temp\";
        private string sLogFileName;
        public const int SECOND = 1000;//1 second (1000 milliseconds)
        public const int MINUTE = SECOND * 60;//60 seconds in a minute
        private System.Collections.ObjectModel.Collection<ZENVORIASystem> agencyList = new System.Collections.ObjectModel.Collection<ZENVORIASystem>();
        private Utilities log;
        private int iAgencyCount;
        public Thread[] connectorThreads;
        public Connector[] connect;
        private System.ComponentModel.IContainer components;

        public MelraFen()
        {
            this.InitializeComponent();
            log = new Utilities();
        }

        protected override void OnStart(string[] args)
        {
            EventLogging.writeEventLog("Starting Service", 'I');
            Thread.Sleep(15000);

            Int32 intervalValue;
            string info = string.Format("Version: {0}", Regex.Replace(System.Windows.Forms.Application.ProductVersion, "[^0-9]", ""));
            sLogFileName = System.Diagnostics.Process.GetCurrentProcess().ProcessName + ".log";

            Utility.writeLog(serviceLogPath, sLogFileName
                , "Service Starting " + info, false);

            // cleanup
            RegistryData regVal = new RegistryData();
            regVal.deleteKeyTree(@"SOFTWARE\EvvaVex\ZENVORIA\Preferences\DeVeroConnStatus");

            //get the agency list
            ZENVORIADataBase db = new ZENVORIADataBase();
            db.sysValue = "sClinicalFolder";
            iAgencyCount = 0;
            try
            {
                db.findAgencies(ref agencyList);
            }
            catch (Exception ex)
            {
                EventLogging.writeEventLog("DB Connect Failed: " + ex.Message, 'E');
                throw new Exception("DB Connect Failed: " + ex.Message);
            }
            
            try
            {
                regVal.regPath = regPath;
                if (!Int32.TryParse(regVal.readReg("DeVeroStatInterval"), out intervalValue))
                {
                    intervalValue = 10;
                }

                connectorThreads = new Thread[agencyList.Count];
                connect = new Connector[agencyList.Count];

                foreach (ZENVORIASystem system in agencyList)
                {
                    if (string.IsNullOrEmpty(system.getSystemValue("sClinicalFolder")))
                    {
                        continue;
                    }

                    EventLogging.writeEventLog("Starting agency: '" + system.dbName + "'", 'I');

                    string info1 = "Starting Agency DB: '" + system.sqlDbConnection.Database +
                                   "' DB Name: '" + system.sqlDbConnection.Database +
                                   "' DB Source: '" + system.sqlDbConnection.DataSource + "'";
                    Utility.writeLog(serviceLogPath, sLogFileName
                        , info1, true);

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

                    iAgencyCount = iAgencyCount + 1;
                    Thread.Sleep(250);
                }
                EventLogging.writeEventLog("Agencies polling: " + iAgencyCount.ToString(), 'I');
            }
            catch (Exception ex)
            {
                EventLogging.writeEventLog("Thread failed: " + ex.Message, 'E');
                throw new Exception("Thread Launch failed: " + ex);
            }

            base.OnStart(args);

            Utility.writeLog(serviceLogPath, sLogFileName, "Exit OnStart ", true);
        }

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
