/*
 * These tests send play, pause and stop requests from the board over the networked driver. The
 * studio's reaction is read from three places: the set-curve lines it sends back for pin 10
 * (Neck), the selected clip, and the player's state. A malformed play request, or one sent in
 * hardware mode, only logs a warning: nothing plays, "Wave" stays selected and the driver stays
 * live.
 */
using System.Linq;
using Xunit;

public class DeviceRequestTests : DeviceTest
{
    private static AnimationPlayer Player => AnimationManager.Instance.animationPlayer;

    [Fact]
    public void BoardRequestsPlayPauseAndStop()
    {
        StartStudio();

        // Lines counted before the request, so CurvesSince only sees replies to it.
        int mark = Mark();
        board.Send("reqPlay,1,500");
        // Index 1 is "Nod", which keys only Neck, so exactly one set-curve line for pin 10 is
        // expected.
        Assert.True(Until(b => CurvesSince(mark, 10).Count == 1));
        Assert.Equal("Nod", AnimationManager.Instance.selectedAnimationClip.name);
        Assert.True(Player.Playing);
        // Token 3 is taken as the time left: the 2000 ms clip started at 500 ms leaves 1500.
        Assert.Equal("1500", CurvesSince(mark, 10)[0][3]);

        mark = Mark();
        // Index -1 keeps the current clip; starting at 1500 of 2000 ms leaves 500.
        board.Send("reqPlay,-1,1500");
        Assert.True(Until(b => CurvesSince(mark, 10).Count == 1));
        Assert.Equal("500", CurvesSince(mark, 10)[0][3]);
        Assert.Equal("Nod", AnimationManager.Instance.selectedAnimationClip.name);

        board.Send("reqPause");
        Assert.True(Until(() => !Player.Playing));

        board.Send("reqStop");
        // Stop takes the studio out of live, and the driver then closes its socket.
        Assert.True(Until(() => !SerialCommsManager.Instance.live));
        Assert.True(board.WaitClosed(5000));
    }

    /// <summary>
    /// The cases are a bad index, a bad time, a missing time token, index 2 past the two clips, and
    /// a well-formed request made in hardware mode.
    /// </summary>
    [Theory]
    [InlineData("reqPlay,x,10", "WARN: invalid animation index format", false)]
    [InlineData("reqPlay,0,soon", "WARN: invalid animation time format", false)]
    [InlineData("reqPlay,1", "WARN: Wrong Incoming request length", false)]
    [InlineData("reqPlay,2,0", "WARN: animation index out of range", false)]
    [InlineData("reqPlay,1,0", "WARN: attempting to start play while not in animation mode", true)]
    public void BadPlayRequestsOnlyWarn(string request, string warning, bool hardwareMode)
    {
        StartStudio();
        if (hardwareMode)
        {
            JalveVio.Core.Events.EventsManager.Instance.SendEvent(new UIEvent_SetModeHardware());
        }

        board.Send(request);
        Assert.True(Until(() => LogManager.Instance.logMessages.Any(m => m.message.Contains(warning))));
        Assert.False(Player.Playing);
        Assert.Equal("Wave", AnimationManager.Instance.selectedAnimationClip.name);
        Assert.True(SerialCommsManager.Instance.live);
    }
}
