using System;
using System.Device.I2c;
using System.IO;
using System.Threading;
using NLog;

namespace melneMex.Devices
{
    /// <summary>
    /// Sensirion SFM3300 mass flow meter on I2C (datasheet: commands 0x1000 start continuous measurement,
    /// 0x2000 soft reset; each reading is 2 data bytes + CRC-8 (poly 0x31, init 0x00);
    /// flow [slm] = (raw - 32768) / 120 for air).
    /// </summary>
    public class SFM3300
    {
        private const ushort CMD_START_MEASUREMENT = 0x1000;
        private const ushort CMD_SOFT_RESET = 0x2000;
        private const int OFFSET_FLOW = 32768;
        private const float SCALE_FACTOR_FLOW = 120f;

        private Logger log = LogManager.GetCurrentClassLogger();
        private readonly I2cDevice device;

        /// <param name="address">I2C address (64 = 0x40)</param>
        /// <param name="bus">I2C bus number</param>
        public SFM3300(int address, int bus)
        {
            try
            {
                device = I2cDevice.Create(new I2cConnectionSettings(bus, address));
            }
            catch (IOException ex)
            {
                // Only for machines without the sensor (no /dev/i2c-N): run against the simulated one.
                log.Warn("SFM3300: no I2C bus {0} ({1}); using the simulated sensor", bus, ex.Message);
                device = new SimulatedSFM3300(new I2cConnectionSettings(bus, address));
            }
        }

        public void ResetDevice()
        {
            WriteCommand(CMD_SOFT_RESET);
            Thread.Sleep(100);  // the sensor restarts
        }

        public void StartMeasurements()
        {
            WriteCommand(CMD_START_MEASUREMENT);
            Thread.Sleep(1);
            Read();  // the first reading after the start is not valid
        }

        /// <summary>
        /// Flow in standard litres per minute; IOException if the reading fails its CRC.
        /// </summary>
        public float GetFlowInSlm()
        {
            return (Read() - OFFSET_FLOW) / SCALE_FACTOR_FLOW;
        }

        private void WriteCommand(ushort command)
        {
            device.Write(new byte[] { (byte)(command >> 8), (byte)command });
        }

        private ushort Read()
        {
            byte[] data = new byte[3];
            device.Read(data);
            if (Crc8(data[0], data[1]) != data[2])
            {
                throw new IOException($"SFM3300 CRC mismatch on reading {data[0]:X2}{data[1]:X2} (CRC {data[2]:X2})");
            }
            return (ushort)((data[0] << 8) | data[1]);
        }

        /// <summary>
        /// CRC-8, polynomial x^8 + x^5 + x^4 + 1 (0x31), initial value 0x00.
        /// </summary>
        private static byte Crc8(params byte[] data)
        {
            byte crc = 0;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 0x80) != 0 ? (byte)((crc << 1) ^ 0x31) : (byte)(crc << 1);
                }
            }
            return crc;
        }
    }
}
