/*
 * Runs a single shared object that links flight-controller MAVLink traffic, a MAVNet server and a
 * local gstd video pipeline. Bytes from UDP or UART go into one parser, and Base64 MAVLink decoded
 * from server JSON replies goes into a second one; both pass parsed packets to the AlvoLia
 * instance, tagged "apm" or "mavnet". Initialize loads identity and intervals from mavnetConfig,
 * advances the stored boot counter, and starts four timers: a video-server probe that starts or
 * stops the gstd "server" pipeline, a 60 s registration, a 10 s heartbeat check and a
 * self-rearming state broadcast. Outgoing packets all go through mavnetCommMgr.SendToMavnet, and
 * Shutdown stops everything and clears the shared instance.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Threading;
using System.Timers;
using Timer = System.Threading.Timer;
using MavnetCore.Mavlink;
using MAVLink = MavnetCore.Mavlink.MAVLink;
using NLog;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace melneMex
{
    public class Mavnet
    {
        /// <summary>
        /// Guards creation of the shared instance in GetInstance so that two threads calling it at
        /// once cannot both construct one.
        /// </summary>
        static readonly object _padlock = new object();
        public static string version = "melneMex 0.01a";


        private static string MySerialNumber = "";
        private static string MyCommGroup = "";
        private static string MyCallSign = "";
        private static ulong MyBootCounter = 0;
        public static string MyAPIKey = "";

        /// <summary>
        /// Replaced in Initialize by the SERVER_ADDRESS config value before webclient is built, so
        /// this value is only a starting default.
        /// </summary>
        private static string MyServerAddress = "https://fleet-server.example";

        /// <summary>
        /// Combined with port 5080 in Initialize to form the base address that the connectivity
        /// probe polls.
        /// </summary>
        private static string MyVideoServerAddress = "https://video-server.example";
        private const string TAG = "melneMex Mavnet.cs";

        /// <summary>
        /// Seeded in Initialize with the boot counter shifted left 16 bits and then only advanced
        /// through ReadIncrementSequence.
        /// </summary>
        private long state_sequence = 0;
        public int MySysID = 1;
        public int melneMexGCSId = 254;
        public bool isMavlinkSetup;
        public string MyDeviceToken = "";
        NLog.Logger log = LogManager.GetCurrentClassLogger();
        bool isConnectedtoInternet = false;
        bool waitingforVideoFlag = false;
        private const int RequestLocationId = 0;
        /// <summary>
        /// Count of successful probes, used with internetFailure by CheckforVideoServer to decide
        /// when to start or stop the video pipeline.
        /// </summary>
        int internetSuccess = 0;
        int internetFailure = 0;
        System.Threading.Timer ConnectivityTimer;

        Interface_types interface_type { get; set; }

        private bool isHeartbeatEnabled = true;

        static Mavnet _instance = null;

        /// <summary>
        /// The first call must supply interfaceType or it throws ArgumentNullException; later calls
        /// return the existing instance and ignore the argument, and after Shutdown the next call
        /// needs it again.
        /// </summary>
        public static Mavnet GetInstance(Interface_types? interfaceType = null)
        {
            lock (_padlock)
            {
                if (_instance == null)
                {
                    if (interfaceType is null)
                    {
                        throw new ArgumentNullException("Interface can not be null");
                    }
                    _instance = new Mavnet((Interface_types)interfaceType);
                }
                return _instance;
            }
        }
        public AlvoLia alvolia;
        public Program MyProgram;
        public HttpClient webclient;
        private HttpClient videoCheckClient;

        public MavnetParser MyAPMMavlink;
        public MavnetParser MyMavNetMavlink;
        public System.Timers.Timer ConfigCheckTimer = new System.Timers.Timer();
        public System.Timers.Timer MavnetHeartbeatTimer = new System.Timers.Timer();

        private System.Timers.Timer StateMessageTimer = new System.Timers.Timer();
        bool standby = false;
        private int cell_state_interval;

        private int sat_state_interval;

        /// <summary>
        /// Is the FC connected and comm with it are getting messages
        /// </summary>
        public bool isFCConnected { get; private set; }

        /// <summary>
        /// Private so that instances come only from GetInstance; Initialize starts timers, so
        /// constructing one has side effects at once.
        /// </summary>
        private Mavnet(Interface_types Myinterface)
        {
            interface_type = Myinterface;
            Initialize();
        }

        /// <summary>
        /// Setting the same value does nothing; a new value is stored, all five settings are saved
        /// via WriteConfig, and the timer changes only if the current comm mode is INTERNET. The
        /// satellite property below works the same way for SATELLITE mode.
        /// </summary>
        public int cellular_state_interval { get => cell_state_interval; set { if (cell_state_interval != value) { cell_state_interval = value; WriteConfig(); if (mavnetCommMgr.GetInstance().CurrentCOMMMode == MAVLink.COMM_INTERFACE.INTERNET) SetStateInterval(value); } } }
        public int satellite_state_interval { get => sat_state_interval; set { if (sat_state_interval != value) { sat_state_interval = value; WriteConfig(); if (mavnetCommMgr.GetInstance().CurrentCOMMMode == MAVLink.COMM_INTERFACE.SATELLITE) SetStateInterval(value); } } }
        ///// <summary>
        ///// Sets the Cellular & Satellite state broadcast interval in msec
        ///// </summary>
        public void SetStateInterval(int interval_in_msec)
        {
            // Zero becomes int.MaxValue milliseconds, which in practice stops periodic sends while
            // still leaving the timer valid; for example 5000 stays 5000 and 0 becomes about 24.8
            // days.
            StateMessageTimer.Interval = interval_in_msec == 0 ? int.MaxValue : interval_in_msec;
            // Sends a state message at once so the new rate does not wait for the first tick;
            // SensorManager receives the raw value, including zero.
            OnStateMessageTimer(null, null);
            SensorManager.GetInstance().SetStateInterval(interval_in_msec);
        }

        /// <summary>
        /// Application Level Standby. Broadcast of ARC State stopped when true.
        /// </summary>
        public bool Standby
        {
            get { return standby; }
            set
            {
                // Entering standby disables the timer; the call below still sends one state
                // message, and its finally block does not rearm because standby is already true.
                StateMessageTimer.Enabled = !value;
                standby = value;
                OnStateMessageTimer(null, null);
            }
        }

        /// <summary>
        /// Every 6 s, starting at once, the connectivity timer calls this; a reply from the video
        /// server counts as a success and any exception counts as a failure.
        /// </summary>
        private async void CheckforVideoServer(object state)
        {
            try
            {
                var config = mavnetConfig.GetInstance();
                // Convert.ToInt32 on a null bitrate returns 0, so a missing bitrate also counts as
                // disabled; a non-numeric bitrate throws and is handled below as a failed probe.
                if (config.appConfig["VIDEOSERVER_HOST"] == null || config.appConfig["VIDEOSERVER_HOST"] == "" ||
                    config.appConfig["VIDEOSERVER_PORT"] == null || config.appConfig["VIDEOSERVER_PORT"] == "" ||
                    Convert.ToInt32(config.appConfig["VIDEOSERVER_BITRATE"]) == 0)
                {
                    this.log.Info("Video Server is either not configured or disabled, stopping CheckVideoServer.");
                    // Stops further timer callbacks because there is nothing to stream to.
                    ConnectivityTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    return;
                }

                // The empty URI requests the root of the base address; a 2 s timeout or a
                // connection error throws into the catch block.
                using var response = await this.videoCheckClient
                    .GetAsync("");

                // A non-success status throws here, so only 2xx replies count as connectivity.
                response.EnsureSuccessStatusCode();

                string responseBody = await response.Content.ReadAsStringAsync();

                // note successful connect
                if (!isConnectedtoInternet &&
                    ++this.internetSuccess > 2)
                {
                    // The third success while disconnected passes the check; the counter is then
                    // pulled back to 2, so if the pipeline cannot start yet, the next success
                    // retries instead of needing three more.
                    this.internetSuccess--;
                    internetFailure = 0;
                    this.log.Info("Connected to the internet, trying to start video stream to server...");

                    bool isgstServerFound = false;

                    if (config.appConfig["VIDEOSERVER_HOST"] != null && config.appConfig["VIDEOSERVER_PORT"] != null
                               && Convert.ToInt32(config.appConfig["VIDEOSERVER_BITRATE"]) != 0)
                    {
                        string gstPipelines = "";
                        // IgnoreErrors makes a missing or failing gst-client give an empty string,
                        // which takes the "not running" branch below rather than throwing.
                        OperatingSystem.IgnoreErrors(() => gstPipelines = ShellHelper.Bash("gst-client list_pipelines").Trim());
                        if (gstPipelines != "")
                        {
                            // The command runs a second time and its output is parsed as JSON; the
                            // pipeline list is searched for a node named "server".
                            JObject gstResult = JObject.Parse(ShellHelper.Bash("gst-client list_pipelines"));
                            if (gstResult != null && gstResult["response"]["nodes"] != null)
                            {
                                foreach (var item in gstResult["response"]["nodes"])
                                {
                                    string gstPipelineName = (string)item["name"];
                                    if (gstPipelineName == "server")
                                    {
                                        isgstServerFound = true;
                                        break;
                                    }
                                }
                            }
                            if (isgstServerFound)
                            {
                                // The connected flag is set only once the pipeline is found, so
                                // while gstd is still starting, later successes keep retrying.
                                isConnectedtoInternet = true;
                                this.log.Info("Starting the video server pipeline");
                                OperatingSystem.IgnoreErrors(() => ShellHelper.Bash("gst-client pipeline_play server"));
                            }
                            else
                            {
                                this.log.Warn("gstd server pipeline was NOT found, check video service configuration if this is unexpected!");
                                ConnectivityTimer.Change(Timeout.Infinite, Timeout.Infinite);
                            }
                        }
                        else
                        {
                            this.log.Warn("gst-client was NOT found to be running, maybe it is still starting...");
                        }
                    }
                    else
                    {
                        this.log.Warn("Video server stream not started because configuration data not found or bitrate=0");
                        ConnectivityTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    }
                }

            }
            catch
            {
                // note failure to connect
                if (++this.internetFailure > 5 && isConnectedtoInternet)
                {
                    this.log.Warn("Lost connection to the Internet");
                    this.internetSuccess = 0;
                    this.internetFailure = 11;
                    isConnectedtoInternet = false;
                    this.log.Info("Stopping the video server pipeline");
                    OperatingSystem.IgnoreErrors(() => ShellHelper.Bash("gst-client pipeline_stop server"));
                }
            }
        }

        /// <summary>
        /// UDP and UART input both feed the same flight-controller parser, whose PacketReceived
        /// event fires MyAPMMavlink_PacketReceived.
        /// </summary>
        public void Udp_client_PacketReceived(byte[] e)
        {
            MyAPMMavlink.ParseBytes(e);
        }

        public void Uart_DataReceived(byte[] e)
        {
            MyAPMMavlink.ParseBytes(e);
        }

        /// <summary>
        /// Drops trailing zero bytes by resizing to just past the last non-zero byte; {1,2,0,0}
        /// becomes {1,2}, and an all-zero or empty array gives length 0 because FindLastIndex
        /// returns -1.
        /// </summary>
        public static byte[] TrimEnd(byte[] array)
        {
            int lastIndex = Array.FindLastIndex(array, b => b != 0);

            Array.Resize(ref array, lastIndex + 1);

            return array;
        }

        /// <summary>
        /// Atomic increment, so timer threads can call this at the same time; for boot counter 3
        /// the seed is 196608 and the first call returns 196609.
        /// </summary>
        public long ReadIncrementSequence()
        {
            return System.Threading.Interlocked.Increment(ref state_sequence);
        }
        private void Initialize()
        {
            var config = mavnetConfig.GetInstance();
            // Get needed Configs into memory
            MySerialNumber = config.appConfig["SERIAL_NUMBER"];
            MyDeviceToken = config.appConfig["DEVICE_TOKEN"];
            MyServerAddress = config.appConfig["SERVER_ADDRESS"];
            // int.Parse throws if MavnetSysid or melneMexGCSId is missing or not numeric, and the
            // instance is then never created.
            MySysID = int.Parse(config.appConfig["MavnetSysid"]);
            melneMexGCSId = int.Parse(config.appConfig["melneMexGCSId"]);
            MyCommGroup = config.appConfig["CommGroup"];
            MyCallSign = config.appConfig["CallSign"];
            // A stored counter of 0 is replaced by the current epoch seconds; the value used is
            // then saved plus one, so each start sees a higher counter.
            if (ulong.Parse(config.appConfig["BootCounter"]) == 0)
                MyBootCounter = Utils.epoch_sec();
            else
                MyBootCounter = ulong.Parse(config.appConfig["BootCounter"]);

            // Written to the fields directly so that the property setters, which save config and
            // touch timers, do not run during setup.
            cell_state_interval = (int)config.GetConfigInteger("CellStateInterval", 5000);
            sat_state_interval = (int)config.GetConfigInteger("SatStateInterval", 5000);

            // The boot counter fills the bits above the low 16, which count messages within this
            // run.
            state_sequence = ((long)MyBootCounter) << 16;
            config.UpdateConfig("BootCounter", MyBootCounter + 1);

            // Two separate parsers keep flight-controller and server streams apart so that each
            // handler can tag its source.
            MyAPMMavlink = new MavnetParser(null);
            MyAPMMavlink.PacketReceived += MyAPMMavlink_PacketReceived;

            MyMavNetMavlink = new MavnetParser(null);
            MyMavNetMavlink.PacketReceived += MyMavNetMavlink_PacketReceived;

            webclient = new HttpClient();
            webclient.BaseAddress = new Uri(MyServerAddress);
            webclient.DefaultRequestHeaders.Add("Authorization", $"Bearer {MyDeviceToken}");
            webclient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // Server requests give up after 5 s, which bounds how long the blocking call in
            // FlushDataAtServer can hold the webclient lock.
            webclient.Timeout = new TimeSpan(0, 0, 5); ;

            // Check for Internet connectivity.
            videoCheckClient = new HttpClient();
            videoCheckClient.BaseAddress = new Uri(MyVideoServerAddress + ":5080");
            videoCheckClient.Timeout = new TimeSpan(0, 0, 2);
            // A due time of 0 makes the first probe run at once on a thread-pool thread, with
            // repeats every 6000 ms.
            ConnectivityTimer = new Timer(CheckforVideoServer, null, 0, 6000);

           
            // Created before the timers start, because their handlers read alvolia and its
            // arc_system.
            alvolia = new AlvoLia(this);

            ConfigCheckTimer.Interval = 60000; //60 seconds
            ConfigCheckTimer.Elapsed += OnConfigCheckTimer;
            ConfigCheckTimer.Enabled = true;

            MavnetHeartbeatTimer.Interval = 10000;  //Timer interval - how often the check occurs.
            MavnetHeartbeatTimer.Elapsed += OnMavnetHeartBeatTimer;
            MavnetHeartbeatTimer.Enabled = true;

            // The starting interval matches the comm mode in use now; a later mode change is
            // applied through SetStateInterval.
            StateMessageTimer.Interval = mavnetCommMgr.GetInstance().CurrentCOMMMode == MAVLink.COMM_INTERFACE.SATELLITE ? sat_state_interval : cell_state_interval;
            StateMessageTimer.Elapsed += OnStateMessageTimer;
            StateMessageTimer.Enabled = true;
            // One-shot mode: OnStateMessageTimer restarts the timer in its finally block, so ticks
            // never overlap even when a send is slow.
            StateMessageTimer.AutoReset = false;

        }

        /// <summary>
        /// Runs for each packet decoded from server replies in UploadStringCallback.
        /// </summary>
        private void MyMavNetMavlink_PacketReceived(object sender, MavnetMessage e)
        {
            log.Debug("Processing Mavnet(Cellular) Type:{0}", e.message_name);
            alvolia.process_packet(e, "mavnet");
        }

        /// <summary>
        /// Also called directly with null arguments by SetStateInterval and Standby; early returns
        /// still reach the finally block, so the timer is rearmed unless in standby.
        /// </summary>
        private void OnStateMessageTimer(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                if (alvolia == null)
                    return;
                MavnetMessage msg = alvolia.get_state_message();
                if (msg == null)
                    return;

                // The state message is serialized and queued as arcsystem_State; mavnetCommMgr
                // picks how it is sent.
                mavnetCommMgr.GetInstance().SendToMavnet(new mavnetMessage(commMsgTypes.arcsystem_State)
                {
                    binMsg = msg.toBytes()
                });
                
            }
            catch (Exception exc)
            {
                log.Error("Unhandled {0} in OnStateMessageTimer. {1}", exc.GetType(), exc.Message);
            }
            finally
            {
                if (!standby)
                    StateMessageTimer.Start();
            }
        }
        private void MyAPMMavlink_PacketReceived(object sender, MavnetMessage e)
        {
            // Any parsed packet from the flight controller marks it connected; only Shutdown sets
            // this back to false.
            isFCConnected = true;
            alvolia?.process_packet(e, "apm");
        }

        public void SendToAPM(byte[] data)
        {
            Program.WriteDatatoFMU(data);
        }

        /// <summary>
        /// Stops all timers and disposes both HTTP clients before clearing references, so a later
        /// GetInstance builds a fresh instance from config.
        /// </summary>
        public static void Shutdown()
        {
            if (_instance == null) return;

            _instance.isFCConnected = false;
            _instance.ConfigCheckTimer.Stop();
            _instance.MavnetHeartbeatTimer.Stop();
            _instance.StateMessageTimer.Stop();
            _instance.ConnectivityTimer?.Dispose();
            _instance.webclient?.Dispose();
            _instance.videoCheckClient?.Dispose();
            if (_instance.alvolia != null)
            {
                if (_instance.alvolia.arc_system != null)
                {
                    _instance.alvolia.arc_system = null;
                }
                _instance.alvolia = null;
            }
            _instance = null;

        }

        private void OnConfigCheckTimer(object sender, ElapsedEventArgs e)
        {
            RegisterWithServer();
        }

        private void FlushDataAtServer()
        {
            try
            {
                var requestData = new Dictionary<string, string>
                {
                    { "SerialNumber", MySerialNumber }
                };
                // Locking on the shared client serializes these blocking flush calls with any
                // other code that locks webclient.
                lock (webclient)
                {
                    string json = JsonConvert.SerializeObject(requestData);
                    var req = new HttpRequestMessage(HttpMethod.Post, "/api/AssetFlush");
                    req.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                    // Blocks on .Result until the whole body is read or the 5 s timeout throws;
                    // send failures reach the outer catch.
                    using var response = webclient.SendAsync(req, HttpCompletionOption.ResponseContentRead).Result;
                    try
                    {
                        response.EnsureSuccessStatusCode();
                        using (HttpContent content = response.Content)
                        {
                            string responseBody = content.ReadAsStringAsync().Result;
                            // The flush reply is handled like any server reply, so embedded
                            // MAVLink is parsed and LastServerComm is updated.
                            UploadStringCallback(responseBody);
                        }
                    }
                    catch (Exception exc)
                    {
                        log.Error("Ignoring {0} in FlushDataAtServer FAILED. {1}", exc.GetType(), exc.Message);
                    }
                }
            }
            catch
            {
                log.Error("Error doing flush request");
            }

        }

        /// <summary>
        /// Runs every 60 s from ConfigCheckTimer and does nothing until alvolia has an arc_system,
        /// since its system_type is needed.
        /// </summary>
        public void RegisterWithServer()
        {
            if (alvolia.arc_system != null)
            {
                try
                {
                    log.Info("Registering with Callsign: " + MyCallSign + " MAVnet sysid: " + MySysID.ToString() + " CommGroup: " + MyCommGroup);
                    MAVLink.mavlink_mavnet_comm_registration_t reg = new MAVLink.mavlink_mavnet_comm_registration_t();
                    // Names are NUL-padded to 16 and 24 bytes; longer strings are not cut, and the
                    // serial number is encoded without padding.
                    reg.comm_group_name = System.Text.Encoding.ASCII.GetBytes(MyCommGroup.PadRight(16, '\0'));
                    reg.callsign = System.Text.Encoding.ASCII.GetBytes(MyCallSign.PadRight(24, '\0'));
                    reg.serial_number = System.Text.Encoding.ASCII.GetBytes(MySerialNumber);
                    reg.system_type = (byte)alvolia.arc_system.system_type;
                    reg.micro_hard_id = 0;
                    MavnetMessage msg = new MavnetMessage();
                    // The packet is built with the current MySysID, which a configuration message
                    // from the server can change.
                    byte[] binMsg = msg.GenerateMAVLinkPacket(MAVLink.MAVLINK_MSG_ID.MAVNET_COMM_REGISTRATION, reg, (byte)MySysID, 0);
                    mavnetCommMgr.GetInstance().SendToMavnet(new mavnetMessage(commMsgTypes.mavnet_Register) { binMsg = binMsg });
                }
                catch
                {
                    log.Error("Error registering");
                }
            }
        }

        /// <summary>
        /// Expects a JSON object with a "Status" string and an optional Base64 "Mavlink" field; a
        /// missing or invalid body is logged, not thrown.
        /// </summary>
        public void UploadStringCallback(string json)
        {
            try
            {
                JObject result = JObject.Parse(json);
                if (result != null)
                {
                    // Set before the status check, so even a non-OK reply counts as server contact
                    // and delays the fallback heartbeat.
                    mavnetCommMgr.GetInstance().LastServerComm = DateTime.Now; // track time of last comm with server
                    string status = (string)result["Status"] ?? "";
                    if (!status.Equals("OK"))
                    {
                        this.log.Warn("Mavlink server returned {0} for status.", status);
                    }
                    var MavlinkStr = (string)result["Mavlink"] ?? "";
                    // Empty or one-character values are skipped; otherwise the decoded bytes fire
                    // MyMavNetMavlink_PacketReceived.
                    if (MavlinkStr.Length > 1)
                    {
                        byte[] response = Convert.FromBase64String(MavlinkStr);
                        MyMavNetMavlink.ParseBytes(response);
                    }

                }
            }
            catch (Exception exc)
            {
                log.Error("Unhandled {0} in UploadStringCallback (webclient callback). {1}", exc.GetType(), exc.Message);
            }
        }

        /// <summary>
        /// Builds the same MAVNET_MESSAGE packet as SendArcMessage but returns its bytes for the
        /// caller to send.
        /// </summary>
        public byte[] MakeArcMessage(MAVLink.MAV_SEVERITY severity, string text)
        {
            MAVLink.mavlink_mavnet_message_t message = new MAVLink.mavlink_mavnet_message_t();
            message.severity = severity;
            message.text = text;
            message.time_usec = Utils.epoch_usec(); // us since 1970
            MavnetMessage msg = new MavnetMessage();
            msg.GenerateMAVLinkPacket(MAVLink.MAVLINK_MSG_ID.MAVNET_MESSAGE, message, (byte)MySysID);
            return msg.toBytes();
        }

        public void SendArcMessage(MAVLink.MAV_SEVERITY severity, string text)
        {
            MAVLink.mavlink_mavnet_message_t message = new MAVLink.mavlink_mavnet_message_t();
            message.severity = severity;
            message.text = text;
            message.time_usec = Utils.epoch_usec(); // us since 1970
            MavnetMessage msg = new MavnetMessage();
            msg.GenerateMAVLinkPacket(MAVLink.MAVLINK_MSG_ID.MAVNET_MESSAGE, message, (byte)MySysID);
            // Queued with the generic "other" type, unlike state, register and heartbeat traffic.
            mavnetCommMgr.GetInstance().SendToMavnet(new mavnetMessage(commMsgTypes.other) { binMsg = msg.toBytes() });
        }

        /// <summary>
        /// Runs every 10 s but sends only after more than 120 s without server contact; for example
        /// 130 s since the last reply sends one, and 60 s sends nothing.
        /// </summary>
        private void OnMavnetHeartBeatTimer(object sender, ElapsedEventArgs e)
        {
            double secSinceLastServerComm = (DateTime.Now - mavnetCommMgr.GetInstance().LastServerComm).TotalSeconds;
            if (isHeartbeatEnabled && secSinceLastServerComm > 120)
            {
                if (alvolia.arc_system == null)
                    return;
                log.Info("Sending HB to MAVNet server, Last Server Comm: " + Math.Round(secSinceLastServerComm, 0).ToString());
                try
                {
                    // The dictionary indexer throws if no heartbeat has been buffered yet; the
                    // catch logs it and the check repeats on the next tick.
                    MAVLink.mavlink_heartbeat_t template = alvolia.arc_system.message_buffer[typeof(MAVLink.mavlink_heartbeat_t).Name].payload as MAVLink.mavlink_heartbeat_t;
                    if (template == null) return;

                    MAVLink.mavlink_heartbeat_t payload = new MAVLink.mavlink_heartbeat_t();
                    payload.type = alvolia.arc_system.system_type;
                    payload.system_status = template.system_status;
                    MavnetMessage msg = new MavnetMessage();
                    // Sent with system id 255 rather than MySysID, copying only type and status
                    // from the vehicle.
                    byte[] binMsg = msg.GenerateMAVLinkPacket(MAVLink.MAVLINK_MSG_ID.HEARTBEAT, payload, 255);
                    mavnetCommMgr.GetInstance().SendToMavnet(new mavnetMessage(commMsgTypes.mavnet_Heartbeat) { binMsg = binMsg, AllowableTransferMethods = (byte)mavnetCommMgr.Destinations.Cellular /* must use cellular side of server */ });
                }
                catch (Exception exc)
                {
                    log.Error("Unhandled {0} in OnMavnetHeartBeatTimer. {1}", exc.GetType(), exc.Message);
                }
            }
        }
        #region MAVNET

        /// <summary>
        /// Applies callsign, comm group and MAVLink id assigned by the server and saves them; a
        /// payload of another type changes nothing but is still logged.
        /// </summary>
        internal void configuration(string source, MavnetMessage msg)
        {
            MAVLink.mavlink_mavnet_comm_group_configuration_t comm = msg.payload as MAVLink.mavlink_mavnet_comm_group_configuration_t;
            if (comm != null)
            {
                MyCallSign = System.Text.Encoding.ASCII.GetString(comm.callsign).TrimEnd('\0');
                MyCommGroup = System.Text.Encoding.ASCII.GetString(comm.comm_group_name).TrimEnd('\0');
                MySysID = comm.mavlink_id;
                log.Info("Got configuration: " + MyCallSign + " MAVnet sysid: " + MySysID.ToString() + " CommGroup: " + MyCommGroup);
                WriteConfig();
            }
            log.Info("got configuration message");
        }

        /// <summary>
        /// Rewrites all five stored values each time, so changing one interval also saves the
        /// current identity fields.
        /// </summary>
        private void WriteConfig()
        {
            var config = mavnetConfig.GetInstance();
            // Save values to the SQLite file - either to update or just re-store value
            config.UpdateConfig("MavnetSysid", MySysID);
            config.UpdateConfig("CommGroup", MyCommGroup);
            config.UpdateConfig("CallSign", MyCallSign);
            config.UpdateConfig("CellStateInterval", cellular_state_interval);
            config.UpdateConfig("SatStateInterval", satellite_state_interval);
        }

        #endregion

    }
    ///////////////
    // MAVNET GUI
    ///////////////

    public class GUIVehicleInfo
    {
        /// <summary>
        /// Holds a snapshot of vehicle type, GPS fix, attitude, position and mode; lat and lon are
        /// stored as the integers given.
        /// </summary>
        public GUIVehicleInfo(string _vehicle_type, byte _fix_type, float _roll, float _pitch, int _lat, int _lon, string _mode)
        {
            VehicleType = _vehicle_type;
            Lat = _lat;
            Lon = _lon;
            Roll = _roll;
            Pitch = _pitch;
            Fix_Type = _fix_type;
            Mode = _mode;
        }
        public string VehicleType { set; get; }
        public int Lat { set; get; }
        public int Lon { set; get; }
        public byte Fix_Type { get; set; }
        public float Roll { get; set; }
        public float Pitch { get; set; }
        public string Mode { get; set; }
    }

    /// <summary>
    /// Pairs a serial number with a connected flag and a last-connection text.
    /// </summary>
    public class MavnetConnection
    {
        public MavnetConnection(bool _IsConnected, string _lastconn, string _serialnumber)
        {
            IsConnected = _IsConnected;
            LastConn = _lastconn;
            SerialNumber = _serialnumber;
        }
        public bool IsConnected { get; set; }
        public string LastConn { get; set; }
        public string SerialNumber { get; set; }
    }

    public class Endpoints
    {
        /// <summary>
        /// Holds the single endpoint entry of an srtStatus.
        /// </summary>
        public Srt0000p8000 srt0000p8000 { get; set; }
    }

    public class srtStatus
    {
        public string message { get; set; }
        public Endpoints endpoints { get; set; }
    }

    /// <summary>
    /// Describes one SRT endpoint: address, port, timing and packet settings, an optional
    /// passphrase, stream naming and whether audio, video or the connection is closed.
    /// </summary>
    public class Srt0000p8000
    {
        public string id { get; set; }
        public string ip { get; set; }
        public int port { get; set; }
        public int frameType { get; set; }
        public int latency { get; set; }
        public int reorder { get; set; }
        public int overhead { get; set; }
        public int keyLength { get; set; }
        public string passphrase { get; set; }
        public string contextpath { get; set; }
        public string streamname { get; set; }
        public bool audio { get; set; }
        public bool video { get; set; }
        public bool closed { get; set; }
    }
}
