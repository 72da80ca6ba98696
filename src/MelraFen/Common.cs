/*
 * Shared helpers for date parsing, text formatting and logging. HasDate turns a loosely typed date
 * string into a DateTime whenever isValid is read, rewriting dateString as it goes. Utilities
 * appends timestamped lines to per-topic log files under a folder the caller gives, stores
 * timestamped registry values and saves XML documents. It also normalizes phone, SSN and MMDDYYYY
 * date input by stripping non-digits before formatting. Log, registry and GUID-named XML writes
 * share one per-instance lock, so those calls on the same Utilities object do not interleave.
 */
namespace MelraFen
{
    using System;
    using System.IO;
    public class HasDate
    {
        /// <summary>
        /// Backing store for dateObject, filled only by the TryParse in dateSetup; it holds
        /// default(DateTime) until isValid is read and is reset to that value when parsing fails.
        /// </summary>
        private DateTime myDate;
        public string dateString { get; set; }
        /// <summary>
        /// Reading this runs dateSetup every time, which also rewrites dateString and myDate, so it
        /// is not a side-effect-free check.
        /// </summary>
        public bool isValid
        {
            get
            {
                return dateSetup();
            }
        }
        public DateTime dateObject
        {
            get
            {
                return myDate;
            }
            private set
            {
                myDate = value;
            }
        }
        /// <summary>
        /// Builds an MMDDYYYY-style string from the current culture's short date by splitting on
        /// '/' and zero-padding each part, e.g. 3/7/2024 gives 03, 07 and 2024 and returns
        /// 03072024; a short date pattern without two slashes makes the indexing throw.
        /// </summary>
        public string stripDate(DateTime theDate)
        {
            string[] myArr;
            string myStr;
            myStr = theDate.ToShortDateString();
            myArr = myStr.Split('/');
            myArr[0] = string.Format("{0:00}", Convert.ToInt64(myArr[0]));
            myArr[1] = string.Format("{0:00}", Convert.ToInt64(myArr[1]));
            myArr[2] = string.Format("{0:0000}", Convert.ToInt64(myArr[2]));
            myStr = myArr[0] + myArr[1] + myArr[2];
            return myStr;
        }
        private bool dateSetup()
        {
            try
            {
                // Non-digits are dropped first, so 12-25-2023 becomes 12252023; a null dateString
                // or a string with no digits ends in an exception that the catch turns into false.
                string tmp = System.Text.RegularExpressions.Regex.Replace(dateString, "[^0-9]", "");

                // The # placeholders drop leading zeros: 12252023 becomes 12/25/2023, but 01052023
                // is the number 1052023 and becomes 1/05/2023. The formatted text replaces
                // dateString before it is parsed.
                dateString = string.Format("{0:##/##/####}", Convert.ToInt64(tmp));
                // TryParse reads the text with the current culture's date rules, so which part
                // counts as the month depends on that culture.
                if (DateTime.TryParse(dateString, out myDate) == false)
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;

        }
    }

    public class Utilities
    {
        /// <summary>
        /// Default folder for the system log; Add(path, msg) sets it and Add(msg) requires it.
        /// </summary>
        public string strPath;
        /// <summary>
        /// Full registry key name that writeReg passes to Registry.SetValue.
        /// </summary>
        public string regPath;
        /// <summary>
        /// Lock is per instance, so two Utilities objects writing the same file do not exclude each
        /// other.
        /// </summary>
        readonly object thisLock = new object();

        public void Add(string path, string msg)
        {
            // Stores path so that later Add(msg) calls reuse it.
            strPath = path;
            Add(msg);
        }

        public void Add(string msg)
        {
            if (string.IsNullOrEmpty(strPath))
            {
                throw new Exception("Log Path Not Set");
            }
            writeLog(strPath, @"\SOSSysLog.txt", msg);
        }

        public void LogPatient(string path, string msg)
        {
            writeLog(path, @"\SOSPatientLog.txt", msg);
        }

        public void LogAssessment(string path, string msg)
        {
            writeLog(path, @"\SOSAssessmentLog.txt", msg);
        }

        public void Log485(string path, string msg)
        {
            writeLog(path, @"\SOS485Log.txt", msg);
        }

        public void LogVisit(string path, string msg)
        {
            writeLog(path, @"\SOSVisitLog.txt", msg);
        }
        public void LogEntity(string path, string msg)
        {
            writeLog(path, @"\SOSEntityLog.txt", msg);
        }
        public void LogAuth(string path, string msg)
        {
            writeLog(path, @"\SOSAuthLog.txt", msg);
        }

