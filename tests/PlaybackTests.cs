/*
 * Drives the animation player through four steps: play from the start, pause, a seek that resumes
 * play, and a switch to the second clip. Each step takes a fresh mark first, so the curve checks
 * that follow count only what that step produced, for the two channels passed as 9 and 10.
 */
using System.Collections.Generic;
using System.Linq;
using JalveVio.Core.Events;
using Xunit;

public class PlaybackTests : DeviceTest
{
    private static AnimationPlayer Player => AnimationManager.Instance.animationPlayer;

    [Fact]
    public void PlayPauseSetTimeAndSelectAnotherClip()
    {
        StartStudio();
        Assert.Equal("Wave", AnimationManager.Instance.selectedAnimationClip.name);

        int mark = Mark();
        Player.StartPlay();
        // Playing the Wave clip from the start is expected to produce exactly three curves for 9
        // and two for 10.
        Assert.True(Until(b => CurvesSince(mark, 9).Count == 3 && CurvesSince(mark, 10).Count == 2));
        List<string[]> jaw = CurvesSince(mark, 9);
        // Field 3 of the three curves for 9 reads 1000, 1000, 2000, and field 4 reads 1500, 2000,
        // 1000.
        Assert.Equal(new[] { "1000", "1000", "2000" }, jaw.Select(t => t[3]));
        Assert.Equal(new[] { "1500", "2000", "1000" }, jaw.Select(t => t[4]));
        // Field 2, read as a number, must already be in ascending order, so the curves arrive
        // sorted by it and not merely as a set.
        Assert.True(jaw.Select(t => int.Parse(t[2])).SequenceEqual(jaw.Select(t => int.Parse(t[2])).OrderBy(s => s)));
        Assert.Equal(new[] { "1200", "1800" }, CurvesSince(mark, 10).Select(t => t[4]));
        // Letting play pass 300 ms makes the pause below land partway through the clip.
        Assert.True(Until(() => Player.GetCurrentPlaytime() > 300));

        mark = Mark();
        Player.RequestPause();
        Assert.False(Player.Playing);
        Assert.True(Until(b => StopSince(mark)));
        long pausedAt = Player.GetCurrentPlaytime();
        // The condition never holds, so this is a 200 ms wait, and the next line proves the
        // playtime did not move across it.
        Until(() => false, 200);
        Assert.Equal(pausedAt, Player.GetCurrentPlaytime());

        mark = Mark();
        // With playOnComplete set, the seek to 3000 resumes playback straight away, so Playing is
        // already true on the next line.
        EventsManager.Instance.SendEvent(new UIEvent_AttemptSetPlaytime(3000, true) { playOnComplete = true });
        Assert.True(Player.Playing);
        // After the seek only the curves still ahead are expected: one for each channel.
        Assert.True(Until(b => CurvesSince(mark, 9).Count == 1 && CurvesSince(mark, 10).Count == 1));
        Assert.Equal("1000", CurvesSince(mark, 9)[0][3]);
        Assert.True(Player.GetCurrentPlaytime() >= 3000);

        mark = Mark();
        // Switching clips with play: true stops the old output first. The Nod clip has a curve for
        // 10 only, nothing for 9, and it ends on its own at 2000.
        AnimationManager.Instance.SelectAnimationClip(AnimationManager.Instance.animationClips[1], play: true);
        Assert.Equal("Nod", AnimationManager.Instance.selectedAnimationClip.name);
        Assert.True(Until(b => CurvesSince(mark, 10).Count == 1));
        Assert.True(StopSince(mark));
        Assert.Empty(CurvesSince(mark, 9));
        Assert.True(Until(() => !Player.Playing));
        Assert.Equal(2000, Player.GetCurrentPlaytime());
    }
}
