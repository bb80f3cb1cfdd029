using Newtonsoft.Json.Linq;
using JalveVio.Bottango.Articulation;
using JalveVio.Bottango.UI;
using JalveVio.Core.Events;
using UnityEngine;

/// <summary>
/// Carries validated playback changes from the listener thread to the main thread. A null field
/// means leave that setting as it is.
/// </summary>
public class AnimationStateChangeRequest : IAPIRequestAction
{
    public BotAnimationClip targetClip;
    public bool? shouldPlay;
    public long? targetTimeInMS;
    public bool? shouldRecord;

    /// <summary>
    /// Called on the main unity thread to do things with the data from our request
    /// that can't be done safely on our async function.
    /// </summary>
    public void Excecute()
    {
        bool isPlaying = AnimationManager.Instance.animationPlayer.Playing;

        //are we going to be selecting a new clip?
        bool newClipSelected = targetClip != null && targetClip != AnimationManager.Instance.selectedAnimationClip;

        //if we're switching to a new clip, this overwrites the rest of what we do.
        //all downstream calls to stop the playback or set it will be handled by the new clip selection

        if (newClipSelected)
        {
            if(targetTimeInMS != null)
            {
                // Record takes precedence over play when both are true, so only one flag is passed
                // to SelectAnimationClip.
                if(shouldRecord!=null && (bool)shouldRecord)
                {
                    AnimationManager.Instance.SelectAnimationClip(targetClip, (long)targetTimeInMS, record: (bool)shouldRecord);
                }
                else if(shouldPlay != null && (bool)shouldPlay)
                {
                    AnimationManager.Instance.SelectAnimationClip(targetClip, (long)targetTimeInMS, play: (bool)shouldPlay);
                }
                else
                {
                    AnimationManager.Instance.SelectAnimationClip(targetClip, (long)targetTimeInMS);
                }
            }
            else
            {
                if (shouldRecord != null && (bool)shouldRecord)
                {
                    AnimationManager.Instance.SelectAnimationClip(targetClip, record: (bool)shouldRecord);
                }
                else if (shouldPlay != null && (bool)shouldPlay)
                {
                    AnimationManager.Instance.SelectAnimationClip(targetClip, play: (bool)shouldPlay);
                }
                else
                {
                    AnimationManager.Instance.SelectAnimationClip(targetClip);
                }
            }


            // Returning here skips the playtime event and the play/record calls below, since
            // selecting the clip takes care of them.
            return;
        }


        if (targetTimeInMS != null)
        {
            UIEvent_AttemptSetPlaytime set = new UIEvent_AttemptSetPlaytime((long)targetTimeInMS, true);
            set.playAudioPreview = false;

            // When isRecording is present it decides recordOnComplete and shouldPlay is ignored.
            // Otherwise playOnComplete follows shouldPlay and is false when it is absent.
            if (shouldRecord != null)
            {
                set.recordOnComplete = ((bool)shouldRecord) && (shouldRecord != null && (bool)shouldRecord);
            }
            else
            {
                set.playOnComplete = (shouldPlay != null && (bool)shouldPlay);
            }

            //if shouldRecord is not null, it overwrites shouldPlay's effect on whether we record.
            //by default this will play if we're just adjusting the playtime. we don't want that.
            //so we account for that here.

            set.isAPICalled = true;
            EventsManager.Instance.SendEvent(set);
        }
        else
        {

            // With no time given, the recording flag takes precedence over shouldPlay. A false
            // value for either flag requests a pause.
            if(shouldRecord != null)
            {
                if((bool)shouldRecord && shouldRecord!=null && (bool)shouldRecord)
                {
                    AnimationManager.Instance.animationPlayer.StartRecord();
                }
                else
                {
                    AnimationManager.Instance.animationPlayer.RequestPause();
                }
            }
            else if (shouldPlay != null)
            {
                if ((bool)shouldPlay && shouldPlay != null && (bool)shouldPlay)
                {
                    AnimationManager.Instance.animationPlayer.StartPlay();
                }
                else
                {
                    AnimationManager.Instance.animationPlayer.RequestPause();
                }
            }
        }
    }
}
