using Newtonsoft.Json;

/// <summary>
/// A pose on a track: the movement (0..1) its part is at on a frame.
/// </summary>
public class AnimationKeyframe
{
    [JsonProperty] public int frame;
    [JsonProperty] public float movement;

    public AnimationKeyframe(int frame, float movement)
    {
        this.frame = frame;
        this.movement = movement;
    }
}
