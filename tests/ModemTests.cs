using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using SatelliteManager;
using Xunit;

namespace melneMex.Tests
{
    /// <summary>
    /// The Iridium driver against stubs/modem.py on a pseudo-terminal, and ModemManagerStatus against stubs/bin/mmcli.
    /// </summary>
    public class ModemTests
    {
        /// <summary>Starts the modem stand-in; its stdout (the commands it got) goes to Output.</summary>
        sealed class StandInModem : IDisposable
        {
            public readonly string Link = $"/tmp/iridium-test-{Guid.NewGuid():N}";
            public readonly StringBuilder Output = new StringBuilder();
            readonly Process process;

            public StandInModem(string args)
            {
                process = Process.Start(new ProcessStartInfo("python3", $"{TestEnvironment.RepoRoot()}/stubs/modem.py --link {Link} {args}")
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                });
                process.OutputDataReceived += (s, e) => { lock (Output) Output.AppendLine(e.Data); };
                process.BeginOutputReadLine();
                for (int i = 0; i < 100 && !File.Exists(Link); i++)
                {
                    Thread.Sleep(50);
                }
            }

            public IridiumModemDriver StartDriver() => StartDriver(new IridiumModemDriver());

            public IridiumModemDriver StartDriver(IridiumModemDriver driver)
            {
                // as Program.TestSatellite and mavnetSatComm set it up
                driver.SetSerialPort(Link);
                driver.SetBaudRate(19200);
                driver.SetParity(BuildHelpers.SetParityHelper("N"));
                driver.SetDataBits(8);
                driver.SetStopBits(BuildHelpers.SetStopBitsHelper("One"));
                driver.SetModemHardware(new HardwareController(), false);
                driver.Start();
                return driver;
            }

            /// <summary>Whether the stand-in printed the text within 2 s.</summary>
            public bool Printed(string text)
            {
                for (int i = 0; i < 40; i++)
                {
                    lock (Output)
                    {
                        if (Output.ToString().Contains(text)) return true;
                    }
                    Thread.Sleep(50);
                }
                return false;
            }

            public void Dispose()
            {
                process.Kill();
                process.WaitForExit();
                File.Delete(Link);
            }
        }

        /// <summary>mavnetSatComm appends a 2-byte sum before SendMessage.</summary>
        static byte[] WithChecksum(string text, int error = 0)
        {
            byte[] msg = Encoding.ASCII.GetBytes(text);
            int sum = msg.Sum(b => b) + error;
            return msg.Concat(new[] { (byte)(sum >> 8), (byte)sum }).ToArray();
        }

        [Fact]
        public void SatLoopReadsIdentitySignalAndPendingMessages()
        {
            using var modem = new StandInModem("--imei 300234069999990 --signal 3 --mt-message hello --mt-message world");
            var driver = modem.StartDriver();

            driver.GetDeviceInfo();
            driver.ReadSatelliteStatus();
            driver.CheckBufferActions();

            Assert.Equal("300234069999990", driver.GetImei());
            Assert.Contains("TA16005", driver.GetRevision());
            Assert.Equal("Iridium", driver.GetManufacturer());
            Assert.Equal(3, driver.GetRssi());
            Assert.Equal(2, driver.GetMtPendingMessages());
            Assert.True(driver._data.ringActivated);
            driver._modem.Close();
        }

        [Fact]
        public void RingAlertBringsTheMtMessageAndTheMoMessageGoesOut()
        {
            using var modem = new StandInModem("--mt-message hello --mt-message world");
            var driver = modem.StartDriver();
            driver.ReadSatelliteStatus();
            driver.CheckBufferActions();

            driver.ReceiveMessage();
            Assert.Equal("hello", Encoding.ASCII.GetString(driver._data.receivedMessageList.Single()));
            Assert.Equal(1, driver._gssMessagesWaiting);
            Assert.False(driver._data.ringActivated);

            driver.SendMessage(WithChecksum("up1"));
            driver.CheckBufferActions();
            driver.ReadSatelliteStatus();
            Assert.False(driver._status.IsMoMessageInBuffer);
            Assert.True(driver._status.IsMtMessageInBuffer);   // the session also brought "world"
            Assert.True(modem.Printed("MO delivered (3 bytes): b'up1'"));
            driver._modem.Close();
        }

