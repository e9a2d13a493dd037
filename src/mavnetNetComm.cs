using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

using NLog;
using NLog.Fluent;
using Newtonsoft.Json;


namespace melneMex
{
    // This class is used to send and receive data with the Mavnet Server
    // The generic payload of a message (i.e. a MavnetCore message) is encoded to base64
    // and transmitted with the serial number in a g{serial,base64payload} structure.

    // The mavnetCommMgr maintains two Channels, a ToMaveore channel and a ToMavnetServer channel.
    // The mavnetNetComm thread pops off messages from the ToMavnetServer channel and send it to the server.
    // Responses from the server are base64 encoded and sent to the mavnetCommMgr via the ToMavcore channel.
    // This allows the payload to be completely independent.  Base64 conversions are performed at the interface.


    class mavnetNetComm
    {
        private static mavnetNetComm _instance = null;
        private static readonly object _padlock = new object();
        private Thread ProcessingThread; 
        private Logger log = LogManager.GetCurrentClassLogger();

        public DateTime LastMavnetServerComm { get; protected set; } = DateTime.MinValue;

        /// <summary>
        /// Starts as true, so the first loop pass does not log a disconnect. Only the send loop
        /// changes it afterwards.
        /// </summary>
        private bool _isServerConnected = true;

        private mavnetNetComm()
        {
            // The sending thread starts on the first GetInstance call. IsBackground means it does
            // not keep the process alive at exit.
            ProcessingThread = new Thread(new ThreadStart(OnStart));
            ProcessingThread.IsBackground = true;
            ProcessingThread.Start();
        }

        public static mavnetNetComm GetInstance()
        {
            lock (_padlock)
            {
                if (_instance == null)
                {
                    _instance = new mavnetNetComm();
                }
            };
            return _instance;
        }

        public static void Shutdown()
        {
            mavnetNetComm inst = _instance;

        }

        public bool isServerConnected
        {
            get {
                return _isServerConnected;
            }
            protected set
            {
                if (value != _isServerConnected)
                {
                    _isServerConnected = value;
                }
            }
        }

        public bool IsConnected() {
            return isServerConnected;
        }

