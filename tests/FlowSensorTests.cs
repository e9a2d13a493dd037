using System;
using melneMex.Devices;
using Xunit;

namespace melneMex.Tests
{
    public class FlowSensorTests
    {
        [Fact]
        public void FlowSensorAsFlowSensorBuildsItReadsTheFlow()
        {
            // no I2C bus here: the driver runs against its stand-in, whose flow comes from SFM3300_SIM_FLOW_SLM
            Environment.SetEnvironmentVariable("SFM3300_SIM_FLOW_SLM", "3.25");
            var sensor = new SFM3300(64, 1);
            Environment.SetEnvironmentVariable("SFM3300_SIM_FLOW_SLM", null);

            sensor.ResetDevice();
            sensor.StartMeasurements();

            Assert.Equal(3.25f, sensor.GetFlowInSlm(), 3);
        }
    }
}
