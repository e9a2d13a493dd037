/*
 * Turns a position and serial number into a Cursor-on-Target event XML string and sends it by UDP
 * to the endpoint given at construction, and also to a second endpoint when one is configured.
 * generateCoT builds the event and calls sendCoT only when latitude and longitude are non-empty;
 * an exception in either is logged, not thrown.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;

namespace melneMex;

internal class ATAKCoT
{
    private IPEndPoint targetEndpoint;
    private Random noiseGenerator;

    public ATAKCoT(IPEndPoint TAKEndpoint)
    {
        targetEndpoint = TAKEndpoint;
        noiseGenerator = new Random();
    }

    public void generateCoT(string latitude, string longitude, string altitude, string serialNumber)
    {
        var writerSettings = new XmlWriterSettings();
        writerSettings.ConformanceLevel = ConformanceLevel.Fragment;
        writerSettings.CloseOutput = false;

        var memoryStream = new MemoryStream();
        var writer = new StringWriter();

        try
        {
            using (var xmlWriter = XmlWriter.Create(writer, writerSettings))
            {
                xmlWriter.WriteProcessingInstruction("xml", "version='1.0' standalone='yes'");
                xmlWriter.WriteStartElement("event");
                xmlWriter.WriteAttributeString("version", "2.0");
                xmlWriter.WriteAttributeString("uid", "suas." + serialNumber);
                xmlWriter.WriteAttributeString("type", "a-f-A-M-F-Q");
                xmlWriter.WriteAttributeString("how", "m-g");
                // time and start are both now and stale is 20 seconds later; each DateTime.UtcNow
                // call is separate, so the three stamps can differ slightly.
                xmlWriter.WriteAttributeString("time", DateTime.UtcNow.ToString("o"));
                xmlWriter.WriteAttributeString("start", DateTime.UtcNow.ToString("o"));
                xmlWriter.WriteAttributeString("stale", DateTime.UtcNow.AddSeconds(20).ToString("o"));

                xmlWriter.WriteStartElement("detail");

                var videoHost = mavnetConfig.GetInstance().appConfig["ATAK_VIDEO_HOST"];
                if (mavnetConfig.GetInstance().appConfig["ATAK_VIDEO_HOST"] != null)
                {
                    xmlWriter.WriteStartElement("__video");
                    xmlWriter.WriteAttributeString("url", "udp://" + mavnetConfig.GetInstance().appConfig["ATAK_VIDEO_HOST"] + ":" + mavnetConfig.GetInstance().appConfig["ATAK_VIDEO_PORT"]);
                    xmlWriter.WriteEndElement();
                }

                xmlWriter.WriteStartElement("contact");
                xmlWriter.WriteAttributeString("callsign", serialNumber);
                xmlWriter.WriteAttributeString("freq", "2222");
                xmlWriter.WriteEndElement();

                xmlWriter.WriteFullEndElement(); //detail

                //point
                xmlWriter.WriteStartElement("point");
                xmlWriter.WriteAttributeString("lat", latitude);
                xmlWriter.WriteAttributeString("lon", longitude);
                xmlWriter.WriteAttributeString("ce", "5");
                xmlWriter.WriteAttributeString("hae", altitude);
                xmlWriter.WriteAttributeString("le", "0");
                xmlWriter.WriteEndElement();

                // The event element is never closed explicitly; disposing the writer at the end of
                // this using block closes it, so the string must be read after the block, as
                // below.
                xmlWriter.Flush();
            }

            // The XML is built even without a fix, but an empty latitude or longitude only logs a
            // wait message instead of sending.
            if (latitude != "" && longitude != "")
            {
                sendCoT(writer.ToString());
            }
            else
            {
                Utils.WriteLog("in ATAK CoT send, but Waiting on a GPS Fix", true);
            }
        }
        catch (Exception ex)
        {
            Utils.WriteLog("Error in ATAK CoT send, " + ex.Message, true);
        }
    }



    /// <summary>
    /// Opens a new UdpClient per call and sends the same UTF-8 bytes as one datagram to each
    /// destination.
    /// </summary>
    public void sendCoT(string message)
    {
        using UdpClient sendClient = new UdpClient();
        byte[] sendBytes = Encoding.UTF8.GetBytes(message);

        var ipAddress = IPAddress.Parse(targetEndpoint.Address.ToString());
        sendClient.Send(sendBytes, sendBytes.Length, targetEndpoint);

        // The spare copy is sent only when SPARECOT_HOST parses as an IP address; its port comes
        // from SPARECOT_PORT.
        if (IPAddress.TryParse(mavnetConfig.GetInstance().appConfig["SPARECOT_HOST"], out IPAddress spareAddress))
        {
            var spareCOT = new IPEndPoint(spareAddress, Convert.ToInt32(mavnetConfig.GetInstance().appConfig["SPARECOT_PORT"]));
            sendClient.Send(sendBytes, sendBytes.Length, spareCOT);
        }

        sendClient.Close();
    }
}
