/*
 * Sends an assessment record to a validation service on the local machine over TCP and reports
 * whether it passed. The request is a small XML document carrying the action, interface folder and
 * record, framed with a four-digit length prefix; the reply is read as a five-byte length followed
 * by that many bytes of XML. A ReturnCode of 100 means success, and any other code gathers each
 * SummaryData text into errMsg. Every exception is turned into an errMsg naming its type, and the
 * method then returns false.
 */
namespace MelraFen
{
    using System;
    using System.IO;
    using System.Net.Sockets;
    using System.Text;
    using System.Xml;

    class OasisValidate
    {
        public bool ValidateOasis(string assessmentRec, string ifaceFolder, ref string errMsg)
        {
            bool ok = false;
            TcpClient client = null;

            try
            {
                Int32 port = 20103;
                String ip = "127.0.0.1";
                XmlDocument xmlReq = new XmlDocument();

                XmlElement root = xmlReq.CreateElement("Request");
                XmlElement el;
                el = xmlReq.CreateElement("Action");
                el.InnerText = "HValidation";
                root.AppendChild(el);
                el = xmlReq.CreateElement("VerboseResult");
                el.InnerText = "N";
                root.AppendChild(el);
                el = xmlReq.CreateElement("IFace");
                el.InnerText = ifaceFolder;
                root.AppendChild(el);
                el = xmlReq.CreateElement("DataIn");
                el.InnerText = assessmentRec;
                root.AppendChild(el);
                xmlReq.AppendChild(root);
                client = new TcpClient(ip, port);
                NetworkStream nwStream = client.GetStream();
                // The prefix counts characters, so a 250-character request is sent as 0250
                // followed by the XML; for ASCII text that count also equals the byte count.
                byte[] request = System.Text.Encoding.ASCII.GetBytes(string.Format("{0:0000}{1}", xmlReq.InnerXml.Length, xmlReq.InnerXml));
                nwStream.Write(request, 0, request.Length);


                string responseData = String.Empty;
                Byte[] bytesToRead = new byte[10];
                // A single Read may return fewer than the five header bytes. Whatever text is read
                // is parsed as the reply length, and non-numeric text throws into the general
                // catch.
                Int32 bytes = nwStream.Read(bytesToRead, 0, 5);
                responseData = Encoding.ASCII.GetString(bytesToRead, 0, bytes);
                Int32 responseLength = Convert.ToInt32(responseData);



                responseData = String.Empty;
                // ReadBytes blocks until responseLength bytes arrive or the stream ends.
                bytesToRead = new BinaryReader(nwStream).ReadBytes(responseLength); // reads until all have come
                bytes = bytesToRead.Length;
                responseData = Encoding.ASCII.GetString(bytesToRead, 0, bytes);


                nwStream.Close();
                client.Close();

                // The request document is reused to parse the reply.
                xmlReq.LoadXml(responseData);
                if (xmlReq.GetElementsByTagName("ReturnCode").Item(0).InnerText != "100")
                {
                    ok = false;
                    errMsg = "Errors Found: ";
                    // Each SummaryData element adds one line to errMsg after the Errors Found:
                    // prefix.
                    int nMessages = xmlReq.GetElementsByTagName("SummaryData").Count;
                    string msg = string.Empty;
                    for (int i = 0; i < nMessages; i++)
                    {
                        msg = xmlReq.GetElementsByTagName("SummaryData").Item(i).InnerText;
                        errMsg = errMsg + string.Format("{0}\n ", msg);
                    }
                }
                else
                {
                    ok = true;
                }
            }
            catch (XmlException e)
            {
                errMsg = string.Format("XmlException: {0}", e.Message);
            }
            catch (ArgumentNullException e)
            {
                errMsg = string.Format("ArgumentNullException: {0}", e.Message);
            }
            catch (SocketException e)
            {
                errMsg = string.Format("SocketException: {0}", e.Message);
            }
            catch (Exception e)
            {
                errMsg = string.Format("Exception: {0}", e.Message);
            }
            finally
            {
                // client is null if the connection failed, which is why the close is guarded.
                client?.Close();
            }
            return ok;
        }
    }
}
