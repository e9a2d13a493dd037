using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using MavnetCore.Mavlink;
using Xunit;
using static MavnetCore.Mavlink.MAVLink;

namespace melneMex.Tests;

// Vehicle control: messages go into AlvoLia.process_packet as Mavnet hands them over ("apm" from the FMU,
// "mavnet" from the server); what melneMex sends the FMU is caught by a UDP socket standing in for the FMU
// at the program's own FMU link (Program.Start_FMU_Interface on a free port).
public class VehicleTests : IDisposable
{
    const byte FMU = 1;
    readonly UdpClient fmu = new(new IPEndPoint(IPAddress.Loopback, 0));
    readonly List<MavnetMessage> toFmu = new();
    readonly Mavnet mavnet;
    readonly AlvoLia alvolia, saved_alvolia;

    public VehicleTests()
    {
        TestEnvironment.LoadConfiguration();
        var config = mavnetConfig.GetInstance().appConfig;
        var saved = config["FMU_SERIAL"];
        int port;
        using (var probe = new UdpClient(0)) port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
        config["FMU_SERIAL"] = port.ToString();
        Program.Start_FMU_Interface();
        config["FMU_SERIAL"] = saved;

        mavnet = Mavnet.GetInstance(Interface_types.UDP);
        saved_alvolia = mavnet.alvolia;
        alvolia = mavnet.alvolia = new AlvoLia(mavnet);

        var parser = new MavnetParser();
        parser.PacketReceived += (_, m) => { lock (toFmu) toFmu.Add(m); };
        _ = Task.Run(async () => { try { while (true) parser.ParseBytes((await fmu.ReceiveAsync()).Buffer); } catch (ObjectDisposedException) { } });
        fmu.Send(new byte[] { 0 }, 1, new IPEndPoint(IPAddress.Loopback, port)); // the link learns the FMU's address
        Thread.Sleep(300);
    }

    public void Dispose()
    {
        mavnet.alvolia = saved_alvolia;
        fmu.Dispose();
    }

    void FromFmu(MAVLINK_MSG_ID id, object payload)
    {
        var m = new MavnetMessage();
        m.GenerateMAVLinkPacket(id, payload, FMU, 1);
        alvolia.process_packet(m, "apm");
    }

    void FromServer(MAVLINK_MSG_ID id, object payload)
    {
        var m = new MavnetMessage();
        m.GenerateMAVLinkPacket(id, payload, 200, 0);
        alvolia.process_packet(m, "mavnet");
    }

    void Heartbeat(uint mode, bool armed = false, MAV_TYPE type = MAV_TYPE.QUADROTOR) => FromFmu(MAVLINK_MSG_ID.HEARTBEAT, new mavlink_heartbeat_t
    {
        type = type, autopilot = MAV_AUTOPILOT.ARDUPILOTMEGA, custom_mode = mode, mavlink_version = 3,
        base_mode = MAV_MODE_FLAG.CUSTOM_MODE_ENABLED | (armed ? MAV_MODE_FLAG.SAFETY_ARMED : 0),
    });

    void Position() => FromFmu(MAVLINK_MSG_ID.GLOBAL_POSITION_INT,
        new mavlink_global_position_int_t { lat = 473977420, lon = 85455940, alt = 488000, relative_alt = 0 });

    mavlink_mavnet_command_t Command(MAVNET_CMD cmd, uint sequence) =>
        new() { target_system = (byte)mavnet.MySysID, command = cmd, command_sequence = sequence };

    List<T> Sent<T>(Func<T, bool> match = null)
    {
        lock (toFmu) return toFmu.Select(m => m.payload).OfType<T>().Where(p => match == null || match(p)).ToList();
    }

    T Await<T>(Func<T, bool> match, int ms = 3000, Action meanwhile = null)
    {
        for (var end = DateTime.Now.AddMilliseconds(ms); DateTime.Now < end; Thread.Sleep(100))
        {
            var found = Sent(match);
            if (found.Count > 0) return found[0];
            meanwhile?.Invoke();
        }
        throw new Xunit.Sdk.XunitException($"the FMU got no matching {typeof(T).Name}");
    }

