/*
 * Exercises a networked driver against an emulated board over loopback TCP. It covers the
 * handshake and version check, servo registration, time sync, curve encoding for each strategy and
 * precision, and synced batches split by message length. It also covers resends on hash failure,
 * device errors and resets, an unanswered command, a restart, and master live off. Most tests
 * start through StartConnected, feed intents between BeginModifyCurveSet and EndModifyCurveSet,
 * then poll the board's received lines with Until and Got. Turning the board's AutoAnswer off lets
 * a test hold back replies and answer by hand with Send.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BotTangoSerial;
using DeviceEmulator;
using Newtonsoft.Json.Linq;
using Xunit;

public class SerialLinkTests : StudioTest
{
    /// <summary>
    /// shared becomes the driver's sharedSerialAPIMetadata. The method returns only once the driver
    /// reports Connected, or fails the test.
    /// </summary>
    private Board StartConnected(JObject shared = null)
    {
        int port = FreePort();
        Start(NetworkedProject(port, shared));
        Board board = Connect(port);
        Assert.True(Until(() => StatusOf(Driver()) == SerialControllerStatus.Connected));
        return board;
    }

    [Fact]
    public void NetworkedDriverHandshakesRegistersSyncsAndStopsWhenTheBoardLeaves()
    {
        Board board = StartConnected();

        // The registration carries the project's servo values in order: pin 9, min 1000, max 2000,
        // speed 300, start 1500, then an h field.
        Assert.True(Until(() => Got(board, l => l.StartsWith("rSVPin,9,1000,2000,300,1500,h"))));
        // A time sync goes out as part of connecting, without the test asking for one.
        Assert.True(Got(board, l => l.StartsWith("tSYN,")));
        // The version the emulated board reports by default is recorded in the driver's metadata.
        Assert.Equal("0.7.0a1", SerialCommsManager.Instance.controllerMetaData[Driver()].DriverVersion);

        // A second board that comes and goes leaves the first one answering.
        Board other = Connect(int.Parse(SerialCommsManager.Instance.controllerMetaData[Driver()].LastOpenedPort));
        // A second board connects to the port the driver last opened and then leaves. Both stop
        // commands must still reach the first board.
        Thread.Sleep(200);
        other.Close();
        Thread.Sleep(200);
        Driver().AddPriorityCommand(new CommandIntent_Stop());
        Driver().AddPriorityCommand(new CommandIntent_Stop());
        Assert.True(Until(() => board.ReceivedSnapshot().Count(l => l.StartsWith("STOP")) == 2));

        // Losing the board ends the driver loop, leaving IsStarted false and the status MiscError.
        board.Close();
        Assert.True(Until(() => !Driver().IsStarted && StatusOf(Driver()) == SerialControllerStatus.MiscError));
    }

    [Fact]
    public void AnUnansweredHandshakeIsResentAtEachOfItsFiveTimeouts()
    {
        int port = FreePort();
        Start(NetworkedProject(port));
        Board board = Connect(port);
        // AutoAnswer is switched off before the handshake is answered, so every handshake request
        // goes unanswered.
        board.AutoAnswer = false;

        // The timeout is longer than the default 8000 ms because the driver waits out all five
        // handshake timeouts before giving up.
        Assert.True(Until(() => StatusOf(Driver()) == SerialControllerStatus.HandshakeTimedOut, 15000));
        Assert.True(board.ReceivedSnapshot().Count(l => l.StartsWith("hRQ")) >= 5);
    }

    [Fact]
    public void ADriverOfAnotherVersionIsRefused()
    {
        int port = FreePort();
        Start(NetworkedProject(port));
        // This board reports 0.9.0 in place of the default version. The driver refuses it as
        // BadVersion and stops. The finally block closes the board even when an assertion fails.
        Board board = new Board("0.9.0");
        board.ConnectTcp("127.0.0.1", port);
        try
        {
            Assert.True(Until(() => StatusOf(Driver()) == SerialControllerStatus.BadVersion));
            Assert.True(Until(() => !Driver().IsStarted));
        }
        finally
        {
            board.Close();
        }
    }

    [Theory]
    [InlineData("Upload", "Percent", "sC,9,")]
    [InlineData("Upload", "Signal", "sC,9,")]
    [InlineData("Upload", "Float_32", "sC,9,")]
    [InlineData("JITInstant", "Percent", "sCI,9,")]
    [InlineData("JITInstant", "Signal", "sCI,9,")]
    [InlineData("JITInstant", "Float_32", "sCI,9,")]
    public void ServoCurvesGoOutAtEachStrategyAndPrecision(string strategy, string precision, string expected)
    {
        // Upload sends a whole curve as one sC line; JITInstant streams instant values as sCI
        // lines.
        Board board = StartConnected(new JObject { ["curveStrategy"] = strategy, ["driverSignalPrecision"] = precision });
        SerialController driver = Driver();
        long now = SerialTime.Now;
        PinServoHardwareConfiguration servo = new PinServoHardwareConfiguration(9, 1000, 2000, 300, () => 1500);

        driver.BeginModifyCurveSet();
        // The curve runs from now+100 to now+400 and goes from 0 to 1.
        driver.AddCurveIntent(new CommandIntent_SetBezierCurve(new BezierCurve(new Point(now + 100, 0f), new Point(now + 400, 1f)), servo));
        driver.EndModifyCurveSet();

        Assert.True(Until(() => Got(board, l => l.StartsWith(expected))));
        string sent = board.ReceivedSnapshot().Last(l => l.StartsWith(expected));
        if (strategy == "Upload")
        {
            // start, duration, start value, control x, control value, end value, end control x and value
            string[] tokens = sent.Split(',');
            // tokens[3] is the duration, 400 - 100 = 300. tokens[4] is the start value: 1000 as a
            // Signal, 0 otherwise.
            Assert.Equal("300", tokens[3]);
            Assert.Equal(precision == "Signal" ? "1000" : "0", tokens[4]);
            // tokens[7] holds the end value as each precision encodes 1: 2000 for Signal, 1 for
            // Float_32, 8192 for Percent.
            Assert.Equal(precision == "Signal" ? "2000" : precision == "Float_32" ? "1" : "8192", tokens[7]);
        }
        else
        {
            // Streaming must eventually reach the end value, encoded the same way as in Upload.
            string end = expected + (precision == "Signal" ? "2000," : precision == "Float_32" ? "1," : "8192,");
            Assert.True(Until(() => Got(board, l => l.StartsWith(end))));
            // nothing is streamed before the curve starts
            Assert.DoesNotContain(end, board.ReceivedSnapshot().First(l => l.StartsWith(expected)));
        }
    }

    [Fact]
    public void EventCurvesGoOut()
    {
        Board board = StartConnected();
        SerialController driver = Driver();
        long now = SerialTime.Now;

        driver.BeginModifyCurveSet();
        // The three event curves are addressed by name, not by pin: colour led, on/off lamp,
        // trigger horn.
        driver.AddCurveIntent(new CommandIntent_SetColorCurve("led", new ColorCurve(now + 100, now + 300, new UnityEngine.Color(1f, 0f, 0f), new UnityEngine.Color(0f, 0f, 1f))));
        driver.AddCurveIntent(new CommandIntent_SetOnOffCurve("lamp", now + 200, true));
        driver.AddCurveIntent(new CommandIntent_SetTriggerCurve("horn", now + 300));
        driver.EndModifyCurveSet();

        // Each event curve kind has its own prefix: sCC, sCO and sCT.
        Assert.True(Until(() => Got(board, l => l.StartsWith("sCC,led,")) && Got(board, l => l.StartsWith("sCO,lamp,")) && Got(board, l => l.StartsWith("sCT,horn,"))));
    }

    [Fact]
    public void AColourFadeStreamedJustInTimeSendsNothingBeforeItStarts()
    {
        Board board = StartConnected(new JObject { ["curveStrategy"] = "JITInstant" });
        long now = SerialTime.Now;

        Driver().BeginModifyCurveSet();
        // The fade runs from red to blue between now+300 and now+600.
        Driver().AddCurveIntent(new CommandIntent_SetColorCurve("led", new ColorCurve(now + 300, now + 600, new UnityEngine.Color(1f, 0f, 0f), new UnityEngine.Color(0f, 0f, 1f))));
        Driver().EndModifyCurveSet();

        // Blue, Color(0, 0, 1), streams as 0,0,255. The first sCCI line must not already be blue,
        // so streaming did not jump ahead of the fade's start.
        Assert.True(Until(() => Got(board, l => l.StartsWith("sCCI,led,0,0,255,"))));
        Assert.DoesNotContain("sCCI,led,0,0,255,", board.ReceivedSnapshot().First(l => l.StartsWith("sCCI,")));
    }

    [Fact]
    public void SyncedCurvesAreSplitIntoPacketsUnderTheMessageLength()
    {
        // With a 60-character limit, six servo curves cannot fit in one sSY packet.
        Board board = StartConnected(new JObject { ["allowSyncCurves"] = true, ["maxMessageLength"] = 60 });
        SerialController driver = Driver();
        // The test waits for registration before switching AutoAnswer off, so the setup itself
        // still gets its answers.
        Assert.True(Until(() => Got(board, l => l.StartsWith("rSVPin,9"))));
        board.AutoAnswer = false;
        long now = SerialTime.Now;

        driver.BeginModifyCurveSet();
        // Pins 2 to 7 give six curves in one batch.
        for (int pin = 2; pin < 8; pin++)
        {
            driver.AddCurveIntent(new CommandIntent_SetBezierCurve(new BezierCurve(new Point(now + 500, 0f), new Point(now + 900, 1f)), new PinServoHardwareConfiguration(pin, 1000, 2000, 300, () => 1500)));
        }
        driver.EndModifyCurveSet();

        // each packet waits for its answer, the last one too
        Assert.True(Until(() => Got(board, l => l.StartsWith("sSY,"))));
        // The time sync is queued while the first packet waits for its answer. Answering OK
        // releases the second packet.
        driver.AddPriorityCommand(new CommandIntent_SyncTime(driver));
        board.Send("OK");
        Assert.True(Until(() => board.ReceivedSnapshot().Count(l => l.StartsWith("sSY,")) == 2));
        Thread.Sleep(300);
        // After 300 ms there are still two sSY lines and only the one tSYN from connecting. So the
        // queued sync stays behind the unanswered second packet.
        Assert.Equal((2, 1), (board.ReceivedSnapshot().Count(l => l.StartsWith("sSY,")), board.ReceivedSnapshot().Count(l => l.StartsWith("tSYN,"))));
        board.AutoAnswer = true;
        board.Send("OK");
        // Each packet, cut at its trailing ,h part, stays under the 60-character limit.
        Assert.All(board.ReceivedSnapshot().Where(l => l.StartsWith("sSY,")), l => Assert.True(l.Substring(0, l.LastIndexOf(",h")).Length < 60));
        // Curves from a non-relay driver are keyed by the bare pin number.
        Assert.True(Until(() => board.WaitFor(b => Enumerable.Range(2, 6).All(pin => b.Curves.ContainsKey(pin.ToString())), 10)));

        // a type's end leaves no separator at a packet's end, and an over-long command goes alone
        ExecutableCommand_BottangoSerialAPISyncWrapper batch = new ExecutableCommand_BottangoSerialAPISyncWrapper("sync", null);
        batch.AddCommand(new ExecutableCommand_BottangoSerialAPI("curve", new CommandIntent_SetBezierCurve(null, null), "sC", 9, 100));
        batch.AddCommand(new ExecutableCommand_BottangoSerialAPI("colour", new CommandIntent_SetColorCurve("led", null), "sCC", "led", 1, 2, 3));
        // At 20, "sSY,sC,9,100;sCC,led,1,2,3;" (27 characters) would not fit, so the two commands
        // split. At 10, even "sSY,sC,9,100;" (13 characters) is too long and goes alone. Both
        // lengths must give the same two packets.
        foreach (int length in new[] { 20, 10 })
        {
            // Split runs on a task with a 5-second wait, so a Split that never returns fails the
            // test and does not hang it.
            Task<string[]> split = Task.Run(() => batch.Split(length).Select(packet => packet.Dump).ToArray());
            Assert.True(split.Wait(5000));
            Assert.Equal(new[] { "sSY,sC,9,100;", "sSY,sCC,led,1,2,3;" }, split.Result);
        }
    }

    [Fact]
    public void HashFailuresAreResentDeviceErrorsLoggedAndResetsRedoTheHandshake()
    {
        Board board = StartConnected();
        SerialController driver = Driver();
        Assert.True(Until(() => Got(board, l => l.StartsWith("rSVPin,9"))));

        // With answers held back, HASH_FAIL makes the driver resend the same STOP. OK then settles
        // it before AutoAnswer resumes.
        board.AutoAnswer = false;
        driver.AddPriorityCommand(new CommandIntent_Stop());
        Assert.True(Until(() => Got(board, l => l.StartsWith("STOP"))));
        board.Send("HASH_FAIL");
        Assert.True(Until(() => board.ReceivedSnapshot().Count(l => l.StartsWith("STOP")) == 2));
        board.Send("OK");
        board.AutoAnswer = true;

        // An err line from the board is logged as an Error message with its text.
        board.Send("err,overcurrent");
        Assert.True(Until(() => LogManager.Instance.logMessages.Any(m => m.messageType == LogMessage.MessageType.Error && m.message.Contains("overcurrent"))));

        // The handshake count is taken before BOOT. A reset must bring a new handshake request and
        // a second registration of pin 9, ending back at Connected.
        int handshakes = board.ReceivedSnapshot().Count(l => l.StartsWith("hRQ"));
        board.Send("BOOT");
        Assert.True(Until(() => board.ReceivedSnapshot().Count(l => l.StartsWith("hRQ")) > handshakes));
        Assert.True(Until(() => StatusOf(driver) == SerialControllerStatus.Connected && board.ReceivedSnapshot().Count(l => l.StartsWith("rSVPin,9")) == 2));
    }

    [Fact]
    public void ACommandNeverAnsweredEndsTheLoopAsUndeliverable()
    {
        Board board = StartConnected();
        Assert.True(Until(() => Got(board, l => l.StartsWith("rSVPin,9"))));
        // Answers are switched off only after registration has gone through. A STOP that is never
        // answered ends the loop as CommandUndelivered with IsStarted false.
        board.AutoAnswer = false;

        Driver().AddPriorityCommand(new CommandIntent_Stop());

        Assert.True(Until(() => StatusOf(Driver()) == SerialControllerStatus.CommandUndelivered));
        Assert.True(Until(() => !Driver().IsStarted));
    }

    [Fact]
    public void ADriverStoppedAndStartedAtOnceRunsAgain()
    {
        Board board = StartConnected();
        SerialController driver = Driver();
        Assert.True(Until(() => Got(board, l => l.StartsWith("rSVPin,9"))));

        // Stop and reopen run back to back with no frames between them. A new board on the last
        // opened port must still see registration and reach Connected.
        driver.Stop();
        SerialCommsManager.Instance.AttemptOpenSerialController(driver);

        Board again = Connect(int.Parse(SerialCommsManager.Instance.controllerMetaData[driver].LastOpenedPort));
        Assert.True(Until(() => Got(again, l => l.StartsWith("rSVPin,9")) && StatusOf(driver) == SerialControllerStatus.Connected));
    }

    [Fact]
    public void MasterLiveOffSendsStopAndClosesTheLink()
    {
        Board board = StartConnected();

        // Master live off sends a STOP with hash, closes the board's link and leaves the status
        // MasterNotLive.
        SerialCommsManager.Instance.SetLive(false);

        Assert.True(Until(() => Got(board, l => l.StartsWith("STOP,h")) && board.IsClosed));
        Assert.True(Until(() => StatusOf(Driver()) == SerialControllerStatus.MasterNotLive));
    }
}