        [Fact]
        public void FailedSessionKeepsTheMoMessageForARetry()
        {
            using var modem = new StandInModem("--signal 0");
            var driver = modem.StartDriver();

            Assert.Throws<SatelliteServiceError>(() => driver.SendMessage(WithChecksum("up1")));
            driver.CheckBufferActions();
            driver.ReadSatelliteStatus();
            Assert.True(driver._status.IsMoMessageInBuffer);
            Assert.False(driver.IsConnected());
            driver._modem.Close();
        }

        [Fact]
        public void BadChecksumIsRefusedByTheModem()
        {
            using var modem = new StandInModem("");
            var driver = modem.StartDriver();

            var e = Assert.Throws<SatelliteServiceError>(() => driver.SendMessage(WithChecksum("up1", error: 1)));
            Assert.Contains("result 2", e.Message);
            driver._modem.Close();
        }

        [Fact]
        public void ModemAnsweringErrorFailsTheStart()
        {
            using var modem = new StandInModem("--error");
            var driver = new IridiumModemDriver();
            var e = Assert.Throws<SatelliteServiceError>(() => modem.StartDriver(driver));
            Assert.Contains("ERROR", e.Message);
            Assert.False(driver._modem.IsOpen);
            Assert.Throws<SatelliteServiceError>(() => driver.Start());   // a retry gets as far as the modem again
        }

        [Fact]
        public void SatelliteSwitchedOnByACommModeCommandGetsItsModem()
        {
            using var modem = new StandInModem("--signal 3");
            TestEnvironment.LoadConfiguration();
            mavnetConfig.GetInstance().appConfig["SatellitePort"] = modem.Link;
            Mavnet.GetInstance(Interface_types.UDP);   // the satellite link hands what it receives to Mavnet
            var commMgr = mavnetCommMgr.GetInstance();
            try
            {
                commMgr.SetCommModes(true, true, true);   // as SET_COMM_MODE with all three on
                Assert.NotEqual(-1, commMgr.GetRSSI(mavnetCommMgr.Destinations.Satellite));
            }
            finally
            {
                commMgr.SetCommModes(true, true, false);
                mavnetSatComm.Shutdown();
            }
        }

        [Fact]
        public void ModemManagerStatusParsesGstatusIntoRssiAndTemperature()
        {
            // the code runs /usr/bin/mmcli: the stand-in must be linked there (README)
            string standIn = TestEnvironment.LinkStandIn("mmcli", "/usr/bin/mmcli");
            Assert.Equal(standIn, new FileInfo("/usr/bin/mmcli").ResolveLinkTarget(true)?.FullName);

            string state = Path.Combine(Path.GetTempPath(), $"mmcli-state-{Guid.NewGuid():N}.json");
            File.WriteAllText(state, "{\"temperature\": 52, \"rsrp\": -100}");
            Environment.SetEnvironmentVariable("MMCLI_STATE", state);
            try
            {
                var mm = ModemManagerStatus.GetInstance();
                // a reading less than 10 s old (another test's vehicle polls the modem) is kept: wait for this state's
                Assert.True(SpinWait.SpinUntil(() => mm.GetModemManagerTemp() == 52, 15000));
                // RSRP -100 in [-140, -44] -> 100/96 * 40
                Assert.Equal(42, mm.GetRSSI());
                Assert.Equal("Attached", mm.GetItem("PS state"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("MMCLI_STATE", null);
                File.Delete(state);
            }
        }
    }
}