    [Fact]
    public void CopterHeartbeatCreatesTheCopterAndItsStateCarriesTheFmuPosition()
    {
        Heartbeat(0);
        Position();

        Assert.IsType<ArcCopter>(alvolia.arc_system);
        Await<mavlink_param_request_read_t>(p => p.param_id == "WPNAV_SPEED" && p.target_system == FMU);
        var state = alvolia.get_state_message();
        Assert.Equal((uint)MAVLINK_MSG_ID.MAVNET_STATE_COPTER, state.message_id);
        MavnetMessage posted = null;
        var parser = new MavnetParser();
        parser.PacketReceived += (_, m) => posted = m;
        parser.ParseBytes(state.toBytes());
        var copter = Assert.IsType<mavlink_mavnet_state_copter_t>(posted.payload);
        Assert.Equal((473977420, 85455940, 488000), (copter.latitude, copter.longitude, copter.altitude_amsl));
    }

    [Fact]
    public void EachVehicleSystemKeepsItsOwnFirstGpsFix()
    {
        Heartbeat(0);
        for (int i = 0; i < 2; i++)
            FromFmu(MAVLINK_MSG_ID.GPS_RAW_INT, new mavlink_gps_raw_int_t { lat = 473977420, lon = 85455940, alt = 488000, fix_type = 3 });

        var other = new MavnetMessage();   // a second vehicle's FMU
        other.GenerateMAVLinkPacket(MAVLINK_MSG_ID.HEARTBEAT, new mavlink_heartbeat_t
            { type = MAV_TYPE.QUADROTOR, autopilot = MAV_AUTOPILOT.ARDUPILOTMEGA, mavlink_version = 3 }, 2, 1);
        new AlvoLia(mavnet).process_packet(other, "apm");

        var copter = Assert.IsType<mavlink_mavnet_state_copter_t>(alvolia.get_state_message().payload);
        Assert.InRange(copter.home_latitude, 473977419, 473977420);  // the first fix, as home until the FMU sends one
    }

    [Fact]
    public void RoverKeepsItsWaypointSpeedInCmPerSecondAndStampsItsStateInMicroseconds()
    {
        Heartbeat(0, type: MAV_TYPE.GROUND_ROVER);
        FromFmu(MAVLINK_MSG_ID.PARAM_VALUE, new mavlink_param_value_t { param_id = "WP_SPEED", param_value = 2, param_type = MAV_PARAM_TYPE.REAL32 });
        Assert.Equal(200, mavnetConfig.GetInstance().GetConfigInteger("WPNAV_SPEED"));

        var now = Utils.epoch_usec();
        var rover = Assert.IsType<mavlink_mavnet_state_rover_t>(alvolia.get_state_message().payload);
        Assert.InRange(rover.time_usec, now, Utils.epoch_usec());
    }

    [Fact]
    public void RequestedMessageIntervalIsSentInMicroseconds()
    {
        Heartbeat(0);
        alvolia.arc_system.request_message_interval(MAVLINK_MSG_ID.ATTITUDE);  // 2 Hz
        Assert.Equal(500000f, Await<mavlink_command_long_t>(c => c.command == MAV_CMD.SET_MESSAGE_INTERVAL && c.param1 == (int)MAVLINK_MSG_ID.ATTITUDE).param2);
    }

    [Fact]
    public void PlaneWithoutAFixSendsNoHoldWaypointAndStampsItsStateInMicroseconds()
    {
        Heartbeat(15, armed: true, MAV_TYPE.FIXED_WING);   // GUIDED
        FromFmu(MAVLINK_MSG_ID.GLOBAL_POSITION_INT, new mavlink_global_position_int_t { relative_alt = 20000 });

        alvolia.arc_system.set_hold_mode();
        Assert.Empty(Sent<mavlink_mission_item_t>());

        var now = Utils.epoch_usec();
        var plane = Assert.IsType<mavlink_mavnet_state_plane_t>(alvolia.get_state_message().payload);
        Assert.InRange(plane.time_usec, now, Utils.epoch_usec());
    }

