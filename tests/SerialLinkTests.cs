using System.Linq;
using BotTangoSerial;
using DeviceEmulator;
using Newtonsoft.Json.Linq;
using Xunit;

public class SerialLinkTests : StudioTest
{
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

        Assert.True(Until(() => Got(board, l => l.StartsWith("rSVPin,9,1000,2000,300,1500,h"))));
        Assert.True(Got(board, l => l.StartsWith("tSYN,")));
        Assert.Equal("0.7.0a1", SerialCommsManager.Instance.controllerMetaData[Driver()].DriverVersion);

        board.Close();
        Assert.True(Until(() => !Driver().IsStarted && StatusOf(Driver()) == SerialControllerStatus.MiscError));
    }

    [Fact]
    public void ADriverOfAnotherVersionIsRefused()
    {
        int port = FreePort();
        Start(NetworkedProject(port));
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
        Board board = StartConnected(new JObject { ["curveStrategy"] = strategy, ["driverSignalPrecision"] = precision });
        SerialController driver = Driver();
        long now = SerialTime.Now;
        PinServoHardwareConfiguration servo = new PinServoHardwareConfiguration(9, 1000, 2000, 300, () => 1500);

        driver.BeginModifyCurveSet();
        driver.AddCurveIntent(new CommandIntent_SetBezierCurve(new BezierCurve(new Point(now + 100, 0f), new Point(now + 400, 1f)), servo));
        driver.EndModifyCurveSet();

        Assert.True(Until(() => Got(board, l => l.StartsWith(expected))));
        string sent = board.ReceivedSnapshot().Last(l => l.StartsWith(expected));
        if (strategy == "Upload")
        {
            // start, duration, start value, control x, control value, end value, end control x and value
            string[] tokens = sent.Split(',');
            Assert.Equal("300", tokens[3]);
            Assert.Equal(precision == "Signal" ? "1000" : "0", tokens[4]);
            Assert.Equal(precision == "Signal" ? "2000" : precision == "Float_32" ? "1" : "8192", tokens[7]);
        }
        else
        {
            Assert.True(Until(() => Got(board, l => l.StartsWith(expected + (precision == "Signal" ? "2000," : precision == "Float_32" ? "1," : "8192,")))));
        }
    }

    [Fact]
    public void EventCurvesGoOut()
    {
        Board board = StartConnected();
        SerialController driver = Driver();
        long now = SerialTime.Now;

        driver.BeginModifyCurveSet();
        driver.AddCurveIntent(new CommandIntent_SetColorCurve("led", new ColorCurve(now + 100, now + 300, new UnityEngine.Color(1f, 0f, 0f), new UnityEngine.Color(0f, 0f, 1f))));
        driver.AddCurveIntent(new CommandIntent_SetOnOffCurve("lamp", now + 200, true));
        driver.AddCurveIntent(new CommandIntent_SetTriggerCurve("horn", now + 300));
        driver.EndModifyCurveSet();

        Assert.True(Until(() => Got(board, l => l.StartsWith("sCC,led,")) && Got(board, l => l.StartsWith("sCO,lamp,")) && Got(board, l => l.StartsWith("sCT,horn,"))));
    }

    [Fact]
    public void SyncedCurvesAreSplitIntoPacketsUnderTheMessageLength()
    {
        Board board = StartConnected(new JObject { ["allowSyncCurves"] = true, ["maxMessageLength"] = 60 });
        SerialController driver = Driver();
        long now = SerialTime.Now;

        driver.BeginModifyCurveSet();
        for (int pin = 2; pin < 8; pin++)
        {
            driver.AddCurveIntent(new CommandIntent_SetBezierCurve(new BezierCurve(new Point(now + 500, 0f), new Point(now + 900, 1f)), new PinServoHardwareConfiguration(pin, 1000, 2000, 300, () => 1500)));
        }
        driver.EndModifyCurveSet();

        Assert.True(Until(() => board.ReceivedSnapshot().Count(l => l.StartsWith("sSY,")) >= 2));
        Assert.All(board.ReceivedSnapshot().Where(l => l.StartsWith("sSY,")), l => Assert.True(l.Substring(0, l.LastIndexOf(",h")).Length < 60));
        Assert.True(Until(() => board.WaitFor(b => Enumerable.Range(2, 6).All(pin => b.Curves.ContainsKey(pin.ToString())), 10)));
    }

    [Fact]
    public void HashFailuresAreResentDeviceErrorsLoggedAndResetsRedoTheHandshake()
    {
        Board board = StartConnected();
        SerialController driver = Driver();
        Assert.True(Until(() => Got(board, l => l.StartsWith("rSVPin,9"))));

        board.AutoAnswer = false;
        driver.AddPriorityCommand(new CommandIntent_Stop());
        Assert.True(Until(() => Got(board, l => l.StartsWith("STOP"))));
        board.Send("HASH_FAIL");
        Assert.True(Until(() => board.ReceivedSnapshot().Count(l => l.StartsWith("STOP")) == 2));
        board.Send("OK");
        board.AutoAnswer = true;

        board.Send("err,overcurrent");
        Assert.True(Until(() => LogManager.Instance.logMessages.Any(m => m.messageType == LogMessage.MessageType.Error && m.message.Contains("overcurrent"))));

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
        board.AutoAnswer = false;

        Driver().AddPriorityCommand(new CommandIntent_Stop());

        Assert.True(Until(() => StatusOf(Driver()) == SerialControllerStatus.CommandUndelivered));
        Assert.True(Until(() => !Driver().IsStarted));
    }

    [Fact]
    public void MasterLiveOffSendsStopAndClosesTheLink()
    {
        Board board = StartConnected();

        SerialCommsManager.Instance.SetLive(false);

        Assert.True(Until(() => Got(board, l => l.StartsWith("STOP,h")) && board.IsClosed));
        Assert.True(Until(() => StatusOf(Driver()) == SerialControllerStatus.MasterNotLive));
    }
}
