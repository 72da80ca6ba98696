using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Text;
using System.Collections.Specialized;
using System.Xml;

using System.Xml.Serialization;
using System.Data.SqlClient;
using System.Data;
using Common;
using System.Threading;

namespace MelraFen
{
    /// <summary>
    /// Partnership class for poll.
    /// </summary>
    class HHWebToHAS
    {
        private DateTime logTimeStamp;

        private ArrayList processedXML = new ArrayList();  // When processing, we need to return a message as to whether it worked or not.
        private string ClinicalFolder;
        private string baseUrl;     // These items refer to the Webservice
        private string username;
        private string password;
        private string token;
        private string cloudServer;
        private string sClinicalXML;
        private string loginResponse;

        private string[] recordTypes;
        private int pollInterval;       // What cycle HASWEB listener looks for data from cloud.
        private int reloginInterval;    // What cycle HAS attempts to relogin to cloud server.

        private Utilities errorlog = new Utilities();                              // Utilities object that handles all errors/logging
        private RegistryData regData = new RegistryData();
        public ZENVORIASystem zenvoriaSystem;

        public Connector threadClass;
        public int dbLogInterval;



        /// <summary>
        /// Construct a new object to enable patient linkup
        /// </summary>
        public HHWebToHAS(string regPath)
        {
        }


        public bool SetupDataBase()
        {
            try
            {
                zenvoriaSystem = threadClass.zenvoriaSystem;

                string serverMachine = "";
                if (string.IsNullOrEmpty(serverMachine))
                {
                    serverMachine = Environment.MachineName;
                }

                if (zenvoriaSystem.getSystemValue("sClinicalServer") != serverMachine)
                {
                    EventLogging.writeEventLog(String.Format("DeVero Server Name Check Failed Needed: {0}, Found: {1}, DB: {2}", serverMachine,  zenvoriaSystem.getSystemValue("sClinicalServer") ,zenvoriaSystem.sqlDbConnection.Database), 'E');
                    return false;
                }
                if (zenvoriaSystem.getSystemValue("sClinicalDatabase") != zenvoriaSystem.sqlDbConnection.Database)
                {
                    EventLogging.writeEventLog(String.Format("DeVero DB Check Failed Needed: {0}, Found: {1}", zenvoriaSystem.dbName, zenvoriaSystem.getSystemValue("sClinicalDatabase")), 'E');
                    return false;
                }
                
                recordTypes = CONFIG.RECORDTYPES;
                ClinicalFolder = zenvoriaSystem.getSystemValue("sClinicalFolder");
                baseUrl = zenvoriaSystem.getSystemValue("sClinicalBaseUrl");
                username = zenvoriaSystem.getSystemValue("sClinicalUserId");
                password = zenvoriaSystem.getSystemValue("sClinicalPW");
                pollInterval = Convert.ToInt32(zenvoriaSystem.getSystemValue("sClinicalRePoll"));
                pollInterval = pollInterval * MelraFen.SECOND;
                reloginInterval = Convert.ToInt32(zenvoriaSystem.getSystemValue("sClinicalReLogin"));
                cloudServer = zenvoriaSystem.getSystemValue("sCloudServer");
                sClinicalXML = zenvoriaSystem.getSystemValue("sClinicalXML");
                reloginInterval = reloginInterval * MelraFen.MINUTE;
            }

            catch (Exception e)
            {
                EventLogging.writeEventLog("DB: '" + zenvoriaSystem.dbName + "' SetupDataBase msg: '" + e.Message + "'", 'E');
                throw (new Exception("SetupDataBase: " + e.ToString()));
            }

            if (String.IsNullOrEmpty(username) || String.IsNullOrEmpty(password) || String.IsNullOrEmpty(zenvoriaSystem.siteName) || String.IsNullOrEmpty(baseUrl) ||
                CONFIG.RECORDTYPES.Length < 1)
            {
                EventLogging.writeEventLog("DB: '" + zenvoriaSystem.dbName + "' Invalid configuration. Ensure that all values are set. Terminating service", 'E');
                throw (new Exception("Invalid configuration. Ensure that all values are set. Terminating service"));
            }

            return true;
        }