    [Fact]
    public void PlaneTargetedLandBeforeAnyHomePositionLoadsTheLandingMission()
    {
        Heartbeat(15, armed: true, MAV_TYPE.FIXED_WING);   // flying in GUIDED
        FromFmu(MAVLINK_MSG_ID.GLOBAL_POSITION_INT,
            new mavlink_global_position_int_t { lat = 473977420, lon = 85455940, alt = 508000, relative_alt = 20000 });
        var land = Command(MAVNET_CMD.LAND, alvolia.command_sequence + 1);
        (land.param5, land.param6) = (473980000, 85460000);

        FromServer(MAVLINK_MSG_ID.MAVNET_COMMAND, land);

        Assert.Equal(4, Await<mavlink_mission_count_t>(c => c.mission_type == MAV_MISSION_TYPE.MISSION).count);
    }

    [Fact]
    public void HotModemOnTheFlightComputerSendsACriticalTemperatureMessage()
    {
        TestEnvironment.LinkStandIn("mmcli", "/usr/bin/mmcli");
        string state = Path.Combine(Path.GetTempPath(), $"mmcli-state-{Guid.NewGuid():N}.json");
        File.WriteAllText(state, "{\"temperature\": 80}");
        Environment.SetEnvironmentVariable("MMCLI_STATE", state);
        var config = mavnetConfig.GetInstance().appConfig;
        var platform = config["FlightPlatform"];
        config["FlightPlatform"] = "cornelia";   // a flight computer that reads its modem's temperature
        var server = TestEnvironment.StartServer();
        try
        {
            Heartbeat(0);
            var text = Convert.ToHexString(Encoding.ASCII.GetBytes("Critical Cellular Modem Temp 80"));
            Assert.True(SpinWait.SpinUntil(() => server.Frames.Any(f => f.MsgId == (uint)MAVLINK_MSG_ID.MAVNET_MESSAGE && f.PayloadHex.Contains(text)), 20000));
        }
        finally
        {
            server.Stop();
            config["FlightPlatform"] = platform;
            Environment.SetEnvironmentVariable("MMCLI_STATE", null);
            File.Delete(state);
        }
    }

    [Fact]
    public void TakeoffCommandSetsGuidedArmsAndTakesOff()
    {
        Heartbeat(0);   // STABILIZE, disarmed
        Position();

        var takeoff_command = Command(MAVNET_CMD.TAKEOFF, alvolia.command_sequence + 1);
        takeoff_command.param4 = 10000;  // mm
        FromServer(MAVLINK_MSG_ID.MAVNET_COMMAND, takeoff_command);

        Await<mavlink_command_long_t>(c => c.command == MAV_CMD.COMPONENT_ARM_DISARM && c.param1 == 1, 10000, () => { Heartbeat(0); Position(); });
        Assert.Contains(Sent<mavlink_set_mode_t>(), m => m.custom_mode == 4); // GUIDED

        Heartbeat(4, armed: true);
        Position();
        var takeoff = Await<mavlink_command_long_t>(c => c.command == MAV_CMD.NAV_TAKEOFF);
        Assert.Equal(5f, takeoff.param7);  // TAKEOFF_ALTITUDE above the current height
    }

    [Fact]
    public void ParameterMessageWithOneChangedValueSendsOneParamSetAndKeepsTheFmuAnswer()
    {
        Heartbeat(0);
        var p = alvolia.arc_system.ArduParams;
        var param = new mavlink_mavnet_param_copter_t
        {
            target_system = (byte)mavnet.MySysID,
            wp_radius = (ushort)p["WP_RADIUS"].value, fs_batt_enable = (byte)p["FS_BATT_ENABLE"].value,
            fs_batt_voltage = (ushort)p["FS_BATT_VOLTAGE"].value, fence_enable = (byte)p["FENCE_ENABLE"].value,
            fence_alt_max = (ushort)p["FENCE_ALT_MAX"].value, fence_radius = (ushort)p["FENCE_RADIUS"].value,
            rtl_alt = (ushort)(p["RTL_ALT"].value + 1000), fs_thr_enable = (byte)p["FS_THR_ENABLE"].value,
            wpnav_speed = (ushort)p["WPNAV_SPEED"].value, fs_ekf_action = (byte)p["FS_EKF_ACTION"].value,
        };
        var rtl_alt = param.rtl_alt;

        FromServer(MAVLINK_MSG_ID.MAVNET_PARAM_COPTER, param);

        var set = Await<mavlink_param_set_t>(_ => true);
        Thread.Sleep(300);
        Assert.Single(Sent<mavlink_param_set_t>());
        Assert.Equal(("RTL_ALT", (float)rtl_alt, FMU), (set.param_id, set.param_value, set.target_system));

        FromFmu(MAVLINK_MSG_ID.PARAM_VALUE, new mavlink_param_value_t { param_id = "RTL_ALT", param_value = rtl_alt, param_type = set.param_type });
        Assert.Equal((long)rtl_alt, mavnetConfig.GetInstance().GetConfigInteger("RTL_ALT"));
    }

