// Stand-in for the clinical web service that HHWebToHAS talks to, for running the service here.
// Usage: mono HHWeb.exe <port> <dataFolder>
// Data folder: accounts.txt (username|password|customerName a line), tokens.txt (issued tokens),
// queue/<recordType>/*.xml (one record element a file), acknowledged.txt (written here).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Xml;

namespace HHWeb
{
    class Program
    {
        static string dataFolder;
        static HashSet<string> tokens = new HashSet<string>();

        static int Main(string[] args)
        {
            int port;
            if (args.Length != 2 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("Usage: mono HHWeb.exe <port> <dataFolder>");
                return 1;
            }
            dataFolder = Path.GetFullPath(args[1]);
            Directory.CreateDirectory(Path.Combine(dataFolder, "queue"));

            string tokenFile = Path.Combine(dataFolder, "tokens.txt");
            if (File.Exists(tokenFile))
            {
                foreach (string line in File.ReadAllLines(tokenFile))
                {
                    if (line.Trim().Length > 0)
                    {
                        tokens.Add(line.Trim());
                    }
                }
            }

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("HHWeb listening on http://127.0.0.1:" + port + "/ data " + dataFolder);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                Handle(context);
            }
        }

        static void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath;
            int status = 200;
            string body;
            string note = "";
            try
            {
                if (request.HttpMethod == "POST" && (path == "/login" || path == "/login/"))
                {
                    NameValueCollection form = ReadForm(request);
                    body = Login(form["username"], form["password"], form["customerName"], out note);
                }
                else if (request.HttpMethod == "GET" && (path == "/getData/" || path == "/getData"))
                {
                    body = GetData(request.QueryString["hhsosSessionKey"], out note);
                }
                else if (request.HttpMethod == "POST" && (path == "/acknowledge/" || path == "/acknowledge"))
                {
                    NameValueCollection form = ReadForm(request);
                    body = Acknowledge(CookieToken(request), form["acknowledgementInfo"], out note);
                }
                else
                {
                    status = 404;
                    body = "Not found";
                }
            }
            catch (Exception e)
            {
                status = 500;
                body = "<HHSOS><ERROR>" + Escape(e.Message) + "</ERROR></HHSOS>";
                note = "error: " + e.Message;
            }

            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = status == 404 ? "text/plain; charset=utf-8" : "text/xml; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.OutputStream.Close();
            }
            catch (Exception e)
            {
                note += " (reply failed: " + e.Message + ")";
            }
            Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + request.HttpMethod + " " + path + " " + status + " " + note);
        }

        static string Login(string username, string password, string customerName, out string note)
        {
            string accountFile = Path.Combine(dataFolder, "accounts.txt");
            string wanted = username + "|" + password + "|" + customerName;
            bool found = false;
            if (username != null && password != null && customerName != null && File.Exists(accountFile))
            {
                foreach (string line in File.ReadAllLines(accountFile))
                {
                    if (line.TrimEnd('\r') == wanted)
                    {
                        found = true;
                        break;
                    }
                }
            }
            if (!found)
            {
                note = "login refused for '" + username + "'";
                return "<hhsos><error>Invalid login</error></hhsos>";
            }

            byte[] random = new byte[16];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(random);
            }
            string token = BitConverter.ToString(random).Replace("-", "").ToLowerInvariant();
            tokens.Add(token);
            File.AppendAllText(Path.Combine(dataFolder, "tokens.txt"), token + Environment.NewLine);
            note = "login ok for '" + username + "'";
            return "<hhsos><token>" + token + "</token></hhsos>";
        }

        static string GetData(string token, out string note)
        {
            if (token == null || !tokens.Contains(token))
            {
                note = "invalid token";
                return "<HHSOS><ERROR>Invalid Token</ERROR></HHSOS>";
            }

            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("HHSOS");
            doc.AppendChild(root);
            int count = 0;
            string[] folders = Directory.GetDirectories(Path.Combine(dataFolder, "queue"));
            Array.Sort(folders, StringComparer.Ordinal);
            foreach (string folder in folders)
            {
                XmlElement container = doc.CreateElement(Path.GetFileName(folder).ToUpperInvariant());
                string[] files = Directory.GetFiles(folder, "*.xml");
                Array.Sort(files, StringComparer.Ordinal);
                foreach (string file in files)
                {
                    XmlDocument record = new XmlDocument();
                    try
                    {
                        record.Load(file);
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("Skipping malformed record " + file + ": " + e.Message);
                        continue;
                    }
                    container.AppendChild(doc.ImportNode(record.DocumentElement, true));
                    count++;
                }
                if (container.HasChildNodes)
                {
                    root.AppendChild(container);
                }
            }
            note = count + " record(s)";
            return doc.OuterXml;
        }

        static string Acknowledge(string token, string info, out string note)
        {
            if (token == null || !tokens.Contains(token))
            {
                note = "invalid token";
                return "<HHSOS><ERROR>Invalid Token</ERROR></HHSOS>";
            }

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(info ?? "");
            int count = 0;
            int removed = 0;
            StringBuilder lines = new StringBuilder();
            foreach (XmlNode container in doc.DocumentElement.ChildNodes)
            {
                if (!(container is XmlElement))
                {
                    continue;
                }
                foreach (XmlNode node in container.ChildNodes)
                {
                    XmlElement element = node as XmlElement;
                    if (element == null)
                    {
                        continue;
                    }
                    string uuid = element.GetAttribute("uuid");
                    lines.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + container.Name + "\t" + uuid + "\t"
                        + element.GetAttribute("success") + "\t" + OneLine(element.GetAttribute("message")) + Environment.NewLine);
                    count++;
                    if (uuid.Length > 0)
                    {
                        removed += RemoveFromQueue(container.Name, uuid);
                    }
                }
            }
            File.AppendAllText(Path.Combine(dataFolder, "acknowledged.txt"), lines.ToString());
            note = count + " acknowledged, " + removed + " removed from queue";
            return "<HHSOS></HHSOS>";
        }

        // Deletes the queued files of this container's record type whose root uuid matches.
        static int RemoveFromQueue(string containerName, string uuid)
        {
            int removed = 0;
            foreach (string folder in Directory.GetDirectories(Path.Combine(dataFolder, "queue")))
            {
                if (Path.GetFileName(folder).ToUpperInvariant() != containerName.ToUpperInvariant())
                {
                    continue;
                }
                foreach (string file in Directory.GetFiles(folder, "*.xml"))
                {
                    XmlDocument record = new XmlDocument();
                    try
                    {
                        record.Load(file);
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    if (record.DocumentElement.GetAttribute("uuid") == uuid)
                    {
                        File.Delete(file);
                        removed++;
                    }
                }
            }
            return removed;
        }

        static NameValueCollection ReadForm(HttpListenerRequest request)
        {
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                return HttpUtility.ParseQueryString(reader.ReadToEnd(), Encoding.UTF8);
            }
        }

        static string CookieToken(HttpListenerRequest request)
        {
            string header = request.Headers["Cookie"];
            if (header == null)
            {
                return null;
            }
            foreach (string part in header.Split(';'))
            {
                string item = part.Trim();
                if (item.StartsWith("JSESSIONID="))
                {
                    return item.Substring("JSESSIONID=".Length);
                }
            }
            return null;
        }

        static string OneLine(string text)
        {
            return text.Replace("\t", " ").Replace("\r", " ").Replace("\n", " ");
        }

        static string Escape(string text)
        {
            return System.Security.SecurityElement.Escape(text);
        }
    }
}