        /// <summary>
        /// Creates a token from the webservice
        /// </summary>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="customerName"></param>
        /// <returns></returns>
        private bool login(string username, string password, string customerName)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;


            WebClient client = new WebClient();
            NameValueCollection post = new NameValueCollection();
            String url = baseUrl + "/login";
            post["username"] = username;
            post["password"] = password;
            post["customerName"] = zenvoriaSystem.siteName;
            String error;

            XmlDocument doc = new XmlDocument();
            

            try
            {
                byte[] response = client.UploadValues(url, "POST", post);
                string responseInString = Encoding.UTF8.GetString(response);
                loginResponse = responseInString;
                client.Dispose();
                doc.LoadXml(responseInString);
                if (doc.SelectSingleNode("hhsos/token") == null)
                { //login failed, so, get error and return false
                    error = doc.GetElementsByTagName("error").Item(0).InnerText; //retrieve error message
                    String loginFailure = "DB: '" + zenvoriaSystem.dbName + "' Login failed for userId: '" + username +
                    "' SiteName: '" + zenvoriaSystem.siteName + "' Error: '" + error + "' ";
                    EventLogging.writeEventLog(loginFailure + "root is null login  Auth Ticket: " + loginResponse + " " + zenvoriaSystem.siteName, 'E');
                    token = "";
                }
                else
                {
                    token = doc.GetElementsByTagName("token").Item(0).InnerText;
                }
              
            }
            catch (Exception e)
            {
                doc.RemoveAll();
                EventLogging.writeEventLog("Login failed for userId: '" + username +
                    "' SiteName: '" + zenvoriaSystem.siteName + "' Exception: '" + e.Message + "'" + " login " +loginResponse, 'E');
                token = "";
            }

            return token.Length > 0;
        }

        /// <summary>
        /// Polling mechanism. Reads records from HHWEB and optionally writes output from the local HAS node
        /// </summary>
        public void poll()
        {
            EventLogging.writeEventLog("DB: '" + zenvoriaSystem.dbName + "' ClinicalFolder: '" + ClinicalFolder + "' is starting to poll", 'I');

            while (threadClass.bShouldRun == true)
            {
                bool auth = login(username, password, zenvoriaSystem.siteName);
                EventLogging.writeEventLog(String.Format("DB: '{0}' User: '{1}' Authenticated: '{2}'", zenvoriaSystem.dbName, username, auth), 'I');

                while (auth == true)
                {
                    if (!getData())
                        auth = false;

                    if (!getLocalData())
                        auth = false;

                    if (threadClass.bShouldRun)
                        Thread.Sleep(pollInterval);
                    else
                    {
                        Utility.writeLog(Path.GetTempPath(), "MelraFen.log", "Before sleep found false: " + zenvoriaSystem.dbName, true);
                        break;
                    }
                }
                if (threadClass.bShouldRun)
                {
                    EventLogging.writeEventLog(String.Format("DB: '{0}' Login failed user: '{1}' Sleeping for '{2}'", zenvoriaSystem.dbName, username, reloginInterval / MelraFen.MINUTE), 'W');
                    using (ManualResetEvent mre = new ManualResetEvent(false))
                    {
                        mre.WaitOne(reloginInterval);
                    }
                }
            }
        }


        /// <summary>
        /// Poll to read records from the midtier using REST
        /// Calls methods to mark processed records and commit to local db
        /// </summary>
        /// <returns></returns>
        private bool getData()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            processedXML.Clear();

            try
            {
                String url = baseUrl + "/getData/";
                string responseInString = makeRequest(url, false, null);

                if (!loadData(responseInString))
                    return false;

                if (processedXML.Count > 0)
                    acknowledge(processedXML);
            }
            catch (Exception e)
            {
                EventLogging.writeEventLog("getData DB: '" + zenvoriaSystem.dbName + "' Msg: '" + e.ToString() + "'", 'E');
                return false;
            }

            if (DateTime.Now > logTimeStamp.AddMinutes(this.dbLogInterval))
            {
                logTimeStamp = DateTime.Now;
                regData.updateDBStatus(@"HKEY_LOCAL_MACHINE\SOFTWARE\EvvaVex\ZENVORIA\Preferences\DeVeroConnStatus\", zenvoriaSystem.dbName, logTimeStamp);
            }
            return true;
        }

