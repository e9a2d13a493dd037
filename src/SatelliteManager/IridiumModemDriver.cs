using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using NLog;

namespace SatelliteManager
{
    /// <summary>
    /// What the driver last learned from the modem.
    /// </summary>
    public class IridiumModemData
    {
        public bool power;
        public bool ringActivated;
        public List<byte[]> receivedMessageList = new List<byte[]>();
        public int rssi;
        public string imei = "";
        public string revision = "";
        public string manufacturer = "";
        public string model = "";
    }

    /// <summary>
    /// The modem's SBD status (AT+SBDSX, updated by each session).
    /// </summary>
    public class IridiumSbdStatus
    {
        public bool IsMoMessageInBuffer;
        public int Momsn;
        public bool IsMtMessageInBuffer;
        public int Mtmsn;
        public bool IsRingAlertPending;
    }

    /// <summary>
    /// Driver for an Iridium 9602/9603 Short Burst Data modem on a serial port (ISU AT command set).
    /// </summary>
    public class IridiumModemDriver
    {
        private const int COMMAND_TIMEOUT_MS = 5000;
        private const int SESSION_TIMEOUT_MS = 60000;
        private const int MAX_MO_LENGTH = 340;

        private Logger log = LogManager.GetCurrentClassLogger();
        private readonly object portLock = new object();
        private HardwareController hardware;
        private bool useHardware;
        private bool moSent;   // the message in the MO buffer went out in the last session

        public SerialPort _modem = new SerialPort();
        public IridiumModemData _data = new IridiumModemData();
        public IridiumSbdStatus _status = new IridiumSbdStatus();
        /// <summary>MT messages queued at the gateway (as the modem last reported)</summary>
        public int _gssMessagesWaiting;

        public void SetSerialPort(string port) { _modem.PortName = port; }
        public void SetBaudRate(int baud) { _modem.BaudRate = baud; }
        public void SetParity(Parity parity) { _modem.Parity = parity; }
        public void SetDataBits(int dataBits) { _modem.DataBits = dataBits; }
        public void SetStopBits(StopBits stopBits) { _modem.StopBits = stopBits; }

        /// <summary>
        /// Associates the GPIO controller; it is used only when useHardware is true.
        /// </summary>
        public void SetModemHardware(HardwareController controller, bool useHardware)
        {
            hardware = controller;
            this.useHardware = useHardware;
        }

        /// <summary>
        /// Powers the modem, opens the port and sets it up: no echo, no flow control (3-wire), ring alerts on.
        /// </summary>
        public void Start()
        {
            SetPower(true);
            _modem.Open();
            try
            {
                _modem.DiscardInBuffer();

                Command("AT");
                Command("ATE0");
                Command("AT&K0");
                Command("AT+SBDMTA=1");
            }
            catch
            {
                _modem.Close();
                throw;
            }
            log.Info("Iridium modem started on {0}", _modem.PortName);
        }

        public void SetPower(bool on)
        {
            if (useHardware)
            {
                hardware.SetModemPower(on);
                if (on)
                {
                    Thread.Sleep(1000);  // module boot
                }
            }
            _data.power = on;
        }

        /// <summary>
        /// Port open, powered, and the network in view (NA line, or a signal above 0 without hardware).
        /// </summary>
        public bool IsConnected()
        {
            if (!_modem.IsOpen || !_data.power)
            {
                return false;
            }
            return useHardware ? hardware.IsNetworkAvailable() : _data.rssi > 0;
        }

        /// <summary>
        /// Signal strength 0-5 as last read by ReadSatelliteStatus.
        /// </summary>
        public int GetRssi()
        {
            return _data.rssi;
        }

        public string GetImei() { return _data.imei; }
        public string GetRevision() { return _data.revision; }
        public string GetManufacturer() { return _data.manufacturer; }
        public int GetMtPendingMessages() { return _gssMessagesWaiting; }

