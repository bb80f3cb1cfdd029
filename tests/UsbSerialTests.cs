/*
 * Runs the studio with a Serial driver against pseudo-terminal pairs made by socat, and checks how
 * the port search resolves. UsbProject reuses the networked project, switching Head to Serial and
 * replacing the metadata that held the network port. The search query is matched against device
 * paths: a single hit connects, while no hit, two hits, or a bad exact path each gives its own
 * status.
 */
using BotTangoSerial;
using DeviceEmulator;
using Newtonsoft.Json.Linq;
using Xunit;

public class UsbSerialTests : StudioTest
{
    internal static JObject UsbProject(JObject usb)
    {
        JObject project = NetworkedProject(0);
        JObject driver = (JObject)project["drivers"][0];
        driver["communicationType"] = "Serial";
        driver["communicationTypeMetaData"] = usb;
        return project;
    }

    [Fact]
    public void ABoardOnAPseudoTerminalIsFoundByItsSearchQuery()
    {
        // The board opens the board end before the studio starts. The query EMUstudio0 then
        // matches only the studio end, and that path is recorded as the last opened port.
        PtyPair("/dev/ttyEMUboard0", "/dev/ttyEMUstudio0");
        Board board = OpenBoard("/dev/ttyEMUboard0");

        Start(UsbProject(new JObject { ["SearchQuery"] = "EMUstudio0" }));

        Assert.True(Until(() => StatusOf(Driver()) == SerialControllerStatus.Connected));
        Assert.True(Until(() => Got(board, l => l.StartsWith("rSVPin,9,"))));
        Assert.Equal("/dev/ttyEMUstudio0", SerialCommsManager.Instance.controllerMetaData[Driver()].LastOpenedPort);
    }

    [Theory]
    [InlineData("", false, "", SerialControllerStatus.EmptyQuery)]
    [InlineData("EMUnothing", false, "", SerialControllerStatus.NoPort)]
    [InlineData("EMUpair", false, "", SerialControllerStatus.MultipleQueryHits)]
    [InlineData("", true, "/dev/ttyEMUmissing", SerialControllerStatus.BadExactPort)]
    [InlineData("", true, "/dev/ttyEMUpairB", SerialControllerStatus.WaitingForHandshake)]
    public void PortSearchGivesItsStatus(string query, bool exact, string path, SerialControllerStatus expected)
    {
        PtyPair("/dev/ttyEMUpairA", "/dev/ttyEMUpairB");

        Start(UsbProject(new JObject { ["SearchQuery"] = query, ["UseExactPath"] = exact, ["SearchExactPath"] = path }));

        Assert.True(Until(() => StatusOf(Driver()) == expected));
    }

    [Fact]
    public void TwoDriversSearchingForOnePortCollide()
    {
        PtyPair("/dev/ttyEMUtwinA", "/dev/ttyEMUtwinB");
        JObject project = UsbProject(new JObject { ["SearchQuery"] = "EMUtwinB" });
        // Tail is a deep clone of Head with the same query, so both drivers find the one port.
        JObject second = (JObject)project["drivers"][0].DeepClone();
        second["Name"] = "Tail";
        ((JArray)project["drivers"]).Add(second);

        Start(project);

        // Neither status is polled with Until, so the collision is already settled by the time
        // Start returns.
        Assert.Equal(SerialControllerStatus.CollidedQuery, StatusOf(Driver("Tail")));
        Assert.Equal(SerialControllerStatus.CollidedQuery, StatusOf(Driver()));
    }
}