        /// <summary>
        /// Reads XML files from the clinical folder and updates the local db
        /// </summary>
        /// <returns></returns>
        private bool getLocalData()
        {
            bool bResult = true;
            Utilities errorlog = new Utilities();
            DirectoryInfo Dir = new System.IO.DirectoryInfo(this.ClinicalFolder);
            foreach (var file in Dir.GetFiles("*.xml"))
            {
                processedXML.Clear();
                string Response = errorlog.ReadAndDeleteXml(file.FullName);
                if (!String.IsNullOrEmpty(Response))
                    loadData(Response);
            }
            return bResult;
        }

        /// <summary>
        /// Commit xml stream to local database.
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        private bool loadData(string response)
        {
            bool Authenticated = true;
            XmlDocument doc = new XmlDocument();
            try { doc.LoadXml(response); }
            catch (Exception e)
            {
                EventLogging.writeEventLog("loadData 1 DB: '" + zenvoriaSystem.dbName + "' XML load failed. XML: '" + response + "', Error: '" + e.Message +
                    "' " , 'E');
                int lastLoc = Math.Min(response.IndexOf("uuid") + 6, response.Length);
                int lastSpot = Math.Max(response.Substring(lastLoc, response.Length - lastLoc).IndexOf("'"), 0);
                int beg = Math.Min(response.IndexOf("<HHSOS>") + 7, response.Length);
                string temp = response.Substring(beg, response.Length - beg);
                beg = temp.IndexOf("<");
                int end = temp.IndexOf(">");  // Locates the root tag of the very first record
                string root = temp.Substring(beg + 1, Math.Max(end - beg - 1, 0));
                string uuid = response.Substring(lastLoc, lastSpot);
                // We don't have the recordtype available right now to update the has web with
                processedXML.Add(root + "|" + uuid + "|false|XXX|" + e.Message);
                return false;   // GetData returns no XML if there was an issue, handled in getData()
            }

            // We run two checks: one that checks to ensure we are using a valid token, and two passed in the xml from the www to see if it failed
            XmlNodeList nodes = doc.GetElementsByTagName("ERROR");
            string errorText;
            for (int i = 0; i < nodes.Count; i++)
            {
                errorText = Utility.StripHighAscii(nodes[i].InnerText.Trim()).Trim();
                if (errorText == "Invalid Token")       // If the xml sent back "Invalid Token" from the www/midtier, then update the var to reauthenticate
                    Authenticated = false;              // Updates var to signal that we must re login.
                EventLogging.writeEventLog("loadData 2 DB: '" + zenvoriaSystem.dbName + "' getData Msg: '" + errorText + "' ", 'E');
            }

            foreach (string recordType in CONFIG.RECORDTYPES)
            {
                foreach (XmlNode item in doc.GetElementsByTagName(recordType.ToUpper())) //get then for example <USERS></USERS>
                {
                    XmlNodeList exportables;

					if (item.Name == "NOTE")
                        exportables = item.SelectNodes(".");
                    else
                        exportables = item.ChildNodes;


                    if (exportables.Count > 0)
                    {
                        foreach (XmlNode record in exportables) //for each sub element in <USERS> </USERS>, ie <USER  </USER> <USER </USERS> </USER> etc
                        {
							if (Utility.IsValidXml(record.OuterXml))
                            {
                                string uuid = String.Empty;
                                try
                                {
                                    if (record.Attributes["uuid"] != null)
                                    {
                                        uuid = record.Attributes["uuid"].InnerText;
                                    }
                                }
                                catch (Exception e)
                                {
                                    EventLogging.writeEventLog("loadData 3 DB: '" + zenvoriaSystem.dbName + "' loadData Msg: '" + e.Message + "' ", 'E');
                                    continue;
                                }

                                //Get the resource for this operation. eg: user, Schedule, patients, etc
                                Exportable resource = CONFIG.getNewExportable(recordType);
                                try
                                {
                                    if (process(resource, record.OuterXml, recordType))
                                        processedXML.Add(recordType + "|" + uuid + "|true||");
                                    else
                                        processedXML.Add(recordType + "|" + uuid + "|false|" + resource.errorMessage);
                                    resource.errorMessage = string.Empty;
                                }

                                catch (Exception)
                                {
                                    // This has already been logged in process(), no further logging necessary; 
                                    processedXML.Add("Misc|" + uuid + "|false|99999|SOS ID Not Found");
                                }

                                if (threadClass.bShouldRun == false) //check in after each process 
                                {
                                    return false;
                                }
                            }
                        }
                    }
                }
            }
            return Authenticated;
        }