    void Transfer(string name, List<mavlink_mavnet_command_t> items)
    {
        var hash = MD5.HashData(Encoding.UTF8.GetBytes(MavnetCore.ArcCommands.missionToString(name, items)));
        FromServer(MAVLINK_MSG_ID.MAVNET_MISSION_TRANSFER, new mavlink_mavnet_mission_transfer_t
        {
            target_system = (byte)mavnet.MySysID, command_sequence = alvolia.command_sequence, transfer_direction = 0,
            mission_parts = (ushort)items.Count, mission_id = hash, mission_name = Encoding.ASCII.GetBytes(name.PadRight(16, '\0')),
        });
        for (int i = 0; i < items.Count; i++)
        {
            items[i].target_system = (byte)mavnet.MySysID;
            items[i].mission_sequence = (ushort)(i + 1);
            items[i].command_sequence = BitConverter.ToUInt32(hash, 0);
            FromServer(MAVLINK_MSG_ID.MAVNET_COMMAND, items[i]);
        }
    }

    [Fact]
    public void TransferredMissionIsCheckedAndItsTwoRallyPointsLoadedThroughTheMissionProtocol()
    {
        Heartbeat(0);
        var items = new List<mavlink_mavnet_command_t>
        {
            new() { command = MAVNET_CMD.SET_RALLY_POINT, param5 = 473980000, param6 = 85460000, param7 = 30000 },
            new() { command = MAVNET_CMD.SET_RALLY_POINT, param5 = 473990000, param6 = 85470000, param7 = 40000 },
        };
        Transfer("rally2", items);

        var count = Await<mavlink_mission_count_t>(c => c.mission_type == MAV_MISSION_TYPE.RALLY);
        Assert.Equal(2, count.count);
        for (ushort seq = 0; seq < 2; seq++)
        {
            FromFmu(MAVLINK_MSG_ID.MISSION_REQUEST_INT, new mavlink_mission_request_int_t
                { target_system = (byte)mavnet.melneMexGCSId, seq = seq, mission_type = MAV_MISSION_TYPE.RALLY });
            var item = Await<mavlink_mission_item_int_t>(m => m.seq == seq && m.mission_type == MAV_MISSION_TYPE.RALLY);
            Assert.Equal((items[seq].param5, items[seq].param6, items[seq].param7 / 1000f, MAV_CMD.NAV_RALLY_POINT),
                (item.x, item.y, item.z, item.command));
        }
        Assert.Equal(APMMissionState.LOADING, alvolia.apm_mission_manager.current_state);
        FromFmu(MAVLINK_MSG_ID.MISSION_ACK, new mavlink_mission_ack_t
            { target_system = (byte)mavnet.melneMexGCSId, type = MAV_MISSION_RESULT.MAV_MISSION_ACCEPTED, mission_type = MAV_MISSION_TYPE.RALLY });

        Assert.Equal(APMMissionState.CLEAR, alvolia.apm_mission_manager.current_state);
        Assert.Equal("rally2", alvolia.mission_manager.active_mission.name);
        Assert.Contains(Sent<mavlink_param_set_t>(), s => s.param_id == "RALLY_TOTAL" && s.param_value == 2);
    }