        /// <summary>
        /// Reads IMEI, firmware revision, manufacturer and model.
        /// </summary>
        public void GetDeviceInfo()
        {
            _data.imei = string.Join(" ", Command("AT+CGSN"));
            _data.revision = string.Join(", ", Command("AT+CGMR"));
            _data.manufacturer = string.Join(" ", Command("AT+CGMI"));
            _data.model = string.Join(" ", Command("AT+CGMM"));
            log.Debug("Iridium modem {0} {1} IMEI {2}", _data.manufacturer, _data.model, _data.imei);
        }

        /// <summary>
        /// Reads the SBD status (AT+SBDSX) and the last known signal (AT+CSQF).
        /// </summary>
        public void ReadSatelliteStatus()
        {
            int[] sx = Numbers(Command("AT+SBDSX"));
            _status.IsMoMessageInBuffer = sx[0] == 1;
            _status.Momsn = sx[1];
            _status.IsMtMessageInBuffer = sx[2] == 1;
            _status.Mtmsn = sx[3];
            _status.IsRingAlertPending = sx[4] == 1;
            _gssMessagesWaiting = sx[5];

            _data.rssi = Numbers(Command("AT+CSQF"))[0];
        }

        /// <summary>
        /// Clears an MO buffer whose message went out, and notes a ring alert (RA flag or ring line).
        /// </summary>
        public void CheckBufferActions()
        {
            if (moSent && _status.IsMoMessageInBuffer)
            {
                ClearBuffer(0);
                _status.IsMoMessageInBuffer = false;
                moSent = false;
            }

            if (_status.IsRingAlertPending || (useHardware && hardware.IsRingActive()))
            {
                _data.ringActivated = true;
            }
        }

        /// <summary>
        /// Gets one MT message into _data.receivedMessageList: runs a session unless one is already in the MT buffer.
        /// </summary>
        public void ReceiveMessage()
        {
            if (!_status.IsMtMessageInBuffer)
            {
                Session();
            }

            if (_status.IsMtMessageInBuffer)
            {
                _data.receivedMessageList.Add(ReadMtBuffer());
                ClearBuffer(1);
                _status.IsMtMessageInBuffer = false;
            }
        }

        /// <summary>
        /// Writes the message to the MO buffer and runs a session. The message already ends with
        /// its 2-byte checksum (the caller adds it). null: session only (mailbox check, or retry of the MO buffer).
        /// </summary>
        public void SendMessage(byte[] message)
        {
            if (message != null)
            {
                WriteMoBuffer(message);
                _status.IsMoMessageInBuffer = true;
                moSent = false;
            }
            Session();
        }

        private void Session()
        {
            string cmd = _data.ringActivated ? "AT+SBDIXA" : "AT+SBDIX";
            int[] ix = Numbers(Command(cmd, SESSION_TIMEOUT_MS));
            int moStatus = ix[0];
            if (moStatus > 4)
            {
                throw new SatelliteServiceError($"{cmd} failed, MO status {moStatus}");
            }

            moSent = _status.IsMoMessageInBuffer;
            _status.Momsn = ix[1];
            _status.Mtmsn = ix[3];
            _status.IsMtMessageInBuffer = ix[2] == 1;
            _status.IsRingAlertPending = false;
            _data.ringActivated = false;
            _gssMessagesWaiting = ix[5];
            if (ix[2] == 2)
            {
                log.Warn("{0}: error retrieving MT message from the gateway", cmd);
            }
            log.Debug("{0}: MO status {1}, MT status {2}, MT length {3}, queued {4}", cmd, moStatus, ix[2], ix[4], ix[5]);
        }

        private void WriteMoBuffer(byte[] messageWithChecksum)
        {
            int length = messageWithChecksum.Length - 2;
            if (length < 1 || length > MAX_MO_LENGTH)
            {
                throw new SatelliteServiceError($"MO message length {length} out of range 1-{MAX_MO_LENGTH}");
            }

            string cmd = $"AT+SBDWB={length}";
            lock (portLock)
            {
                _modem.Write(cmd + "\r");
                List<string> lines = ReadResponse(cmd, COMMAND_TIMEOUT_MS, "READY");
                if (lines.LastOrDefault() == "READY")
                {
                    _modem.Write(messageWithChecksum, 0, messageWithChecksum.Length);
                    lines = ReadResponse(cmd, COMMAND_TIMEOUT_MS);
                }
                string result = lines.LastOrDefault();
                if (result != "0")
                {
                    // 1: timeout, 2: checksum mismatch, 3: wrong size
                    throw new SatelliteServiceError($"{cmd} failed, result {result}");
                }
            }
        }

