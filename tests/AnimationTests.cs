/*
 * Tests the animation layer: state change requests on the singleton AnimationManager and its
 * player, recording live input into a clip, the clip's background curve cache, and which
 * animatable obscures another. Most tests start the studio first and work on its parts and clips.
 * The curve cache and sibling tests build their own objects and never start it.
 */
using System.Collections.Generic;
using System.Linq;
using JalveVio.Bottango.Articulation;
using Xunit;

public class AnimationTests : DeviceTest
{
    private static AnimationPlayer Player => AnimationManager.Instance.animationPlayer;

    private static EffectorPart Part(string name) => PartDepot.Instance.GetParts<EffectorPart>().First(p => p.Name == name);

    /// <summary>
    /// Each -1 leaves its request field null. For play and record, 1 means true and 0 means false.
    /// In the row (-1, 2000, 0, 1) no clip is given, so Wave stays selected, and the expected
    /// player is recording and playing even though play is 0.
    /// </summary>
    [Theory]
    [InlineData(1, 500, 1, -1, "Nod", true, false, 500)]
    [InlineData(1, -1, -1, 1, "Nod", true, true, 0)]
    [InlineData(-1, 1000, -1, -1, "Wave", false, false, 1000)]
    [InlineData(-1, 2000, 0, 1, "Wave", true, true, 2000)]
    [InlineData(-1, -1, 1, -1, "Wave", true, false, 0)]
    public void StateChangeRequestSelectsSetsTimePlaysAndRecords(int clip, long time, int play, int record, string selected, bool playing, bool recording, long fromMS)
    {
        StartStudio(false);
        new AnimationStateChangeRequest
        {
            targetClip = clip < 0 ? null : AnimationManager.Instance.animationClips[clip],
            targetTimeInMS = time < 0 ? null : time,
            shouldPlay = play < 0 ? null : play == 1,
            shouldRecord = record < 0 ? null : record == 1,
        }.Excecute();

        Assert.Equal(selected, AnimationManager.Instance.selectedAnimationClip.name);
        Assert.Equal(playing, Player.Playing);
        Assert.Equal(recording, Player.Recording);
        // The 100 ms of slack allows for playback moving on after the request.
        Assert.InRange(Player.GetCurrentPlaytime(), fromMS, fromMS + 100);
    }

    [Fact]
    public void RecordingKeysLiveInputsIntoTheClip()
    {
        StartStudio(false);
        BotAnimationClip nod = AnimationManager.Instance.animationClips[1];
        IAnimatableDriver jaw = Part("Jaw").GetAnimatableDriver();
        // Without recording, live input only changes the driver's target, so the clip still holds
        // a single valid track.
        AnimationManager.Instance.SelectAnimationClip(nod, 0);
        Player.ReceiveLiveInput(new MovementDriverTarget(jaw, 0.3f));
        Assert.Equal(0.3f, ((MovementDriverTarget)jaw.GetCurrentTarget()).targetMovement);
        Assert.Single(nod.GetValidTracks());

        AnimationManager.Instance.SelectAnimationClip(nod, 1000, record: true);
        Assert.True(Until(() => Player.GetCurrentPlaytime() >= 1400));
        // The key is expected at the frame where playback stood when the 0.9 input arrived.
        int frame = AnimationTimeUtils.MSToFrame(Player.GetCurrentPlaytime(), nod.FPS);
        Player.ReceiveLiveInput(new MovementDriverTarget(jaw, 0.9f));
        Player.RequestPause();

        Assert.False(Player.Recording);
        DimensionalAnimationTrack jawTrack = nod.GetValidTracks().OfType<DimensionalAnimationTrack>().Single(t => t.GetAnimatableDriver() == jaw);
        Assert.Equal("Jaw", jawTrack.part);
        Assert.Equal((frame, 0.9f), (jawTrack.keyframes.Single().frame, jawTrack.keyframes.Single().movement));
        // The recorded key reaches playback only through the rebuilt cache. Its curve starts at
        // that frame's time and gives 0.9 at playback time 0.
        Assert.True(Until(() => nod.curveCache.Complete));
        IMovementCurve recorded = nod.curveCache.GetCachedCurves().Single(c => c.GetAnimatableDriver() == jaw);
        Assert.Equal(AnimationTimeUtils.FrameToMS(frame, nod.FPS), recorded.GetStartTimeInMS());
        Assert.Equal(0.9f, ((MovementDriverTarget)recorded.GetDriverTargetForPlaybackTimeInMS(0)).targetMovement);
    }