    [Fact]
    public void RunningMissionIsLoadedIntoTheFmuOnceWhileTheGoalEngineCycles()
    {
        Heartbeat(4, armed: true);   // flying in GUIDED
        FromFmu(MAVLINK_MSG_ID.HOME_POSITION, new mavlink_home_position_t { latitude = 473977420, longitude = 85455940, altitude = 488000 });
        void Cycle(uint mode)
        {
            Heartbeat(mode, armed: true);
            FromFmu(MAVLINK_MSG_ID.GLOBAL_POSITION_INT,
                new mavlink_global_position_int_t { lat = 473977420, lon = 85455940, alt = 503000, relative_alt = 15000 });
        }
        Cycle(4);
        Transfer("square", new List<mavlink_mavnet_command_t>
        {
            new() { command = MAVNET_CMD.SET_HOME_POINT, param5 = 473977420, param6 = 85455940 },
            new() { command = MAVNET_CMD.GO_TO, param5 = 473990000, param6 = 85460000, param7 = 15000 },
        });

        FromServer(MAVLINK_MSG_ID.MAVNET_COMMAND, Command(MAVNET_CMD.MISSION_RUN, alvolia.command_sequence + 1));

        Assert.Equal(2, Await<mavlink_mission_count_t>(c => c.mission_type == MAV_MISSION_TYPE.MISSION).count);
        for (ushort seq = 0; seq < 2; seq++)
        {
            Cycle(4);
            FromFmu(MAVLINK_MSG_ID.MISSION_REQUEST_INT, new mavlink_mission_request_int_t { target_system = (byte)mavnet.melneMexGCSId, seq = seq });
        }
        Assert.Equal(473990000, Await<mavlink_mission_item_int_t>(m => m.seq == 1).x);
        FromFmu(MAVLINK_MSG_ID.MISSION_ACK, new mavlink_mission_ack_t { target_system = (byte)mavnet.melneMexGCSId });
        Await<mavlink_set_mode_t>(m => m.custom_mode == 3);  // AUTO
        for (int i = 0; i < 5; i++) Cycle(3);

        Thread.Sleep(300);
        Assert.Single(Sent<mavlink_mission_count_t>(c => c.mission_type == MAV_MISSION_TYPE.MISSION));
    }

    [Fact]
    public void CommandWithAStaleCommandSequenceIsRefused()
    {
        Heartbeat(0);
        var current = alvolia.command_sequence;

        FromServer(MAVLINK_MSG_ID.MAVNET_COMMAND, Command(MAVNET_CMD.PAUSE, current));
        Thread.Sleep(300);
        Assert.False(alvolia.goal_engine.goal.pause);
        Assert.Empty(Sent<mavlink_set_mode_t>());
        Assert.Equal(current, alvolia.command_sequence);

        FromServer(MAVLINK_MSG_ID.MAVNET_COMMAND, Command(MAVNET_CMD.PAUSE, current + 1));
        Assert.True(alvolia.goal_engine.goal.pause);
        Await<mavlink_set_mode_t>(m => m.custom_mode == 17);  // BRAKE
    }

    [Fact]
    public void TargetedLandUploadsAMissionBehindTheHomeItemAndSwitchesToAutoWhenAccepted()
    {
        Heartbeat(4, armed: true);   // flying in GUIDED
        FromFmu(MAVLINK_MSG_ID.GLOBAL_POSITION_INT,
            new mavlink_global_position_int_t { lat = 473977420, lon = 85455940, alt = 508000, relative_alt = 20000 });
        var land = Command(MAVNET_CMD.LAND, alvolia.command_sequence + 1);
        (land.param5, land.param6) = (473980000, 85460000);

        FromServer(MAVLINK_MSG_ID.MAVNET_COMMAND, land);

        Assert.Equal(3, Await<mavlink_mission_count_t>(c => c.mission_type == MAV_MISSION_TYPE.MISSION).count);
        for (ushort seq = 0; seq < 3; seq++)
            FromFmu(MAVLINK_MSG_ID.MISSION_REQUEST, new mavlink_mission_request_t { target_system = (byte)mavnet.melneMexGCSId, seq = seq });
        var landing = Await<mavlink_mission_item_int_t>(m => m.seq == 2);
        Assert.Equal((MAV_CMD.NAV_LAND, 473980000, 85460000), (landing.command, landing.x, landing.y));
        Assert.Equal(20f, Await<mavlink_mission_item_int_t>(m => m.seq == 1 && m.command == MAV_CMD.NAV_WAYPOINT).z);
        Assert.Empty(Sent<mavlink_set_mode_t>(m => m.custom_mode == 3));

        FromFmu(MAVLINK_MSG_ID.MISSION_ACK, new mavlink_mission_ack_t { target_system = (byte)mavnet.melneMexGCSId });
        Await<mavlink_set_mode_t>(m => m.custom_mode == 3);  // AUTO
    }

