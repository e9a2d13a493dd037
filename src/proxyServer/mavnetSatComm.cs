/*
 * Runs a single shared satellite link: the private constructor reads serial and optional GPIO
 * settings from mavnetConfig, configures and opens an IridiumModemDriver, then starts a background
 * thread running OnStart. While the comm manager's token is not cancelled, that loop sleeps, polls
 * modem status and passes any received messages to the Mavnet MAVLink parser. It then either calls
 * SendMessage(null) when inbound traffic is pending, or takes the next satellite-bound message
 * from mavnetCommMgr, optionally encrypts it, appends a two-byte checksum and sends it.
 * LastServerComm is stamped after each receive and send. Shutdown powers off and closes the modem
 * and clears the driver, after which the loop skips its work.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using NLog;
using SatelliteManager;
using MavnetEncrypt;
using MavnetCore.Mavlink;

/// <summary>
/// This class contains implementation for Satellite Communication via Iridium
/// </summary>

namespace melneMex
{
    /// <summary>
    /// Single-instance wrapper around the satellite modem; obtain it only through GetInstance,
    /// since the constructor is private.
    /// </summary>
    class mavnetSatComm
    {
        /// <summary>
        /// Used in two ways below: as the back-off sleep in seconds after a SatelliteServiceError,
        /// and as the number of bytes reserved for encryption when sizing outgoing messages.
        /// </summary>
        private const int DEFAULT_CONNECTION_TIMEOUT_S = 20;
        /// <summary>
        /// Created lazily under _padlock by GetInstance and never reset, so Shutdown leaves this
        /// reference in place.
        /// </summary>
        static mavnetSatComm _instance = null;
        static readonly object _padlock = new Object();
        Thread ProcessingThread;
        HardwareController hardware;
        IridiumModemDriver driver;   // link to low level driver, if available
        ChaCha20 encryptor;
        /// <summary>
        /// Read on every send cycle; encryption is applied only when this is true and EncryptionKey
        /// is not empty.
        /// </summary>
        public bool UseEncryption { get; set; }
        private Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Date/Time of the last good communication with the server.
        /// </summary>
        public DateTime LastServerComm { get; private set; } = DateTime.MinValue;
        /// <summary>
        /// Encryption key text required to access server.
        /// </summary>
        private string EncryptionKey { get; set; } = "";

        /// <summary>
        /// Configures hardware and driver from mavnetConfig, opens the port, then starts the
        /// polling thread; any failure is logged and rethrown.
        /// </summary>
        mavnetSatComm()
        {
            try

            {
                var config = mavnetConfig.GetInstance();

                hardware = new HardwareController();
                // When false, the HardwareController is still created and passed to the driver,
                // but no pins are set up and the flag tells the driver not to use it.
                bool useHardware = config.GetConfigBool("SatelliteUseHardware", false);
                if (useHardware)
                {
                    Dictionary<string, int> pinDict = new Dictionary<string, int>();
                    // Each pin number comes from config, falling back to the default shown when
                    // the key is absent.
                    pinDict.Add("Sleep", (int)config.GetConfigInteger("SatelliteSleepGPIO",267));
                    pinDict.Add("Ring", (int)config.GetConfigInteger("SatelliteRingGPIO",264));
                    pinDict.Add("NA", (int)config.GetConfigInteger("SatelliteNAGPIO",244));
                    hardware.SetUpPinHardware(pinDict);
                }

                // Start driver
                driver = new IridiumModemDriver();
                driver.SetSerialPort(config.GetConfigString("SatellitePort","/dev/iridium"));
                driver.SetBaudRate((int)config.GetConfigInteger("SatelliteBaud",19200));
                driver.SetParity(BuildHelpers.SetParityHelper(config.GetConfigString("SatelliteParity","N")));
                driver.SetDataBits((int)config.GetConfigInteger("SatelliteDataBits",8));
                driver.SetStopBits(BuildHelpers.SetStopBitsHelper(config.GetConfigString("SatelliteStopBits","One")));
                driver.SetModemHardware(hardware, useHardware);

                // The port is opened before the thread starts, so the first poll normally finds
                // the modem open.
                driver.Start();  // Open port

                // start the processing thread
                ProcessingThread = new Thread(OnStart);
                ProcessingThread.IsBackground = true;
                ProcessingThread.Start();

                if (UseEncryption && !string.IsNullOrEmpty(EncryptionKey))
                {
                    // create the encryptor
                    encryptor = new ChaCha20(EncryptionKey);
                }

            }
            catch(Exception ex)
            {
                // Rethrowing keeps the original stack; because the assignment in GetInstance never
                // completes, _instance stays null and the next GetInstance call tries construction
                // again.
                log.Error("re-throwing unhandled {0} in mavnetSatComm constructor. {1}",
                        ex.GetType(), ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Lock-guarded lazy creation: concurrent first callers all receive the same instance, and
        /// the constructor runs at most once per successful creation.
        /// </summary>
        public static mavnetSatComm GetInstance()
        {
            lock (_padlock)
            {
                if (_instance == null)
                {
                    _instance = new mavnetSatComm();
                }
            }
            return _instance;
        }

        /// <summary>
        /// Powers the modem off and closes its serial port, then nulls the driver; OnStart checks
        /// for a null driver and skips processing, IsConnected then returns false and GetRSSI
        /// returns 0.
        /// </summary>
        public static void Shutdown()
        {
            if (_instance != null)
            {

                _instance.driver.SetPower(false);
                _instance.driver._modem.Close();
                _instance.driver = null;
            }
        }

        /// <summary>
        /// Any exception from the driver is reported as not connected rather than propagated.
        /// </summary>
        public bool IsConnected()
        {
            try
            {
                if(driver == null)
                {
                    return false;
                }
                return this.driver.IsConnected();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the signal strength of the satellite link.
        /// </summary>
        /// <returns>RSSI value in this satellite communication</returns>
        public int GetRSSI()
        {
            // A missing driver or any driver exception yields 0, so callers cannot tell a failed
            // read from a reported value of 0.
            try
            {
                return this.driver.GetRssi();
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Polling loop for the background thread; each pass does one receive check and at most one
        /// send, and exceptions never end the loop, only cancellation of mavnetCommMgrToken does.
        /// </summary>
        void OnStart()
        {

            var cm = mavnetCommMgr.GetInstance();
            var mavnetReference = Mavnet.GetInstance();

            // Normal poll interval; raised to DEFAULT_CONNECTION_TIMEOUT_S after a
            // SatelliteServiceError and restored after a pass that reaches the end.
            int sleepSeconds = 5;

            // Loop until this task is cancelled
            while (!cm.mavnetCommMgrToken.IsCancellationRequested)
            {
                try
                {
                    byte[] message_to_mavnet = null;

                    // Sleeping at the top means the first poll happens one interval after the
                    // thread starts, and every continue below still waits before retrying.
                    Thread.Sleep(sleepSeconds * 1000);
                    
                    // if the driver has been closed, skip the processing
                    if (driver != null && driver._data.power)
                    {
                        try
                        {
                            if (driver._modem.IsOpen)
                            {
                                // Stale bytes are dropped so the status read that follows sees
                                // only fresh modem replies.
                                driver._modem.DiscardInBuffer(); // clear the buffer
                            }
                            else
                            {
                                log.Warn("OnStart() Modem serial port is not OPEN");
                                // Skips this pass; the next iteration sleeps with the current
                                // interval and checks again.
                                continue;
                            }

                            driver.ReadSatelliteStatus();
                            log.Info("Satellite RSSI: {0}", this.driver.GetRssi());
                            // Called both before the receive/send step and again after it, so
                            // buffer state changed by either step is handled in the same pass.
                            driver.CheckBufferActions();

                            // New Message means there has been a RING, or a message is waiting.      
                            if ((driver._data.ringActivated) || (driver._status.IsMtMessageInBuffer) || (driver._gssMessagesWaiting > 0))
                            {
                                log.Debug("Satellite Calling Recieve Message");
                                driver.ReceiveMessage();
                                // Stamped whenever ReceiveMessage returns, even if it produced no
                                // messages.
                                LastServerComm = DateTime.Now;

                                try
                                {
                                    foreach (var msg in driver._data.receivedMessageList)
                                    {
                                        log.Info("Received Msg from Mavnet(Satellite). Length:{0}", msg.Length);
                                        // Zero-length entries are logged but not passed to the
                                        // parser.
                                        if (msg.Length > 0)
                                        {
                                            mavnetReference.MyMavNetMavlink.ParseBytes(msg);
                                        }
                                    }
                                }
                                finally
                                {
                                    // Clearing in finally keeps a message that made the parser
                                    // throw from being parsed again next pass; the exception
                                    // itself is then caught by the inner catch below.
                                    driver._data.receivedMessageList.Clear();
                                }
                            }

                            //go ahead and Dequeue the next message, 
                            //If there is a message in the buffer then skip out. 
                            if ( driver._status.IsMoMessageInBuffer || driver._gssMessagesWaiting > 0 )  // for satellite messages this is sent when an incoming ring occurs, so we don't want to sent a bysy packet too
                            {
                                log.Debug("Skipping a msg because IsMoMessageInBuffer true.");
                                // Passes null instead of a queued message, so no outbound data is
                                // taken from the comm manager this pass.
                                driver.SendMessage(null);
                            }
                            else
                            {
                                // Size budget for GetNextMsg: without encryption 270 - 2 = 268
                                // bytes; with encryption 2 + 20 = 22 are reserved, so 248 bytes
                                // are requested.
                                int msgSizeOffset = 2; // we always add at least two (2) bytes for the checksum.
                                // if encryption is enabled, then we need to add an estimate of the location of the decrypt key.
                                if (this.UseEncryption && !string.IsNullOrEmpty(this.EncryptionKey))
                                {
                                    msgSizeOffset += DEFAULT_CONNECTION_TIMEOUT_S;
                                }

                                // When no message fits or none is queued for Satellite, nothing is
                                // sent this pass.
                                if (cm.GetNextMsg(out message_to_mavnet,
                                                    mavnetCommMgr.Destinations.Satellite,
                                                    270 - msgSizeOffset))
                                {
                                    log.Debug("Satellite Calling Send Message. Length:{0}", message_to_mavnet.Length);

                                    if (this.UseEncryption && !string.IsNullOrEmpty(this.EncryptionKey))
                                    {
                                        // encrypt message before sending

                                        // create the encryptor each time to make sure it's not saved from call to call
                                        var encryptor = new MavnetEncrypt.ChaCha20(EncryptionKey);

                                        if (encryptor != null)
                                        {
                                            message_to_mavnet = encryptor.Encrypt(message_to_mavnet);
                                        }
                                    }


                                    /* Add a checksum for transmission the modem */
                                    int checksum = 0;
                                    // Plain int sum of every byte, taken after encryption so it
                                    // covers the bytes actually transmitted.
                                    foreach (byte testbyte in message_to_mavnet)
                                        checksum += testbyte;

                                    int prechecksum_len = message_to_mavnet.Length;
                                    // Only the low 16 bits of the sum are appended, high byte
                                    // first; for bytes 0x01 and 0xFF the sum is 256, giving 0x01
                                    // then 0x00.
                                    Array.Resize(ref message_to_mavnet, prechecksum_len + 2);
                                    message_to_mavnet[prechecksum_len] = (byte) ((checksum >> 8) & 0xFF);
                                    message_to_mavnet[prechecksum_len+1] = (byte) ((checksum >> 0) & 0xFF);

                                    driver.SendMessage(message_to_mavnet);
                                    LastServerComm = DateTime.Now;

                                }

                            }

                            // Reached only when the pass completed, so a recovered link goes back
                            // to the 5-second interval.
                            sleepSeconds = 5;

                            driver.CheckBufferActions();
                            

                        }
                        catch (SatelliteServiceError ex)
                        {
                            // Service errors slow polling to 20 seconds; other exceptions below
                            // are logged without changing the interval.
                            sleepSeconds = DEFAULT_CONNECTION_TIMEOUT_S;
                            log.Error("Ignoring {0} in OnStart. {1} ", ex.GetType(), ex.Message);
                        }
                        catch (Exception ex)
                        {
                            log.Error("Ignoring {0} in OnStart. {1} ", ex.GetType(), ex.Message);
                        }
                    }                    
                }
                catch (Exception ex)
                {
                    // Catches anything thrown outside the inner try, then waits an extra 5 seconds
                    // before the loop sleeps again.
                    log.Error("Ignoring {0} in RunProcess. {1}",
                        ex.GetType(), ex.Message);

                    // keep loop steady.
                    System.Threading.Thread.Sleep(5000);
                }
            }
        }
    }
}
