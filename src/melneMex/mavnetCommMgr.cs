using System;
using System.Collections.Generic;
using System.Timers;
using System.Threading;
using melneMex;
using System.Linq;

namespace melneMex
{
    /// <summary>
    /// This is the singleton class responsible for collecting outgoing messages and 
    /// authoritatively either Sending it over the air using the appropriate driver,
    /// or placing it in a queue for sending later.
    /// 
    /// This may be overkill as of 11.20.2023
    /// </summary>
    public class mavnetCommMgr
    {
        private static mavnetCommMgr? _instance = null;
        private static readonly object _padlock = new object();
        public CancellationTokenSource mavnetCommMgrToken;

        public enum Destinations : uint
        {
            Any = 0,
            LOS = 1 << 0, // 1 * 2^0 = 1
            Cellular = 1 << 1, // 1 * 2^1 = 2
            Satellite = 1 << 2, // 1 * 2^2 = 4
        }

        protected NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// This is an ordered list of messages, deduped by message type.
        /// </summary>
        private List<mavnetMessage> MsgQueue = new List<mavnetMessage>(200); //ordered instantly ready to dispatch messages
        private List<mavnetMessage> miscMsgQueue = new List<mavnetMessage>(200); //ordered instantly ready to dispatch misc. messages
        private object MsgQueue_padlock = new object();
        private mavnetNetComm? netComm;
        private mavnetSatComm satComm; // is there any need to ever get a reference to this after start?

        private System.Timers.Timer? InternetConnectivityTimer;

        // Simply set these to false to disable the interface
        public bool IsCellularActive { get; private set; } = true; 
        public bool IsLOSActive { get; private set; } = true; 
        public bool IsSatelliteActive { get; private set; }
        public bool isConnectedtoInternet { get; private set; } = true; // default to true so commands don't get denied early on
        public bool isConnectedtoSatellite { get; private set; }
        public bool isRadioSilent { get; private set; }

        private string MyServerAddress;

        // heartbeat timestamp
        public DateTime LastServerComm { get; set; } = DateTime.MinValue;

        private MavnetCore.Mavlink.MAVLink.COMM_INTERFACE currentCOMMMode;  // Leave this to hold the current mode for now