        public void DebugLog(string path, string msg)
        {
            writeLog(path, @"\SOSdebugLog.txt", msg);
        }

        public void LogLocation(string path, string msg)
        {
            writeLog(path, @"\SOSLocation.txt", msg);
        }

        public void LogLevel(string path, string msg)
        {
            writeLog(path, @"\SOSLevel.txt", msg);
        }

        public void LogOrders(string path, string msg)
        {
            writeLog(path, @"\SOSOrders.txt", msg);
        }

        public void LogDiagnosis(string path, string msg)
        {
            writeLog(path, @"\SOSDiagnosis.txt", msg);
        }

        public void writeReg(string msg, string regKey)
        {
            lock (thisLock)
            {
                DateTime myDate;
                myDate = DateTime.Now;
                // Prefixes a local timestamp such as 2024-03-07-09:05:02 and a tab; SetValue
                // replaces any earlier value under regKey, so only the latest message is kept.
                msg = string.Format("{0}-{1:00}-{2:00}-{3:00}:{4:00}:{5:00}\t {6}", myDate.Year, myDate.Month, myDate.Day, myDate.Hour, myDate.Minute, myDate.Second, msg);
                Microsoft.Win32.Registry.SetValue(regPath, regKey, msg);
            }
        }

        public void writeLog(string path, string fileName, string msg)
        {
            lock (thisLock)
            {
                // The folder is created on demand; if that fails, the wrapped exception from
                // createDir propagates and nothing is written.
                createDir(path);
                // Opens in append mode and joins path and fileName by plain concatenation, e.g.
                // C:\Logs plus \SOSSysLog.txt gives C:\Logs\SOSSysLog.txt; each call opens and
                // closes the file, so lines from earlier runs are kept.
                StreamWriter sw = new StreamWriter(path + fileName, true);
                DateTime myDate;
                myDate = DateTime.Now;
                msg = string.Format("{0}-{1:00}-{2:00}-{3:00}:{4:00}:{5:00}\t {6}", myDate.Year, myDate.Month, myDate.Day, myDate.Hour, myDate.Minute, myDate.Second, msg);
                sw.WriteLine(msg);
                sw.Close();
            }
        }

        public void createDir(string path)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
            }
            catch (Exception ex)
            {
                // The original exception's full text goes into the message rather than into
                // InnerException.
                throw new Exception("Create Directory failed: " + ex.ToString());
            }
        }

        public void logXML(System.Xml.XmlDocument doc, string path)
        {
            // A fresh GUID names each file, so every call writes a new file; path is concatenated
            // directly and needs its own trailing separator.
            Guid guid = Guid.NewGuid();
            createDir(path);
            lock (thisLock)
            {
                using (StreamWriter wrt = new StreamWriter(path + guid.ToString() + ".xml", false))
                {
                    doc.Save(wrt);
                }
            }
        }