    [Fact]
    public void CurveCacheBuildsInTheBackgroundCancelsStaleBuildsAndHandsOutClones()
    {
        Motor jaw = new Motor { Name = "Jaw", minSignal = 1000, maxSignal = 2000 };
        BotAnimationClip clip = new BotAnimationClip { durationInFrames = 30 };
        DimensionalAnimationTrack track = new DimensionalAnimationTrack(clip, jaw.GetAnimatableDriver());
        clip.AddTrack(track);
        // There are 200000 keyframes, so the first build is still running when it is checked.
        track.keyframes.AddRange(Enumerable.Range(0, 200000).Select(f => new AnimationKeyframe(f, f % 2)));

        clip.curveCache.MarkDirty();
        Assert.False(clip.curveCache.Complete);
        // The trim holds the keyframe list's lock, and the second MarkDirty must replace the stale
        // build, so only the two remaining keys shape the single curve.
        lock (track.keyframes)
        {
            track.keyframes.RemoveRange(2, track.keyframes.Count - 2);
        }
        clip.curveCache.MarkDirty();
        Assert.True(Until(() => clip.curveCache.Complete));
        RunFor(500);

        List<IMovementCurve> first = clip.curveCache.GetCachedCurves();
        Assert.Single(first);
        // Shifting the handed-out curve by 500 ms leaves the cached one at 0, which shows that
        // callers get copies.
        first[0].OffsetStartTimeInMS(500);
        Assert.Equal(0, clip.curveCache.GetCachedCurves()[0].GetStartTimeInMS());

        // After Stop, MarkDirty builds nothing, so Complete stays false and no curves are
        // returned.
        clip.curveCache.Stop();
        clip.curveCache.MarkDirty();
        RunFor(100);
        Assert.False(clip.curveCache.Complete);
        Assert.Null(clip.curveCache.GetCachedCurves());
    }

    [Theory]
    [InlineData("Jaw", "Neck,Jaw", "Neck")]
    [InlineData("Neck", "Neck,Jaw", null)]
    [InlineData("Lid", "Jaw,Neck", "Neck")]
    [InlineData("Lid", "Jaw,Eye", "Jaw")]
    [InlineData("Eye", "Neck,Jaw", null)]
    public void AParentObscuresItsDescendants(string part, string candidates, string obscurer)
    {
        StartStudio(false);
        // This sets up the chain Neck > Jaw > Lid, with Eye outside it. For Lid with candidates
        // Jaw and Neck, Neck is expected whatever the order. A part never obscures itself, and Eye
        // has no ancestor among the candidates.
        Part("Jaw").parent = "Neck";
        Part("Lid").parent = "Jaw";
        List<IAnimatable> candidateParts = candidates.Split(',').Select(name => (IAnimatable)Part(name)).ToList();

        IAnimatable found = ObscuredAnimatableUtility.GetAnimatableThatObscuresAnimatable(Part(part), candidateParts);

        Assert.Equal(obscurer, (found as Part)?.Name);
    }

    /// <summary>
    /// An animatable whose driver moves it together with the others in the shared list.
    /// </summary>
    private class Sibling : IAnimatable, IAnimatableDriver
    {
        /// <summary>
        /// All instances share one list, so each reports all three as its siblings.
        /// </summary>
        public List<IAnimatable> all;
        public IAnimatableDriver GetAnimatableDriver() => this;
        public IAnimatable GetAnimatable() => this;
        public List<IAnimatable> GetAllSiblingAnimatables() => all;
        public IAnimatableDriverTarget GetCurrentTarget() => null;
        public void SetCurrentTarget(IAnimatableDriverTarget target) { }
        public List<IHardwareEffector> GetHardwareEffectors(bool includeSubAnimatables) => null;
        public List<IAnimatable> GetAllSubAnimatables(bool recursive, bool includeSelf) => null;
        public List<IAnimatableDriverTarget> GetAllSubAnimatableDriverTargetsForThisAnimatableDriverTarget(IAnimatableDriverTarget target, bool recursive) => null;
        public ISerialCurve ConvertMovementCurveToSerialCurve(IMovementCurve movementCurve) => null;
    }

    [Fact]
    public void TheFirstOfSiblingsIsKeptAndHidesTheOthers()
    {
        List<IAnimatable> all = new List<IAnimatable>();
        all.AddRange(Enumerable.Range(0, 3).Select(i => new Sibling { all = all }));

        // Item1 holds the kept animatables and Item2 the hidden ones. The first of the list is
        // kept.
        var keptAndHidden = ObscuredAnimatableUtility.GetPreservedAnimatablesAndSiblingObscured(all);

        Assert.Equal(new[] { all[0] }, keptAndHidden.Item1);
        Assert.Equal(new[] { all[1], all[2] }, keptAndHidden.Item2);
    }
}
