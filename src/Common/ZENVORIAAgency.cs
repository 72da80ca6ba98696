/*
 * Abstract base for an agency poller that carries the connection, folder, polling and charge
 * settings as properties, while subclasses implement StartPolling and the location, employee,
 * patient and schedule steps. A RegistryData instance backs the stored timestamp, which
 * getTimeStamp, getDay and updateTimeStamp read and advance. validateTelelphoneyTables prepares
 * the folders and the two telephony tables over zenvoriaSystem's shared connection.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace Common
{
    public abstract class ZENVORIAAgency
    {
        /// <summary>
        /// Millisecond counts, where MINUTE equals 60 * SECOND.
        /// </summary>
        public const int SECOND = 1000;
        public const int MINUTE = 60000;
        /// <summary>
        /// One registry helper per instance; regAppKey and dbName pass values into it.
        /// </summary>
        private RegistryData reg = new RegistryData();

        public ZENVORIASystem zenvoriaSystem;
        public SqlConnection sqlDbConnection;
        protected string strDbName;
        public bool debugFlag;

        public string regAppKey
        {
            set { reg.regAppKey = value; }
        }
        public bool bShouldRun
        {
            get;
            set;
        }
        public string dbConnect
        {
            get;
            set;
        }
        public string dbURL
        {
            get;
            set;
        }
        public string dbSiteId
        {
            get;
            set;
        }
        public string dbUserId
        {
            get;
            set;
        }
        public string dbAgency
        {
            get;
            set;
        }
        public string dbPw
        {
            get;
            set;
        }
        public bool noSched
        {
            get;
            set;
        }
        public string dbName
        {
            get { return strDbName; }
            // The registry side takes zenvoriaSystem.dbName rather than the assigned value, so
            // zenvoriaSystem must be set before this setter runs.
            set 
            { 
                strDbName = value;
                reg.dataBaseName = zenvoriaSystem.dbName;
            }
        }
        public string iFaceFolder
        {
            get;
            set;
        }
        public int pollInterval
        {
            get;
            set;
        }
        public string telephonyUnits
        {
            get;
            set;
        }

        public string chgCodeList
        {
            get;
            set;
        }

        public abstract void StartPolling();

        protected abstract bool processLocation();

        protected abstract bool processEmployees();

        protected abstract bool processPatients();

        protected abstract bool processSchedule();

        /// <summary>
        /// Creates the folders, opens the shared connection if needed, then passes Sch_Telephony
        /// and Sch_TeleVisits, each with a create statement, to ZENVORIADataBase.validateTable. Both
        /// tables are always attempted; each failure writes dataBase.errorMsg to exportLog.txt and
        /// makes the result false.
        /// </summary>
        protected bool validateTelelphoneyTables()
        {
            validateFolders();
            bool allComplete = true;
            ZENVORIADataBase dataBase = new ZENVORIADataBase();
            sqlDbConnection = zenvoriaSystem.sqlDbConnection;
            if (sqlDbConnection.State != ConnectionState.Open)
                sqlDbConnection.Open();
            dataBase.sqlDbConnection = sqlDbConnection;

            string sqlCreate = string.Format("use [{0}] create table Sch_Telephony (Chg_Detail_ID int PRIMARY KEY CLUSTERED, Modified_Date datetime)", zenvoriaSystem.dbName);
            if (!dataBase.validateTable(zenvoriaSystem.dbName, "sch_telephony", sqlCreate))
            {
                Utility.writeLog(iFaceFolder, "exportLog.txt", dataBase.errorMsg,true);
                allComplete = false;
            }

            sqlCreate = string.Format("use [{0}] create table Sch_TeleVisits (VisitID bigint PRIMARY KEY CLUSTERED, ChgDetailId int, PatientId int, EmployeeId int, StartTime datetime)", zenvoriaSystem.dbName);
            if (!dataBase.validateTable(zenvoriaSystem.dbName, "Sch_TeleVisits", sqlCreate))
            {
                Utility.writeLog(iFaceFolder, "exportLog.txt", dataBase.errorMsg, true);
                allComplete = false;
            }

            return allComplete;
        }

        private void validateFolders()
        {
            Utility.createDir(iFaceFolder);
            Utility.createDir(string.Format("{0}\\Archive", iFaceFolder));
        }

        /// <summary>
        /// Formats the stored registry time as yyyy-MM-dd HH:mm:ss with zero-padded fields.
        /// </summary>
        protected string getTimeStamp
        {
            get
            {
                DateTime dt = reg.getTimeStamp();
                return string.Format("{0}-{1:00}-{2:00} {3:00}:{4:00}:{5:00}",
                    dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second);
            }
        }

        protected DateTime getDay
        {
            get { return reg.getDay(); }
        }

        /// <summary>
        /// Subclasses may override this; the base only advances the registry timestamp.
        /// </summary>
        protected virtual void updateTimeStamp()
        {
            reg.updateTimeStamp();
        }
    }
}
