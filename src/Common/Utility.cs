/*
 * Static helpers shared by the export code: timestamped log files, reading, moving and saving XML
 * files, date-string cleaning and parsing, mapping discipline flags to care types, string padding
 * and cleanup, and inserting each export's XML into Sys_ExportLog. Nearly every method takes one
 * shared static lock, so the static StreamWriter, the static xmlFileName and the log files are
 * used by one thread at a time. Monitor locks are re-entrant, so locked methods can call each
 * other without blocking. convertDate runs FormatDate, which asks IsDateValid, and then
 * TryDateParse. updateExportLog's string overload parses the XML and passes it to the XmlDocument
 * overload, which uses StripHighAscii and CleanupDataAccess.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;

namespace Common
{
    public class Utility
    {
        /// <summary>
        /// Single lock object taken by almost every method here, so at most one thread at a time
        /// runs any of them; because the lock is re-entrant, a locked method may call createDir,
        /// writeLog or FormatDate without blocking itself.
        /// </summary>
        private static readonly object _filelockStatic = new object();
        /// <summary>
        /// Static writer reused by both writeLog overloads; each call opens, writes and closes it
        /// inside the lock, so it is not left open between calls.
        /// </summary>
        private static StreamWriter sw;

        /// <summary>
        /// Set by ReadXmlFromFile to the name of the last file it read, without folder or
        /// extension; all callers share it, so read it right after that call.
        /// </summary>
        public static string xmlFileName;
        private Dictionary<int, DateTime> dxIdList = new Dictionary<int, DateTime>();

        /// <summary>
        /// Creates the folder when it is missing; CreateDirectory also builds any missing parent
        /// folders. Any failure is rethrown as a plain Exception whose message holds the full text
        /// of the original error.
        /// </summary>
        public static void createDir(string path)
        {
            lock (_filelockStatic)
            {
                try
                {
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }
                }
                catch (Exception ee)
                {
                    throw new Exception("Create Directory failed: " + ee.ToString());
                }
            }
        }

        /// <summary>
        /// Moves filePath into a "Debug XML" subfolder of folderPath under fileName. folderPath is
        /// joined by plain string formatting, so it needs its trailing backslash: a folderPath of
        /// C:\Export\ gives C:\Export\Debug XML\fileName.
        /// </summary>
        public static void moveToDebugFolder(string filePath, string folderPath, string fileName)
        {
            lock (_filelockStatic)
            {
                string destination = String.Format(@"{0}Debug XML\{1}", folderPath, fileName);
                // Do we have to check for file exist
                if (File.Exists(destination))
                {
                    // If yes, delete the destination file to make way for new one
                    File.Delete(destination);
                }
                // File.Move on .NET Framework fails when the destination exists, so the old copy
                // is deleted first. A failure of the first move is taken to mean the folder is
                // missing: the folder is created and the move is tried once more, and a second
                // failure goes to the caller.
                try
                {
                    File.Move(filePath, destination);
                }
                catch (Exception)
                {
                    // Move failed, need to create the directory first
                    try
                    {
                        createDir(String.Format(@"{0}Debug XML", folderPath));
                        File.Move(filePath, destination);
                    }
                    catch (Exception ex2)
                    {
                        throw ex2;
                    }
                }
            }
        }

        /// <summary>
        /// Appends one timestamped line to the file at path + fileName, or overwrites the file when
        /// bAppendData is false; path is joined without a separator, so it needs its trailing
        /// backslash.
        /// </summary>
        public static void writeLog(string path, string fileName, string msg, bool bAppendData = true)
        {
            lock (_filelockStatic)
            {
                try
                {
                    sw = new StreamWriter(path + fileName, bAppendData);
                }
                catch (DirectoryNotFoundException)
                {
                    // Only a missing folder is handled: the folder is created and the writer is
                    // opened once more. Other open errors, such as a file locked by another
                    // process, reach the caller.
                    createDir(path);
                    sw = new StreamWriter(path + fileName, bAppendData);
                }

                // The time comes from DateTimeEx.Truncate with the ticks of one second. The line
                // starts with the pattern YYYY-MM-DD-HH:MM:SS, with a dash between date and time,
                // followed by a tab and a space before the message.
                DateTime cur_time = DateTimeEx.Truncate(DateTime.Now, TimeSpan.TicksPerSecond);
                msg = string.Format("{0}-{1:00}-{2:00}-{3:00}:{4:00}:{5:00}\t {6}",
                    cur_time.Year, cur_time.Month, cur_time.Day, cur_time.Hour, cur_time.Minute,
                    cur_time.Second, msg);
                sw.WriteLine(msg);
                sw.Flush();
                sw.Close();
            }
        }

        /// <summary>
        /// Works like the other overload but takes one full file path and creates its folder from
        /// Path.GetDirectoryName when it is missing. The default stamp puts a space instead of a
        /// dash between date and time.
        /// </summary>
        public static void writeLog(string path, string msg, bool bAppendData = true, bool showMilliSeconds = false)
        {
            lock (_filelockStatic)
            {
                try
                {
                    sw = new StreamWriter(path, bAppendData);
                }
                catch (DirectoryNotFoundException)
                {
                    createDir(Path.GetDirectoryName(path));
                    sw = new StreamWriter(path, bAppendData);
                }

                DateTime cur_time = DateTimeEx.Truncate(DateTime.Now, TimeSpan.TicksPerSecond);

                // With showMilliSeconds the stamp is built from a fresh DateTime.Now, not from
                // cur_time, using slashes and three fractional digits; the yyy specifier prints at
                // least three year digits, so a four-digit year shows in full.
                if (showMilliSeconds)
                {
                    msg = string.Format("{0:yyy/MM/dd HH:mm:ss.fff}\t {1}", DateTime.Now, msg);
                }
                else
                {
                    msg = string.Format("{0}-{1:00}-{2:00} {3:00}:{4:00}:{5:00}\t {6}",
                        cur_time.Year, cur_time.Month, cur_time.Day, cur_time.Hour, cur_time.Minute,
                        cur_time.Second, msg);
                }

                sw.WriteLine(msg);
                sw.Flush();
                sw.Close();
            }
        }

        /// <summary>
        /// Returns the files in dirName matching a search pattern such as *.xml, without looking
        /// into subfolders; a missing dirName makes GetFiles throw DirectoryNotFoundException.
        /// </summary>
        public static FileInfo[] listDirFiles(string dirName, string fileType)
        {
            lock (_filelockStatic)
            {
                DirectoryInfo directory = new DirectoryInfo(dirName);
                return directory.GetFiles(fileType);
            }
        }
        /// <summary>
        /// Reads the whole file into xmlData and then deletes it. Lines are joined with no line
        /// breaks, so XML markup stays intact, but text that spans lines has its words run together
        /// at the line ends. A file that fails to read is kept and gives an empty xmlData.
        /// </summary>
        public static void ReadAndDeleteXml(string path, out string xmlData)
        {
            lock (_filelockStatic)
            {
                xmlData = string.Empty;
                if (File.Exists(path))
                {
                    try
                    {
                        using (StreamReader sr = new StreamReader(path))
                        {
                            string aLine;
                            while ((aLine = sr.ReadLine()) != null)
                            {
                                xmlData += aLine;
                            }
                        }
                        // The file is deleted once it was read whole, so a file is read by this
                        // method at most once.
                        File.Delete(path);
                    }
                    catch(Exception ex)
                    {
                        // A read error is logged, not thrown; the file stays for a later call and
                        // nothing of it is handed on.
                        xmlData = string.Empty;
                        writeLog(Path.GetDirectoryName(path) + Path.DirectorySeparatorChar, "ExportLog.txt", "ReadXmlFromFile: " + ex.Message, true);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the file into one string, joining lines without breaks, and loads it into doc,
        /// which must already be a created XmlDocument. The result is true whenever no exception
        /// escapes, including when the file does not exist; in that case doc is left as it was.
        /// </summary>
        public static bool ReadXmlFromFile(string path, ref XmlDocument doc)
        {
            bool retStatus = false;
            string xmlData = string.Empty;

            lock (_filelockStatic)
            {
                if (File.Exists(path))
                {
                    // Need this to remember the XML Here Patient Code
                    xmlFileName = Path.GetFileNameWithoutExtension(path);

                    try
                    {
                        using (StreamReader sr = new StreamReader(path))
                        {
                            string aLine;
                            while ((aLine = sr.ReadLine()) != null)
                            {
                                xmlData += aLine;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A read error is only logged; LoadXml then runs on the partial or empty
                        // text, and empty or malformed text makes it throw XmlException to the
                        // caller.
                        writeLog(Path.GetDirectoryName(path) + Path.DirectorySeparatorChar, "ExportLog.txt", "ReadXmlFromFile: " + ex.Message, true);
                    }
                    doc.LoadXml(xmlData);
                }
                retStatus = true;
            }

            return retStatus;
        }

        /// <summary>
        /// Maps a flag string to care-type codes: each 'Y' at positions 0 to 11 adds the code for
        /// that position, in position order. Other characters are skipped, and a 'Y' past position
        /// 11 adds nothing.
        /// </summary>
        public static List<string> getCareType(string disciplineMap)
        {
            var careType = new List<string>(); //YYYYYYYYYYYY
            lock (_filelockStatic)
            {
                // An empty string counts as twelve Y flags, so all twelve codes are returned.
                if (disciplineMap == "")
                {
                    disciplineMap = "YYYYYYYYYYYY";

                }

                // The loop jumps straight to the next 'Y' by assigning IndexOf's result to i, and
                // the loop's i++ then moves past it. For "YNNY": IndexOf from 0 gives 0 (RN), i
                // becomes 1, IndexOf from 1 gives 3 (OT), i becomes 4 and the loop ends, giving
                // RN, OT.
                for (int i = 0; i < disciplineMap.Length; i++)
                {
                    i = disciplineMap.IndexOf('Y', i);
                    if (i == -1)
                        break;

                    switch (i)
                    {
                        case 0:
                            {
                                careType.Add("RN"); break;
                            }
                        case 1:
                            {
                                careType.Add("PT"); break;
                            }
                        case 2:
                            {
                                careType.Add("SP"); break;
                            }
                        case 3:
                            {
                                careType.Add("OT"); break;
                            }
                        case 4:
                            {
                                careType.Add("MSS"); break;
                            }
                        case 5:
                            {
                                careType.Add("HHA"); break;
                            }
                        case 6:
                            {
                                careType.Add("RT"); break;
                            }
                        case 7:
                            {
                                careType.Add("NTR"); break;
                            }
                        case 8:
                            {
                                careType.Add("PCA"); break;
                            }
                        case 9:
                            {
                                careType.Add("LPN"); break;
                            }
                        case 10:
                            {
                                careType.Add("CC"); break;
                            }
                        case 11:
                            {
                                careType.Add("HKP"); break;
                            }
                    }
                }
            }
            return careType;
        }

        // Common cleanup function to close the db access resources
        // Between each RUN, always cleanup the resources
        // before INIT again to avoid the max connection error
        public static void CleanupDataAccess(IDataReader dataReader, IDbCommand dbCommand)
        {
            // The reader is disposed before the command that produced it. Null arguments are
            // skipped, so this can run from a finally block after a setup that only got part of
            // the way.
            if (dataReader != null)
                dataReader.Dispose();
            if (dbCommand != null)
                dbCommand.Dispose();
        }

        // Common cleanup function to close the db access resources
        // Between each RUN, always cleanup the resources
        // before INIT again to avoid the max connection error
        public static void CleanupDataAccess(IDbCommand dbCommand)
        {
            if (dbCommand != null)
                dbCommand.Dispose();
        }

        /// <summary>
        /// Counts whole days from 1900-01-01 to the date part of theDate and adds 2, so 1900-01-01
        /// gives 2 and the next day gives 3; the time of day is ignored.
        /// </summary>
        public static int DateTimeToInt(DateTime theDate)
        {
            return (int)((theDate.Date - new DateTime(1900, 1, 1)).TotalDays) + 2;
        }

        /// <summary>
        /// Turns a date string in year-first or month-first order into a DateTime. It returns the
        /// default DateTime, equal to DateTime.MinValue, when the string is null, empty or does not
        /// parse.
        /// </summary>
        public static DateTime convertDateString(string dateString)
        {
            DateTime tempDate = new DateTime();
            string tempString = string.Empty;
            lock (_filelockStatic)
            {
                // check to see if date string is empty
                if (!string.IsNullOrEmpty(dateString))
                {
                    // remove any non numeral from the date string
                    var cleaningDate = Regex.Replace(dateString, "[^0-9]", "");

                    // check whether the year is in the beginning
                    if (Convert.ToInt64(dateString.Substring(0, 2)) > 12)
                    {
                        // The first two characters of the raw, uncleaned string decide the order.
                        // Above 12 they cannot be a month, so the digits are read as YYYYMMDD;
                        // otherwise they are read as MMDDYYYY. In YYYY-MM-DD input they are the
                        // century digits, such as 20, so the year-first branch runs. Those two
                        // characters must be digits for Convert.ToInt64, and the cleaned string
                        // needs eight digits for the Substring calls.
                        tempString = string.Format("{0}/{1}/{2}",
                            cleaningDate.Substring(0, 4),
                            cleaningDate.Substring(4, 2),
                            cleaningDate.Substring(6, 2));
                    }
                    else
                    {
                        // format the date string to be MM/DD/CCYY
                        tempString = string.Format("{0}/{1}/{2}",
                            cleaningDate.Substring(0, 2),
                            cleaningDate.Substring(2, 2),
                            cleaningDate.Substring(4, 4));
                    }
                    // TryParse reads the slash-separated text with the current culture's rules; on
                    // failure tempDate is set to the default DateTime, which is then returned.
                    DateTime.TryParse(tempString, out tempDate);
                }
                return tempDate;
            }
        }
        /// <summary>
        /// Expects month, day and year digits in that order. After non-digits are stripped, at
        /// least eight digits must remain for the Substring calls, and digits past the eighth are
        /// ignored. Returns true with the parsed date, or false with the default DateTime.
        /// </summary>
        public static bool convertDeVeroDate(string MMDDYYYY, out DateTime tempDate)
        {
            bool retValue = false;
            tempDate = new DateTime();
            lock (_filelockStatic)
            {
                if (!string.IsNullOrEmpty(MMDDYYYY))
                {
                    // remove any non numeral from the date string
                    var cleaningDate = Regex.Replace(MMDDYYYY, "[^0-9]", "");

                    string midString = string.Format("{0}/{1}/{2}",
                        cleaningDate.Substring(0, 2),
                        cleaningDate.Substring(2, 2),
                        cleaningDate.Substring(4, 4));

                    if (DateTime.TryParse(midString, out tempDate))
                    {
                        retValue = true;
                    }
                }
            }
            return retValue;
        }

        /// <summary>
        /// The integer values 0 and 1 of these members are what the int format parameters below are
        /// compared against.
        /// </summary>
        public enum dateFormat
        {
            MMDDYYYY,
            YYYYMMDD
        }

        /// <summary>
        /// Strips non-digits from dateString. When the digits form a valid date in the given order,
        /// it rewrites dateString as slash-separated digits and returns true; otherwise it leaves
        /// dateString untouched and returns false.
        /// </summary>
        public static bool FormatDate(ref string dateString, int format = (int)dateFormat.MMDDYYYY)
        {
            lock (_filelockStatic)
            {
                string cleaningDate = Regex.Replace(dateString, "[^0-9]", "");

                // The format is passed on explicitly because IsDateValid defaults to YYYYMMDD
                // while this method defaults to MMDDYYYY.
                if (IsDateValid(cleaningDate, format))
                {
                    if (format == (int)dateFormat.MMDDYYYY)
                    {
                        if (cleaningDate.Length == 0)
                            cleaningDate = "00/00/0000";
                        // Convert.ToInt64 drops leading zeros, and the custom pattern 00/00/0000
                        // pads back to eight digits before placing the slashes. Eight digits that
                        // start with 0 therefore lose that zero as a number and get it back here,
                        // giving MM/DD/YYYY with two-digit parts.
                        cleaningDate = string.Format("{0:00/00/0000}", Convert.ToInt64(cleaningDate));
                    }
                    else
                    {
                        if (cleaningDate.Length == 0)
                            cleaningDate = "0000/00/00";
                        // The year-first branch pads the same way, with the slashes after the
                        // fourth and sixth digits.
                        cleaningDate = string.Format("{0:0000/00/00}", Convert.ToInt64(cleaningDate));
                    }
                    dateString = cleaningDate;
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Splits dateIn, which must already be digits only, into a slash-separated string in the
        /// given order and reports whether DateTime.TryParse accepts it. Fewer than eight
        /// characters are not a date.
        /// </summary>
        public static bool IsDateValid(string dateIn, int format = (int)dateFormat.YYYYMMDD)
        {
            bool retValue = true;
            lock (_filelockStatic)
            {
                if (dateIn.Length < 8)
                {
                    return false;
                }
                string midString;
                if (format == (int)dateFormat.MMDDYYYY)
                {
                    midString = string.Format("{0}/{1}/{2}",
                    dateIn.Substring(0, 2),
                    dateIn.Substring(2, 2),
                    dateIn.Substring(4, 4));
                }
                else
                {
                    midString = string.Format("{0}/{1}/{2}",
                        dateIn.Substring(0, 4),
                        dateIn.Substring(4, 2),
                        dateIn.Substring(6, 2));
                }
                DateTime tempDate;

                if (!DateTime.TryParse(midString, out tempDate))
                {
                    retValue = false;
                }
            }
            return retValue;
        }
        /// <summary>
        /// Parses dateString with the current culture and returns DateTime.MinValue, the value of
        /// new DateTime(), when it does not parse. Callers test for that value instead of catching
        /// an exception.
        /// </summary>
        public static DateTime TryDateParse(string dateString)
        {
            DateTime validDate;
            lock (_filelockStatic)
            {
                if (!DateTime.TryParse(dateString, out validDate))
                {
                    return new DateTime();
                }
            }
            return validDate;
        }
        /// <summary>
        /// Normalises dateString with FormatDate and then parses the result. FormatDate's return
        /// value is ignored, so when the digits are not a valid date the unchanged text goes to
        /// TryDateParse, which may still parse it or give DateTime.MinValue.
        /// </summary>
        public static DateTime convertDate(string dateString,
            int format = (int)dateFormat.MMDDYYYY)
        {
            lock (_filelockStatic)
            {
                FormatDate(ref dateString, format);
                return TryDateParse(dateString);
            }
        }
        // Check whether the string contains any lower case alphabets
        public static bool IsLowerCase(string str)
        {
            bool retValue = false;
            lock (_filelockStatic)
            {
                // Null or empty input counts as having no lowercase letters. The loop stops at the
                // first letter Char.IsLower accepts, so "ABc" returns true at index 2.
                if (string.IsNullOrEmpty(str))
                {
                    return retValue;
                }

                for (int i = 0; i < str.Length; ++i)
                {
                    if (Char.IsLower(str[i]))
                    {
                        retValue = true;
                        break;
                    }
                }
            }
            return retValue;
        }

        /// <summary>
        /// Keeps only printable ASCII, from space (0x20) to tilde (0x7E). Tabs, line breaks, other
        /// control characters and everything above 0x7E, accented letters included, are removed, so
        /// "a\tb" becomes "ab".
        /// </summary>
        public static string StripHighAscii(string str)
        {
            StringBuilder sb;
            string tmpStr;
            lock (_filelockStatic)
            {
                sb = new StringBuilder();
                tmpStr = str;
                for (int i = 0; i < tmpStr.Length; i++)
                {
                    char tmpC = tmpStr[i];
                    if ((tmpC >= 0x20) && (tmpC <= 0x7e))
                    {
                        sb.Append(tmpC);
                    }
                }
                tmpStr = sb.ToString();
            }
            return tmpStr;
        }

        /// <summary>
        /// Returns str with each of its code page 1252 bytes XORed with the complement of a byte
        /// from the fixed key. Running the result through again gives the original text back,
        /// because XOR with the same value undoes itself, as long as code page 1252 maps each
        /// result byte back to the same character.
        /// </summary>
        public static string EncodeDecode(string str)
        {
            lock (_filelockStatic)
            {
                Encoding isoEncoding = Encoding.GetEncoding(1252);
                byte[] _key = isoEncoding.GetBytes("ENCODE_DECODE_KEY_PLACEHOLDER");
                byte[] chrData = isoEncoding.GetBytes(str);
                byte[] rslt = new byte[chrData.Length];
                for (int i = 0; i < chrData.Length; ++i)
                {
                    // Byte i uses key byte (i + 1) modulo the key length, so the first byte pairs
                    // with the key's second byte and the key repeats for longer input; ~ yields an
                    // int, and the cast keeps its low eight bits.
                    rslt[i] = (byte)(chrData[i] ^ (~_key[(i + 1) % _key.Length]));
                }

                return isoEncoding.GetString(rslt);
            }
        }

        /// <summary>
        /// Adds or replaces the inStartDate-to-inEndDate range in datesList, which the caller owns
        /// and which stays changed whether or not the result is valid. It then checks that the
        /// ranges, taken in start order, do not overlap.
        /// </summary>
        public static bool ValidateStartEndDates(
            SortedDictionary<DateTime, DateTime> datesList,
            DateTime inStartDate,
            DateTime inEndDate,
            out bool rowAdded,
            out DateTime lastEndDate)
        {
            bool datesValid = true;
            bool firstRow = true;
            DateTime prevStart = new DateTime();
            DateTime prevEnd = new DateTime();

            lock (_filelockStatic)
            {
                // lastEndDate is read before the insert: it is the end of the range with the
                // latest start, or the default DateTime when the list is empty.
                if (datesList.Values.Count != 0)
                {
                    lastEndDate = datesList.Values.Last();
                }
                else
                {
                    lastEndDate = new DateTime();
                }

                // rowAdded is false when a range with this start already exists, because the
                // assignment below then only replaces its end date.
                if (!datesList.ContainsKey(inStartDate))
                {
                    rowAdded = true;
                }
                else
                {
                    rowAdded = false;
                }

                // sorted list will just replace the old value with a new one if the start date already exists
                datesList[inStartDate] = inEndDate;

                foreach (KeyValuePair<DateTime, DateTime> dates_kvp in datesList)
                {
                    if (firstRow)
                    {
                        firstRow = false;
                        prevStart = dates_kvp.Key;
                        prevEnd = dates_kvp.Value;
                        continue;
                    }

                    // Because keys are sorted, each range must start after the previous one ended,
                    // end on or after its own start, and end after the previous end. With day
                    // numbers, ranges 1-5 and 6-9 pass every test; 1-5 and 5-9 fail because 5 is
                    // not after 5. The first range's own start and end are not compared.
                    if (dates_kvp.Key > prevStart &&                    // curr start date > prev start date
                    dates_kvp.Key <= dates_kvp.Value &&                 // curr start date <= curr end date
                    dates_kvp.Value > prevEnd &&                        // curr end date > prev end date
                    dates_kvp.Key > prevEnd)                            // curr start date > prev end date
                    {
                        prevStart = dates_kvp.Key;
                        prevEnd = dates_kvp.Value;
                    }
                    else
                    {
                        datesValid = false;
                        break;
                    }
                }
            }
            return datesValid;
        }

        public static string SafeDBString(string inputValue)
        {
            lock (_filelockStatic)
            {
                // Doubles each single quote so the value can sit inside a quoted SQL literal,
                // turning it's into it''s.
                return inputValue.Replace("'", "''");
            }
        }

        /// <summary>
        /// Returns true when any character of myString is in the listed punctuation set.
        /// Underscores, spaces and quotes are not in the set, so "a_b" gives false and "a-b" gives
        /// true; the inner loop does not stop early, so every character is checked.
        /// </summary>
        public static bool ContainSpecialChars(string myString)
        {
            bool retValue = false;
            lock (_filelockStatic)
            {
                char[] Special_Char = "~!@#$%^&*()+-<>,./?\\|}{[]=+".ToCharArray();
                for (int i = 0; i < myString.Length; i++)
                {
                    foreach (char c in Special_Char)
                    {
                        if (c == myString[i])
                        {
                            retValue = true;
                        }
                    }
                }
            }
            return retValue;
        }

        /// <summary>
        /// Cuts stringArg to stringLength characters, or pads it to exactly that length with
        /// padChar: on the left for 'L' and on the right for any other direction. For example,
        /// ("7", 3, '0', 'L') gives "007" and ("ABCDEF", 3, ' ') gives "ABC".
        /// </summary>
        public static string padLength(string stringArg, int stringLength, char padChar, char padDirection = 'R')
        {
            lock (_filelockStatic)
            {
                // A "-1" that does not fit, when stringLength is 0 or 1, becomes empty and so
                // yields only padding instead of a cut-off "-"; ("-1", 1, '0') gives "0".
                if (stringArg.Length > stringLength && stringArg == "-1")
                {
                    stringArg = "";
                }
                // In case the hieght is more than 5 bytes, then we need to truncate the empty space
                if (stringArg.Length > stringLength)
                {
                    stringArg = stringArg.Substring(0, stringLength);
                }
                if (padDirection == 'L')
                {
                    return stringArg.PadLeft(stringLength, padChar);
                }
                else
                {
                    return stringArg.PadRight(stringLength, padChar);
                }
            }
        }

        /// <summary>
        /// Returns the current Windows account name without its domain part: for DOMAIN\name only
        /// name is returned. A name with no backslash is returned whole, since LastIndexOf gives -1
        /// and the substring starts at 0.
        /// </summary>
        public static string getWindowsUserId()
        {
            lock (_filelockStatic)
            {
                string userId = WindowsIdentity.GetCurrent().Name;
                return userId.Substring(userId.LastIndexOf('\\') + 1);
            }
        }
        /// <summary>
        /// Saves doc to a new file named by a fresh GUID in path, creating the folder first, so
        /// each call writes a separate file and never overwrites one. path is joined without a
        /// separator, so it needs its trailing backslash. The inner lock is taken again on the same
        /// object and adds no further exclusion.
        /// </summary>
        public static void logXML(XmlDocument doc, string path)
        {
            lock (_filelockStatic)
            {
                createDir(path);
                lock (_filelockStatic)
                {
                    StreamWriter writer = new StreamWriter(path + Guid.NewGuid().ToString() + ".xml", false);
                    doc.Save(writer);
                    writer.Close();
                }
            }
        }

        // Need to truncate the string else
        // Transmittal 84 keeps throwing some exceptions
        public static void TruncData(ref string value, int iMaxLen)
        {
            // Cuts value to iMaxLen characters when it is longer. Null, empty and an iMaxLen of 0
            // leave it unchanged, so 0 means no limit.
            lock (_filelockStatic)
            {
                if (!string.IsNullOrEmpty(value))
                {
                    if (iMaxLen != 0)
                    {
                        if (value.Length > iMaxLen)
                        {
                            value = value.Substring(0, iMaxLen);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Parses xmlString and logs it through the XmlDocument overload; text that is not
        /// well-formed XML makes LoadXml throw before anything is inserted.
        /// </summary>
        public static void updateExportLog(SqlConnection sqlConnect, string xmlString, string strMessage, string messageType, string HASCode, string Foreign_Id, string uuid)
        {
            lock (_filelockStatic)
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xmlString);

                updateExportLog(sqlConnect, doc, strMessage, messageType, HASCode, Foreign_Id, uuid);
            }
        }

        /// <summary>
        /// Inserts one Sys_ExportLog row holding the message, the indented XML, HASCode, the UUID
        /// and Foreign_Id. sqlConnect must already be open and stays open, since only the command
        /// is disposed.
        /// </summary>
        public static void updateExportLog(SqlConnection sqlConnect, XmlDocument exportDoc,
                                            string strMessage, string messageType, string HASCode,
                                            string Foreign_Id, string uuid)
        {
            lock (_filelockStatic)
            {
                SqlCommand cmd1;
                StringBuilder sb = new StringBuilder();
                StringBuilder xmlString = new StringBuilder();
                string strClassName = "System";
                // When no uuid is passed, the first uuid element anywhere in the document supplies
                // it, trimmed and limited to printable ASCII; with no such element a new GUID is
                // used.
                if (string.IsNullOrEmpty(uuid))
                {
                    // Get the Class UUID since one is not provided
                    XmlNodeList nl = exportDoc.GetElementsByTagName("uuid");
                    if (nl.Count > 0)
                    {
                        uuid = StripHighAscii(nl[0].InnerText.Trim()).Trim();
                    }
                    else
                    {
                        uuid = Guid.NewGuid().ToString();
                    }
                }

                // The document is written indented into xmlString through a StringWriter, so the
                // stored XML is the re-serialised form, not the exact input text.
                using (XmlTextWriter xwriter = new XmlTextWriter(new StringWriter(xmlString)))
                {
                    xwriter.Formatting = System.Xml.Formatting.Indented;
                    exportDoc.Save(xwriter);
                }

                sb.Append("insert into Sys_ExportLog (Message_Type, Message, XML_Type, XML, HAS_Code, UUID, Foreign_Key, Process_Date) ");
                sb.Append("values (@MessageType, @Message, @XMLType, @XML, @Patient_Code, @UUID, @Foreign_Key, @ProcessDate) ");
                cmd1 = new SqlCommand(sb.ToString(), sqlConnect);
                // XML_Type is always stored as "System", and HASCode goes into the HAS_Code column
                // through the @Patient_Code parameter.
                cmd1.Parameters.AddWithValue("@XMLType", strClassName);
                cmd1.Parameters.AddWithValue("@XML", xmlString.ToString());
                cmd1.Parameters.AddWithValue("@Patient_Code", HASCode);
                cmd1.Parameters.AddWithValue("@UUID", uuid);
                cmd1.Parameters.AddWithValue("@Foreign_Key", Foreign_Id);
                cmd1.Parameters.AddWithValue("@Message", strMessage);
                cmd1.Parameters.AddWithValue("@MessageType", messageType);
                // Process_Date is the value of DateTimeEx.Truncate for the current local time with
                // one second's ticks.
                cmd1.Parameters.AddWithValue("@ProcessDate", DateTimeEx.Truncate(DateTime.Now, TimeSpan.TicksPerSecond));

                try
                {
                    // An insert failure is caught here and does not reach the caller; the command
                    // is disposed either way through CleanupDataAccess.
                    cmd1.ExecuteNonQuery();
                    strMessage = string.Empty;
                }
                catch (Exception er1)
                {
                    strMessage = string.Format("HASExportable:export ExecuteNonQuery failed: {0} Because {1}", strMessage, er1.Message);
                }
                finally
                {
                    CleanupDataAccess(cmd1);
                }
            }
        }
        /// <summary>
        /// Returns true only when the text contains at least one element written as
        /// &lt;tag&gt;text&lt;/tag&gt;, with non-empty text and no attributes, and also loads as
        /// well-formed XML. So "&lt;root&gt;&lt;a&gt;1&lt;/a&gt;&lt;/root&gt;" passes, while the
        /// well-formed "&lt;a/&gt;" or "&lt;a x='1'&gt;1&lt;/a&gt;" alone fails the regex check.
        /// </summary>
        public static bool IsValidXml(string xmlString)
        {
            lock (_filelockStatic)
            {
                Regex validator = new Regex(@"<\w+>[^<]+</\w+>");

                if (string.IsNullOrEmpty(xmlString) || !validator.IsMatch(xmlString))
                {
                    return false;
                }

                XmlDocument tempDoc = new XmlDocument();

                try
                {
                    tempDoc.LoadXml(xmlString);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }                
            }
        }

        /// <summary>
        /// Returns true when Information_Schema.Columns lists the column under that table name in
        /// any schema of the connected database. The names are passed as parameters, and sqlConnect
        /// must be open.
        /// </summary>
        public static bool IsColumnValid(
            string table, 
            string column,
            SqlConnection sqlConnect)
        {
            lock (_filelockStatic)
            {
                int count = 0;

                string sql = string.Format(@"SELECT Count(*) AS Count FROM Information_Schema.Columns WHERE Table_Name = @table AND Column_Name = @column ");

                using (SqlCommand sqlCmd = new SqlCommand(sql, sqlConnect))
                {
                    sqlCmd.Parameters.AddWithValue("@table", table);
                    sqlCmd.Parameters.AddWithValue("@column", column);

                    using (SqlDataReader sqlReader = sqlCmd.ExecuteReader())
                    {
                        while (sqlReader.Read())
                        {
                            // COUNT(*) comes back as an int, so the as int? cast keeps it; a null
                            // or any other type would give 0.
                            count = (sqlReader["Count"] as int?).GetValueOrDefault();

                        }
                    }
                }
                return count > 0;
            }
        }

        /// <summary>
        /// Encodes the UTF-8 bytes as Base64, so "Hi" gives "SGk=". Base64Decode reverses it and
        /// throws FormatException on text that is not valid Base64.
        /// </summary>
        public static string Base64Encode(string plainText)
        {
            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            return System.Convert.ToBase64String(plainTextBytes);
        }

        public static string Base64Decode(string base64EncodedData)
        {
            var base64EncodedBytes = System.Convert.FromBase64String(base64EncodedData);
            return System.Text.Encoding.UTF8.GetString(base64EncodedBytes);
        }

        static StateCodes stateCodes = new StateCodes();

        /// <summary>
        /// Writes msg with no timestamp to a fixed file in the Windows temp folder, without taking
        /// the shared lock; the using block closes the file even when the write throws.
        /// </summary>
        public static void debugLog(string msg, bool bAppendData = true)
        {
            using (StreamWriter str = new StreamWriter("c:\\windows\\temp\\HasDebug.Log", bAppendData))
            {
                str.WriteLine(msg);
                str.Flush();
                str.Close();
            }
        }

        public static DateTime GetNextWeekday(DateTime start, DayOfWeek day)
        {
            // Returns start itself if it already falls on day; otherwise it returns the next such
            // day within six days, keeping the time of day. From a Friday (5) to Monday (1): (1 -
            // 5 + 7) % 7 = 3 days later.
            int daysToAdd = ((int)day - (int)start.DayOfWeek + 7) % 7;
            return start.AddDays(daysToAdd);
        }

        public static DateTime GetNextWeekday(DateTime start, int day)
        {
            // Same calculation, with day given as a number on the DayOfWeek scale, Sunday 0 to
            // Saturday 6.
            int daysToAdd = (day - (int)start.DayOfWeek + 7) % 7;
            return start.AddDays(daysToAdd);
        }

        public static string CreateGUID()
        {
            return Guid.NewGuid().ToString();
        }

        public static int StrToInt(string input)
        {
            int retValue;
            // The numeric and date StrTo helpers parse with the current culture and return 0, 0.0
            // or DateTime.MinValue on failure, so a failed parse looks the same as a real zero or
            // minimum value.
            if (!Int32.TryParse(input, out retValue))
            {
                return 0;
            }
            return retValue;
        }

        public static DateTime StrToDateTime(string input)
        {
            DateTime retValue;
            if (!DateTime.TryParse(input, out retValue))
            {
                return new DateTime();
            }
            return retValue;
        }

        public static double StrToDouble(string input)
        {
            double retValue;
            if (!double.TryParse(input, out retValue))
            {
                return 0.0;
            }
            return retValue;
        }

        public static uint StrToUInt(string input)
        {
            uint retValue;
            if (!uint.TryParse(input, out retValue))
            {
                return 0;
            }
            return retValue;
        }

        public static bool StrToBool(string YN)
        {
            // Only an exact uppercase "Y" gives true; "y", "Yes", null and anything else give
            // false.
            if (YN == "Y")
            {
                return true;
            }
            return false;
        }
    }
}
