/*
 * These tests run the Dynamixel driver against a bus registered with the base class's dynamixel
 * object, which keeps servo registers and logs every packet. Each test either starts a project
 * built by BusProject or opens a DynamixelBridge on the bus directly. It then checks register
 * values and the kinds of packets sent. Each test gets a bus name of its own, so packets are
 * filtered by PortName.
 */
using System.Linq;
using BotTangoSerial;
using dynamixel_sdk;
using JalveVio.Bottango.Articulation;
using Newtonsoft.Json.Linq;
using Xunit;

public class DynamixelTests : StudioTest
{
    // Each test has a bus of its own, so a driver still closing from an earlier test can't touch it.
    private readonly string BUS = "/dev/ttyDXL" + System.Guid.NewGuid().ToString("N");

    /// <summary>
    /// Servos 1 and 2 use protocol 2 and servo 3 uses protocol 1, matching the protocols given for
    /// those ids in the projects below.
    /// </summary>
    public DynamixelTests()
    {
        dynamixel.AddBusPort(BUS, 57600);
        dynamixel.AddServo(BUS, 1, 2);
        dynamixel.AddServo(BUS, 2, 2);
        dynamixel.AddServo(BUS, 3, 1);
    }

    /// <summary>
    /// The project starts from NetworkedProject(0) and turns its first driver into a Dynamixel bus
    /// that sends just-in-time at 50 Hz. It adds one part per servo, named "Servo {id}", with goals
    /// from 0 to 1000, so movement 1 ends at goal 1000.
    /// </summary>
    private static JObject BusProject(string port, int baudRate, params (int id, string model, int protocol)[] servos)
    {
        JObject project = NetworkedProject(0);
        JObject driver = (JObject)project["drivers"][0];
        driver["communicationType"] = "Dynamixel";
        driver["communicationTypeMetaData"] = new JObject { ["desiredPort"] = port, ["baudRate"] = baudRate, ["JITHz"] = 50 };
        project["parts"] = new JArray(servos.Select(s => new JObject { ["type"] = "Dynamixel", ["Name"] = "Servo " + s.id, ["driver"] = "Head", ["id"] = s.id, ["model"] = s.model, ["protocol"] = s.protocol, ["minGoal"] = 0, ["maxGoal"] = 1000 }));
        // Sweep: every servo from 0 to 1 over 8 frames at 15 fps.
        project["animations"] = new JArray { new JObject { ["name"] = "Sweep", ["fps"] = 15, ["durationInFrames"] = 8, ["tracks"] = new JArray(servos.Select(s => new JObject
        {
            ["part"] = "Servo " + s.id,
            ["keyframes"] = new JArray { new JObject { ["frame"] = 0, ["movement"] = 0 }, new JObject { ["frame"] = 8, ["movement"] = 1 } }
        })) } };
        return project;
    }

    /// <summary>
    /// PlaySweep returns once the player stops; 8 frames at 15 fps is about 533 ms.
    /// </summary>
    private static void PlaySweep()
    {
        AnimationManager.Instance.animationPlayer.StartPlay();
        Assert.True(Until(() => !AnimationManager.Instance.animationPlayer.Playing));
    }

    [Fact]
    public void RegistrationTorquesOnAndGoalsGoOutAsOneSyncWriteAtTheJitRate()
    {
        Start(BusProject(BUS, 57600, (1, "XL430-W250", 2), (2, "XL430-W250", 2)));
        Assert.True(Until(() => StatusOf(Driver()) == SerialControllerStatus.Connected));
        // Register 64 (one byte) reads 1 once each servo's torque was switched on at registration.
        Assert.True(Until(() => dynamixel.ReadRegister(BUS, 1, 64, 1) == 1 && dynamixel.ReadRegister(BUS, 2, 64, 1) == 1));

        PlaySweep();

        // Goal register 116 holds 1000, the last key (movement 1) at maxGoal.
        Assert.True(Until(() => dynamixel.ReadRegister(BUS, 1, 116, 4) == 1000 && dynamixel.ReadRegister(BUS, 2, 116, 4) == 1000));
        var goals = dynamixel.Packets.Where(p => p.PortName == BUS && p.Kind == "SyncWrite" && p.Address == 116).ToList();
        // At 50 Hz, 533 ms of play gives 533 * 50 / 1000 = 26 writes, so 29 is the ceiling with
        // three writes of slack.
        Assert.InRange(goals.Count, 3, 533 * 50 / 1000 + 3);
        // Every goal packet names both ids in order, so both goals share a single sync write.
        Assert.All(goals, p => Assert.Equal(new byte[] { 1, 2 }, p.Ids));
    }

