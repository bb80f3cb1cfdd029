/*
 * Parses text commands made of comma-separated tokens, whose first token picks stop, pause or
 * play, and acts on them at once. Stop turns serial output off and pause asks the animation player
 * to pause. Play builds an AnimationStateChangeRequest from an index and a time and runs it
 * directly. Unknown commands, empty strings and null are ignored without a log line.
 */
using UnityEngine;
using BotTangoSerial;
using JalveVio.Bottango.Articulation;
using JalveVio.Bottango;
using JalveVio.Bottango.UI;

public class IncomingRequestHandler
{
    private const string REQUEST_STOP = "reqStop";
    private const string REQUEST_PAUSE = "reqPause";
    private const string REQUEST_PLAY = "reqPlay";
        

    public void HandleRequest(string request)
    {
        if (request == null || request == string.Empty)
        {
            return;
        }

        // Only the first token is compared, so "reqStop,extra" still stops; tokens are not
        // trimmed, so " reqStop" matches nothing.
        string[] requestTokens = request.Split(',');

        string actionType = requestTokens[0];

        if (REQUEST_STOP == actionType)
        {
            HandleRequest_Stop();
        }
        else if (REQUEST_PAUSE == actionType)
        {
            HandleRequest_Pause();
        }
        else if (REQUEST_PLAY == actionType)
        {
            HandleRequest_Play(requestTokens);
        }
    }

    private void HandleRequest_Stop()
    {
        Utils.Log("Received Incoming Request: Stop");
        SerialCommsManager.Instance.SetLive(false);
    }

    private void HandleRequest_Pause()
    {
        Utils.Log("Received Incoming Request: Pause Playing Animation");
        AnimationManager.Instance.animationPlayer.RequestPause();
    }

    private void HandleRequest_Play(string[] tokens)
    {
        Utils.Log($"Received Incoming Request: Start Playing Animation");
        // A play command must have exactly three tokens, reqPlay,index,time, for example
        // "reqPlay,2,1500".
        if (tokens.Length != 3)
        {
            Utils.Log($"WARN: Wrong Incoming request length");
            return;
        }

        int index = 0;
        if (!int.TryParse(tokens[1], out index))
        {
            Utils.Log($"WARN: invalid animation index format");
            return;
        }

        long time = 0;
        if (!long.TryParse(tokens[2], out time))
        {
            Utils.Log($"WARN: invalid animation time format");
            return;
        }

        AnimationStateChangeRequest animRequest = new AnimationStateChangeRequest();

        if (index >= AnimationManager.Instance.animationClips.Count)
        {
            Utils.Log($"WARN: animation index out of range");
            return;
        }

        // A negative index leaves targetClip unset, and the time is then clamped against the
        // selected clip instead.
        if (index >= 0)
        {
            animRequest.targetClip = AnimationManager.Instance.animationClips[index];
        }

        // A negative time leaves targetTimeInMS unset. A time past the end is clamped, so
        // "reqPlay,2,99999" for a 5000 ms clip starts at 5000.
        if (time >= 0)
        {
            if (animRequest.targetClip != null)
            {
                if (time > animRequest.targetClip.DurationInMS)
                {
                    time = animRequest.targetClip.DurationInMS;
                }
            }
            else
            {
                if (time > AnimationManager.Instance.selectedAnimationClip.DurationInMS)
                {
                    time = AnimationManager.Instance.selectedAnimationClip.DurationInMS;
                }
            }

            animRequest.targetTimeInMS = time;
        }

        animRequest.shouldPlay = true;

        // The mode is checked only after parsing, so a malformed command warns about its format
        // even outside animation mode.
        if (EventsDispatcherManager.Instance.GetCurrentMode() != EventsDispatcherManager.Mode.Animate)
        {
            Utils.Log($"WARN: attempting to start play while not in animation mode");
            return;
        }

        // The request runs here immediately rather than being returned as an action.
        animRequest.Excecute();
    }
}