        // THREAD MAIN FUNCTION
        private void OnStart()
        {
            // Mavlink only sends via UDP.  Messages that should go to server are wrapped in mavlink_mavnet_commands
            // and are decoded and sent via mavnetNetComm.  Responses are error from server are sent via http
            // to a mavlink message. 
            //
            // This allows this mavnetNetComm to be in a separate repro...removing HTTP dependancies from MavnetCore.
            mavnetCommMgr commMgr = mavnetCommMgr.GetInstance();
            // Read once when the thread starts. A serial number changed later is not seen by this
            // loop.
            string device_serial_number = mavnetConfig.GetInstance().appConfig["SERIAL_NUMBER"]!;

            // We expect to be connected from the mavnetCommmgr. 
            if (!isServerConnected) {
                log.Warn("OnStart thinks it is not connected, trying anyway.");
            };

            // Holds a payload whose upload has not yet succeeded. While it is set, GetNextMsg is
            // not called, so new messages wait in the comm manager until this one is accepted.
            byte[]? back_msg = null;

            while (!commMgr.mavnetCommMgrToken.IsCancellationRequested)
            {
                byte[]? payload = null;

                // Send any outstanding responses, or get a new message (using the GetNextMsg timeout to throttle).
                if (back_msg != null || commMgr.GetNextMsg(out payload, mavnetCommMgr.Destinations.Cellular))
                {
                    // On a retry payload is null and back_msg keeps the pending message.
                    back_msg ??= payload; // kept until the server takes it
                    try
                    {
                        // Send the response;
                        var msg = new
                        {
                            g = device_serial_number,
                            p = (back_msg == null) ? Convert.ToBase64String(payload!) : Convert.ToBase64String(back_msg),
                        };

                        // The ! only silences the compiler. A null client fails at SendAsync and
                        // is handled by the last catch below, with back_msg kept.
                        HttpClient client = Mavnet.GetInstance().webclient!;

                        string json = Newtonsoft.Json.JsonConvert.SerializeObject(msg);
                        // Relative path, resolved against the shared client's BaseAddress, which
                        // must be set.
                        HttpRequestMessage webRequest = new HttpRequestMessage(HttpMethod.Post, "/api/AssetPost");
                        webRequest.Content = new StringContent(json, Encoding.UTF8, "application/json");
                        // .Result blocks this dedicated thread. Transport failures arrive wrapped
                        // in AggregateException and reach the handler below with back_msg still
                        // set, so the same payload is retried after 1 s.
                        using (var responseMessage = client.SendAsync(webRequest, HttpCompletionOption.ResponseContentRead).Result)
                        {
                            try
                            {
                                // A non-success status throws HttpRequestException, which carries
                                // StatusCode so that 401 can be told apart.
                                responseMessage.EnsureSuccessStatusCode();

                                using (HttpContent content = responseMessage.Content!)
                                {
                                    // we either get a response or get an error (with no content). 
                                    string retval = content.ReadAsStringAsync().Result;

                                    // Cleared before the callback runs, so if the callback throws,
                                    // the error is logged and the message is not sent again.
                                    back_msg = null;
                                    LastMavnetServerComm = DateTime.Now;
                                    isServerConnected = true;
                                    Mavnet.GetInstance().UploadStringCallback(retval);
                                };
                            }
                            catch (HttpRequestException wex)
                            {
                                isServerConnected = false;
                                if (wex.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                                {
                                    log.Warn(device_serial_number + " Device Not Authorized!");
                                    // Back off and get MAVNet shut out, if this is legitimately not authorized.
                                }
                                // A rejected request waits 10 s before the same payload is
                                // retried. Transport failures wait only 1 s.
                                Thread.Sleep(10000);
                            }
                            catch (Exception ex)
                            {
                                isServerConnected = false;
                                log.Error("Ignoring {0} in OnStart response. {1}", ex.GetType(), ex.Message);
                                Thread.Sleep(10000);
                            }
                        };
                    }
                    catch (AggregateException e)
                    {
                        log.Error("Ignoring {0} in OnStart job loop. {1}", e.GetType(), e.Message);
                        // Connection failed on upload - start processing new messages at some point.
                        isServerConnected = false;
                        Thread.Sleep(1000);
                        continue;
                    }

                    catch (Exception e)
                    {
                        log.Error("Ignoring  {0} in OnStart job loop. {1}", e.GetType(), e.Message);
                        // Connection failed on upload - start processing new messages at some point.
                        isServerConnected = false;
                        Thread.Sleep(1000);
                        continue;
                    }

                }
                else
                {
                    // We got no message from the CommMgr.  Don't swamp the processor
                    Thread.Sleep(1000);
                }
            }
        }

        // Return 0-100 indicating signal strength, -1 if we cannot determine this for some reason indicating that
        // we should stop trying communicate for this value, or -2 for an undertermined exception
        public int GetRSSI()
        {
            try
            {
                // A missing FlightPlatform falls back to "" and reports 100. Matching is
                // case-insensitive through ToLower.
                string FlightPlatform = melneMex.mavnetConfig.GetInstance().GetConfigString("FlightPlatform", "").ToLower();

                if (FlightPlatform == "cornelia" || FlightPlatform == "supervolo" || FlightPlatform == "vtoltrainer")
                {
                    // Only these platforms query the modem. Every other platform reports full
                    // strength.
                    return (int)Math.Round(ModemManagerStatus.GetInstance().GetRSSI());
                }
                else
                {
                    return 100;
                }
            }
            catch (Exception e)
            {
                log.Warn("Ignoring {0} in GetRSSI(Network). {1}", e.GetType(), e.Message);
            }

            // Reached only after an exception.
            return -2;
        }

        public async Task<bool> MavnetCommCheck()
        {
            try
            {
                // LastMavnetServerComm starts at DateTime.MinValue, so the first check always
                // probes the server. Any successful upload or check within the last 10 s counts as
                // connected without sending a request.
                TimeSpan timeDeltaFromLastComm = DateTime.Now - LastMavnetServerComm;
                if (timeDeltaFromLastComm.TotalSeconds < 10) return true;
                HttpClient client = Mavnet.GetInstance().webclient!;
                // The ! does not throw, so this null check still applies.
                if (client == null ) return false;

                HttpRequestMessage webRequest = new HttpRequestMessage(HttpMethod.Post, "/api/CommCheck");
                // Empty body. Only the status code decides the result.
                webRequest.Content = new StringContent("", Encoding.UTF8, "application/json");
                using (var responseMessage = await client.SendAsync(webRequest, HttpCompletionOption.ResponseContentRead))
                {
                    try
                    {
                        responseMessage.EnsureSuccessStatusCode();

                        using (HttpContent content = responseMessage.Content!)
                        {
                            // we either get a response or get an error (with no content).
                            string retval = content.ReadAsStringAsync().Result;
                            LastMavnetServerComm = DateTime.Now;
                            return true;
                        };
                    }
                    catch (Exception e)
                    {
                        log.Error("Ignoring {0} in MavnetCommCheck response. {1}", e.GetType(), e.Message);
                        return false;
                    }
                }
            }
            catch (Exception)
            {
                // Any failure, including a network error, yields false instead of throwing.
                return false;
            }
        }
    }
}
