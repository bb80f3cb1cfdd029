/*
 * A selectable marker placed at a frame of an animation track; Clone copies the frame and parent
 * track only, so the copy's title starts unset.
 */
using JalveVio.Bottango.Articulation;
using UnityEngine;

public class AnimationMarker : ISelectable
{
    public int frame;
    public string title;
    public BotAnimationTrack parentTrack;

    public AnimationMarker() { }

    public AnimationMarker(int frame, BotAnimationTrack parentTrack)
    {
        this.frame = frame;
        this.parentTrack = parentTrack;
    }

    public AnimationMarker Clone()
    {
        return new AnimationMarker(frame, parentTrack);
    }
}
