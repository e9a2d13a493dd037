// Stand-in for the Sensirion SFM3300 flow sensor itself (the I2C device at 0x40 that melneMex.Devices.SFM3300 drives),
// for machines without it. It answers the sensor's commands: 0x2000 soft reset (stops measuring),
// 0x1000 start continuous measurement; a 3-byte read returns the flow (raw = slm * 120 + 32768) and its CRC-8.
// The flow comes from FlowSlm, which starts at the environment variable SFM3300_SIM_FLOW_SLM (default 2.5).
using System;
using System.Device.I2c;
using System.IO;

namespace melneMex.Devices
{
    public class SimulatedSFM3300 : I2cDevice
    {
        private readonly I2cConnectionSettings settings;
        private bool measuring;
        private bool firstReading;

        public float FlowSlm { get; set; }

        public SimulatedSFM3300(I2cConnectionSettings settings)
        {
            this.settings = settings;
            FlowSlm = float.TryParse(Environment.GetEnvironmentVariable("SFM3300_SIM_FLOW_SLM"),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float f) ? f : 2.5f;
        }

        public override I2cConnectionSettings ConnectionSettings => settings;

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            int command = buffer.Length >= 2 ? (buffer[0] << 8) | buffer[1] : -1;
            switch (command)
            {
                case 0x2000:
                    measuring = false;
                    break;
                case 0x1000:
                    measuring = true;
                    firstReading = true;
                    break;
                default:
                    throw new IOException($"SFM3300: NACK on command {Convert.ToHexString(buffer)}");
            }
        }

        public override void Read(Span<byte> buffer)
        {
            if (!measuring)
            {
                throw new IOException("SFM3300: NACK, no measurement running");
            }
            // the first reading after a start is not valid
            ushort raw = firstReading ? (ushort)0xFFFF : (ushort)Math.Clamp(Math.Round(FlowSlm * 120 + 32768), 0, 0xFFFF);
            firstReading = false;

            byte[] reading = { (byte)(raw >> 8), (byte)raw, 0 };
            reading[2] = Crc(reading[0], reading[1]);
            reading.AsSpan(0, Math.Min(3, buffer.Length)).CopyTo(buffer);
        }

        // CRC-8 of the datasheet: polynomial 0x31, initial value 0x00, MSB first
        private static byte Crc(byte b0, byte b1)
        {
            int crc = 0;
            foreach (byte b in new[] { b0, b1 })
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                {
                    crc = ((crc & 0x80) != 0 ? (crc << 1) ^ 0x31 : crc << 1) & 0xFF;
                }
            }
            return (byte)crc;
        }

        public override void WriteRead(ReadOnlySpan<byte> writeBuffer, Span<byte> readBuffer)
        {
            Write(writeBuffer);
            Read(readBuffer);
        }
    }
}