        private byte[] ReadMtBuffer()
        {
            lock (portLock)
            {
                _modem.ReadTimeout = COMMAND_TIMEOUT_MS;
                _modem.Write("AT+SBDRB\r");
                try
                {
                    byte[] lengthBytes = ReadBytes(2);
                    int length = (lengthBytes[0] << 8) | lengthBytes[1];
                    byte[] message = ReadBytes(length);
                    byte[] checksumBytes = ReadBytes(2);
                    ReadResponse("AT+SBDRB", COMMAND_TIMEOUT_MS);

                    int checksum = message.Sum(b => b) & 0xFFFF;
                    if (checksum != ((checksumBytes[0] << 8) | checksumBytes[1]))
                    {
                        throw new SatelliteServiceError("AT+SBDRB: MT message checksum mismatch");
                    }
                    return message;
                }
                catch (TimeoutException)
                {
                    throw new SatelliteServiceError("AT+SBDRB: no answer from modem");
                }
            }
        }

        /// <summary>0: MO buffer, 1: MT buffer, 2: both</summary>
        private void ClearBuffer(int which)
        {
            string cmd = $"AT+SBDD{which}";
            if (Command(cmd).LastOrDefault() != "0")
            {
                throw new SatelliteServiceError($"{cmd} failed");
            }
        }

        /// <summary>
        /// Sends an AT command and returns the lines of its answer; ERROR or no OK in time raise SatelliteServiceError.
        /// </summary>
        private List<string> Command(string cmd, int timeoutMs = COMMAND_TIMEOUT_MS)
        {
            lock (portLock)
            {
                log.Trace("Iridium << {0}", cmd);
                _modem.Write(cmd + "\r");
                return ReadResponse(cmd, timeoutMs);
            }
        }

        /// <summary>
        /// Reads lines up to OK (not returned) or up to stopAt (returned as the last line).
        /// </summary>
        private List<string> ReadResponse(string cmd, int timeoutMs, string stopAt = null)
        {
            List<string> lines = new List<string>();
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            _modem.ReadTimeout = timeoutMs;
            StringBuilder line = new StringBuilder();

            while (true)
            {
                int b;
                try
                {
                    b = _modem.ReadByte();
                }
                catch (TimeoutException)
                {
                    throw new SatelliteServiceError($"{cmd}: no answer from modem");
                }
                if (DateTime.UtcNow > deadline)
                {
                    throw new SatelliteServiceError($"{cmd}: no answer from modem");
                }
                if (b != '\n')
                {
                    if (b != '\r')
                    {
                        line.Append((char)b);
                    }
                    continue;
                }

                string text = line.ToString().Trim();
                line.Clear();
                if (text.Length == 0 || text == cmd)
                {
                    continue;  // blank line or echo
                }
                log.Trace("Iridium >> {0}", text);
                if (text == "SBDRING")
                {
                    _data.ringActivated = true;
                    continue;
                }
                if (text == "OK")
                {
                    return lines;
                }
                if (text == "ERROR")
                {
                    throw new SatelliteServiceError($"{cmd}: ERROR");
                }
                lines.Add(text);
                if (text == stopAt)
                {
                    return lines;
                }
            }
        }

        private byte[] ReadBytes(int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                read += _modem.Read(buffer, read, count - read);
            }
            return buffer;
        }

        /// <summary>
        /// "+SBDIX: 0, 12, 1, 5, 20, 0" → {0, 12, 1, 5, 20, 0}
        /// </summary>
        private static int[] Numbers(List<string> answer)
        {
            string line = answer.FirstOrDefault(l => l.StartsWith("+"))
                ?? throw new SatelliteServiceError("Unexpected modem answer: " + string.Join(" | ", answer));
            return line.Substring(line.IndexOf(':') + 1)
                .Split(',')
                .Select(s => int.Parse(s.Trim()))
                .ToArray();
        }
    }
}
