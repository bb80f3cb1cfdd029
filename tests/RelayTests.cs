/*
 * Checks a driver whose communication type is Relay, which reaches the board through its parent
 * networked driver Head. Each of its commands goes out wrapped as sR with the relay identifier 7,
 * and the emulated board files its curves under identifier/pin. RelayProject adds the child Arm
 * and its servo Claw on pin 5 to the networked project. SendCurves wraps curve intents in a
 * begin/end curve-set pair. A last test runs the plain networked project in just-logging mode with
 * no board attached.
 */
using System.Linq;
using BotTangoSerial;
using DeviceEmulator;
using Newtonsoft.Json.Linq;
using Xunit;

public class RelayTests : StudioTest
{
    /// <summary>
    /// sync sets allowSyncCurves in the child's own shared metadata, separate from the parent's.
    /// </summary>
    private static JObject RelayProject(int port, bool sync)
    {
        JObject project = NetworkedProject(port);
        ((JArray)project["drivers"]).Add(new JObject
        {
            ["Name"] = "Arm",
            ["LiveOnLaunch"] = true,
            ["communicationType"] = "Relay",
            ["relayIdentifier"] = "7",
            ["relayCommunicationType"] = "ESPNOW",
            ["parentControllerMetadata"] = new JObject { ["Name"] = "Head" },
            ["communicationTypeMetaData"] = new JObject { ["sharedSerialAPIMetadata"] = new JObject { ["allowSyncCurves"] = sync } }
        });
        ((JArray)project["parts"]).Add(new JObject { ["type"] = "Motor", ["Name"] = "Claw", ["driver"] = "Arm", ["hardwareType"] = "PinServo", ["pin"] = 5, ["minSignal"] = 1000, ["maxSignal"] = 2000, ["maxSpeed"] = 300, ["startSignal"] = 1500 });
        return project;
    }

    private static void SendCurves(SerialController driver, params int[] pins)
    {
        // Each curve runs from now+200 to now+600 and goes from 0 to 1, so it is still ahead when
        // it is sent.
        long now = SerialTime.Now;
        driver.BeginModifyCurveSet();
        foreach (int pin in pins)
        {
            driver.AddCurveIntent(new CommandIntent_SetBezierCurve(new BezierCurve(new Point(now + 200, 0f), new Point(now + 600, 1f)), new PinServoHardwareConfiguration(pin, 1000, 2000, 300, () => 1500)));
        }
        driver.EndModifyCurveSet();
    }

    [Fact]
    public void AChildDriverTalksThroughItsParent()
    {
        int port = FreePort();
        Start(RelayProject(port, false));
        Board board = Connect(port);

        Assert.True(Until(() => StatusOf(Driver("Arm")) == SerialControllerStatus.Connected));
        // Registration of pin 5 travels as sR,7,rSVPin. The handshake request with hash is
        // expected to have gone out already by the time this line is seen, so the next check does
        // not wait.
        Assert.True(Until(() => Got(board, l => l.StartsWith("sR,7,rSVPin,5,"))));
        Assert.True(Got(board, l => l.StartsWith("sR,7,hRQ,1,h")));

        SendCurves(Driver("Arm"), 5);
        // Curves relayed for Arm land under the key 7/5, the relay identifier and then the pin.
        Assert.True(Until(() => board.WaitFor(b => b.Curves.ContainsKey("7/5"), 10)));

        // An answer for a relay identifier other than 7 must not disturb the link: a second batch
        // still arrives, giving two curves under 7/5, and Head stays Connected.
        board.Send("uR,99,OK");
        SendCurves(Driver("Arm"), 5);
        Assert.True(Until(() => board.WaitFor(b => b.Curves.TryGetValue("7/5", out var curves) && curves.Count == 2, 10)));
        Assert.Equal(SerialControllerStatus.Connected, StatusOf(Driver()));
    }

    [Fact]
    public void ASynchronizedBatchGoesThroughTheRelay()
    {
        int port = FreePort();
        Start(RelayProject(port, true));
        Board board = Connect(port);
        Assert.True(Until(() => StatusOf(Driver("Arm")) == SerialControllerStatus.Connected));

        SendCurves(Driver("Arm"), 5, 6);

        // With sync on, the batch goes out as an sSY wrapper inside the sR envelope for identifier
        // 7.
        Assert.True(Until(() => Got(board, l => l.StartsWith("sR,7,sSY,sC,5,"))));
        Assert.True(Until(() => board.WaitFor(b => b.Curves.ContainsKey("7/5") && b.Curves.ContainsKey("7/6"), 10)));
    }

    [Fact]
    public void JustLoggingRunsTheTrafficWithNoDevice()
    {
        // The mode is static and is read when the studio starts, so it is set before Start. The
        // finally block restores Normal so later tests, which run one at a time, are not affected.
        Config.SerialMode = SerialMode.JustLogging;
        try
        {
            Start(NetworkedProject(FreePort()));

            Assert.True(Until(() => StatusOf(Driver()) == SerialControllerStatus.Connected));
            // No board is connected. The registration for pin 9 shows up only as an outgoing log
            // line marked just logging, yet the driver still reaches Connected.
            Assert.True(Until(() => LogManager.Instance.logMessages.Any(m => m.messageType == LogMessage.MessageType.Outgoing && m.message.Contains("just logging \"rSVPin,9,"))));
        }
        finally
        {
            Config.SerialMode = SerialMode.Normal;
        }
    }
}
