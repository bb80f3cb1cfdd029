/*
 * Answers a request with the names of all animation clips under the key "animations", in the order
 * of AnimationManager's list, and logs them as one comma-separated line. Each name's position is
 * the index that the export and play requests take.
 */
using BotTangoSerial;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Net;
using JalveVio.Bottango.Articulation;

public class APIRequestHandler_GetAnimations : APIRequestHandlerBase
{
    public override IAPIRequestAction HandleRequest(HttpListenerContext context)
    {
        JObject returnObject = new JObject();

        JArray animArray = new JArray();
        foreach (BotAnimationClip anim in AnimationManager.Instance.animationClips)
        {
            animArray.Add(anim.name);
        }
        returnObject.Add("animations", animArray);

        Utils.Log($"Received Request: Get Animations. Response: {string.Join(", ", animArray.Select(a => a.ToString()))}");

        SendResponse(context, returnObject, (int)HttpStatusCode.OK);

        return null;
    }
}
