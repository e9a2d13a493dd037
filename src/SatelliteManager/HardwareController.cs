using System.Collections.Generic;
using System.Device.Gpio;
using NLog;

namespace SatelliteManager
{
    /// <summary>
    /// GPIO lines wired to the Iridium 9602/9603 module:
    /// "Sleep" (ON/OFF input of the module: high = on), "Ring" (RI output: low while a ring alert is signalled)
    /// and "NA" (Network Available output: high while the module sees the network).
    /// </summary>
    public class HardwareController
    {
        private Logger log = LogManager.GetCurrentClassLogger();
        private GpioController gpio;
        private int sleepPin = -1;
        private int ringPin = -1;
        private int naPin = -1;

        /// <summary>
        /// Opens the pins named "Sleep", "Ring" and "NA" (GPIO numbers, logical numbering).
        /// </summary>
        public void SetUpPinHardware(Dictionary<string, int> pins)
        {
            gpio = new GpioController();

            sleepPin = pins["Sleep"];
            ringPin = pins["Ring"];
            naPin = pins["NA"];

            gpio.OpenPin(sleepPin, PinMode.Output);
            gpio.OpenPin(ringPin, PinMode.Input);
            gpio.OpenPin(naPin, PinMode.Input);
            log.Info("Satellite GPIO set up. Sleep:{0} Ring:{1} NA:{2}", sleepPin, ringPin, naPin);
        }

        internal void SetModemPower(bool on)
        {
            gpio.Write(sleepPin, on ? PinValue.High : PinValue.Low);
        }

        internal bool IsRingActive()
        {
            return gpio.Read(ringPin) == PinValue.Low;
        }

        internal bool IsNetworkAvailable()
        {
            return gpio.Read(naPin) == PinValue.High;
        }
    }
}
