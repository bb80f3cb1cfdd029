/*
 * Handles an HTTP request to export animations by building a StudioExportConfig and answering with
 * the result of StudioExportGenerator_JSON. When there is no body, every clip is exported with
 * default settings; otherwise the body fields are read first in a fixed order, and any bad field
 * ends the request with a 422 response and a log line. Then the clips are selected, the starting
 * clip is moved to the front of the list, and effectors are reselected for the chosen clips and
 * optionally narrowed to the requested ones. The method returns null on every path, so it leaves
 * nothing to run after the response.
 */
using BotTangoSerial;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;
using JalveVio.Bottango.Articulation;

public class APIRequestHandler_ExportAnimations : APIRequestHandlerBase
{
    /// <summary>
    /// Each path sends exactly one response before returning null: either a 422 with a message for
    /// bad input, or a 200 whose only key is "animation commands".
    /// </summary>
    public override IAPIRequestAction HandleRequest(HttpListenerContext context)
    {
        JObject requestData = null;
        if (context.Request.HasEntityBody)
        {
            // A missing body, or a body for which GetRequestData gives null, leads to the default
            // export of every clip below.
            requestData = GetRequestData(context.Request);
        }

        StudioExportConfig config = new StudioExportConfig();
        if (requestData == null)
        {
            //default config - export all
            config.AddClips(AnimationManager.Instance.animationClips);
            // Effectors here are whatever ReselectEffectorsForClips picks for the added clips;
            // this path has no way to narrow them.
            config.ReselectEffectorsForClips();
            // The list can only be empty here when the project has no clips, so this is the only
            // error the default path can send.
            if (config.playbackClipSettings.Count == 0)
            {
                Utils.Log($"Received Request: Export Animations. Response: Error - No animations selected");
                SendResponse(context, null, (int)HttpStatusCode.UnprocessableEntity, "No animations selected to export");
                return null;
            }
            // The first clip in list order becomes the starting clip.
            config.startingClip = config.playbackClipSettings[0].clip;
            Utils.Log($"Received Request: Export Animations. Exporting all animations with default configuration");
        }
        else
        {
            // Clients select by index with the key "animationIdexes" exactly as written below; any
            // value that does not deserialize to a list of ints, such as ["a"] or 3, ends the
            // request.
            JToken indexesToken = null;
            List<int> indexes = null;

            //get indexes
            if (requestData.TryGetValue("animationIdexes", out indexesToken))
            {
                try
                {
                    indexes = JsonConvert.DeserializeObject<List<int>>(indexesToken.ToString());
                }
                catch
                {
                    Utils.Log($"Received Request: Export Animations. Response: Error - Invalid animation indexes format");
                    SendResponse(context, null, (int)HttpStatusCode.UnprocessableEntity, "Animation indexes not given as an array of ints");
                    return null;
                }
            }

            //get names
            JToken namesToken = null;
            List<string> names = null;
            // Names are read only when no index list was given, so when both keys are present the
            // indexes win and the names are ignored, even if they are malformed. An index list
            // that is present but empty also suppresses the names and later fails with "No
            // animations selected".
            if (indexes == null)
            {
                if (requestData.TryGetValue("animationNames", out namesToken))
                {
                    try
                    {
                        names = JsonConvert.DeserializeObject<List<string>>(namesToken.ToString());
                    }
                    catch
                    {
                        Utils.Log($"Received Request: Export Animations. Response: Error - Invalid animation names format");
                        SendResponse(context, null, (int)HttpStatusCode.UnprocessableEntity, "Animation names not given as an array of strings");
                        return null;
                    }
                }
            }

            //get Start index
            JToken startIdxToken = null;
            int? startingIndex = null;
            // The starting index is parsed regardless of the clip keys; its range and membership
            // in the selection are checked only after the clip list is built.
            if (requestData.TryGetValue("startingAnimationIndex", out startIdxToken))
            {
                try
                {
                    startingIndex = JsonConvert.DeserializeObject<int>(startIdxToken.ToString());
                }
                catch
                {
                    Utils.Log($"Received Request: Export Animations. Response: Error - Invalid starting animation index format");
                    SendResponse(context, null, (int)HttpStatusCode.UnprocessableEntity, "Starting Animation index not given as an int");
                    return null;
                }
            }

            //get start name
            JToken startNameToken = null;
            string startName = null;
            // As with the clips, a starting index takes precedence, and the starting name is not
            // read when one was given.
            if (startingIndex == null)
            {
                if (requestData.TryGetValue("startingAnimationName", out startNameToken))
                {
                    try
                    {
                        // A string token gives its text without quotes, while a number token gives
                        // its digits, so a non-string start name is simply matched against clip
                        // names as text later.
                        startName = startNameToken.ToString();
                    }
                    catch
                    {
                        Utils.Log($"Received Request: Export Animations. Response: Error - Invalid starting animation name format");
                        SendResponse(context, null, (int)HttpStatusCode.UnprocessableEntity, "Staring animation name not a valid string");
                        return null;
                    }
                }
            }

            //get effectors
            JToken effectorsToken = null;
            List<IHardwareEffector> effectors = null;
            // The expected shape is an array of objects, each with a "Name" naming a driver and an
            // "Identifiers" array of effector serial identifiers, for example
            // [{"Name":"Driver1","Identifiers":["a","b"]}].
            if (requestData.TryGetValue("effectorIdentifiers", out effectorsToken))
            {
                try
                {
                    // Any exception while reading the entries, such as a missing "Name" or a value
                    // that is not an array, lands in the catch below and gives the generic format
                    // error; the lookups inside send their own, more specific errors instead.
                    JArray effectorsJArray = JArray.Parse(effectorsToken.ToString());
                    foreach (JToken driverAndIdTokens in effectorsJArray)
                    {
                        string driverName = driverAndIdTokens["Name"].ToString();
                        SerialController driver = SerialCommsManager.Instance.GetControllerForControllerName(driverName, false);
                        if(driver == null)
                        {
                            Utils.Log($"Received Request: Export Animations. Response: Error - Unable to find driver: {driverName}");
                            SendResponse(context, null, (int)HttpStatusCode.UnprocessableEntity, $"Unable to locate driver with given name, or multiple drivers with name");
                            return null;
                        }

                        List<string> driverIdentifiers = JsonConvert.DeserializeObject<List<string>>(driverAndIdTokens["Identifiers"].ToString());

                        foreach(string driverIdentifier in driverIdentifiers)
                        {
                            IHardwareEffector effector = null;
                            // Only the first effector of this driver whose serial identifier
                            // equals the requested one is taken; matching is per driver, so the
                            // same identifier under two drivers selects two different effectors.
                            foreach(IHardwareEffector eachEffector in SerialCommsManager.Instance.controllerMetaData[driver].Effectors)
                            {
                                if(eachEffector.GetSerialIdentifier() == driverIdentifier)
                                {
                                    effector = eachEffector;
                                    break;
                                }
                            }
                            if (effector == null)
                            {
                                Utils.Log($"Received Request: Export Animations. Response: Error - Unable to find effector: {driverIdentifier}");
                                SendResponse(context, null, (int)HttpStatusCode.UnprocessableEntity, $"Unable to locate effector with given identifier and driver");
                                return null;
                            }

                            // The list is created only when at least one effector is resolved, so
                            // an empty outer array, or "Identifiers" arrays that are all empty,
                            // leave effectors null and no filtering happens later.
                            if(effectors == null)
                            {
                                effectors = new List<IHardwareEffector>();
                            }

                            // A repeated driver and identifier pair is added only once.
                            if(!effectors.Contains(effector))
                            {
                                effectors.Add(effector);
                            }
                        }
                    }
                }
                catch
                {
                    Utils.Log($"Received Request: Export Animations. Response: Error - Invalid effector identifiers format");
                    SendResponse(context, null, (int)HttpStatusCode.UnprocessableEntity, "Effector identifiers not given in correct format. See docs for more details");
                    return null;
                }
            }

            //export animations
            if (indexes != null)
            {
                // Every index is range checked before it is added, and one bad index rejects the
                // whole request. Repeats are skipped, so [2, 0, 2] selects clip 2 and then clip 0,
                // in that order.
                for (int i = 0; i < indexes.Count; ++i)
                {
                    if (indexes[i] < 0 || indexes[i] >= AnimationManager.Instance.animationClips.Count)
                    {
                        Utils.Log($"Received Request: Export Animations. Response: Error - Invalid animation index: {indexes[i]}");
                        SendResponse(context, null, (int)HttpStatusCode.UnprocessableEntity, "Selected animation index out of range of valid animations");
                        return null;
                    }

                    //ignore index if already in list
                    if (!config.HasClip(AnimationManager.Instance.animationClips[indexes[i]]))
                    {
                        config.AddClip(AnimationManager.Instance.animationClips[indexes[i]]);
                    }
                }
            }
            else if (names != null)
            {
                foreach (string name in names)
                {
                    BotAnimationClip namedAnimation = null;
                    // Every clip is scanned rather than stopping at the first match, so a name
                    // shared by two clips is rejected; names are compared exactly and case
                    // sensitively.
                    foreach (BotAnimationClip eachClip in AnimationManager.Instance.animationClips)
                    {
                        if (eachClip.name == name)
                        {
                            if (namedAnimation != null)
                            {
                                Utils.Log($"Received Request: Export Animations. Response: Error - Duplicate animation name: {name}");
                                SendResponse(context, null, (int)HttpStatusCode.UnprocessableEntity, "More than one animation has a selected name. Use indexes or change the duplicated animation's name.");
                                return null;
                            }
                            namedAnimation = eachClip;
                        }
                    }
                    if (namedAnimation == null)
                    {
                        Utils.Log($"Received Request: Export Animations. Response: Error - Animation not found: {name}");
                        SendResponse(context, null, (int)HttpStatusCode.UnprocessableEntity, "No matching animation for a given name");
                        return null;
                    }
                    //ignore name if already in list
                    if (!config.HasClip(namedAnimation))
                    {
                        config.AddClip(namedAnimation);
                    }
                }
            }
            else //select all
            {
                // With neither an index key nor a name key, every clip is selected, but the body's
                // start and effector fields still apply.
                config.AddClips(AnimationManager.Instance.animationClips);
            }


            //starting animation
            if (startingIndex != null)
            {
                // The index is checked against all clips, not only the selected ones; a valid
                // index that is outside the selection is caught by the next check.
                if (startingIndex < 0 || startingIndex >= AnimationManager.Instance.animationClips.Count)
                {
                    Utils.Log($"Received Request: Export Animations. Response: Error - Invalid starting animation index: {startingIndex}");
                    SendResponse(context, null, (int)HttpStatusCode.UnprocessableEntity, "Starting animation index out of range of valid animations");
                    return null;
                }

                BotAnimationClip startingClip = AnimationManager.Instance.animationClips[startingIndex.Value];
                if (!config.HasClip(startingClip))
                {
                    Utils.Log($"Received Request: Export Animations. Response: Error - Starting animation not in selected animations");
                    SendResponse(context, null, (int)HttpStatusCode.UnprocessableEntity, "Starting animation index not in the list of selected animations");
                    return null;
                }

                //move to front of list
                config.RemoveClip(startingClip);
                // Removing the clip first keeps it from appearing twice, and inserting it at
                // position 0 makes it the entry that is read as startingClip below.
                config.AddClip(startingClip, 0);
            }
            else if (startName != null)
            {
                BotAnimationClip namedStartAnimation = null;
                // The start name goes through the same exact, duplicate-rejecting search over all
                // clips as the clip names; membership in the selection is checked afterwards.
                foreach (BotAnimationClip eachClip in AnimationManager.Instance.animationClips)
                {
                    if (eachClip.name == startName)
                    {
                        if (namedStartAnimation != null)
                        {
                            Utils.Log($"Received Request: Export Animations. Response: Error - Duplicate starting animation name: {startName}");
                            SendResponse(context, null, (int)HttpStatusCode.UnprocessableEntity, 
                                "More than one animation has the selected starting animation name. Use indexes or change the duplicated animation's name.");
                            return null;
                        }
                        namedStartAnimation = eachClip;
                    }
                }
                if (namedStartAnimation == null)
                {
                    Utils.Log($"Received Request: Export Animations. Response: Error - Starting animation not found: {startName}");
                    SendResponse(context, null, (int)HttpStatusCode.UnprocessableEntity, "No matching animation for a starting animation name");
                    return null;
                }

                if (!config.HasClip(namedStartAnimation))
                {
                    Utils.Log($"Received Request: Export Animations. Response: Error - Starting animation not in selected animations");
                    SendResponse(context, null, (int)HttpStatusCode.UnprocessableEntity, "Starting animation name not in the list of selected animations");
                    return null;
                }

                //move to front of list
                config.RemoveClip(namedStartAnimation);
                config.AddClip(namedStartAnimation, 0);
            }

            // This error is reached when the index list was empty or the project has no clips.
            if (config.playbackClipSettings.Count == 0)
            {
                Utils.Log($"Received Request: Export Animations. Response: Error - No animations selected");
                SendResponse(context, null, (int)HttpStatusCode.UnprocessableEntity, "No animations selected to export");
                return null;
            }
            config.startingClip = config.playbackClipSettings[0].clip;
            // Here the starting clip is set before the effectors are reselected, and the effector
            // filter below reads the reselected list, so the filter has to stay after this call.
            config.ReselectEffectorsForClips();

            //if set, update list of effectorts
            if (effectors != null)
            {
                // The result holds the requested effectors that ReselectEffectorsForClips also
                // chose, kept in request order. A requested effector outside that set is dropped
                // without an error, so the final list can be empty.
                List<IHardwareEffector> effectorsIncluded = new List<IHardwareEffector>();
                foreach (IHardwareEffector effector in effectors)
                {
                    if (config.selectedEffectors.Contains(effector))
                    {
                        effectorsIncluded.Add(effector);
                    }
                }

                config.selectedEffectors = effectorsIncluded;
            }

            Utils.Log($"Received Request: Export Animations. Exporting {config.playbackClipSettings.Count} animations with custom configuration");
        }

        JObject returnObject = new JObject();

        StudioExportGenerator_JSON studioExporter = new StudioExportGenerator_JSON();
        studioExporter.Build(config);
        // The build result is stored as a single string value, so clients receive the export as
        // text inside the response object rather than as nested JSON.
        returnObject.Add("animation commands", studioExporter.buildResult.ToString());

        SendResponse(context, returnObject, (int)HttpStatusCode.OK);

        return null;
    }
}
