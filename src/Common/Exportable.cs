/*
 * Base for export jobs that build an XmlDocument, write it to a file in the interface folder,
 * optionally copy it to an archive and log the outcome. A subclass fills doc and implements
 * process. saveXML must run first because it sets fName, archiveName, sourceFile and destFile,
 * which archiveXML and logUpdate then use. logUpdate ends every run by deleting the written file.
 */
using System;
using System.Xml;
using System.IO;
using System.Data.SqlClient;

namespace Common
{
    public abstract class Exportable
    {
        private DateTime dailyQueryTimeStamp;
        private string strDbName;
        private string strTimeStamp;
        private string strIfolder;
        private bool bDebugFlag;
        private bool bNoSched;

        public SqlConnection sqlDbConnection;
        public string outputFileName;
        public string sourceFile;
        public string fName;
        public string destFile;
        public string archiveName;
        protected int iRowCount;
        protected int iDeleteCount;
        protected XmlDocument doc = new XmlDocument();
        public StreamWriter sw;

        public DateTime dLastDay
        {
            set { dailyQueryTimeStamp = value; }
            get { return dailyQueryTimeStamp; }
        }

        public string timeStamp
        {
            set { strTimeStamp = value; }
            get { return strTimeStamp; }
        }

        public string dbName
        {
            set { strDbName = value; }
            get { return strDbName; }
        }

        public string IfaceFolder
        {
            set { strIfolder = value; }
            get { return strIfolder; }
        }

        public bool debugFlag
        {
            set { bDebugFlag = value; }
            get { return bDebugFlag; }
        }

        public bool noSched
        {
            set { bNoSched = value; }
            get { return bNoSched; }
        }

        /// <summary>
        /// Returns the trimmed text of the index-th descendant with this tag name, or an empty
        /// string when there is none. Index is only checked against an empty list, so it must be
        /// below the match count.
        /// </summary>
        public String getTextForTag(XmlElement node, string tag, int index = 0)
        {
            XmlNodeList nod = node.GetElementsByTagName(tag);
            if (nod.Count > 0)
            {
                return nod[index].InnerText.Trim();
            }
            return "";
        }

        /// <summary>
        /// A missing tag gives 0, and text that is not an integer makes Convert.ToInt32 throw a
        /// FormatException.
        /// </summary>
        public int getIntForTag(XmlElement node, string tag, int index = 0)
        {
            XmlNodeList nod = node.GetElementsByTagName(tag);
            if (nod.Count > 0)
            {
                return Convert.ToInt32(nod[index].InnerText);
            }
            return 0;
        }

        public String getTextForTag(XmlDocument root, string tag, int index = 0)
        {
            XmlNodeList nod = root.GetElementsByTagName(tag);
            if (nod.Count > 0)
            {
                return nod[index].InnerText.Trim();
            }
            return "";
        }

        public int getIntForTag(XmlDocument root, string tag, int index = 0)
        {
            XmlNodeList nod = root.GetElementsByTagName(tag);
            if (nod.Count > 0)
            {
                return Convert.ToInt32(nod[index].InnerText);
            }
            return 0;
        }

        public int getXMLTagCount(XmlDocument root, string tag)
        {
            return root.GetElementsByTagName(tag).Count;
        }

        /// <summary>
        /// The file name is the runtime type name with the namespace prefix removed, and the
        /// archive name adds the current time as yyyyMMddHHmmss. With no path, the archive folder
        /// is IfaceFolder plus archive\Uploads\, joined by plain concatenation, so IfaceFolder
        /// should end with a separator.
        /// </summary>
        protected bool saveXML(string path = "")
        {
            string typeName, destFolder;
            typeName = this.GetType().ToString();
            fName = typeName.Replace("EvvaVex.", "");
            DateTime dt = DateTime.Now;
            archiveName = string.Format("{0}{1}{2:00}{3:00}{4:00}{5:00}{6:00}.xml", fName, dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second);
            if (string.IsNullOrEmpty(path))
            {
                destFolder = IfaceFolder + "archive\\Uploads\\";
            }
            else
            {
                destFolder = path;
            }
            destFile = System.IO.Path.Combine(destFolder, archiveName);
            outputFileName = string.Format("{0}.Xml", fName);
            sourceFile = System.IO.Path.Combine(IfaceFolder, outputFileName);
            try
            {
                // Overwrites any earlier <fName>.Xml. If the folder is missing it is created once
                // and the open is retried, and a second failure propagates.
                sw = new StreamWriter(sourceFile, false);
            }
            catch (DirectoryNotFoundException)
            {
                Utility.createDir(IfaceFolder);
                sw = new StreamWriter(sourceFile, false);
            }
            doc.PreserveWhitespace = true;
            doc.Save(sw);
            sw.Close();
            return true;
        }

        protected void archiveXML()
        {
            try
            {
                File.Copy(sourceFile, destFile, true);
            }
            catch (DirectoryNotFoundException)
            {
                Utility.createDir(Path.GetDirectoryName(destFile));
                Utility.createDir(IfaceFolder + "\\archive\\Downloads\\");
                File.Copy(sourceFile, destFile, true);
            }
        }

        public void logUpdate(String errorMsg)
        {
            string s;
            // Any message other than "Successful" archives the file and logs it under its archive
            // name. A success archives only in debug mode and logs the counts, e.g. "<fName>:
            // Successful 12 Records updated 3 Records deleted", with the delete part only when
            // iDeleteCount is positive.
            if (errorMsg != "Successful")
            {
                archiveXML();
                s = string.Format("{0}: {1}", archiveName, errorMsg);
                Utility.writeLog(IfaceFolder, "ExportLog.txt", s, true);
            }
            else
            {
                if (debugFlag)
                    archiveXML();
                s = fName + ": " + errorMsg + " " + iRowCount + " Records updated";
                if (iDeleteCount > 0)
                    s = s + " " + iDeleteCount + " Records deleted";
                Utility.writeLog(IfaceFolder, "ExportLog.txt", s, true);
            }
            // Runs on both paths, so without debugFlag a successful export leaves no copy of the
            // file on disk.
            File.Delete(sourceFile);
        }

        public void logMessage(string msg)
        {
            Utility.writeLog(IfaceFolder, "ExportLog.txt", msg, true);
        }

        public abstract bool process();
    }
}