        /// <summary>
        /// Process the recordType with XML inbound. Ensure that we are on a valid connection, then parse, validate, then insert.
        /// </summary>
        /// <param name="exportObject"></param>
        /// <param name="xml"></param>
        /// <param name="RecordType"></param>
        /// <returns></returns>
        private bool process(Exportable exportObject, string xml, string RecordType)
        {
            try
            {
                if (zenvoriaSystem.sqlDbConnection.State != ConnectionState.Open)
                {
                    // The TryConnect is not handled by ErrorLog and therefore non-logged errors can make it through. Safety net here.
                    ZENVORIADataBase zenvoriaDB = new ZENVORIADataBase();
                    zenvoriaDB.SQLConnect(ref  zenvoriaSystem.sqlDbConnection, zenvoriaSystem.dbConnect, zenvoriaSystem.dbName);
                    EventLogging.writeEventLog(String.Format("process DB: '{0}' SQL connection was reestablished '{1}' record ", zenvoriaSystem.dbName, exportObject.GetType()), 'I');
                }
                exportObject.parseXml(xml, this.zenvoriaSystem);
                exportObject.validate();
                if (!exportObject.export())
                    return false;
            }
            catch (HasException)
            {
                threadClass.bShouldRun = false;
                return false;
            }
            catch (Exception e)
            {
                exportObject.errorMessage = "process 2 DB: '" + zenvoriaSystem.dbName + "' Process Method Exception: '" + RecordType + "' record failed Msg: '" + e.Message + "'. ";
                EventLogging.writeEventLog(exportObject.errorMessage, 'E');
                return false;   // "Process Method Exception"
            }

            return true;
        }

