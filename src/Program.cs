/*
 * Runs a command-line supervisor that relays telemetry bytes between a flight controller (FMU) and
 * up to two ground-side UDP links, and also offers one-shot test, workflow and image-upload
 * commands. Main builds the command tree, wires Ctrl+C, process-exit and POSIX signal handlers
 * that complete the shared tcs, then runs the chosen handler and exits with its code. Under the
 * start command, bytes from the FMU go to the Mavnet singleton, out through sendUDPtoGCS according
 * to currentStreaming, and into a local parser that tracks FMU liveness and position. Bytes from
 * either ground link go to the FMU and into a second parser that forwards camera-targeted messages
 * to a lazily created MavlinkCameraV2. All state sits in static fields shared by event handlers
 * and the one-second polling loop in Start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using NLog;
using System.Diagnostics;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.Runtime.InteropServices;
using SatelliteManager;
using System.Net.NetworkInformation;
using WorkflowCore;
using WorkflowCore.Models;
using WorkflowCore.Interface;
using System.Drawing;
using MavnetCore.Mavlink;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Text;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Configuration;
using MAVLink = MavnetCore.Mavlink.MAVLink;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace melneMex
{
    public class Program
    {
        /// <summary>
        /// Records which socket object a ground link uses, so senders know whether to call Send on
        /// a UDP_Connection (UNICAST and BCAST) or SendMulticast on a UDPMulticastConnection
        /// (MCAST); NONE means the link was never set up.
        /// </summary>
        enum connectionType {
            NONE,
            UNICAST,
            BCAST,
            MCAST
        }
        /// <summary>
        /// Chooses which ground links sendUDPtoGCS writes to; only the keyboard handler in Start
        /// changes it, and ALL is the starting value.
        /// </summary>
        enum streamStatus {
            ALL,
            LOS_ONLY,
            CELL_ONLY
        }

        public static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// When non-null the FMU is reached over serial and every write to the FMU goes here; it
        /// also serves as the lock object so writes from the two ground handlers and WriteDatatoFMU
        /// do not interleave.
        /// </summary>
        private static SerialPort? mySerialPort;
        /// <summary>
        /// The serial parser only ever gets FMU bytes and raises mavnetSerialMsgHandler; the
        /// network parser below only gets ground-link bytes and raises mavnetNetworkMsgHandler.
        /// Start attaches both handlers, so neither parser reports messages before Start has run.
        /// </summary>
        private static MavnetParser mavnetParserSerial = new MavnetParser(null);
        private static MavnetParser mavnetParserNetwork = new MavnetParser(null);
        private static UDPListener? fmu_in_udp; // Listens for inbound messages from FMU
        private static UDP_Connection? los_udp;  // Sends/Receives UNICAST messages if from LOS interface
        private static UDPMulticastConnection? los_udp_mcast;  // Sends/Receives MULTICAST messages if from LOS interface
        private static UDP_Connection? backup_udp; // Sends/Receives UNICAST messages if from Cell interface
        private static UDPMulticastConnection? backup_udp_mcast;  // Sends/Receives MULTICAST messages if from Cell interface
        private static ATAKCoT? atakCOT;
        private static PosixSignalRegistration? sigintRegistration, sigtermRegistration; // kept: a collected registration unregisters its handler

        /// <summary>
        /// Stays null until the first ground-link message arrives with a unicast or multicast LOS
        /// link; mavnetNetworkMsgHandler then builds it from that link's remote IP.
        /// </summary>
        private static MavlinkCameraV2? CameraManager = null;
        private static int lastSequence = 0;
        private static int attitudeCount = 0;
        /// <summary>
        /// Set by Start_TELEM_Interface and Start_TELEM_BACKUP_Interface when the matching socket
        /// is created; sendUDPtoGCS reads them to pick the send call, and NONE makes that link
        /// silent.
        /// </summary>
        private static connectionType losConnection = connectionType.NONE;
        private static connectionType backupConnection = connectionType.NONE;
        /// <summary>
        /// Cancelled by the Escape key or by process exit after Ctrl+C; Start polls its token once
        /// a second and returns 0 when it is set.
        /// </summary>
        public static CancellationTokenSource cancellationSource = new CancellationTokenSource();
        /// <summary>
        /// The shared shutdown flag: Ctrl+C, POSIX SIGINT/SIGTERM and process exit all call
        /// TrySetResult, so repeated signals are harmless, and Start returns once the task
        /// completes.
        /// </summary>
        public static TaskCompletionSource tcs = new TaskCompletionSource();
        /// <summary>
        /// Lets the process-exit handler tell a shutdown that began with Ctrl+C apart from a plain
        /// exit.
        /// </summary>
        public static bool sigintReceived = false;
        private static IHost? appHost = null;

        public Action<byte[]> BackgroundTask { get; private set; }

        /// <summary>
        /// Counts GLOBAL_POSITION_INT messages ignored after start-up; position handling begins
        /// only after 500 of them.
        /// </summary>
        private static int bootDelay = 0;
        private static string? Latitude;
        private static string? Longitude;
        private static string? Altitude;
        /// <summary>
        /// Throttles CoT output; see the post-increment in mavnetSerialMsgHandler.
        /// </summary>
        private static int gpsMessageCounter = 0;
        /// <summary>
        /// Public and not set in this class; while it is null no position is stored and no CoT
        /// message is sent.
        /// </summary>
        public static string? atakSerialNumber = null;


        /// <summary>
        /// Separate 0–255 MAVLink sequence counters for replies sent as the camera component and as
        /// any other component; the three send helpers advance them.
        /// </summary>
        private static int companionSequence = 0;
        private static int cameraSequence = 0;
        private static int currentCamera = 0;
        private static streamStatus currentStreaming = streamStatus.ALL;


        /// <summary>
        /// True from the first FMU serial message until the monitor timer fires with no message in
        /// between.
        /// </summary>
        private static bool isApmConnected = false;
        /// <summary>
        /// One-shot five-second watchdog; each matching FMU message restarts it, and if it elapses
        /// monitor_apm_connection marks the FMU as disconnected.
        /// </summary>
        private static System.Timers.Timer APMMonitorTimer = new System.Timers.Timer();
        /// <summary>
        /// System ID used as the source of every generated packet; 1 until the first FMU message
        /// supplies the real value.
        /// </summary>
        private static int FMUSystemID = 1;


        /// <summary>
        /// Builds the whole command tree; each subcommand's handler is bound to a static method,
        /// and the generic types given to CommandHandler.Create must match that method's parameter
        /// list.
        /// </summary>
        static RootCommand GetCmdLineHandler()
        {
            // Pre configuration options
            var rootCommand = new RootCommand("")
            {
                new Option<FileInfo>(new[] {"--proxy-config", "-p" }, () => new FileInfo("./melneMex.conf"), "The melneMex configuration file used to define telemetry endpoints, ArduPilot connection info and the ATAK host."),
                new Option<string>(new[] {"--mavnet-config", "-m" }, () => "./mavnet.conf", "The mavnet configuration file"),
                new Option<string>(new[] {"--video-config", "-v" }, () => "./video.conf", "The video configuration file")
            };

            // The description embeds the entry assembly version and a build-date resource, so both
            // show up in help output.
            rootCommand.Name = "melneMex";
            rootCommand.Description =
            "melneMex is a ArduPilot supervisor that communicates with the MavNet server to receive commands and transmit state. " +
            "ArduPilot telemetry can be sent out over one or two additional interfaces defined in the melneMex.conf file. " +
            $"Version: {System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version} built on {Properties.Resources.BuildDate}.";

            // Start CLI COmmand
            var startCommand = new Command("start", "Take control of the platform")
            {
                Description = "Take control of the platform"
            };
            // Start returns an int, which becomes the value InvokeAsync hands back to Main as the
            // process exit code.
            startCommand.Handler = CommandHandler.Create<FileInfo, FileInfo, FileInfo>(Start);
            rootCommand.AddCommand(startCommand);

            // Helper CLI command
            var ifaceCommand = new Command("ifaces", "List the network interfaces that are UP")
            {
                Description = "List the network interfaces that are UP"
            };
            // ShowInterfaceSummary takes no arguments and only prints, so it needs no
            // configuration files.
            ifaceCommand.Handler = CommandHandler.Create(ShowInterfaceSummary);
            rootCommand.AddCommand(ifaceCommand);


            // Upload Image CLI Command
            var uploadCommand = new Command("upload_image")
            {
                new Option<FileInfo>(new[] {"--image", "-i" },"The image filename to upload to the Mavnet Server located at DORDELOR Net.") { IsRequired = true }
            };
            uploadCommand.Description = "Upload an image to the MavNet Server";
            // The image option is required, so this handler runs only when --image is given;
            // UploadImage returns early if the file does not exist.
            uploadCommand.Handler = System.CommandLine.Invocation.CommandHandler.Create<FileInfo, FileInfo, FileInfo, FileInfo>(UploadImage);
            rootCommand.AddCommand(uploadCommand);

            // Satellite test
            var satCommand = new Command("sat")
             {
                 new Option<int>("--cmd", () => 0, "Test Number")
             };
            satCommand.Description = "Test Satellite Connection";
            // The sat, mmcli and gimbal commands each loop every ten seconds until an exception
            // occurs, so they end only on error or process termination.
            satCommand.Handler = System.CommandLine.Invocation.CommandHandler.Create<int>(TestSatellite);
            rootCommand.AddCommand(satCommand);

            // mmcli test
            var mmcliCommand = new Command("mmcli")
            {
                new Option<int>("--cmd", () => 0, "Test Number")
            };
            mmcliCommand.Description = "Test MMCLI Status";
            mmcliCommand.Handler = System.CommandLine.Invocation.CommandHandler.Create<int>(TestMMCLI);
            rootCommand.AddCommand(mmcliCommand);

            // gimbal test
            var gimbalCommand = new Command("gimbal")
            {
                new Option<int>("--cmd", () => 0, "Test Number")
            };
            gimbalCommand.Description = "Test Gimbal Status";
            gimbalCommand.Handler = System.CommandLine.Invocation.CommandHandler.Create<int>(Test_GIMBAL);
            rootCommand.AddCommand(gimbalCommand);

            // Reset Sequence CLI Command
            var sequenceCommand = new Command("reset_seq")
            {
                Description = "Ask the MAVNet server to reset the bootcounter"
            };
            // Posts a reset request for the configured serial number and for each sensor serial
            // number, then zeroes BootCounter for each one the server accepts.
            sequenceCommand.Handler = System.CommandLine.Invocation.CommandHandler.Create<FileInfo, FileInfo, FileInfo>(ResetSequenceCounter);
            rootCommand.AddCommand(sequenceCommand);

            // Upload Directory CLI Command
            var uploadDirCommand = new Command("upload_image_dir")
            {
                new Option<string>(new[] {"--image-dir" }, () => "./images","A directory of geo-tagged images to upload to MavNet."),
                new Option<string>(new[] {"--prefix" }, () => "Mavnet","The annotation prefix, appended with image datetime (i.e. 20210908T133734)")
            };
            uploadDirCommand.Description = "Upload a directory of images to the MavNet Server";
            // Queues at most three images per run; see the maxImages countdown in
            // UploadImageDirectory.
            uploadDirCommand.Handler = System.CommandLine.Invocation.CommandHandler.Create<FileInfo, FileInfo, FileInfo, string, string>(UploadImageDirectory);
            rootCommand.AddCommand(uploadDirCommand);

            // Upload Processed Directory CLI Command
            var uploadProcessedDirCommand = new Command("upload_procimage_dir")
            {
                new Option<string>(new[] {"--image-dir" }, () => "./images","A directory of geo-tagged images to upload to MavNet."),
                new Option<string>(new[] {"--prefix" }, () => "Mavnet","The annotation prefix, appended with image datetime (i.e. 20210908T133734)")
            };
            uploadProcessedDirCommand.Description = "Upload a directory of PROCESSED images to the MavNet Server";
            // Reads detection label files and prints the computed positions; it starts no upload
            // workflow.
            uploadProcessedDirCommand.Handler = System.CommandLine.Invocation.CommandHandler.Create<FileInfo, FileInfo, FileInfo, string, string>(UploadProcessedImageDirectory);
            rootCommand.AddCommand(uploadProcessedDirCommand);

            // Process Workflow
            var workflowCommand = new Command("work")
            {
                Description = "Continue process any queued up Workflows remaining in the Database."
            };
            // Loads config, starts the workflow manager so queued workflows can run, and waits for
            // the user before cleaning up.
            workflowCommand.Handler = System.CommandLine.Invocation.CommandHandler.Create<FileInfo, FileInfo, FileInfo>(ProcessWorkflows);
            rootCommand.AddCommand(workflowCommand);

            return rootCommand;
        }
        

        /// <summary>
        /// Wires shutdown signals before invoking the command, so a signal that arrives while a
        /// handler runs is seen through tcs.
        /// </summary>
        public static async Task<int> Main(params string[] args)
        {
            try
            {
                // ea.Cancel = true stops the runtime from killing the process on Ctrl+C; shutdown
                // then goes through tcs and Start's polling loop so its finally block can run
                // CleanupAndExit.
                Console.CancelKeyPress += (_, ea) =>
                {
                    // Tell .NET to not terminate the process
                    ea.Cancel = true;

                    Console.WriteLine("Received SIGINT (Ctrl+C)");

                    // Tell logicTask to shut down
                    tcs.TrySetResult();

                    sigintReceived = true;
                };

                // Raised when the process ends, including through Environment.Exit at the bottom
                // of Main.
                AppDomain.CurrentDomain.ProcessExit += (_, _) =>
                {
                    // A normal exit only completes tcs; after a Ctrl+C it also cancels the token,
                    // stops the host and runs CleanupAndExit directly.
                    if (sigintReceived != true)
                    {
                        Console.WriteLine("Exiting Application.");
                        tcs.TrySetResult();
                    }
                    else
                    {
                        Console.WriteLine("Received SIGTERM, ignoring it because already processed SIGINT");

                        cancellationSource.Cancel();
                        appHost?.StopAsync();
                        CleanupAndExit();
                    }
                };

                // Not sure, but the wrapper seemed to consume these when killed by shell commands
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    // The registrations are stored in static fields so the handlers stay
                    // registered for the life of the process.
                    sigintRegistration = PosixSignalRegistration.Create(PosixSignal.SIGINT, (context) =>
                    {
                        logger.Info("Received SIGINT, terminating application");
                        tcs.TrySetResult();
                    });

                    sigtermRegistration = PosixSignalRegistration.Create(PosixSignal.SIGTERM, (context) =>
                    {
                        logger.Info("Received SIGTERM, terminating application");
                        tcs.TrySetResult();
                    });
                }


                RootCommand rootCmd = GetCmdLineHandler();

                // Parses args, runs the matching handler and returns its int result (or the
                // library's error code for bad arguments).
                var cmdStatus = await rootCmd.InvokeAsync(args);
                logger.Info("Program exiting with code {0}", cmdStatus);

                // The two-second pause lets the logger write its last entries before
                // Environment.Exit ends the process with the command's code.
                Thread.Sleep(2000);
                Environment.Exit(cmdStatus);
                return cmdStatus;
            }
            catch (Exception e)
            {
                // Only exceptions thrown while wiring handlers or running the command reach here;
                // the process then ends with code 1.
                Console.WriteLine(
                    $"Fatal Unhandled {e.GetType()} in Main. {e.Message}");

                return 1;
            }

        }

        /// <summary>
        /// Stops the process with code 1 when any of the three files is missing, when the base
        /// settings cannot be loaded, or when a file fails to load, so every caller may assume
        /// configuration is ready after it returns.
        /// </summary>
        public static void LoadConfiguration(FileInfo proxyconfig, FileInfo mavnetconfig, FileInfo videoconfig)
        {
            Console.WriteLine("Opening " + proxyconfig.FullName + " and " + mavnetconfig.FullName + " and " + videoconfig.FullName);

            Logger logger = LogManager.GetCurrentClassLogger();

            if (proxyconfig.Exists == false || mavnetconfig.Exists == false || videoconfig.Exists == false)
            {
                logger.Error("One or more configuration files are missing.");
                Environment.Exit(1);
            }

            // Try to read the appsettings.json file
            try
            {
                // Reading appConfig forces the singleton to load its base settings; any failure
                // there ends the process before the override files are read.
                var tmp = mavnetConfig.GetInstance().appConfig;
            }
            catch (Exception)
            {
                Utils.WriteLog("Error loading appsettings.json, aborting...", true);
                Environment.Exit(1);
            }


            Utils.WriteLog("<><><><><><><>  Starting melneMex 1.0  <><><><><><><>", true);

            // Try to override appsettings with the config file a startup
            try
            {
                try
                {
                    // The three files are applied in the fixed order proxy, mavnet, video; the
                    // first one that throws ends the process and the rest are not read.
                    mavnetConfig.GetInstance().AppendConfigFile(proxyconfig.FullName);
                    mavnetConfig.GetInstance().AppendConfigFile(mavnetconfig.FullName);
                    mavnetConfig.GetInstance().AppendConfigFile(videoconfig.FullName);
                }
                catch (Exception e)
                {
                    Logging.WriteError($"Error loading a config file. {e.Message}");
                    Environment.Exit(1);
                    return;
                }
            }
            catch (Exception e)
            {
                Utils.WriteLog($"Error loading the config files {e.Message}", true);
                Environment.Exit(1);
            }
        }


        //*****************************************************************************
        internal static void Start_TELEM_BACKUP_Interface()
        {
            Logger logger = LogManager.GetCurrentClassLogger();
            var appConfig = mavnetConfig.GetInstance().appConfig;

            if (appConfig["TELEM_BACKUP"] != null)
            {
                try
                {
                    // Splitting on commas puts the interface name at index 0 and the endpoint at
                    // index 1; a value without a comma makes index 1 throw, and that is caught and
                    // logged by the outer catch.
                    string[] network = appConfig["TELEM_BACKUP"].Split(",");
                    IPEndPoint ep = IPEndPoint.Parse(network[1]);
                    IPAddress telem_address = ep.Address;
                    int telem_port = ep.Port;

                    NetworkInterface? telemInterface;
                    try{
                        // First throws InvalidOperationException when no interface has that exact
                        // name, which the catch below turns into a logged error and an early
                        // return.
                        telemInterface = NetworkInterface.GetAllNetworkInterfaces().First(x => x.Name.Equals(network[0]));
                        if (telemInterface.OperationalStatus != OperationalStatus.Up) {
                            logger.Error("TELEM_BACKUP Interface not operational: " + network[0]);
                            return;
                        }    
                    }catch(System.InvalidOperationException){
                        logger.Error("Invalid Interface name in TELEM_BACKUP: " + network[0]);
                        return;
                    }

                    logger.Debug("Setting up the BACKUP connection, " + telem_address.ToString() + ":" + telem_port.ToString());
                    // Multicast is tested before broadcast, so a multicast address never reaches
                    // the broadcast branch.
                    if (Utils.IsMulticastAddress(telem_address.ToString())) {
                        logger.Info("Setting up the BACKUP connection, MULTICAST, " + telem_address.ToString() + ":" + telem_port.ToString());
                        // The link type is set before the socket is built, so if the multicast
                        // constructor throws, backupConnection stays MCAST while backup_udp_mcast
                        // stays null; the null-conditional calls in sendUDPtoGCS then skip this
                        // link.
                        backupConnection = connectionType.MCAST;
                        try
                        {
                            backup_udp_mcast = new UDPMulticastConnection(telem_address, telem_port, telemInterface.Name);
                            // Every backup socket raises udpPacketFromGCSBackup, whatever its
                            // type.
                            backup_udp_mcast.PacketReceived += udpPacketFromGCSBackup;
                        }catch(System.Exception e){
                            logger.Info("Error starting multicast UDP connection, " + e.Message);
                        }
                    }else if(Utils.IsBroadcastAddress(telem_address.ToString())){
                        Utils.WriteLog("Setting up the BACKUP connection, BROADCAST, " + telem_address.ToString() + ":" + telem_port.ToString(), true);
                        backupConnection = connectionType.BCAST;
                        backup_udp = new UDP_Connection(telem_address, telem_port, telemInterface.Name);
                        backup_udp.PacketReceived += udpPacketFromGCSBackup;
                    }else {
                        Utils.WriteLog("Setting up the BACKUP connection, UNICAST, " + telem_address.ToString() + ":" + telem_port.ToString(), true);
                        backupConnection = connectionType.UNICAST;
                        backup_udp = new UDP_Connection(telem_address, telem_port, telemInterface.Name);
                        backup_udp.PacketReceived += udpPacketFromGCSBackup;
                    }
                }
                catch (Exception e)
                {
                    // Catch-all 
                    logger.Error($"Fatal Unhandled {e.GetType()} in main processing TELEM_BACKUP. {e.Message}");
                }
            }
            else
            {
                Utils.WriteLog("No BACKUP connection specified", true);
            }
        }

        /// <summary>
        /// Opens the LOS ground link from TELEM_LOS in the same "interface,address:port" form as
        /// the backup link, but here the interface part may be empty. An empty name is accepted
        /// only for unicast; multicast and broadcast return early without it.
        /// </summary>
        internal static void Start_TELEM_Interface()
        {
            Logger logger = LogManager.GetCurrentClassLogger();
            var appConfig = mavnetConfig.GetInstance().appConfig;

            if (appConfig["TELEM_LOS"] != null)
            {
                try
                {
                    string[] network = appConfig["TELEM_LOS"].Split(",");
                    IPEndPoint ep = IPEndPoint.Parse(network[1]);
                    IPAddress telem_address = ep.Address;
                    int telem_port = ep.Port;

                    NetworkInterface? telemInterface= null;
                    // With an empty interface name the lookup is skipped and telemInterface stays
                    // null, which only the unicast branch accepts.
                    if (network[0].Length > 0){
                        try{
                            telemInterface = NetworkInterface.GetAllNetworkInterfaces().First(x => x.Name.Equals(network[0]));
                            if (telemInterface.OperationalStatus != OperationalStatus.Up) {
                                logger.Error("TELEM_LOS Interface not operational: " + network[0]);
                                return;
                            }    
                        }catch(System.InvalidOperationException){
                            logger.Error("Exiting melneMex, Invalid Interface name in TELEM_LOS: " + network[0]);
                            return;
                        }    
                    }
                  
                    if (Utils.IsMulticastAddress(telem_address.ToString())) {
                        if (telemInterface == null)
                        {
                            logger.Error("Valid TELEM_LOS Interface required for MULTICAST");
                            return;
                        }
                        logger.Info("Setting up the LOS connection, MULTICAST, " + telem_address.ToString() + ":" + telem_port.ToString());
                        // As with the backup link, the type is recorded before the multicast
                        // socket is built, so a failed constructor leaves losConnection MCAST with
                        // a null los_udp_mcast.
                        losConnection = connectionType.MCAST;
                        try{
                            los_udp_mcast = new UDPMulticastConnection(telem_address, telem_port, telemInterface.Name);
                            los_udp_mcast.PacketReceived += udpPacketFromGCSTelemLOS;
                        }catch(System.Exception e){
                            logger.Info("Error starting multicast UDP connection, " + e.Message);
                        }
                    }else if(Utils.IsBroadcastAddress(telem_address.ToString())){
                        if (telemInterface == null)
                        {
                            logger.Error("Valid TELEM_LOS Interface required for BROADCAST");
                            return;
                        }
                        Utils.WriteLog("Setting up the LOS connection, BROADCAST, " + telem_address.ToString() + ":" + telem_port.ToString(), true);
                        losConnection = connectionType.BCAST;
                        los_udp = new UDP_Connection(telem_address, telem_port, telemInterface.Name);
                        los_udp.PacketReceived += udpPacketFromGCSTelemLOS;
                    }else{
                        Utils.WriteLog("Setting up the TELEM_LOS connection, UNICAST, " + telem_address.ToString() + ":" + telem_port.ToString(), true);
                        losConnection = connectionType.UNICAST;
                        // An empty string is passed as the interface name when none was
                        // configured.
                        los_udp = new UDP_Connection(telem_address, telem_port, telemInterface==null?"":telemInterface.Name);
                        los_udp.PacketReceived += udpPacketFromGCSTelemLOS;
                    }
                }
                catch (Exception e)
                {
                    // Catch-all 
                    logger.Error($"Fatal Unhandled {e.GetType()} in main processing TELEM_LOS. {e.Message}");
                }
                
            }
            else
            {
                Utils.WriteLog("No LOS connection specified", true);
            }
        }

        internal static void Start_ATAK_Interface(){
            Logger logger = LogManager.GetCurrentClassLogger();
            var appConfig = mavnetConfig.GetInstance().appConfig;
            IPAddress host;

            if(appConfig["ATAK_HOST"] != null && IPAddress.TryParse(appConfig["ATAK_HOST"], out host) && ! host.Equals(IPAddress.Any)){
                atakCOT = new ATAKCoT(new IPEndPoint(host, int.Parse(appConfig["ATAK_PORT"])));

            }
        }
        
        /// <summary>
        /// A numeric FMU_SERIAL is taken as a local UDP port to listen on for FMU data; any other
        /// value is taken as a serial port name opened with FMU_BAUDRATE and 8 data bits, no
        /// parity, one stop bit. The Mavnet singleton is created with the matching interface type
        /// in each case.
        /// </summary>
        internal static void Start_FMU_Interface()
        {
            Logger logger = LogManager.GetCurrentClassLogger();
            var appConfig = mavnetConfig.GetInstance().appConfig;
            int port = 0;

            if (int.TryParse(appConfig["FMU_SERIAL"], out port))
            {
                // It is a UDP port wer should listen on for FMU data
                logger.Info("Opening port for FMU data at " + port.ToString());
                // Setting fmu_in_udp and leaving mySerialPort null makes every FMU write in this
                // class go out through this listener.
                fmu_in_udp = new UDPListener(port);
                fmu_in_udp.PacketReceived += onReceivedFmuUdp;
                Mavnet.GetInstance(Interface_types.UDP);
            }
            else
            {
                try
                {
                    // With a threshold of 12, DataReceived is raised only once at least 12 bytes
                    // are waiting, so onReceiveFmuSerial reads in chunks rather than byte by byte.
                    mySerialPort = new SerialPort
                    {
                        ReceivedBytesThreshold = 12
                    };
                    // The handler is attached before Open so no incoming data is missed.
                    mySerialPort.DataReceived += onReceiveFmuSerial;
                    mySerialPort.PortName = appConfig["FMU_SERIAL"];
                    mySerialPort.BaudRate = int.Parse(appConfig["FMU_BAUDRATE"]);
                    mySerialPort.Parity = Parity.None;
                    mySerialPort.DataBits = 8;
                    mySerialPort.StopBits = StopBits.One;
                    Mavnet.GetInstance(Interface_types.Serial);

                    logger.Info("Opening the serial port at {0}:{1}", mySerialPort.PortName, mySerialPort.BaudRate);
                    try
                    {
                        // A failed Open is only logged: mySerialPort stays non-null but closed, so
                        // FMU writes in this class are dropped instead of falling back to UDP.
                        mySerialPort.Open();
                    }
                    catch (Exception e)
                    {
                        logger.Error("Error opening serial port {0}", e.Message);
                    }
                }
                catch (Exception e)
                {
                    // Also catches a non-numeric FMU_BAUDRATE or a missing FMU_SERIAL; in that
                    // case mySerialPort may already be set while the port stays closed.
                    logger.Error($"Error opening serial port: {appConfig["FMU_SERIAL"]}, error: {e.Message} {e.InnerException}");
                }
            }

            logger.Info("Listening for messages from FMU...");
        }
        
        /// <summary>
        /// Each starter runs only when its key is present in the configuration; the starters check
        /// again for null values through appConfig.
        /// </summary>
        internal static void StartMAVNETInterfaces()
        {
            var configInstance = mavnetConfig.GetInstance();

            if (configInstance.Contains("TELEM_LOS"))
            {
                Start_TELEM_Interface();
            }
            if (configInstance.Contains("TELEM_BACKUP"))
            {
                Start_TELEM_BACKUP_Interface();
            }

            if(configInstance.Contains("ATAK_HOST"))
            {
                Start_ATAK_Interface();
            }
        }

        /// <summary>
        /// Start the proxy in connect mode.
        /// </summary>
        public static int Start(FileInfo proxyconfig, FileInfo mavnetconfig, FileInfo videoconfig)
        {
    
            // Start owns the process for the start command: it loads config, wires the parsers and
            // the FMU watchdog, opens the ground links and then the FMU input, and then polls for
            // shutdown once a second. The finally block runs CleanupAndExit on every way out,
            // including the early -1 returns.
            Console.WriteLine("Loading {0}", proxyconfig.FullName);
            Logger logger = LogManager.GetCurrentClassLogger();
            CancellationToken ct = cancellationSource.Token;

            try
            {
                LoadConfiguration(proxyconfig, mavnetconfig, videoconfig);

                var appConfig = mavnetConfig.GetInstance().appConfig;
                if (mavnetConfig.GetInstance().GetConfigBool("WAIT_FOR_DEBUGGER", false, false))
                {
                    logger.Error("Waiting for User to Attach Debugger, or Return to continue.");
                    Console.ReadLine();
                }

                // Both parsers get their handlers here, before any interface is opened, so the
                // first parsed message already has a listener.
                mavnetParserSerial.PacketReceived += mavnetSerialMsgHandler;
                mavnetParserNetwork.PacketReceived += mavnetNetworkMsgHandler;

                // AutoReset = false makes the watchdog fire once per arming;
                // mavnetSerialMsgHandler starts it on the first FMU message.
                APMMonitorTimer.Interval = 5000;
                APMMonitorTimer.Elapsed += monitor_apm_connection;
                APMMonitorTimer.AutoReset = false;


                try
                {
                    logger.Info("Starting MAVNET Interface");
                    // Ground links are opened before the FMU input, so FMU data that arrives at
                    // once can already be relayed.
                    StartMAVNETInterfaces();
                }
                catch (Exception e)
                {
                    logger.Error($"Unhandled {e.GetType()} initializing MAVNET interface. {e.Message}");
                    return -1;
                }

                try
                {
                    logger.Info("Starting FMU Interface");
                    logger.Info("FMU Connected=false");
                    Start_FMU_Interface();
                    // Creates the sensor manager singleton once the FMU input is open.
                    SensorManager.GetInstance();
                }
                catch (Exception e)
                {
                    logger.Error($"Unhandled {e.GetType()} initializing FMU interface. {e.Message}");
                    return -1;
                }

                Console.WriteLine("Listening for other keyboard commands: A=all, L=los only, C=cell only, ESC to quit.");
                while (true)
                {
                    // tcs and the token are checked at the top of each pass, so shutdown is
                    // noticed within about one second of a signal or the Escape key.
                    if (tcs.Task.IsCompleted)
                    {
                        logger.Info($"Detected Task Complete Flag, returning zero");
                        return 0;
                    }
                    if (ct.IsCancellationRequested)
                    {
                        logger.Info($"Detected Task Complete Flag, returning zero");
                        return 0;
                    }

                    /// Terminal is only present while debugging
                    if (Console.IsInputRedirected == false)
                    {
                        if (Console.KeyAvailable)
                        {
                            ConsoleKey key = Console.ReadKey(false).Key;
                            switch (key)
                            {
                                // Escape cancels the shared token; the loop sees it on the next
                                // pass and returns 0.
                                case ConsoleKey.Escape:
                                    cancellationSource.Cancel();
                                    Environment.ExitCode = 0;
                                    break;
                                // A, L and C only change currentStreaming; the next call to
                                // sendUDPtoGCS uses the new choice, and no sockets are opened or
                                // closed.
                                case ConsoleKey.A:
                                    logger.Warn("Setting stream to all");
                                    currentStreaming = streamStatus.ALL;
                                    break;
                                case ConsoleKey.L:
                                    logger.Warn("Setting stream to LOS");
                                    currentStreaming = streamStatus.LOS_ONLY;
                                    break;
                                case ConsoleKey.C:
                                    logger.Warn("Setting stream to CELL");
                                    currentStreaming = streamStatus.CELL_ONLY;
                                    break;
                            }
                        }
                    }
                    Thread.Sleep(1000);
                }
            }
            catch (Exception e)
            {
                // Catch-all 
                logger.Error($"Unhandled {e.GetType()} in Start(). {Utils.Detail(e)}.");
                // Abort it;
                throw;
            }
            finally
            {
                CleanupAndExit();
            }
        }


        /// <summary>
        /// Runs on a timer thread five seconds after the last restart of the watchdog;
        /// isApmConnected becomes false, so the next FMU message is treated as a new connection and
        /// records its system ID again.
        /// </summary>
        private static void monitor_apm_connection(Object sender, ElapsedEventArgs e)
        {
            Logger logger = LogManager.GetCurrentClassLogger();

            isApmConnected = false;
            logger.Warn("FMU Connected=false");
        }

        /// <summary>
        /// Ensure things shutdown cleanly (ish)
        /// </summary>
        public static void CleanupAndExit()
        {
            OperatingSystem.IgnoreErrors(() => { TelemetryDb.Shutdown(); });
            OperatingSystem.IgnoreErrors(() => { WorkflowManager.Shutdown(); });
            OperatingSystem.IgnoreErrors(() => { SensorManager.Shutdown(); });
            // The host's StopAsync task is not awaited here.
            OperatingSystem.IgnoreErrors<Task>(() => appHost?.StopAsync(), null);
            OperatingSystem.IgnoreErrors(() => { Mavnet.Shutdown(); });
            OperatingSystem.IgnoreErrors(() => { mavnetCommMgr.Shutdown(); });
            OperatingSystem.IgnoreErrors(() => { mavnetAnnotationManager.Shutdown(); });
        }

        /// <summary>
        /// Handler for received UDP from GCS/Relay over LOS 
        /// </summary>
        static void udpPacketFromGCSTelemLOS(System.Net.IPEndPoint sender, byte[] e)
        {
            if (mySerialPort != null)
            {
                if (mySerialPort.IsOpen)
                    lock (mySerialPort) mySerialPort.Write(e, 0, e.Length);
            }else if (fmu_in_udp != null){
                fmu_in_udp.Send(e);
            }
            // Logged with the second argument false, unlike the setup messages that pass true.
            Utils.WriteLog("got udp packet of lenght: " + e.Length.ToString(), false);
            HandleNetworkData(sender, e);
        }

        /// <summary>
        /// Handler for received UDP from GCS/Relay over cell
        /// </summary>
        static void udpPacketFromGCSBackup(System.Net.IPEndPoint sender, byte[] e)
        {
            if (mySerialPort != null)
            {
                if (mySerialPort.IsOpen)
                    lock (mySerialPort) mySerialPort.Write(e, 0, e.Length);
            }else if (fmu_in_udp != null){
                fmu_in_udp.Send(e);
            }
            HandleNetworkData(sender, e);
        }

        /// <summary>
        /// Public route for other code to send bytes to the FMU; serial takes priority, and when
        /// the serial port object exists but is closed the bytes are dropped instead of going to
        /// the UDP listener.
        /// </summary>
        public static void WriteDatatoFMU(byte[] e)
        {
            if (mySerialPort != null)
            {
                if (mySerialPort.IsOpen == false) return;
                lock (mySerialPort) mySerialPort.Write(e, 0, e.Length);
                return;
            }
            if (fmu_in_udp != null)
            {
                fmu_in_udp.Send(e);
            }

        }

        /// Called when we have data from the FMU over UDP.
        ///  Decode, Relay TELEM Out
        private static void onReceivedFmuUdp(System.Net.IPEndPoint sender, byte[] e)
        {
            Logger logger = LogManager.GetCurrentClassLogger();
            try
            {
                Mavnet.GetInstance().Udp_client_PacketReceived(e);
                sendUDPtoGCS(e);
                HandleSerialData(e);
            }
            catch (Exception ex)
            {
                // Catch-all 
                logger.Warn($"Ignoring {ex.GetType()} in onReceivedFmuUdp. {ex.Message}");
            }
        }

        /// Called when we have data from the FMU over the serial port
        ///  Decode, Relay TELEM Out
        private static void onReceiveFmuSerial(object sender, SerialDataReceivedEventArgs e)
        {
            Logger logger = LogManager.GetCurrentClassLogger();
            try
            {
                if (mySerialPort?.IsOpen == false)
                {
                    logger.Error($"serialPort_DataReceived: Serial Port is not Open!");
                    return;
                }

                // Read the entire serial buffer
                int bytes = mySerialPort!.BytesToRead;
                byte[] buffer = new byte[bytes];
                mySerialPort.Read(buffer, 0, bytes);

                // Mavnet gets the raw chunk through its serial entry point, while UDP data goes
                // through Udp_client_PacketReceived.
                Mavnet.GetInstance().Uart_DataReceived(buffer);
                sendUDPtoGCS(buffer);
                HandleSerialData(buffer);

            }
            catch (Exception ex)
            {
                // Catch-all 
                logger.Warn($"Ignoring {ex.GetType()} in serialPort_DataReceived. {ex.Message}");
            }
        }


        /// <summary>
        /// Sends one buffer to the ground links chosen by currentStreaming. Each link uses Send for
        /// UNICAST or BCAST and SendMulticast for MCAST; a NONE link or a null socket sends
        /// nothing. For example, with CELL_ONLY and a multicast LOS link, only the backup link
        /// sends.
        /// </summary>
        public static void sendUDPtoGCS(byte[] buffer)
        {
            switch (currentStreaming)
            {
                case streamStatus.ALL:
                    if ((losConnection == connectionType.UNICAST) ||
                            (losConnection == connectionType.BCAST)) {
                        los_udp?.Send(buffer);
                    }
                    else if (losConnection == connectionType.MCAST) {
                        los_udp_mcast?.SendMulticast(buffer);
                    }

                    if ((backupConnection == connectionType.UNICAST) ||
                        (backupConnection == connectionType.BCAST)) {
                        backup_udp?.Send(buffer); 
                    }
                    else if (backupConnection == connectionType.MCAST) {
                        backup_udp_mcast?.SendMulticast(buffer); 
                    }
                    break;
                case streamStatus.LOS_ONLY:
                    if ((losConnection == connectionType.UNICAST) ||
                        (losConnection == connectionType.BCAST)) {
                        los_udp?.Send(buffer); 
                    }else if (losConnection == connectionType.MCAST) {
                        los_udp_mcast?.SendMulticast(buffer); 
                    }
                    break;
                case streamStatus.CELL_ONLY:
                    if ((backupConnection == connectionType.UNICAST) ||
                        (backupConnection == connectionType.BCAST)) {
                        backup_udp?.Send(buffer); 
                    }else if (backupConnection == connectionType.MCAST) {
                        backup_udp_mcast?.SendMulticast(buffer); 
                    }
                    break;
            }
        }

        /// <summary>
        /// Handle inbound UDP mavnet packets
        /// </summary>
        /// <param name="buffer"></param>
        static void HandleNetworkData(System.Net.IPEndPoint sender, byte[] buffer)
        {
            mavnetParserNetwork.ParseBytes(buffer);
        }

        /// <summary>
        /// Handle inbound Serial mavnet packets
        /// </summary>
        /// <param name="buffer"></param>
        static void HandleSerialData(byte[] buffer)
        {
            mavnetParserSerial.ParseBytes(buffer);
        }

        /// <summary>
        /// Called when a message arrives over MAVNET
        /// These are things like camera controls and set_mode commands
        /// </summary>
        /// <param name="msg"></param>
        static void mavnetNetworkMsgHandler(object sender, MavnetMessage msg)
        {
            // The camera driver is built on the first network message after the LOS link is up.
            // With a broadcast LOS link or no LOS link it stays null, creation is tried again on
            // each message, and camera messages are dropped meanwhile.
            if (CameraManager == null)
            {
                if(losConnection == connectionType.MCAST){
                    CameraManager = new MavlinkCameraV2(los_udp_mcast?.GetRemoteIP(), FMUSystemID);
                }else if(losConnection == connectionType.UNICAST){
                    CameraManager = new MavlinkCameraV2(los_udp?.GetRemoteIP(), FMUSystemID);
                }
            }

            // Tell the camera driver about the packet
            var cmd = msg.payload as MAVLink.mavlink_command_long_t;
            if(cmd != null && cmd.target_component == (byte)MAVLink.MAV_COMPONENT.MAV_COMP_ID_CAMERA)
                Utils.WriteLog("Got command for camera " + cmd.command, false);
            
            // Reflection finds any payload type with a target_component field, not just
            // COMMAND_LONG, so each message type addressed to the camera component reaches the
            // camera driver; payloads without the field are ignored.
            FieldInfo[] fields = msg.payload.GetType().GetFields();
            for (int i = 0; i < fields.Length; i++)
            {
                if (fields[i].Name.Equals("target_component"))
                {
                    // The cast to Byte assumes target_component is stored as a byte, which is how
                    // the check compares it against the camera component ID.
                    if ((Byte)fields[i].GetValue(msg.payload) == (byte)MAVLink.MAV_COMPONENT.MAV_COMP_ID_CAMERA)
                    {
                        CameraManager?.ProcessMavlink(msg);
                    }
                }
            }
        }

        /// <summary>
        /// Runs gst-client twice, once for the main stream switch and once for the ATAK switch,
        /// pointing each at input cam{cam}. Each reply is parsed as JSON, and a "code" of 0 means
        /// success; empty output or output without "code" is not logged.
        /// </summary>
        private static void switchCamera(int cam)
        {

            string s = ShellHelper.Bash($"gst-client element_set stream1 switch listen-to cam{cam}");
            if (s.Length > 0)
            {
                // JObject.Parse throws on non-JSON output, and this method catches nothing, so the
                // exception reaches the caller.
                dynamic json = JObject.Parse(s);
                if (json["code"] != null)
                {
                    if ((int)json["code"] != 0)
                    {
                        Utils.WriteLog("Error switching camera: " + s, true);
                    }
                    else
                    {
                        Utils.WriteLog("Switched to camera " + cam.ToString(), true);
                    }
                }
            }
            s = ShellHelper.Bash($"gst-client element_set atak atak_switch listen-to cam{cam}");
            if (s.Length > 0)
            {
                dynamic json = JObject.Parse(s);
                if (json["code"] != null)
                {
                    if ((int)json["code"] != 0)
                    {
                        Utils.WriteLog("Error switching camera: " + s, true);
                    }
                    else
                    {
                        Utils.WriteLog("Switched to camera (ATAK)" + cam.ToString(), true);
                    }
                }
            }
        }

        /// <summary>
        /// Sends COMMAND_ACK from the FMU's system ID with the given component ID. Camera replies
        /// use cameraSequence and all others companionSequence, so each component's sequence
        /// numbers stay continuous.
        /// </summary>
        public static void sendCommandAck(MAVLink.MAV_CMD command, MAVLink.MAV_RESULT result, MAVLink.MAV_COMPONENT component)
        {
            int sequence = 0;

            if (component == MAVLink.MAV_COMPONENT.MAV_COMP_ID_CAMERA)
            {
                // Incrementing before the check keeps the value in 0–255: 254 becomes 255 and is
                // used, 255 becomes 256 and wraps to 0. The first reply after start-up has
                // sequence 1.
                cameraSequence++;
                if (cameraSequence > 255) cameraSequence = 0;

                sequence = cameraSequence;

                Utils.WriteLog("respoonding with camera seq: " + sequence.ToString(), false);
            }
            else
            {
                companionSequence++;
                if (companionSequence > 255) companionSequence = 0;

                sequence = companionSequence;
            }
            MAVLink.mavlink_command_ack_t cack = new MAVLink.mavlink_command_ack_t
            {
                command = command,
                result = result
            };

            MavnetMessage message = new MavnetMessage();
            // The packet goes out through sendUDPtoGCS, so it only reaches the ground links
            // currentStreaming allows, never the FMU.
            sendUDPtoGCS(message.GenerateMAVLinkPacket(MAVLink.MAVLINK_MSG_ID.COMMAND_ACK, cack,
                Convert.ToByte(FMUSystemID), Convert.ToByte(component), sequence, null));
        }

        /// <summary>
        /// Builds and sends PARAM_EXT_ACK with the same per-component sequence handling as
        /// sendCommandAck; the byte value and type are passed through as given.
        /// </summary>
        public static void sendParamExtAck(string paramid, byte[] paramValue, MAVLink.MAV_PARAM_EXT_TYPE paramType, MAVLink.PARAM_ACK paramResult, MAVLink.MAV_COMPONENT component)
        {
            int sequence;
            if (component == MAVLink.MAV_COMPONENT.MAV_COMP_ID_CAMERA)
            {
                cameraSequence++;
                if (cameraSequence > 255) cameraSequence = 0;
                sequence = cameraSequence;
            }
            else
            {
                companionSequence++;
                if (companionSequence > 255) companionSequence = 0;
                sequence = companionSequence;
            }

            MAVLink.mavlink_param_ext_ack_t ack = new MAVLink.mavlink_param_ext_ack_t
            {
                param_id = paramid,
                param_value = paramValue,
                param_type = paramType,
                param_result = paramResult
            };
            MavnetMessage message = new MavnetMessage();
            var msg = message.GenerateMAVLinkPacket(MAVLink.MAVLINK_MSG_ID.PARAM_EXT_ACK, ack, 
                Convert.ToByte(FMUSystemID), Convert.ToByte(component), sequence, null);

            sendUDPtoGCS(msg);
        }

        /// <summary>
        /// Reports one extended parameter as a list of one, so param_count is 1 and param_index is
        /// 0, using the same sequence handling and send path as the other reply helpers.
        /// </summary>
        public static void sendParamExtValue(string paramid, byte[] paramValue, MAVLink.MAV_PARAM_EXT_TYPE paramType, MAVLink.MAV_COMPONENT component)
        {
            int sequence;
            if (component == MAVLink.MAV_COMPONENT.MAV_COMP_ID_CAMERA)
            {
                cameraSequence++;
                if (cameraSequence > 255) cameraSequence = 0;
                sequence = cameraSequence;
            }
            else
            {
                companionSequence++;
                if (companionSequence > 255) companionSequence = 0;
                sequence = companionSequence;
            }

            MAVLink.mavlink_param_ext_value_t val = new MAVLink.mavlink_param_ext_value_t
            {
                param_id = paramid,
                param_value = paramValue,
                param_type = paramType,
                param_count = 1,
                param_index = 0
            };
            MavnetMessage message = new MavnetMessage();
            var msg = message.GenerateMAVLinkPacket(MAVLink.MAVLINK_MSG_ID.PARAM_EXT_VALUE, val, 
                    Convert.ToByte(FMUSystemID), Convert.ToByte(component), sequence, null);

            sendUDPtoGCS(msg);
        }

        /// <summary>
        /// Called when a message arrives over SERIAL
        /// These are things like GPS, power and attitude
        /// </summary>
        /// <param name="msg"></param>
        static void mavnetSerialMsgHandler(object sender, Object msg)
        {
            Logger logger = LogManager.GetCurrentClassLogger();

            // The first message after start-up or after a watchdog timeout sets the FMU system ID,
            // whatever system sent it; later messages from other system IDs do not restart the
            // watchdog.
            if (!isApmConnected)
            {
                logger.Info("FMU Connected=true");
                isApmConnected = true;
                FMUSystemID = ((MavnetMessage)msg).system_id;
                logger.Info("FMU Connected has a System ID of {0}", FMUSystemID);
                APMMonitorTimer.Start();
            }
            else if (((MavnetMessage)msg).system_id == FMUSystemID)
            {
                // Setting Interval on a running System.Timers.Timer restarts its countdown, so the
                // watchdog fires only after five seconds with no message from the recorded system
                // ID.
                APMMonitorTimer.Interval = 5000; // Reset the monitor
            }

            if (((MavnetMessage)msg).payload is MAVLink.mavlink_global_position_int_t)
            {
                // Wait for the board to boot
                if (bootDelay < 500)
                {
                    bootDelay++;
                    return;
                }

                MAVLink.mavlink_global_position_int_t currentGBLPos = (MAVLink.mavlink_global_position_int_t)((MavnetMessage)msg).payload;
                // A latitude of exactly 0 is treated as no fix. Until atakSerialNumber is set,
                // position is neither stored nor counted.
                if (currentGBLPos.lat != 0 && atakSerialNumber != null)
                {
                    // lat and lon are in 1e-7 degree units and alt in millimetres, so lat
                    // 473977418 gives "47.3977418" and alt 488000 gives "488"; ToString uses the
                    // current culture's number format.
                    Latitude = ((double)currentGBLPos.lat * 1e-07).ToString();
                    Longitude = ((double)currentGBLPos.lon * 1e-07).ToString();
                    Altitude = ((double)currentGBLPos.alt * 0.001).ToString();
                    // The post-increment compares the old value: counts 0 through 19 only
                    // increment, and when the counter reads 20 the 21st fix sends CoT and resets
                    // to 0, so one CoT goes out per 21 valid fixes.
                    if(gpsMessageCounter++ == 20){
                        atakCOT?.generateCoT(Latitude, Longitude, Altitude, atakSerialNumber);
                        gpsMessageCounter = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Prints every interface whose status is Up with its type, unicast addresses and supported
        /// IP versions; it reads no configuration.
        /// </summary>
        public static void ShowInterfaceSummary()
        {
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.OperationalStatus == OperationalStatus.Up)
                {
                    Console.WriteLine("Name: {0}", ni.Name);
                    Console.WriteLine(ni.Description);
                    // The row of '=' has exactly as many characters as the description above it.
                    Console.WriteLine(string.Empty.PadLeft(ni.Description.Length, '='));
                    Console.WriteLine($"  Interface type .......................... : {ni.NetworkInterfaceType}");
                    Console.Write($"  Unicast Addresses ......................  : ");
                    foreach (UnicastIPAddressInformation addr in ni.GetIPProperties().UnicastAddresses)
                    {
                        Console.Write($"{addr.Address} ");
                    }
                    Console.WriteLine();
                    Console.WriteLine($"  Operational status ...................... : {ni.OperationalStatus}");
                    string versions = "";
                    if (ni.Supports(NetworkInterfaceComponent.IPv4))
                    {
                        versions = "IPv4";
                    }
                    if (ni.Supports(NetworkInterfaceComponent.IPv6))
                    {
                        if (versions.Length > 0)
                        {
                            versions += " ";
                        }
                        versions += "IPv6";
                    }
                    Console.WriteLine($"  IP version .............................. : {versions}");
                    Console.WriteLine();
                }
            }

            System.Console.WriteLine();
        }

        /// <summary>
        /// Collects the configured SERIAL_NUMBER and every sensor serial number, then POSTs one
        /// JSON reset request per serial number. A failure for one number is logged and the loop
        /// moves on to the next.
        /// </summary>
        public static void ResetSequenceCounter(FileInfo proxyconfig, FileInfo mavnetconfig, FileInfo videoconfig)
        {
            Logger logger = LogManager.GetCurrentClassLogger();
            List<string?> serialNumbers = new();

            try
            {

                LoadConfiguration(proxyconfig, mavnetconfig, videoconfig);
                
                var configInstance = mavnetConfig.GetInstance();

                // If SERIAL_NUMBER is not set, a null entry is still added and is sent as a null
                // value in its request.
                serialNumbers.Add(configInstance.appConfig["SERIAL_NUMBER"]);

                //Append all connected sensor serial numbers, not just the first one
                serialNumbers.AddRange(SensorManager.GetSensorSerialNumbers());

                // Tell MavNet what the new boot counter shoud start at
                using (HttpClient client = new HttpClient())
                {
                    // A single client with a five-second timeout serves all requests; the bearer
                    // token comes from DEVICE_TOKEN with no default.
                    client.BaseAddress = new Uri($"{configInstance.GetConfigString("SERVER_ADDRESS", "https://telemetry-server.example", false)}");
                    client.DefaultRequestHeaders.Add("Authorization", $"Bearer {configInstance.GetConfigString("DEVICE_TOKEN", null, false)}");
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    client.Timeout = new TimeSpan(0, 0, 5);
                
                    //iterate through all serial numbers
                    foreach(string serialNumber in serialNumbers){
                        try{
                            logger.Info("Asking MAVNet to reset serial number {0}", serialNumber);
                            // The body is a one-entry JSON object keyed "SerialNumber".
                            var content = JsonConvert.SerializeObject(new Dictionary<string,string>() { { "SerialNumber", serialNumber } } , Formatting.Indented);

                            var request = new HttpRequestMessage(HttpMethod.Post, "/api/ResetSequenceNumber");
                            request.Content = new StringContent(content, Encoding.UTF8, "application/json");

                            // .Result blocks until the response body is read; a timeout or network
                            // error throws here and is caught by the outer per-number catch.
                            using (var response = client.SendAsync(request, HttpCompletionOption.ResponseContentRead).Result)
                            {
                                try
                                {
                                    response.EnsureSuccessStatusCode();

                                    using (HttpContent httpcontent = response.Content)
                                    {
                                        // A reply without a "Status" key throws
                                        // KeyNotFoundException, which the inner catch logs.
                                        Dictionary<string, string> reply = JsonConvert.DeserializeObject<Dictionary<string, string>>(httpcontent.ReadAsStringAsync().Result);
                                        if (reply["Status"].Equals("OK"))
                                        {
                                            // Each accepted serial number sets the same
                                            // BootCounter setting to 0, so the counter is zero
                                            // once any request succeeds.
                                            mavnetConfig.GetInstance().UpdateConfig("BootCounter", 0L);
                                        }
                                        else
                                        {
                                            logger.Warn($"ResetSequenceCounter failed. Status returns {reply["Status"]}");
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    // Catch-all , HTTP request failures
                                    logger.Error($"Ignoring {e.GetType()} in ResetSequenceNumber(1). Serial Number:{serialNumber}. {e.Message}");
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Catch-all 
                            logger.Error($"Ignoring {e.GetType()} in ResetSequenceNumber(2). Serial Number:{serialNumber}. {e.Message}");
                        }
                    }
                }
                
                return;

            }
            catch (Exception e)
            {
                // Catch-all 
                logger.Error($"Fatal Unhandled {e.GetType()} in ResetSequenceCounter. {e.Message}");
                return;
            }
        }

        /// <summary>
        /// Polls the modem-manager singleton every ten seconds and logs signal, temperature, mode
        /// and packet-service state. It loads no config files itself, and it returns only when an
        /// exception leaves the loop.
        /// </summary>
        public static int TestMMCLI(int cmd = 0)
        {
            Logger logger = LogManager.GetCurrentClassLogger();

            try
            {
                logger.Trace($"Testing MMCLI Interface");

                var appConfigInstance = mavnetConfig.GetInstance();

                var mm = ModemManagerStatus.GetInstance();

                while (true)
                {
                    mm.Update();
                    logger.Info($"MMCLI RSSI: {mm.GetRSSI()}% Temperature: {mm.GetModemManagerTemp()} System mode: {mm.GetItem("System mode")} PS state: {mm.GetItem("PS state")}");
                    Thread.Sleep(10000);
                }
            }
            catch (Exception e)
            {
                // Catch-all 
                logger.Error($"Unhandled {e.GetType()} in TestMMCLI. {Utils.Detail(e)}");
                return -1;
            }

        }

        /// <summary>
        /// Loads the three config files by fixed name from the working directory, which ends the
        /// process if one is missing, then asks the gimbal sensor for a message every ten seconds.
        /// The finally block shuts the sensors down when an exception ends the loop.
        /// </summary>
        public static int Test_GIMBAL(int cmd = 0)
        {
            Logger logger = LogManager.GetCurrentClassLogger();

            FileInfo proxyconfig = new FileInfo("melneMex.conf");
            FileInfo mavnetconfig = new FileInfo("mavnet.conf");
            FileInfo videoconfig = new FileInfo("video.conf");

            LoadConfiguration(proxyconfig, mavnetconfig, videoconfig);

            try
            {
                logger.Trace($"Testing Camera Gimbal Interface");

                var appConfigInstance = mavnetConfig.GetInstance();


                // The Mavnet singleton is created in UDP mode before the workflow and sensor
                // managers, the same order the upload commands use.
                Mavnet gimbal_mavnet = Mavnet.GetInstance(Interface_types.UDP);

                // We need logic manager to process sensors
                var manager = WorkflowManager.GetInstance();
                var sensor_manager = SensorManager.GetInstance();

                while (true)
                {
                    // The sensor is looked up again on each pass, so a gimbal that appears after
                    // start-up is picked up; while none exists, the pass only sleeps.
                    GimbalSensor? gimbal_sensor = sensor_manager.GetSensorByType(SensorType.CameraGimbal) as GimbalSensor;

                    if(gimbal_sensor != null)
                        gimbal_sensor.get_sensor_message();

                   Thread.Sleep(10000);
                }
            }
            catch (Exception e)
            {
                // Catch-all 
                logger.Error($"Unhandled {e.GetType()} in Test_GIMBAL. {Utils.Detail(e)}");
                return -1;
            }
            finally
            {
                SensorManager.GetInstance()?.ShutdownSensors();
            }

        }


        /// <summary>
        /// Starts the workflow manager so workflows still queued in the database can run, waits 60
        /// seconds, then waits for two lines of console input before returning 0 and cleaning up.
        /// </summary>
        public static int ProcessWorkflows(FileInfo proxyconfig, FileInfo mavnetconfig, FileInfo videoconfig)
        {
            Logger logger = LogManager.GetCurrentClassLogger();

            try
            {

                LoadConfiguration(proxyconfig, mavnetconfig, videoconfig);

                logger.Info($"Starting Workflow Manager");
                if (mavnetConfig.GetInstance().GetConfigBool("WAIT_FOR_DEBUGGER", false, false))
                {
                    logger.Error("Waiting for User to Attach Debugger, or Return to continue.");
                    Console.ReadLine();
                }


                Mavnet mavnet_instance = Mavnet.GetInstance(Interface_types.UDP);


                // Takes a little time for the Board to respond to incoming commands
                // Meanwhile we have workflows pending that need to be processed still
                var manager = WorkflowManager.GetInstance();
                // The fixed sleep gives workflows time to run before the prompt appears; input
                // typed during it is buffered for the ReadLine calls.
                Thread.Sleep(60000);
                Console.WriteLine("Press Return TWICE to exit WORKFLOW processing loop");

                Console.ReadLine();
                Console.ReadLine();

                return 0;
            }
            catch (Exception e)
            {
                // Catch-all 
                logger.Error($"Fatal Unhandled {e.GetType()} in ProcessWorkflows. {Utils.Detail(e)}");
                return -1;
            }
            finally
            {
                CleanupAndExit();
            }
        }

        /// <summary>
        /// Sets up the satellite modem from config, with defaults of "/dev/iridium", 19200 baud,
        /// parity "N", 8 data bits and stop bits "One", starts it, and logs device info, status,
        /// RSSI and pending messages every ten seconds until an exception occurs.
        /// </summary>
        public static int TestSatellite(int cmd = 0)
        {
            Logger logger = LogManager.GetCurrentClassLogger();

            try
            {
                logger.Trace($"Testing Satellite Interface");
                var appConfigInstance = mavnetConfig.GetInstance();

                //Handle Hardware setup if it's enabled
                HardwareController hc = new HardwareController();
                // GPIO pins are set up only when SatelliteUseHardware is true, with Sleep, Ring
                // and NA defaulting to 267, 264 and 244; the controller is passed to the driver
                // either way.
                bool isHardwareUsed = appConfigInstance.GetConfigBool("SatelliteUseHardware", false, false);
                if (isHardwareUsed)
                {
                    Dictionary<string, int> gpioPinLookup = new Dictionary<string, int>
                        {
                        { "Sleep", (int)appConfigInstance.GetConfigInteger("SatelliteSleepGPIO", 267, false) },
                        { "Ring",  (int)appConfigInstance.GetConfigInteger("SatelliteRingGPIO", 264, false) },
                        { "NA",    (int)appConfigInstance.GetConfigInteger("SatelliteNAGPIO", 244, false) }
                    };
                    hc.SetUpPinHardware(gpioPinLookup);
                }

                IridiumModemDriver idv = new IridiumModemDriver();

                //Use the passed in port number
                idv.SetSerialPort(appConfigInstance.GetConfigString("SatellitePort", "/dev/iridium", false));
                idv.SetBaudRate((int)appConfigInstance.GetConfigInteger("SatelliteBaud", 19200, false));
                idv.SetParity(BuildHelpers.SetParityHelper(appConfigInstance.GetConfigString("SatelliteParity", "N", false)));
                idv.SetDataBits((int)appConfigInstance.GetConfigInteger("SatelliteDataBits", 8, false));
                idv.SetStopBits(BuildHelpers.SetStopBitsHelper(appConfigInstance.GetConfigString("SatelliteStopBits", "One", false)));

                //Associate the controller (even if not enabled)
                idv.SetModemHardware(hc, isHardwareUsed);

                //"Power on" the device
                idv.Start();

                // interrupt pin would normally trigger these, but gpio's before 267 aren't interrupt compatible
                while (true)
                {
                    // Device info and status are read again on every pass, not just once, so each
                    // log line shows the current values.
                    idv.GetDeviceInfo();
                    logger.Info($"Satellite GetImei: {idv.GetImei()}");
                    logger.Info($"Satellite GetRevision: {idv.GetRevision()}");
                    logger.Info($"Satellite GetManufacturer: {idv.GetManufacturer()}");

                    idv.ReadSatelliteStatus();
                    idv.CheckBufferActions();
                    logger.Info($"Satellite RSSI: {idv.GetRssi()}");
                    logger.Info($"Satellite Pending Msgs: {idv.GetMtPendingMessages()}");

                    Thread.Sleep(10000);
                }
            }
            catch (Exception e)
            {
                // Catch-all 
                logger.Error($"Unhandled {e.GetType()} in TestSatellite. {Utils.Detail(e)}");
                return -1;
            }
        }


        /// <summary>
        /// Uploads one geotagged image through ImgUploadWorkflow_Id version 1, tagged with the
        /// image's EXIF position. It returns early if the file or its geo data is missing, and
        /// otherwise waits 30 seconds before cleaning up so the workflow can run.
        /// </summary>
        public static void UploadImage(FileInfo proxyconfig, FileInfo mavnetconfig, FileInfo videoconfig, FileInfo image)
        {
            Logger logger = LogManager.GetCurrentClassLogger();

            try
            {
                LoadConfiguration(proxyconfig, mavnetconfig, videoconfig);

                if (mavnetConfig.GetInstance().GetConfigBool("WAIT_FOR_DEBUGGER", false, false))
                {
                    logger.Error("Waiting for User to Attach Debugger, or Return to continue.");
                    Console.ReadLine();
                }

                if (image.Exists == false)
                {
                    logger.Error($"Error: Specified image file not found. {image}");
                    return;
                }

                Mavnet mavnet_instance = Mavnet.GetInstance(Interface_types.UDP);

                // We need logic manager to process sensors
                var manager = WorkflowManager.GetInstance();
                var sensor_manager = SensorManager.GetInstance();

                // Try to read the GEO info from the image
                ReadImageExif exif = new();
                // The position read from the EXIF data goes into the workflow with UsePosition =
                // true, so an image without readable geo data is never queued.
                if (exif.ReadGeoTag(image.FullName, out mavnetImagePosition position) == false)
                {
                    logger.Error("Error: Failed to read EXIF / GEO data from specified image.");
                    return;
                }

                // Start a workflow
                ImgUploadObject workflow_data = new ImgUploadObject()
                {
                    Name = "CAMTST_" + image.Name,
                    Mission = "cam test",
                    Notes = "cam test",
                    AnnotationColor = Color.Blue,
                    ImageFile = image.FullName,
                    Position = position,
                    GlobalVisibility = false,
                    UsePosition = true,
                    Upload = true,
                    Exit = false
                };

                // The task StartWorkflow returns is not awaited; the sleep below is all that keeps
                // the process alive while the workflow runs.
                manager.host.StartWorkflow("ImgUploadWorkflow_Id", 1, workflow_data);

                // Takes a little time for the Board to respond to incoming commands
                // Meanwhile we have workflows pending that need to be processed still
                System.Threading.Thread.Yield();
                // After the sleep, CleanupAndExit in the finally block shuts the workflow manager
                // down, so a workflow still running at that point is cut off.
                Thread.Sleep(30000);
                return;
            }
            catch (Exception e)
            {
                // Catch-all 
                logger.Error($"Fatal Unhandled {e.GetType()} in UploadImage. {e.Message}");
                return;
            }
            finally
            {
                CleanupAndExit();
            }
        }

        /// <summary>
        /// This is used to upload a specified directory of folders to MavNet
        /// Does Geo, exif, save and upload/sensor processing
        /// </summary>
        /// <param name="imagedir"></param>
        /// <param name="prefix"></param>
        /// <param name="proxyconfig"></param>
        /// <param name="mavnetconfig"></param>
        /// <param name="videoconfig"></param>
        public static void UploadImageDirectory(FileInfo proxyconfig, FileInfo mavnetconfig, FileInfo videoconfig, string imagedir, string prefix)
        {

            // Queues workflows for *.JPG files in imagedir, two seconds apart, then sleeps long
            // enough for them to run before cleaning up in the finally block.
            Logger logger = LogManager.GetCurrentClassLogger();

            int ImagesProcessed = 0;

            // With limitProcessing on and maxImages at 3, at most three files are queued per run.
            bool limitProcessing = true;
            int maxImages = 3; // Just for demo purposes, to limit how many images get queued up.
            bool pauseBeforeUploads = false;

            try
            {
                LoadConfiguration(proxyconfig, mavnetconfig, videoconfig);

                if (mavnetConfig.GetInstance().GetConfigBool("WAIT_FOR_DEBUGGER", false, false))
                {
                    logger.Error("Waiting for User to Attach Debugger, or Return to continue.");
                    Console.ReadLine();
                }

                if (Directory.Exists(imagedir) == false)
                {
                    Console.WriteLine("Error: Specified Image Directory not found.");
                    return;
                }

                Mavnet mavnet_instance = Mavnet.GetInstance(Interface_types.UDP);

                // We need logic manager to process sensors
                var manager = WorkflowManager.GetInstance();
                var sensor_manager = SensorManager.GetInstance();

                foreach (string file in Directory.GetFiles(imagedir, "*.JPG"))
                {

                    FileInfo img = new FileInfo(file);
                    logger.Info($"Processing... ImagesProcessed:{ImagesProcessed} Filename:{file}");

                    // When pauseBeforeUploads is set each file goes to ImgUploadWorkflow_Id with
                    // no position; otherwise it goes to PRIVERIOWorkflow_Id with Upload = false
                    // and a null Position.
                    if (pauseBeforeUploads)
                    {
                        // Raw Image Upload Workflow for ATAK Photos
                        ImgUploadObject dataw = new ImgUploadObject()
                        {
                            Name = prefix + img.Name,
                            ImageFile = file,
                            GlobalVisibility = false,
                            UsePosition = false,
                            Upload = true,
                            Exit = false
                        };

                        // .Result blocks until the workflow has been registered and gives back its
                        // ID for the debug log.
                        var lifecycleId = manager.host.StartWorkflow("ImgUploadWorkflow_Id", 1, dataw).Result;
                        logger.Debug($"Started ImgUploadObject: {lifecycleId}");
                    }
                    else
                    {

                        PRIVERIOImage workflow_data = new PRIVERIOImage()
                        {
                            ImageFile = file,
                            AnnotationPrefix = prefix,
                            Upload = false, // Reuploaded
                            Position = null,
                            Exit = false
                        };
                        var id = manager.host.StartWorkflow("PRIVERIOWorkflow_Id", 1, workflow_data);
                    }

                    Thread.Sleep(2000);
                    ImagesProcessed++;
                    if (limitProcessing)
                    {
                        // The pre-decrement counts down after each queued file: 3→2, 2→1, 1→0, and
                        // the loop breaks after the third file.
                        if (--maxImages < 1) break;
                    }
                }

                logger.Info("All Images queued for processing.");

                // Waits 10 seconds plus 20 per queued image, so three images give (10 + 3 × 20) ×
                // 1000 = 70000 ms before cleanup.
                Thread.Sleep((10 + ImagesProcessed * 20) * 1000); // Processing time
                return;
            }
            catch (Exception e)
            {
                // Catch-all 
                logger.Error($"Fatal Unhandled {e.GetType()} in UploadImageDirectory. {e.Message}");
                return;
            }
            finally
            {
                CleanupAndExit();
            }


        }

        /// <summary>
        /// For each *.JPG in imagedir that has a labels/&lt;name&gt;.txt file with at least one
        /// detection and readable EXIF geo data, it computes an annotation position for each
        /// detected item from the image position and prints it. Images that fail any check are
        /// logged and skipped.
        /// </summary>
        public static void UploadProcessedImageDirectory(FileInfo proxyconfig, FileInfo mavnetconfig, FileInfo videoconfig, string imagedir, string prefix)
        {
            Logger logger = LogManager.GetCurrentClassLogger();

            int ImagesProcessed = 0;

            // With maxImages and skipImages both 0, limitRuntime and limitProcessing are false, so
            // every image is processed and none are skipped; raising either value turns its limit
            // on.
            int maxImages = 0; // Just for testing limits
            bool limitRuntime = maxImages > 0;
            int skipImages = 0;
            bool limitProcessing = skipImages > 0;

            Tuple<int, int> cameraSize = new Tuple<int, int>(4608, 3456);
            Tuple<int, int> videoSize = new Tuple<int, int>(1920, 1080);

            try
            {

                // The workflow manager singleton is created here, before the configuration is
                // loaded.
                var workflowMgr = WorkflowManager.GetInstance();

                ReadImageExif exif = new();

                //Load configs just like normal
                LoadConfiguration(proxyconfig, mavnetconfig, videoconfig);

                if (Directory.Exists(imagedir) == false)
                {
                    Console.WriteLine("Error: Specified Image Directory not found.");
                    return;
                }

                // Label files must sit in a labels subfolder of imagedir; if it is missing the
                // method returns before any image is read.
                string labelsDir = $"{imagedir}{Path.DirectorySeparatorChar.ToString()}labels";
                if (!Directory.Exists(labelsDir))
                {
                    logger.Error("Labels directory is missing!");
                    return;
                }

                foreach (string file in Directory.GetFiles(imagedir, "*.JPG"))
                {

                    if (limitProcessing)
                    {
                        if (skipImages-- > 0) continue;
                    }

                    {
                        logger.Info("Processing image {0}", file);

                        FileInfo image = new FileInfo(file);
                        // Labels are matched by base name: IMG_0001.JPG needs labels/IMG_0001.txt.
                        FileInfo txtFile = new FileInfo(
                            $"{labelsDir}{Path.DirectorySeparatorChar}{Path.GetFileNameWithoutExtension(file)}.txt");
                        if (!txtFile.Exists)
                        {
                            logger.Warn("Missing result file for {0}", file);
                            continue;
                        }
                        
                        PRIVERIO_Results results = new PRIVERIO_Results(txtFile);
                        if (results.items.Count == 0)
                        {
                            logger.Warn("No YOLO detects for file for {0}", file);
                            continue;
                        }

                        if (!exif.ReadGeoTag(image.FullName, out mavnetImagePosition position))
                        {
                            logger.Warn("Error reading EXIF data from file for {0}", file);
                            continue;
                        }

                        int i = 0;
                        foreach (PRIVERIO_InfrastructureItem item in results.items)
                        {
                            Console.WriteLine("Item " + i++);
                            Console.WriteLine("===========================================");
                            Console.WriteLine($"{"Item Info: " + item}");

                            // A null annotation means no position could be computed for that item;
                            // it is logged and the next item is tried.
                            mavnetInfrastructureAnnotation? ann = item.GetAnnotation(position);

                            if (ann != null)
                            {
                                Console.WriteLine("Computed Position: " + ann.Position);
                            }
                            else
                            {
                                logger.Warn("Failed to calculate Pole Position");
                            }
                        }

                        Thread.Yield();
                        ImagesProcessed++;
                        if (limitRuntime)
                        {
                            // Same countdown as in UploadImageDirectory, used only when maxImages
                            // starts above 0.
                            if (--maxImages < 1) break;
                        }
                    }
                }

                logger.Info("All Images submitted. {0}", ImagesProcessed);
                return;
            }
            catch (Exception e)
            {
                // Catch-all 
                logger.Error($"Fatal Unhandled {e.GetType()} in UploadProcessedImageDirectory. {e.Message}");
                return;
            }
            finally
            {
                CleanupAndExit();
            }
        }
    }
}
