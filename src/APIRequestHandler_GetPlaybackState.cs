/*
 * Reports the current playback state, but only in animation mode; in any other mode it sends a 422
 * and nothing else. The state covers the selected clip's index, name and duration, whether it is
 * playing, and the play time. Effector parts and media effectors that play on hardware are
 * gathered into one "effectors" array. Each item holds its name, identifier, live flags and
 * driver, plus a movement and a signal value whose meaning depends on the effector type. The
 * method returns null, leaving nothing to run after the response.
 */
using BotTangoSerial;
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using JalveVio.Bottango.Articulation;
using JalveVio.Bottango.UI;
using UnityEngine;

public class APIRequestHandler_GetPlaybackState : APIRequestHandlerBase
{
    public override IAPIRequestAction HandleRequest(HttpListenerContext context)
    {
        if(EventsDispatcherManager.Instance.GetCurrentMode() != EventsDispatcherManager.Mode.Animate)
        {
            Utils.Log($"Received Request: Get Playback State. Response: Error - Not in animation mode");
            SendResponse(context, null, (int)HttpStatusCode.UnprocessableEntity, "Cannot get animation state while not in animation mode");
            return null;
        }


        //build return object
        JObject returnObject = new JObject();

        // The index is the selected clip's position in animationClips, the same list that the
        // export and play requests index into.
        returnObject.Add("selectedAnimationIndex", AnimationManager.Instance.animationClips.IndexOf(AnimationManager.Instance.selectedAnimationClip));
        returnObject.Add("selectedAnimationName", AnimationManager.Instance.selectedAnimationClip.name);
        returnObject.Add("isPlaying", AnimationManager.Instance.animationPlayer.Playing);
        returnObject.Add("playbackTimeInMS", AnimationManager.Instance.animationPlayer.GetCurrentPlaytime());
        // The clip's frame count is converted at the clip's own frame rate into milliseconds, the
        // same unit as playbackTimeInMS.
        returnObject.Add("durationInMS", AnimationTimeUtils.FrameToMS(AnimationManager.Instance.selectedAnimationClip.durationInFrames, AnimationManager.Instance.selectedAnimationClip.FPS));

        Utils.Log($"Received Request: Get Playback State. Animation: {AnimationManager.Instance.selectedAnimationClip.name}, Playing: {AnimationManager.Instance.animationPlayer.Playing}, Time: {AnimationManager.Instance.animationPlayer.GetCurrentPlaytime()}ms");

        JArray effectorsArray = new JArray();

        foreach(Part part in PartDepot.Instance.GetAllParts())
        {
            // Only EffectorPart instances are listed; an effector part that is not a Motor,
            // CurvedEventCaster or OnOffEventCaster gets no movement or signal keys.
            if(part is EffectorPart)
            {
                JObject effectorItem = new JObject();
                effectorItem.Add("name", part.Name);
                effectorItem.Add("live", (part as EffectorPart).live);
                effectorItem.Add("identifier", (part as EffectorPart).GetSerialIdentifier());
                effectorItem.Add("driverName", SerialCommsManager.Instance.GetControllerForHardwareEffector((part as IHardwareEffector)).Name);
                effectorItem.Add("driverLive", SerialCommsManager.Instance.GetControllerForHardwareEffector((part as IHardwareEffector)).IsStarted);
                IAnimatableDriverTarget target = (part as EffectorPart).GetAnimatableDriver().GetCurrentTarget();
                if (part is Motor)
                {
                    effectorItem.Add("movement", (target as MovementDriverTarget).targetMovement);
                    // The signal is the movement mapped linearly onto the motor's signal range and
                    // then rounded: with min 1000, max 2000 and movement 0.25 it is 1250.
                    // Mathf.Lerp clamps the movement to 0..1 first.
                    effectorItem.Add("signal", Mathf.RoundToInt( Mathf.Lerp((part as Motor).GetMinSignal(), (part as Motor).GetMaxSignal(), (target as MovementDriverTarget).targetMovement)));
                }
                else if ( part is CurvedEventCaster)
                {
                    effectorItem.Add("movement", (target as MovementDriverTarget).targetMovement);
                    // The signal of a curved event simply repeats its movement value.
                    effectorItem.Add("signal", (target as MovementDriverTarget).targetMovement);
                }
                else if (part is OnOffEventCaster )
                {
                    // On/off targets report 1 for on and 0 for off in both fields.
                    effectorItem.Add("movement", (target as OnOffDriverTarget).on ? 1 : 0);
                    effectorItem.Add("signal", (target as OnOffDriverTarget).on ? 1 : 0);
                }
                effectorsArray.Add(effectorItem);
            }
        }

        foreach(BotMediaEffector bme in MediaManager.Instance.GetAllMediaEffectors())
        {
            // Media effectors are listed only when set to play on hardware and, below, only when a
            // driver controller is found for them.
            if(bme.playOnHardware)
            {
                JObject effectorItem = new JObject();
                effectorItem.Add("name", bme.GetName());
                effectorItem.Add("live", bme.live);
                effectorItem.Add("identifier", bme.GetSerialIdentifier());

                SerialController controller = SerialCommsManager.Instance.GetControllerForHardwareEffector(bme);
                if(controller != null)
                {
                    effectorItem.Add("driverName", controller.Name);
                    effectorItem.Add("driverLive", controller.IsStarted);

                    IAnimatableDriverTarget target = bme.GetAnimatableDriver().GetCurrentTarget();
                    if (target != null)
                    {
                        // playingMedia is added only here, so items for idle media lack the key
                        // rather than holding false.
                        effectorItem.Add("playingMedia", true);
                        MediaDriverTarget castTarget = (target as MediaDriverTarget);
                        // Movement is the share of the media played; before it starts it is 0.
                        if (castTarget.timeFromStart <= 0)
                        {
                            effectorItem.Add("movement", 0.0f);
                        }
                        else
                        {
                            // Movement is the share of the media's length already played: 1500
                            // into a 6000 length gives 0.25. The cast makes the division floating
                            // point.
                            effectorItem.Add("movement", ((double)castTarget.timeFromStart / bme.lengthInMS));
                        }
                        // The signal is the raw time from start, not a fraction.
                        effectorItem.Add("signal", castTarget.timeFromStart);
                    }
                    else
                    {
                        // With no current target both values are -1, which sets idle media apart
                        // from media at its start, which reports 0.
                        effectorItem.Add("movement", -1.0f);
                        effectorItem.Add("signal", -1);
                    }
                    effectorsArray.Add(effectorItem);
                }


            }
        }

        returnObject.Add("effectors", effectorsArray);

        //SendResponse
        SendResponse(context, returnObject, (int)HttpStatusCode.OK);

        
        return null;
    }
}
