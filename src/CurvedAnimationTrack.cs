/*
 * An abstract base for animation tracks that adds only a protected constructor.
 */
using Newtonsoft.Json;
using JalveVio.Bottango.Articulation;
using UnityEngine;

public abstract class CurvedAnimationTrack : BotAnimationTrack
{
    protected CurvedAnimationTrack() { }
}
