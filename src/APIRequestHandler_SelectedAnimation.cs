/*
 * Answers with the index and name of the clip selected in AnimationManager, but only in animation
 * mode; in any other mode it sends a 422 with a message. It returns null on both paths, leaving
 * nothing to run after the response.
 */
using BotTangoSerial;
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using JalveVio.Bottango.UI;

public class APIRequestHandler_SelectedAnimation : APIRequestHandlerBase
{
    public override IAPIRequestAction HandleRequest(HttpListenerContext context)
    {
        if (EventsDispatcherManager.Instance.GetCurrentMode() != EventsDispatcherManager.Mode.Animate)
        {
            Utils.Log($"Received Request: Get Selected Animation. Response: Error - Not in animation mode");
            SendResponse(context, null, (int)HttpStatusCode.UnprocessableEntity, "Cannot return selected animation while not in animation mode");
            return null;
        }


        JObject returnObject = new JObject();

        // The index is the selected clip's position in the same animationClips list that the
        // export and play requests index into.
        int selectedAnimIndex = AnimationManager.Instance.animationClips.IndexOf(AnimationManager.Instance.selectedAnimationClip);
        string selectedAnimationName = AnimationManager.Instance.selectedAnimationClip.name;

        returnObject.Add("selectedAnimationIndex", selectedAnimIndex);
        returnObject.Add("selectedAnimationName", selectedAnimationName);

        Utils.Log($"Received Request: Get Selected Animation. Response: Index {selectedAnimIndex}, Name: {selectedAnimationName}");

        SendResponse(context, returnObject, (int)HttpStatusCode.OK);

        return null;
    }
}