        /// <summary>
        /// Sends acknowledgment string including any issues back to the HAS Web API.
        /// </summary>
        /// <param name="processedXML"></param>
        /// <returns></returns>
        private bool acknowledge(ArrayList processedXML)
        {
            try
            { 
                int processed = 0;
                string errorText = String.Empty;
            
                XmlDocument doc = new XmlDocument();
                XmlElement xmlHHSOS = doc.CreateElement("HHSOS");   // Root element
                XmlElement[] rootChild = new XmlElement[CONFIG.RECORDTYPES.Length];   // Second level elements refering to tables
                foreach (string recordType in CONFIG.RECORDTYPES)  // Add a child for each record type to the root (second level)
                {
                    rootChild[processed] = doc.CreateElement(recordType.ToUpper());
                    xmlHHSOS.AppendChild(rootChild[processed++]);
                }
                // Now we parse the results of the export, sent to the method as an ArrayList
                // doc.Appendchild is used to add nodes within nodes using the same xmlDocument
                foreach (string processRecord in processedXML)
                {
                    switch (processRecord.Split('|')[0]) // First element is item type, ie next layer element
                    {
                        case "patients":
                            addElement("PATIENT", doc, processRecord, ref rootChild[0]);
                            break;
                        case "users":
                            addElement("USER", doc, processRecord, ref rootChild[1]);
                            break;
                        case "physicians":
                            addElement("PHYSICIAN", doc, processRecord, ref rootChild[2]);
                            break;
                        case "referrers":
                            addElement("REFERRER", doc, processRecord, ref rootChild[3]);
                            break;
                        case "insurances":
                            addElement("INSURANCE", doc, processRecord, ref rootChild[4]);
                            break;
                        case "diagnoses":
                            addElement("DIAGNOSES", doc, processRecord, ref rootChild[5]);
                            break;
                        case "assessments":
                            addElement("ASSESSMENT", doc, processRecord, ref rootChild[6]);
                            break;
                        case "authorizations":
                            addElement("AUTHORIZATIONS", doc, processRecord, ref rootChild[7]);
                            break;
                        case "notes":
                            addElement("NOTES", doc, processRecord, ref rootChild[8]);
                            break;
                        case "Facilities":
                            addElement("FACILITIES", doc, processRecord, ref rootChild[9]);
                            break;
                        case "locationofcare":
                            addElement("LOCATIONOFCARE", doc, processRecord, ref rootChild[10]);
                            break;
                        case "levelofcare":
                            addElement("LEVELOFCARE", doc, processRecord, ref rootChild[11]);
                            break;
                        case "orders":
                            addElement("ORDERS", doc, processRecord, ref rootChild[12]);
                            break;
                   }
                }
                doc.AppendChild(xmlHHSOS);
                NameValueCollection nvc = new NameValueCollection();
                nvc.Add("acknowledgementInfo", doc.OuterXml);

                doc.LoadXml(makeRequest(this.baseUrl + "/acknowledge/", true, nvc));
                XmlNodeList errors = doc.GetElementsByTagName("ERROR");
                if (errors.Count > 0)
                    errorText = Utility.StripHighAscii(errors[0].InnerText.Trim()).Trim();

                while (!string.IsNullOrEmpty(errorText))
                {
                    token = "";
                    EventLogging.writeEventLog("DB: '" + zenvoriaSystem.dbName + "' Acknowledgement failed: '" + errorText + "' ", 'E');
                    EventLogging.writeEventLog(String.Format("DB: '{0}' Login failed.Sleeping for: '{1}' minutes ", zenvoriaSystem.dbName, reloginInterval / MelraFen.MINUTE), 'E');
                    if (login(this.username, this.password, this.zenvoriaSystem.siteName))
                        EventLogging.writeEventLog(String.Format("DB: '{0}' User: '{1}' Authenticated: '{2}'", zenvoriaSystem.dbName, username, true), 'E');

                    doc.LoadXml(makeRequest(this.baseUrl + "/acknowledge/", true, nvc));
                    errors = xmlHHSOS.GetElementsByTagName("ERROR");
                    if (errors.Count > 0)
                    { errorText = Utility.StripHighAscii(errors[0].InnerText.Trim()).Trim(); }
                    else
                        errorText = String.Empty;
                }
            }
            catch (Exception e)
            {
                EventLogging.writeEventLog("Login failed for userId: '" + username +
                    "' SiteName: '" + zenvoriaSystem.siteName + "' Exception: '" + e.Message + "'" + " login " + zenvoriaSystem.siteName, 'E');
            }

            return true;
        }
        
        //Writes an element for acknowledging back, called during the acknowledge method
        private void addElement(string tagName, XmlDocument doc, string processRecord, ref XmlElement records)
        {
            string[] fields = processRecord.Split('|');
            XmlElement tag = doc.CreateElement(tagName);
            tag.SetAttribute("uuid", fields[1]);
            tag.SetAttribute("success", fields[2]);
            if (fields[2] == "false")
            {
                tag.SetAttribute("message", fields[3]);
            }
            records.AppendChild(tag);
        }

        /// <summary>
        /// Handle all requests here; since they always include basic headers always do it here. Also helps for code reuse. 
        /// </summary>
        /// <param name="url"></param>
        /// <param name="doPost"></param>
        /// <param name="postData"></param>
        /// <returns></returns>
        private string makeRequest(String url, bool doPost, NameValueCollection postData)
        {
            WebClient client = new WebClient();
            string responseInString = null;
            client.Headers.Add("Cookie", "JSESSIONID=" + token);

            if (doPost == true)
            {
                if (postData == null)
                    postData = new NameValueCollection();

                byte[] response = null;

                response = client.UploadValues(url, postData);
                responseInString = System.Text.Encoding.ASCII.GetString(response);
            }
            else
            {
                responseInString = client.DownloadString(url + "?hhsosSessionKey=" + token); // Can't log this as it has the token
            }
            client.Dispose();
            return responseInString;
        }
    }
}