    [Fact]
    public void CommandsAreIgnoredWhileAPilotFliesInAModeTheGoalEngineDoesNotCommand()
    {
        Heartbeat(5, armed: true);   // LOITER
        Position();

        FromServer(MAVLINK_MSG_ID.MAVNET_COMMAND, Command(MAVNET_CMD.PAUSE, alvolia.command_sequence + 1));

        Thread.Sleep(300);
        Assert.False(alvolia.goal_engine.goal.pause);
        Assert.Empty(Sent<mavlink_set_mode_t>());
    }

    [Fact]
    public void MissionRunOrContinueBeforeAnyMissionIsIgnored()
    {
        Heartbeat(0);

        alvolia.mission_executor.apply_arc_command(Command(MAVNET_CMD.MISSION_RUN, 0));
        alvolia.mission_executor.apply_arc_command(Command(MAVNET_CMD.MISSION_CONTINUE, 0));

        Assert.False(alvolia.mission_executor.active);
    }

    [Fact]
    public void CameraTriggerItemOfARunningMissionLetsTheMissionGoOn()
    {
        Heartbeat(4, armed: true);   // flying in GUIDED
        FromFmu(MAVLINK_MSG_ID.HOME_POSITION, new mavlink_home_position_t { latitude = 473977420, longitude = 85455940, altitude = 488000 });
        FromFmu(MAVLINK_MSG_ID.ATTITUDE, new mavlink_attitude_t());
        FromFmu(MAVLINK_MSG_ID.GLOBAL_POSITION_INT,
            new mavlink_global_position_int_t { lat = 473977420, lon = 85455940, alt = 503000, relative_alt = 15000 });
        Transfer("photo", new List<mavlink_mavnet_command_t>
        {
            new() { command = MAVNET_CMD.SET_HOME_POINT, param5 = 473977420, param6 = 85455940 },
            new() { command = MAVNET_CMD.CAMERA_TRIGGER },
            new() { command = MAVNET_CMD.GO_TO, param5 = 473990000, param6 = 85460000, param7 = 15000 },
        });

        FromServer(MAVLINK_MSG_ID.MAVNET_COMMAND, Command(MAVNET_CMD.MISSION_RUN, alvolia.command_sequence + 1));

        Assert.Equal(2, Await<mavlink_mission_count_t>(c => c.mission_type == MAV_MISSION_TYPE.MISSION).count);
        Assert.Equal(2, alvolia.mission_executor.sequence);
    }

    [Fact]
    public void GoToOutsideTheCircleOfACircleAndPolygonFenceIsRefused()
    {
        Heartbeat(4, armed: true);   // flying in GUIDED
        FromFmu(MAVLINK_MSG_ID.HOME_POSITION, new mavlink_home_position_t { latitude = 473977420, longitude = 85455940, altitude = 488000 });
        Position();
        alvolia.arc_system.ArduParams["FENCE_ENABLE"].value = 1;
        alvolia.arc_system.ArduParams["FENCE_TYPE"].value = 6;   // circle and polygon, FENCE_RADIUS 1000 m
        var go_to = Command(MAVNET_CMD.GO_TO, alvolia.command_sequence + 1);
        (go_to.param5, go_to.param6, go_to.param7) = (474977420, 85455940, 15000);   // 11 km north

        FromServer(MAVLINK_MSG_ID.MAVNET_COMMAND, go_to);

        Assert.Null(alvolia.goal_engine.goal.destination);
        Await<mavlink_set_mode_t>(m => m.custom_mode == 17);  // BRAKE
    }
}
