using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace melneMex
{
    public enum recordingState
    {
         NotRecording,
         Recording
    }
    public class SuperVoloSensor : ISensor
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override List<SensorCommands> SupportedCommands()
        {
            throw new NotSupportedException("Linked away");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ProcessCommand(SensorCommands e, object? f = null)
        {
            throw new NotSupportedException("Linked away");
        }

        public override void StartSensor()
        {
            
        }

        public override void StopSensor()
        {
            
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override MavnetCore.Mavlink.MavnetMessage get_sensor_message()
        {
            throw new NotSupportedException("Linked away");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override byte[] get_sensor_param()
        {
            throw new NotSupportedException("Linked away");
        }
        
    }
}
