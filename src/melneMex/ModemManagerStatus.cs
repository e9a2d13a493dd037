/*
 * ModemManagerStatus keeps one shared object that asks the modem for its status and caches the
 * reply as key/value pairs. The reply comes from an mmcli AT query on Linux, or from a fixed
 * sample text on Windows. Update splits each reply line into "key: value" pairs and stores them in
 * a dictionary. GetRSSI and GetModemManagerTemp each call Update, then read single keys through
 * GetItem. Update refreshes at most once every ten seconds. The static lock guards instance
 * creation, the dictionary writes and the lookups.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using NLog;

namespace melneMex
{
    /** This class provides a C# interface to the MMCLI mobile modem management tool.
     */
    public class ModemManagerStatus
    {
        Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Static lock shared by GetInstance, Shutdown, Update and GetItem, so only one of these
        /// blocks runs at a time.
        /// </summary>
        private static readonly object _padlock = new object();
        private static ModemManagerStatus _instance = null;

        /// <summary>
        /// Time of the last accepted refresh. It starts at MinValue, so the first Update always
        /// runs the query.
        /// </summary>
        DateTime lastStatus = DateTime.MinValue;
        /// <summary>
        /// Entries are overwritten key by key and never removed, so a key missing from a later
        /// reply keeps its older value.
        /// </summary>
        Dictionary<string, string> currentStatus = new Dictionary<string, string>();

        private ModemManagerStatus() {
            // Constructor
            OperatingSystem.IsWindows();
        }

        /// <summary>
        /// Creates the object the first time it is called, inside the lock, so every caller gets
        /// the same object.
        /// </summary>
        public static ModemManagerStatus GetInstance()
        {
            lock (_padlock)
            {
                if (_instance == null)
                {
                    _instance = new ModemManagerStatus();
                }
            }
            return _instance;
        }

        public static void Shutdown()
        {
            lock (_padlock)
            {
            }
        }

        /** Query the status of the mobile modem with MMCLI
         * and parse it into a dictionary for quick lookup.
         * @return   void
         */
        public void Update()
        {
            try
            {

                // A line holding two pairs is split on a tab into at most two pieces, and each
                // piece is parsed as one pair.
                char[] delim = new char[] { '\t' };
                List<string> output;
                List<string> errors;

                // Calls within ten seconds of the last refresh return at once and leave the cached
                // values unchanged. The timestamp is set before the query runs, so an empty or
                // failed query also blocks retries for ten seconds.
                if ((DateTime.UtcNow - lastStatus).TotalSeconds < 10)
                {
                    return;
                }
                lastStatus = DateTime.UtcNow;


                lock (_padlock)
                {
                    // On Windows a fixed status text is parsed instead, so the parsing runs
                    // without the modem tool.
                    if(OperatingSystem.IsWindows())
                    {
                         errors = new List<string> { "" };
                        string tString = "!GSTATUS: \r\nCurrent Time:  4470             Temperature: 45\r\nReset Counter: 1                Mode:        ONLINE         \r\nSystem mode:   LTE              PS state:    Attached     \r\nLTE band:      B14              LTE bw:      10 MHz  \r\nLTE Rx chan:   5330             LTE Tx chan: 23330\r\nLTE SCC1 state:INACTIVE         LTE SCC1 band: B2     \r\nLTE SCC1 bw  : 15 MHz           LTE SCC1 chan: 900\r\nLTE SCC2 state:INACTIVE         LTE SCC2 band: B66    \r\nLTE SCC2 bw  : 10 MHz           LTE SCC2 chan: 0\r\nLTE SCC3 state:NOT ASSIGNED\r\nLTE SCC4 state:NOT ASSIGNED\r\nEMM state:     Registered       Normal Service \r\nRRC state:     RRC Connected  \r\nIMS reg state: No Srv  \r\n\r\nPCC RxM RSSI:  -59              PCC RxM RSRP:  -90\r\nPCC RxD RSSI:  -59              PCC RxD RSRP:  -90\r\nSCC1 RxM RSSI: -74              SCC1 RxM RSRP: -98\r\nSCC1 RxD RSSI: -77              SCC1 RxD RSRP: -102\r\nSCC2 RxM RSSI: -76              SCC2 RxM RSRP: -97\r\nSCC2 RxD RSSI: -84              SCC2 RxD RSRP: -107\r\nTx Power:      9                TAC:         2391 (9105)\r\nRSRQ (dB):     -12.2            Cell ID:     02829ec1 (42114753)\r\nSINR (dB):     13.6'";
                        if (string.IsNullOrEmpty(tString))
                        {
                            log.Warn("Bash command returned an empty string");
                            return;
                        }
                        // The reply is split into at most 100 lines, and any text beyond that
                        // stays in the last line. A trailing '\r' is removed later by TrimEntries.
                        output = tString.Split('\n', 100).ToList();
                    }
                    else {
                        errors = new List<string> { "" };
                        // An empty reply logs a warning and returns, which keeps the previously
                        // cached values.
                        String result = ShellHelper.Bash("/usr/bin/mmcli -m 0 --command='AT!GSTATUS?'").Trim();
                        if (string.IsNullOrEmpty(result))
                        {
                            log.Warn("Bash command returned an empty string");
                            return;
                        }
                        output = result.Split('\n', 100).ToList();
                    }
                    foreach (string line in output)
                    {
                        if (!string.IsNullOrEmpty(line))
                        {
                            try
                            {
                                string[] items = line.Split(delim, 2, StringSplitOptions.TrimEntries);

                                // A single pair is split only at its first colon, so a value that
                                // contains a colon stays whole. For example, "Reset Counter: 1"
                                // gives key "Reset Counter" and value "1". A line with no colon
                                // yields one element, so sides[1] throws, and the catch below
                                // skips that line.
                                if (items.Length == 1)
                                {
                                    string[] sides = line.Split(':', 2, StringSplitOptions.TrimEntries);
                                    currentStatus[sides[0]] = sides[1];
                                }
                                else if (items.Length == 2)
                                {
                                    // Each half is parsed on its own. If the second half throws,
                                    // the entry from the first half has already been stored.
                                    string[] sides = items[0].Split(':', 2, StringSplitOptions.TrimEntries);
                                    currentStatus[sides[0]] = sides[1];

                                    string[] sides1 = items[1].Split(':', 2, StringSplitOptions.TrimEntries);
                                    currentStatus[sides1[0]] = sides1[1];

                                }
                            }
                            catch (Exception)
                            {
                                // Lots of lines won't parse, that's OK, just skip them
                            }
                        }
                    }

                    // Report Errors
                    foreach (string line in errors)
                    {
                        if (!string.IsNullOrEmpty(line))
                        {
                            log.Warn("MMCLI Status Update - ERRORS: {0}", line);
                        }

                    }
                }

            }
            catch (Exception ex)
            {
                // The exception is logged and rethrown to the caller. GetRSSI and
                // GetModemManagerTemp catch it and return their fallback values.
                log.Error("Re-throwing {0} in Update(). {1}", ex.GetType(), ex.Message);
                throw;
            }

        }

        /** Query the currrently saved status dictionary for the given key
         * 
         * @return   string  Current associated value or null if invalid key
         */
        public string GetItem(string key)
        {
            lock (_padlock)
            {
                // Returns null when the key is absent. The lock stops a read from overlapping an
                // Update that is writing to the dictionary.
                if(currentStatus.TryGetValue(key, out string retVal))
                {
                    return retVal;
                }
            }
            return null;
        }

        /// <summary>
        /// Starts mmcli directly, without a shell, and reads standard output line by line, skipping
        /// empty lines. It then waits for the process to exit. Standard error is not redirected, so
        /// the errors list stays empty. Any exception is logged and swallowed, and the method
        /// returns whatever lines were already collected.
        /// </summary>
        private Tuple<List<string>, List<string>> RunCommand()
        {
            List<string> output = new List<string>();
            List<string> errors = new List<string>();

            try
            {
                // Create the ProcessStartInfo for the mmcli status query
                ProcessStartInfo start = new ProcessStartInfo
                {
                    FileName = "mmcli",      // Command
                    Arguments = "-m 0 --command='AT!GSTATUS?'", // Arguments
                    UseShellExecute = false, // Do not use OS shell
                    CreateNoWindow = true,   // We don't need new window
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true, // Any output, generated by application will be redirected back
                    RedirectStandardError = false // Standard error is not redirected
                };

                log.Debug("mmcli Command:" + start.FileName + " " + start.Arguments);


                Process process = new Process { StartInfo = start };

                // Start the process
                process.Start();

                // Read standard output line-by-line while we don't reach the end
                while (!process.StandardOutput.EndOfStream)
                {
                    string line = process.StandardOutput.ReadLine();
                    if (!string.IsNullOrEmpty(line))
                    {
                        output.Add(line);
                    }
                }

                process.WaitForExit();

                foreach (string line in output)
                {
                    // Each collected line is logged at Error level.
                    log.Error("OUTPUT: {0}", line);
                }


            }
            catch (Exception ex)
            {
                log.Error("Ignoring {0} in RunCommand(). {1}", ex.GetType(), ex.Message);

            }

            return new Tuple<List<string>, List<string>>(output, errors);
        }

        /** Convenience function to produce a percentage RSSI based on the current configured range
         * 
         * @return double   RSSI in the range [0-100], -2 if invalid/not-available
         */
        public double GetRSSI()
        {

            // The bounds are in the same units as the value read below. The span is 96, from -140
            // to -44.
            int[] rssiRange = { -140, -44 };

            try
            {
                // On Windows the method returns a fixed 91 without calling Update.
                if(OperatingSystem.IsWindows()) {
                    return 91;
                }
                
                Update();

                string rsrpString = GetItem("PCC RxM RSRP");
                if (!string.IsNullOrEmpty(rsrpString))
                {
                    // double.Parse uses the current culture and throws on text that is not a
                    // number. The catch below turns that into -2.
                    double rsrp = double.Parse(rsrpString);
                    if (rsrp > rssiRange[1])
                    {
                        return 100;
                    }
                    if (rsrp < rssiRange[0])
                    {
                        return 0;
                    }
                    // Maps the value linearly onto 0 to 100. For example, -90 gives (100 / 96) *
                    // (-90 + 140) = 52.08, and Convert.ToInt16 rounds that to 52. Inputs of -44
                    // and -140 give exactly 100 and 0.
                    return Convert.ToInt16((100.0 / (rssiRange[1] - rssiRange[0])) * (rsrp - rssiRange[0]));
                }
                // Returns -2 when the key is missing or its value is empty.
                return -2;
            }
            catch (Exception ex)
            {
                log.Warn("Ignoring {0} in GetRSSI(). {1}", ex.GetType(), ex.Message);
                return -2;
            }
        }

        /** Convenience function to retrieve the current temperature reported by the mobile modem 
         * 
         * @return double   Degrees Celsius, NaN if temperature not available
         */
        public double GetModemManagerTemp()
        {

            try
            {
                Update();

                string temp = GetItem("Temperature");
                if (!string.IsNullOrEmpty(temp))
                {
                    // A value that is not a number throws here and is returned as NaN by the catch
                    // below.
                    return double.Parse(temp);
                }
                return double.NaN;
            }
            catch (Exception ex)
            {
                log.Warn("Ignoring {0} in GetModemManagerTemp(). {1}", ex.GetType(), ex.Message);
                return double.NaN;
            }
        }
    }
}