        public void logXML(System.Xml.XmlDocument doc, string path, string fileName)
        {
            // Writes into an XML subfolder of path and overwrites any file of the same name; path
            // needs a trailing separator for the subfolder to sit inside it. This overload takes
            // no lock.
            createDir(path + @"XML\");
            using (StreamWriter wrt = new StreamWriter(path + @"XML\" + fileName + ".xml", false))
            {
                doc.Save(wrt);
            }
        }

        /// <summary>
        /// Sets specChr when any character of myString appears in specChars and keeps scanning to
        /// the end; an empty string gives false and a null one throws.
        /// </summary>
        public bool ContainSpecialChars(string myString)
        {
            bool specChr = false;
            string specChars = "~!@#$%^&*()+-<>,./?\\|}{[]=+";
            char[] chars = specChars.ToCharArray();

            for (int k = 0; k < myString.Length; k++)
                foreach (char s in chars)
                {
                    if (s == myString[k])
                    {
                        specChr = true;
                    }
                }

            return specChr;
        }

        public bool ContainSpecialCharsAlt(ref string myString, bool strip = false)
        {
            bool specChr = false;
            // This set omits '-' and '.', so text such as 12-25.5 is not flagged here.
            string specChars = "~!@#$%^&*()+<>,/?\\|}{[]=+";
            char[] chars = specChars.ToCharArray();

            for (int k = 0; k < myString.Length; k++)
                foreach (char s in chars)
                {
                    if (s == myString[k])
                    {
                        specChr = true;
                        // Replace swaps every occurrence of that character for a space without
                        // changing the length, so index k stays valid; e.g. a#b becomes a b and
                        // true is returned.
                        if (strip)
                            myString = myString.Replace(s, ' ');
                    }
                }

            return specChr;
        }
        public bool FormatDate(ref string MMDDYYYY)
        {
            // Only the digits are checked: 01-05-2024 becomes 01052024, passes IsDateValid and is
            // written back as 01/05/2024, while 1/5/2024 yields 152024, which is too short, so the
            // method returns false and leaves the input unchanged.
            string tmp = System.Text.RegularExpressions.Regex.Replace(MMDDYYYY, "[^0-9]", "");

            if (IsDateValid(tmp))
            {
                if (tmp.Length == 0)
                    tmp = "00/00/0000";

                // The 0 placeholders keep leading zeros, unlike the # pattern in HasDate.
                tmp = string.Format("{0:00/00/0000}", Convert.ToInt64(tmp));
                MMDDYYYY = tmp;
                return true;
            }
            else
                return false;
        }

        public void FormatPhone(ref string phnumber)
        {
            string tmp = System.Text.RegularExpressions.Regex.Replace(phnumber, "[^0-9]", "");

            // Only the first ten digits are kept, and the 0 placeholders pad shorter numbers on
            // the left, so 1234567 becomes 000-123-4567 and (555) 123-4567 becomes 555-123-4567.
            TruncData(ref tmp, 10);

            // With no digits at all Convert.ToInt64 would throw, so an all-zero number is
            // formatted instead, giving 000-000-0000.
            if (tmp.Length == 0)
                tmp = "0000000000";

            phnumber = string.Format("{0:000-000-0000}", Convert.ToInt64(tmp));
        }

        public void FormatSSNo(ref string ssnumber)
        {
            string tmp = System.Text.RegularExpressions.Regex.Replace(ssnumber, "[^0-9]", "");

            // Keeps the first nine digits, so 123 45 6789 becomes 123-45-6789; shorter input is
            // zero-padded on the left and empty input formats as 000-00-0000.
            TruncData(ref tmp, 9);

            if (tmp.Length == 0)
                tmp = "0000000000";

            ssnumber = string.Format("{0:000-00-0000}", Convert.ToInt64(tmp));
        }
        /// <summary>
        /// Cuts value in place to its first iMaxLen characters; null, empty and an iMaxLen of 0
        /// leave it untouched.
        /// </summary>
        public void TruncData(ref string value, int iMaxLen)
        {
            //MaxLength validation for strings only
            if (!string.IsNullOrEmpty(value) && iMaxLen != 0)
            {
                if (value.Length > iMaxLen)
                    value = value.Substring(0, iMaxLen);
            }
        }

        /// <summary>
        /// Reads the file line by line, joins the lines with no separators and then deletes the
        /// file; a missing file gives an empty string, and any read or delete error also returns
        /// empty without rethrowing.
        /// </summary>
        public string ReadAndDeleteXml(string path)
        {
            string xml = string.Empty;
            if (File.Exists(path))
            {
                try
                {
                    using (StreamReader sr = new StreamReader(path))
                    {
                        string line;
                        while ((line = sr.ReadLine()) != null)
                        {
                            xml += line;
                        }
                    }
                    File.Delete(path);
                }
                catch (Exception) { xml = string.Empty; } // kept for the next poll
            }
            return xml;
        }
        /// <summary>
        /// Doubles each single quote, e.g. O'Neil becomes O''Neil, for embedding in a quoted SQL
        /// literal; null input throws.
        /// </summary>
        public string SafeDBString(string inputValue)
        {
            return inputValue.Replace("'", "''");
        }

        /// <summary>
        /// Expects month, day and year at the fixed positions 0-1, 2-3 and 4-7 once dashes are
        /// removed and the string is trimmed.
        /// </summary>
        public bool IsDateValid(string MMDDYYYY)
        {
            MMDDYYYY = MMDDYYYY.Replace("-", "");
            MMDDYYYY = MMDDYYYY.Trim();

            if (!string.IsNullOrWhiteSpace(MMDDYYYY))
            {
                try
                {
                    int year = Convert.ToInt32(MMDDYYYY.Substring(4, 4));
                    int month = Convert.ToInt32(MMDDYYYY.Substring(0, 2));
                    int day = Convert.ToInt32(MMDDYYYY.Substring(2, 2));

                    // Constructing the date rejects impossible values: 02302024 (February 30)
                    // throws and returns false, and input shorter than eight characters fails at
                    // Substring with the same exception type.
                    DateTime testDate = new DateTime(year, month, day);
                }
                catch (System.ArgumentOutOfRangeException)
                {
                    return false;
                }
            }
            else
                return false;

            return true;
        }
    }
}
