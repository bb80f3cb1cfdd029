using UnityEngine;

namespace JalveVio.Core.CoreAnimation
{
    /// <summary>
    /// Told of the events an animation clip fires as it plays, by the name the clip gives them (such as
    /// "refresh").
    /// </summary>
    public interface IAnimationEventResponder_Event
    {
        void OnAnimationEvent(AnimationClip clip, string animationEvent);
    }
}
