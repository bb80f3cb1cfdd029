/*
 * Validates a request to change animation playback and turns it into an
 * AnimationStateChangeRequest that runs later on the main thread. Each optional field is read and
 * type-checked in turn, and the first bad field ends the request with 422. A missing or unparsable
 * body gets 400. The target clip is found by index or name, the time is capped at the clip length,
 * and recording is refused without an active control scheme. On success it answers 202 before
 * anything changes and returns the filled request.
 */
using BotTangoSerial;
using Newtonsoft.Json.Linq;
using System.Net;
using JalveVio.Bottango.Articulation;
using JalveVio.Bottango.UI;
using JalveVio.Core.Events;
using UnityEngine;

public class APIRequestHandler_ChangePlaybackState : APIRequestHandlerBase
{
    public override IAPIRequestAction HandleRequest(HttpListenerContext context)
    {
        JObject requestData = null;
        // A request with no body skips parsing and falls through to the 400 below, just like a
        // body that isn't a JSON object.
        if (context.Request.HasEntityBody)
        {
            requestData= GetRequestData(context.Request);
        }

        if(requestData == null)
        {
            Utils.Log("Received Request: Change Playback State. Response: Error - Missing request data");

            SendResponse(context, null, 400, "Missing request data");
            return null;
        }

        //extract the fields from our request data
        JToken requestField = null;

        int? targetAnimationIndex = null;
        // TryGetValue only checks that the field is present; ToObject throws when the token can't
        // become the wanted type, and that becomes a 422 naming the field.
        if (requestData.TryGetValue("selectedAnimationIndex", out requestField))
        {
            try
            {
                targetAnimationIndex = requestField.ToObject<int>();
            }
            catch
            {
                Utils.Log("Received Request: Change Playback State. Response: Error - Invalid animation index format");

                SendResponse(context, null, 422, "Animation index not given as an int");
                return null;
            }
        }

        string targetAnimationName = null;
        // The name is read only when no index was given, so the index wins:
        // {"selectedAnimationIndex":2,"selectedAnimationName":"Wave"} targets clip 2, and the name
        // is never type-checked.
        if (targetAnimationIndex == null && requestData.TryGetValue("selectedAnimationName", out requestField))
        {
            try
            {
                targetAnimationName = requestField.ToObject<string>();
            }
            catch
            {
                Utils.Log("Received Request: Change Playback State. Response: Error - Invalid animation name format");

                SendResponse(context, null, 422, "Animation name not given as a string");
                return null;
            }
        }

        bool? shouldPlay = null;
        
        // Nullable so that a missing field differs from false. When no time is given, isPlaying
        // false pauses playback, while a missing isPlaying leaves playback alone.
        if(requestData.TryGetValue("isPlaying", out requestField))
        {
            try
            {
                shouldPlay = requestField.ToObject<bool>();
            }
            catch
            {
                Utils.Log("Received Request: Change Playback State. Response: Error - Invalid isPlaying format");

                SendResponse(context, null, 422, "isPlaying not given as a bool");
                return null;
            }
        }

        bool? shouldRecord = null;
        if (requestData.TryGetValue("isRecording", out requestField))
        {
            try
            {
                shouldRecord = requestField.ToObject<bool>();
            }
            catch
            {
                Utils.Log("Received Request: Change Playback State. Response: Error - Invalid isRecording format");

                SendResponse(context, null, 422, "isRecording not given as a bool");
                return null;
            }
        }

        //playback time
        long? targetTimeInMS = null;
        // The time stays in milliseconds here; the only change to it is the cap further down.
        if (requestData.TryGetValue("playbackTimeInMS", out requestField))
        {
            try
            {
                targetTimeInMS = requestField.ToObject<long>();
            }
            catch
            {
                Utils.Log("Received Request: Change Playback State. Response: Error - Invalid playback time format");

                SendResponse(context, null, 422, "playbackTimeInMS not given as a parsable number");
                return null;
            }
        }

        //check if our request object has any data
        if(targetAnimationIndex == null && targetAnimationName == null && shouldPlay == null && shouldRecord == null && targetTimeInMS == null)
        {
            // Reached when the body is a valid object but has none of the five known fields, for
            // example {} or {"foo":1}; unknown fields are ignored rather than rejected.
            Utils.Log("Received Request: Change Playback State. Response: Error - No valid parameters provided");

            SendResponse(context, null, 422, "request has no relevant data.");
            return null;
        }

        //try and parse the target anim
        AnimationStateChangeRequest handler = new AnimationStateChangeRequest();
        
        if(targetAnimationIndex != null)
        {
            // Valid indexes run from 0 to Count - 1; with three clips, 3 and -1 are both rejected.
            if((int)targetAnimationIndex >= AnimationManager.Instance.animationClips.Count  || (int)targetAnimationIndex < 0) //if we here user Dumbass Error!
            {
                Utils.Log($"Received Request: Change Playback State. Response: Error - Animation index {targetAnimationIndex} out of range");
                
                SendResponse(context, null, 422, "Invalid animation index.");
                return null;
            }

            //otherwise, all is well with our caller.
            handler.targetClip = AnimationManager.Instance.animationClips[(int)targetAnimationIndex];
        }
        else if(targetAnimationName != null)
        {
            BotAnimationClip animationClip = null;
            // The loop checks every clip instead of stopping at the first match, so that a second
            // clip with the same name is caught. Names are compared with exact, case-sensitive
            // string equality.
            foreach (BotAnimationClip clip in AnimationManager.Instance.animationClips)
            {
                if (clip.name == targetAnimationName)
                {
                    if(animationClip != null) //if we had already assigned an animation clip, we now had two clips with the same name! Badness.
                    {
                        Utils.Log("Received Request: Change Playback State. Response: Error - Multiple animations found with name " + targetAnimationName);

                        SendResponse(context, null, 422, "More than one animation has that name. Use an index or change an animation's name.");
                        return null;
                    }
                    animationClip = clip;
                }
            }
            //if we have no animation clip, they sent us a bad name.
            if(animationClip == null)
            {
                Utils.Log("Received Request: Change Playback State. Response: Error - No animation found with name " + targetAnimationName);

                SendResponse(context, null, 422, "No matching animation for that name");
                return null;
            }

            //otherwise, we found a match, so we store that in our handler
            handler.targetClip = animationClip;
        }

        //convert the requested playtime to the standard clip fps, if needed
        if(targetTimeInMS != null)
        {
            // Only the upper bound is capped: with a 5000 ms clip, 9000 becomes 5000 and 3000 is
            // kept. With no target clip, the currently selected clip's length is used.
            if(handler.targetClip != null)
            {
                if(targetTimeInMS > handler.targetClip.DurationInMS)
                    targetTimeInMS = handler.targetClip.DurationInMS;
            }
            else if(targetTimeInMS > AnimationManager.Instance.selectedAnimationClip.DurationInMS)
                targetTimeInMS = AnimationManager.Instance.selectedAnimationClip.DurationInMS;
        }

        if(shouldRecord != null)
        {
            // Only a request to start recording needs a control scheme; isRecording false passes
            // this check even when no scheme is active.
            if((bool)shouldRecord && ControlSchemeManager.Instance.activeControlScheme == null)
            {
                Utils.Log("Received Request: Change Playback State. Response: Error - Cannot record without active control scheme");

                //it was a bad call to record without having an active control scheme
                SendResponse(context, null, 422, "No selected control scheme, cannot begin recording");
                return null;
            }
        }

        // The action is filled only after every check has passed; each rejection above returns
        // null, so nothing runs for a rejected request.
        handler.shouldPlay = shouldPlay;
        handler.shouldRecord = shouldRecord;
        handler.targetTimeInMS = targetTimeInMS;

        // Used only for logging: without a target clip the change applies to the currently
        // selected clip, so that clip's name is shown.
        string animationName = handler.targetClip?.name ?? AnimationManager.Instance.selectedAnimationClip.name;
        Utils.Log($"Received Request: Change Playback State. Animation: {animationName}, Play: {shouldPlay}, Record: {shouldRecord}, Time: {targetTimeInMS}ms");

        //no need to return data
        SendResponse(context, null, 202);
        // The 202 has already been sent, so the client learns only that the change was accepted;
        // APIManager calls Excecute on this action afterwards, on the main thread.
        return handler;
    }
}