    [Fact]
    public void ServosOfDifferentProtocolsGetBulkAndSingleWrites()
    {
        // When protocol 2 and protocol 1 servos share the bus, a single sync write can't carry
        // both.
        Start(BusProject(BUS, 57600, (1, "XL430-W250", 2), (3, "AX-12A", 1)));
        Assert.True(Until(() => StatusOf(Driver()) == SerialControllerStatus.Connected));

        PlaySweep();

        Assert.True(Until(() => dynamixel.ReadRegister(BUS, 1, 116, 4) == 1000 && dynamixel.ReadRegister(BUS, 3, 30, 2) == 1000));
        // The protocol 1 servo gets its own Write to its goal address 30, while the protocol 2
        // servo goes out in a BulkWrite.
        Assert.Contains(dynamixel.Packets, p => p.PortName == BUS && p.Kind == "Write" && p.Protocol == 1 && p.Address == 30);
        Assert.Contains(dynamixel.Packets, p => p.PortName == BUS && p.Kind == "BulkWrite" && p.Protocol == 2);
    }

    [Fact]
    public void AMixedWrapperWritesEveryRegisterOfAServo()
    {
        // The bridge is opened on the bus with no studio running, so only the wrapper's packets
        // reach it.
        DynamixelBridge bridge = new DynamixelBridge(new BridgeStartArguments_Dynamixel() { portName = BUS, baudRate = 57600 }, "bus");
        // The wrapper mixes a one-byte torque write and four-byte goal writes, with two of them
        // for the same servo 1.
        ExecutableCommand_DynamixelSyncWrapper write = new ExecutableCommand_DynamixelSyncWrapper("write", null);
        write.AddCommand(new ExecutableCommand_Dynamixel("torque", null, 1, 2, 64, ExecutableCommand_Dynamixel.DataLength.len1, 1));
        write.AddCommand(new ExecutableCommand_Dynamixel("goal", null, 1, 2, 116, ExecutableCommand_Dynamixel.DataLength.len4, 500));
        write.AddCommand(new ExecutableCommand_Dynamixel("goal", null, 2, 2, 116, ExecutableCommand_Dynamixel.DataLength.len4, 600));

        Assert.True(bridge.SendCommand(write));

        Assert.Equal(new uint[] { 1, 500, 600 }, new[] { dynamixel.ReadRegister(BUS, 1, 64, 1), dynamixel.ReadRegister(BUS, 1, 116, 4), dynamixel.ReadRegister(BUS, 2, 116, 4) });
        bridge.ClosePort();
    }

    [Fact]
    public void ASyncReadReturnsEveryServosValue()
    {
        // Register 132 of each servo is seeded before the bridge opens, so the read finds these
        // values.
        dynamixel.WriteRegister(BUS, 1, 132, 4, 321);
        dynamixel.WriteRegister(BUS, 2, 132, 4, 654);
        DynamixelBridge bridge = new DynamixelBridge(new BridgeStartArguments_Dynamixel() { portName = BUS, baudRate = 57600 }, "bus");
        ExecutableCommand_DynamixelSyncWrapper read = new ExecutableCommand_DynamixelSyncWrapper("read", null);
        read.AddCommand(new ExecutableCommand_Dynamixel("read", null, 1, 2, 132, ExecutableCommand_Dynamixel.DataLength.len4));
        read.AddCommand(new ExecutableCommand_Dynamixel("read", null, 2, 2, 132, ExecutableCommand_Dynamixel.DataLength.len4));

        Assert.True(bridge.SendCommand(read));

        // Read gives one value per added command, in the order they were added.
        Assert.Equal(new[] { 321, 654 }, (int[])bridge.Read());
        bridge.ClosePort();
    }

    /// <summary>
    /// Case one uses a port that was never registered; case two uses the test's own bus (null) at
    /// 1000000 baud instead of the 57600 it was registered with.
    /// </summary>
    [Theory]
    [InlineData("/dev/ttyDXLnone", 57600, "Failed to opened DYNAMIXEL port")]
    [InlineData(null, 1000000, "Failed set DYNAMIXEL baud rate")]
    public void ABusThatWillNotOpenSaysWhy(string port, int baudRate, string logged)
    {
        Start(BusProject(port ?? BUS, baudRate, (1, "XL430-W250", 2)));

        Assert.True(Until(() => StatusOf(Driver()) == SerialControllerStatus.CantOpenPort));
        Assert.Contains(LogManager.Instance.logMessages, m => m.message.Contains(logged));
    }

    [Fact]
    public void AModelMissingFromTheTablesIsReported()
    {
        // "XX-999" is a model that none of the driver's tables list.
        Start(BusProject(BUS, 57600, (1, "XX-999", 2)));

        Assert.True(Until(() => LogManager.Instance.logMessages.Any(m => m.messageType == LogMessage.MessageType.Error && m.message.Contains("XX-999"))));
    }
}