        private mavnetCommMgr()
        {
            mavnetCommMgrToken = new CancellationTokenSource();
            MyServerAddress = mavnetConfig.GetInstance().GetConfigString("SERVER_ADDRESS", "https://dev.server.example");

            InternetConnectivityTimer = new System.Timers.Timer(10000); // start the timer for host connectivity
            InternetConnectivityTimer.Elapsed += CheckConnections;
            InternetConnectivityTimer.Start();

            if (IsCellularActive)
            {
                netComm = mavnetNetComm.GetInstance();
                currentCOMMMode = MavnetCore.Mavlink.MAVLink.COMM_INTERFACE.INTERNET;
            }

            if (IsSatelliteActive)
            {
                // This is another way to do platform check
                try
                {
                    if (!OperatingSystem.IsWindows())
                    {
                        /// LEAVE THIS IN AT 3.8.2023, was failing to raise exception during dev. It crashes later, somehow.
                        satComm = mavnetSatComm.GetInstance();
                        if (!IsCellularActive)
                        {
                            /// ONlY if the Cellular default is not active do we switch to Satellite
                            currentCOMMMode = MavnetCore.Mavlink.MAVLink.COMM_INTERFACE.SATELLITE;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // This solves an edge case for creating a mavnet instance on windows at 3.11.2023.
                    log.Warn("Satellite Connection failed. {0}", ex.Message);
                    satComm = null;
                    isConnectedtoSatellite = false;
                    IsSatelliteActive = false;
                }
            }
        }

        public static mavnetCommMgr GetInstance()
        {
            lock (_padlock)
            {

                if (_instance == null)
                {
                    _instance = new mavnetCommMgr();
                }
            }
            return _instance;
        }

        public static void Shutdown()
        {
            if (_instance != null)
            {
                _instance.InternetConnectivityTimer.Stop();// stop the timer for host connectivity
                _instance.mavnetCommMgrToken.Cancel(); //cancel all executing tasks
                OperatingSystem.IgnoreErrors(() => mavnetSatComm.Shutdown()); // shutdown the satellite
                OperatingSystem.IgnoreErrors(() => mavnetNetComm.Shutdown()); // shutdown the cellular
         }
        }

        //------======== Start of methods and interfaces

        public void SetCommModes(bool losShouldBeActive, bool cellShouldBeActive, bool satShouldBeActive)
        {

            IsLOSActive = losShouldBeActive;
            IsCellularActive = cellShouldBeActive;
            IsSatelliteActive = satShouldBeActive;
            if (IsSatelliteActive && satComm == null)
            {
                // the constructor creates the satellite driver only when satellite starts active
                satComm = OperatingSystem.IgnoreErrors(() => mavnetSatComm.GetInstance());
                IsSatelliteActive = satComm != null;
            }

            if (IsCellularActive)
            {
                // Switch into cell mode, since it is active
                this.CurrentCOMMMode = MavnetCore.Mavlink.MAVLink.COMM_INTERFACE.INTERNET;
            }
            else if (IsSatelliteActive)
            {
                // switch into satellite mode, cell inactive
                this.CurrentCOMMMode = MavnetCore.Mavlink.MAVLink.COMM_INTERFACE.SATELLITE;
            }
            else
            { 
                this.CurrentCOMMMode = MavnetCore.Mavlink.MAVLink.COMM_INTERFACE.INTERNET;
            }

            if (!losShouldBeActive && !cellShouldBeActive && !satShouldBeActive)
                this.isRadioSilent = true;
            else
                this.isRadioSilent = false;
        }

        public bool CanConnectToInternet()
        {
            if (IsCellularActive && isConnectedtoInternet)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Queues a message for dispatch; a pending message of the same type is overwritten.
        /// </summary>
        /// <param name="msg"></param>
        public void SendToMavnet(mavnetMessage msg)
        {
            lock (MsgQueue_padlock)
            {
                if (msg.MessageType == commMsgTypes.other)
                {
                    // dedup not necessary
                    this.miscMsgQueue.Insert(this.miscMsgQueue.Count, msg);
                }
                else
                {
                    for (int i = 0; i < MsgQueue.Count; i++)
                    {
                        if (MsgQueue[i].MessageType == msg.MessageType) // overwrite pending messages
                        {
                            MsgQueue[i] = msg;
                            return; // Don't add another, just overwrite the existing one and return
                        }
                    }
                    this.MsgQueue.Insert(this.MsgQueue.Count, msg);
                }
            }
        }


        /// <summary>
        /// Non-blocking function that is intended to be polled, especially if callbacks are a PITA.
        /// </summary>
        /// <param name="transport">which transport is requested, if any</param>
        /// <param name="maxLength">the max length of the resultant payload in one message</param>
        /// <param name="msg">Not guaranteed to have bytes in it, but if so, they the will be disposable</param>
        /// <returns>true if dispatchable messages found, false otherwise</returns>
        public bool GetNextMsg(out byte[] msg, Destinations transport, int maxLength = int.MaxValue)
        {
            msg = Array.Empty<byte>();
            int count = 0;

            // Only send out only if we are not radio silent
            if (this.isRadioSilent)
                return false;


            /// Sanity check. Does this instance have the physical capability to dispatch messages to this interface at all?
            if (transport == Destinations.Cellular && !IsCellularActive)
            {
                return false;
            }

            if (transport == Destinations.Satellite && !IsSatelliteActive)
            {
                return false;
            }

            if (transport == Destinations.LOS && !IsLOSActive)
            {
                return false;
            }

            /// This is a check, but should never happen. The GetNextMsg callbacks are cancelled, if the interface is deemed disconnected.
            if (transport == Destinations.Cellular) //if "any" or Cell (currently any = cell)
            {
                if (!(IsCellularActive && isConnectedtoInternet))
                    return false;
            }

            /// This is also thread-safe, so we lock the queue while we're dequeuing.
            lock (MsgQueue_padlock)
            {
                for (int i = 0; i < this.MsgQueue.Count; i++)
                {
                    //if destination == ANY  or transport is allowable
                    //destination of 0 = any
                    //0b4 = satellite
                    //0b2 = cell
                    //0b1 = radio
                    if (!this.MsgQueue[i].Sent)
                    {
                        if ((transport == Destinations.Any || (this.MsgQueue[i].AllowableTransferMethods & (byte)transport) != 0) && this.MsgQueue[i].binMsg.Length <= (maxLength - msg.Length))
                        {
                            int off = msg.Length;
                            Array.Resize(ref msg, (off + this.MsgQueue[i].binMsg.Length));
                            Buffer.BlockCopy(this.MsgQueue[i].binMsg, 0, msg, off, this.MsgQueue[i].binMsg.Length);
                            this.MsgQueue[i].Sent = true; // mark it sent, it will be deleted after the loop
                            count++;
                        }
                    }
                }

                //remove all the sent messages
                this.MsgQueue.RemoveAll(x => x.Sent);


                //***************
                // dump all the msgs from the misc holding queue to try to get one sent. If it fails,
                // send it back to the queue for re-try later
                for (int i = 0; i < this.miscMsgQueue.Count; i++)
                {
                    //if destination == ANY  or transport is allowable
                    //destination of 0 = any
                    //0b4 = satellite
                    //0b2 = cell
                    //0b1 = radio
                    if (!this.miscMsgQueue[i].Sent)
                    {
                        if ((transport == Destinations.Any || (this.miscMsgQueue[i].AllowableTransferMethods & (byte)transport) != 0) && this.miscMsgQueue[i].binMsg.Length <= (maxLength - msg.Length))
                        {
                            int off = msg.Length;
                            Array.Resize(ref msg, (off + this.miscMsgQueue[i].binMsg.Length));
                            Buffer.BlockCopy(this.miscMsgQueue[i].binMsg, 0, msg, off, this.miscMsgQueue[i].binMsg.Length);
                            this.miscMsgQueue[i].Sent = true; // mark it sent, it will be deleted after the loop
                            count++;
                        }
                    }
                }

                //remove all the sent messages
                this.miscMsgQueue.RemoveAll(x => x.Sent);
            }

            if (count > 0)
            {
                return true;
            }
            else
            {
                msg = null;
                return false;
            }
        }

        /// <summary>
        /// Gets the last known signal strength from the requested interface
        /// </summary>
        /// <param name="rssi_interface"></param>
        public sbyte GetRSSI(Destinations rssi_interface)
        {
            switch (rssi_interface)
            {
                default:
                case Destinations.Any:
                    throw new NotSupportedException();

                case Destinations.Satellite:
                    if (!IsSatelliteActive || satComm == null) return -1;
                    return (sbyte)satComm.GetRSSI();

                case Destinations.Cellular:
                    if (!IsCellularActive|| netComm == null) return -1;
                    return (sbyte)netComm.GetRSSI();
                    
                case Destinations.LOS:
                    return 0; // nonsense for now

            }
        }

        /// <summary>
        /// This switches modes between cellular and satellite manually. 
        /// This is also performed on state updates params on the server
        /// </summary>
        public MavnetCore.Mavlink.MAVLink.COMM_INTERFACE CurrentCOMMMode
        {
            get { return currentCOMMMode; }
            set
            {

                if (currentCOMMMode != value)
                {
                    if (value == MavnetCore.Mavlink.MAVLink.COMM_INTERFACE.INTERNET)
                    {
                        if (!IsCellularActive) return; // Cancel if this is infact disabled.
                    }
                    if (value == MavnetCore.Mavlink.MAVLink.COMM_INTERFACE.SATELLITE)
                    {
                        if (!IsSatelliteActive) return; // Cancel if this is infact disabled.
                    }

                    if (value == MavnetCore.Mavlink.MAVLink.COMM_INTERFACE.INTERNET)
                    {
                        ConfigureForCellular();

                    }
                    else
                    {
                        ConfigureForSatellite();
                    }

                    currentCOMMMode = value;
                }
            }
        }

        public void ConfigureForSatellite()
        {
            // already in that mode do no work
            if (CurrentCOMMMode == MavnetCore.Mavlink.MAVLink.COMM_INTERFACE.SATELLITE) { return; }

            Mavnet mavnet_instance = Mavnet.GetInstance();

            // Set mavnet timing intervals
            mavnet_instance.SetStateInterval(mavnet_instance.satellite_state_interval);

            // Stop heartbeats
            mavnet_instance.MavnetHeartbeatTimer.Stop();

            // Stop any internet reliant activities
            mavnet_instance.ConfigCheckTimer.Stop();

            // Set SensorManager interval
            SensorManager.GetInstance().SetStateInterval(mavnet_instance.satellite_state_interval);

            // Last things
            currentCOMMMode = MavnetCore.Mavlink.MAVLink.COMM_INTERFACE.SATELLITE;
        }

        public void ConfigureForCellular()
        {
            if (CurrentCOMMMode == MavnetCore.Mavlink.MAVLink.COMM_INTERFACE.INTERNET) { return; }

            Mavnet mavnet_instance = Mavnet.GetInstance();

            mavnet_instance.SetStateInterval(mavnet_instance.cellular_state_interval);

            mavnet_instance.MavnetHeartbeatTimer.Start();

            mavnet_instance.ConfigCheckTimer.Start();

            SensorManager.GetInstance().SetStateInterval(mavnet_instance.cellular_state_interval);

            this.currentCOMMMode = MavnetCore.Mavlink.MAVLink.COMM_INTERFACE.INTERNET;
        }

        /// <summary>
        /// Periodic check of the satellite and internet connectivity.
        /// </summary>
        private async void CheckConnections(Object sender, ElapsedEventArgs e)
        {
            try
            {
                var prev_ConnectedToSat = this.isConnectedtoSatellite;
                var prev_IsCellularConnected = this.isConnectedtoInternet;

                //sat
                if (IsSatelliteActive && satComm != null)
                {
                    //check sat status
                    this.isConnectedtoSatellite = satComm.IsConnected();
                }
                else
                {
                    this.isConnectedtoSatellite = false; // No chance at using it
                }

                if ((prev_ConnectedToSat != this.isConnectedtoSatellite) && this.isConnectedtoSatellite)
                {
                    log.Info("Satellite is CONNECTED!");
                }

                if ((prev_ConnectedToSat != this.isConnectedtoSatellite) && !this.isConnectedtoSatellite)
                {
                    log.Info("Satellite is NO LONGER Connected!");
                }


                //internet

                // These are sanity checks, remove these details if this becomes a larger codebase
                if (!IsCellularActive) 
                { 
                    this.isConnectedtoInternet = false;
                    return; 
                }

                try
                {
                    if (await (netComm?.MavnetCommCheck())) // might be able to connect to mavnet, by default
                    {
                        this.isConnectedtoInternet = true;

                        // This event gets marked when the change is detected
                        if (prev_IsCellularConnected != this.isConnectedtoInternet)
                        {
                            log.Info("Connected to the Internet");
                            SensorManager.GetInstance().ProcessCommand(SensorCommands.InternetCommOn, null);
                        }

                        this.CurrentCOMMMode = MavnetCore.Mavlink.MAVLink.COMM_INTERFACE.INTERNET;

                    }
                    else
                    {
                        this.isConnectedtoInternet = false; // Failed, so still/now off

                        // This event gets marked when the change is detected
                        if ((prev_IsCellularConnected != this.isConnectedtoInternet) && !this.isConnectedtoInternet)
                        {
                            log.Warn("Lost connection to the Internet");
                            SensorManager.GetInstance().ProcessCommand(SensorCommands.InternetCommOff, null);
                        }

                        this.CurrentCOMMMode = MavnetCore.Mavlink.MAVLink.COMM_INTERFACE.SATELLITE;

                    }
                }
                catch (Exception ex)
                {
                    log.Warn("Ignoring {0} in CheckConnections(commCheck). {1}", ex.GetType(), ex.Message);
                    this.isConnectedtoInternet = false; // Failed, so still/now off
                    // This event gets marked when the change is detected
                    if ((prev_IsCellularConnected != this.isConnectedtoInternet) && !this.isConnectedtoInternet)
                    {
                        log.Warn("Lost connection to the Internet");
                    }


                }
            }
            catch (Exception ex)
            {
                log.Warn("Unhandled {0} in CheckConnections. {1}", ex.GetType(), ex.Message);
            }
            finally
            {
                if (!mavnetCommMgrToken.IsCancellationRequested)
                    InternetConnectivityTimer.Enabled = true;
            }

        }
    }
}
