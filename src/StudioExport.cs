/*
 * Turns animation clips and an export configuration into the serial command text a controller
 * replays. GetDriversAndEffectorsForAnimations groups the hardware effectors that clip tracks move
 * by their controller. GetSetupCommandString emits one register command per effector, configured
 * from a target found in the starting clip or the other clips at playtime 0.
 * GetAnimationCommandString and GetAnimationLoopCommandString build movement curves, for a clip or
 * for the move from its last pose back to its first, and pass them to GetStringForCurves. That
 * method either uploads each curve whole or samples active curves at a fixed rate.
 */
using System.Collections.Generic;
using JalveVio.Bottango.Articulation;
using BotTangoSerial;
using UnityEngine;
using System;

public static class StudioExport
{
    /// <summary>
    /// Each controller appears once, and each effector at most once in its controller's list;
    /// effectors with no controller are dropped.
    /// </summary>
    public static Dictionary<SerialController, List<IHardwareEffector>> GetDriversAndEffectorsForAnimations(List<BotAnimationClip> animationClips)
    {
        Dictionary<SerialController, List<IHardwareEffector>> controllerToEffectorsDict = new Dictionary<SerialController, List<IHardwareEffector>>();

        foreach (BotAnimationClip clip in animationClips)
        {
            foreach (BotAnimationTrack track in clip.GetValidTracks())
            {
                IAnimatableDriver driver = track.GetAnimatableDriver();
                List<IHardwareEffector> effectors = driver.GetHardwareEffectors(true);
                foreach (IHardwareEffector effector in effectors)
                {
                    // Dynamixel effectors are left out of every grouping this method builds.
                    if (effector is Dynamixel)
                    {
                        continue;
                    }

                    SerialController controller = SerialCommsManager.Instance.GetControllerForHardwareEffector(effector);
                    if (controller != null)
                    {
                        if (!controllerToEffectorsDict.ContainsKey(controller))
                        {
                            controllerToEffectorsDict.Add(controller, new List<IHardwareEffector>());
                        }

                        if (!controllerToEffectorsDict[controller].Contains(effector))
                        {
                            controllerToEffectorsDict[controller].Add(effector);
                        }
                    }
                }
            }
        }

        return controllerToEffectorsDict;
    }

    public static IStudioExportGenerator Build(StudioExportConfig exportConfig)
    {
        // An unlisted format leaves gen null, so the caller gets null and nothing is built.
        IStudioExportGenerator gen = null;

        switch (exportConfig.format)
        {
            case StudioExportConfig.Format.code:
                gen = new StudioExportGenerator_CPPCode();
                break;
            case StudioExportConfig.Format.json:
                gen = new StudioExportGenerator_JSON();
                break;
            case StudioExportConfig.Format.sd:
                gen = new StudioExportGenerator_SDCard();
                break;
        }

        if (gen != null)
        {
            // Build runs here so the caller receives a generator already filled from the config.
            gen.Build(exportConfig);
        }

        return gen;
    }

    public static string GetSetupCommandString(StudioExportConfig exportConfig, List<IHardwareEffector> validEffectors, SerialController controller, bool escapeNewline)
    {
        //find the drivers we care about
        List<List<IAnimatableDriverTarget>> targetListByClip = new List<List<IAnimatableDriverTarget>>();
        // The starting clip goes first so its targets take precedence when an effector is driven
        // in several clips; it is skipped in the loop below so it isn't searched twice.
        targetListByClip.Add(exportConfig.startingClip.GetTargetsForPlaytime(0));
        foreach (StudioExportConfig.PlaybackClipSetting clipSetting in exportConfig.playbackClipSettings)
        {
            if (clipSetting.clip != exportConfig.startingClip)
            {
                targetListByClip.Add(clipSetting.clip.GetTargetsForPlaytime(0));
            }
        }

        Dictionary<IHardwareEffector, IAnimatableDriverTarget> effectorsToTargetsDict = new Dictionary<IHardwareEffector, IAnimatableDriverTarget>();
        List<IHardwareEffector> effectorsNotYetFound = new List<IHardwareEffector>();

        // For each effector the first target, in the first clip, whose driver's
        // GetHardwareEffectors(true) list contains it is kept; effectors found in no clip go to
        // effectorsNotYetFound.
        foreach (IHardwareEffector effector in validEffectors)
        {
            bool foundDriver = false;
            for (int i = 0; i < targetListByClip.Count; i++)
            {
                // Once a target is found, the remaining clips are not searched.
                if (foundDriver)
                {
                    break;
                }

                foreach (IAnimatableDriverTarget target in targetListByClip[i])
                {
                    if (target.GetAnimatableDriver().GetHardwareEffectors(true).Contains(effector))
                    {
                        effectorsToTargetsDict.Add(effector, target);
                        foundDriver = true;
                        break;
                    }
                }
            }

            if (!foundDriver)
            {
                effectorsNotYetFound.Add(effector);
            }
        }

        string str = "";


        SerialControllerMetaData metaData = SerialCommsManager.Instance.controllerMetaData[controller];
        //for the relevant targets, generate the register command, config it, and add it to the string.

        foreach (IHardwareEffector effector in effectorsToTargetsDict.Keys)
        {
            IAnimatableDriverTarget containingTarget = null;
            // The matched target may drive several effectors, but the register command is
            // configured from a target whose driver reports exactly this one effector, so either
            // the target itself or the first such sub-target is used.
            List<IHardwareEffector> effectorsForTarget = effectorsToTargetsDict[effector].GetAnimatableDriver().GetHardwareEffectors(false);

            if (effectorsForTarget.Count == 1 && effectorsForTarget[0] == effector)
            {
                containingTarget = effectorsToTargetsDict[effector];
            }
            else
            {
                List<IAnimatableDriverTarget> subTargets = effectorsToTargetsDict[effector].GetAnimatableDriver().GetAllSubAnimatableDriverTargetsForThisAnimatableDriverTarget(effectorsToTargetsDict[effector], true);
                foreach (IAnimatableDriverTarget subTarget in subTargets)
                {
                    List<IHardwareEffector> effectorsForSubTarget = subTarget.GetAnimatableDriver().GetHardwareEffectors(false);
                    if (effectorsForSubTarget.Count == 1 && effectorsForSubTarget[0] == effector)
                    {
                        containingTarget = subTarget;
                        break;
                    }
                }
            }

            if (containingTarget != null)
            {
                IFutureCommandIntent registerCommand = effector.GenerateSerialHardwareConfiguration(containingTarget).GetRegisterCommandIntent();
                ICommandConfiguration commandConfiguration = metaData.GenerateCommandConfiguration(controller, true);
                IExecutableCommand command = registerCommand.GetNextExecutableCommand(SerialCommunicationType.Serial, commandConfiguration, 0);
                str += (command as ExecutableCommand_BottangoSerialAPI).Raw;
                if (escapeNewline)
                {
                    // With escapeNewline the two characters backslash and n are appended instead
                    // of a newline, so the text can sit inside a quoted literal.
                    str += "\\n";
                }
                else
                {
                    str += "\n";
                }
            }
            else
            {
                // An effector with no single-effector target is registered later with no target,
                // like the effectors found in no clip.
                effectorsNotYetFound.Add(effector);
            }
        }

        // These register commands use a null target and always come after every command built from
        // a target.
        foreach (IHardwareEffector effector in effectorsNotYetFound)
        {
            IFutureCommandIntent registerCommand = effector.GenerateSerialHardwareConfiguration(null).GetRegisterCommandIntent();
            ICommandConfiguration commandConfiguration = metaData.GenerateCommandConfiguration(controller, true);
            IExecutableCommand command = registerCommand.GetNextExecutableCommand(SerialCommunicationType.Serial, commandConfiguration, 0);
            str += (command as ExecutableCommand_BottangoSerialAPI).Raw;
            if (escapeNewline)
            {
                str += "\\n";
            }
            else
            {
                str += "\n";
            }
        }

        return str;
    }

    public static string GetAnimationCommandString(BotAnimationClip clip, List<IHardwareEffector> validEffectors, SerialController controller, bool escapeNewline)
    {
        List<IMovementCurve> curves = clip.GetAllCurvesSync();
        // Curves are ordered by start time so commands appear in start order; List.Sort is not
        // stable, so curves with equal start times may come in any order.
        curves.Sort((IMovementCurve c1, IMovementCurve c2) =>
        {
            return c1.GetStartTimeInMS().CompareTo(c2.GetStartTimeInMS());
        });

        return GetStringForCurves(curves, validEffectors, controller, escapeNewline);
    }

    public static string GetAnimationLoopCommandString(BotAnimationClip clip, List<IHardwareEffector> validEffectors, SerialController controller, bool escapeNewline)
    {
        // The loop curves jog from the targets at the clip's end to those at its start and are
        // offset to begin at the clip's duration, so they follow straight on from the clip.
        List<IAnimatableDriverTarget> startingTargets = clip.GetTargetsForPlaytime(0);
        List<IAnimatableDriverTarget> endingTargets = clip.GetTargetsForPlaytime(GetAnimationDurationInMs(clip));


        Jogger.JogParams jogParams = new Jogger.JogParams(startingTargets);
        jogParams.curved = true;
        jogParams.startingOverrideTargets = endingTargets;
        jogParams.startTimeOffsetInMS = GetAnimationDurationInMs(clip);
        // With this false, the jog is not forced for targets that are already in place.
        jogParams.forceIfAlreadyAtTarget = false;

        List<IMovementCurve> curves = Jogger.GetJogCurves(jogParams);

        return GetStringForCurves(curves, validEffectors, controller, escapeNewline);
    }

    /// <summary>
    /// Returns one name per controller, in the same order; a repeated name gets the smallest suffix
    /// from 1 not yet used, e.g. "Arm", "Arm", "Arm" gives "Arm", "Arm1", "Arm2".
    /// </summary>
    public static List<string> GetUniqueControllerNames(List<SerialController> controllers)
    {
        List<string> controllerNames = new List<string>();

        foreach (SerialController controller in controllers)
        {
            string name = SerialCommsManager.Instance.controllerMetaData[controller].Name;
            if (controllerNames.Contains(name))
            {
                int nameSuffix = 1;
                // Braces in the name are doubled so string.Format treats them as text and only {0}
                // is replaced.
                string formatString = name.Replace("{", "{{").Replace("}", "}}") + "{0}";
                string modifiedName = string.Format(formatString, nameSuffix);
                while (controllerNames.Contains(modifiedName))
                {
                    nameSuffix++;
                    modifiedName = string.Format(formatString, nameSuffix);
                }
                controllerNames.Add(modifiedName);
            }
            else
            {
                controllerNames.Add(name);
            }
        }

        return controllerNames;
    }


    private static string GetStringForCurves(List<IMovementCurve> curves, List<IHardwareEffector> validEffectors, SerialController controller, bool escapeNewline)
    {
        string str = "";

        // One configuration is built per call and shared by every command in the string.
        ICommandConfiguration commandConfiguration = SerialCommsManager.Instance.controllerMetaData[controller].GenerateCommandConfiguration(controller, true);

        // Upload strategy sends one set-curve command per selected effector per curve, all at time
        // 0; any other strategy samples the curves over time instead.
        if ((commandConfiguration as CommandConfiguration_BottangoSerialAPI).DriverCurveStrategy == DriverCurveStrategy.Upload)
        {
            foreach (IMovementCurve movementCurve in curves)
            {
                // Curves with no effectors or no driver produce nothing.
                if (!movementCurve.HasHardwareEffectors() || movementCurve.GetAnimatableDriver() == null)
                {
                    continue;
                }
                foreach (IHardwareEffector effector in movementCurve.GetHardwareEffectors())
                {
                    IAnimatableDriver driver = movementCurve.GetAnimatableDriver();
                    // The curve is converted before the selection check, so conversion also runs
                    // for effectors that are not selected.
                    ISerialCurve serialCurve = driver.ConvertMovementCurveToSerialCurve(movementCurve).CloneAndOffsetByTime(0);
                    if (validEffectors.Contains(effector) && serialCurve != null)
                    {
                        ISerialHardwareConfiguration serialHardwareConfig = effector.GenerateSerialHardwareConfiguration(null);
                        IFutureCommandIntent command = serialCurve.GetSetCurveCommandIntent(serialHardwareConfig);
                        IExecutableCommand executableCommand = command.GetNextExecutableCommand(SerialCommunicationType.Serial, commandConfiguration, 0);
                        str += (executableCommand as ExecutableCommand_BottangoSerialAPI).Raw;
                        if (escapeNewline)
                        {
                            str += "\\n";
                        }
                        else
                        {
                            str += "\n";
                        }
                    }
                }
            }
        }
        else
        {
            //figure out how long of a timeframe we're looking at
            long animationTime = 0;
            long endTime = 0;
            foreach (IMovementCurve movementCurve in curves)
            {
                if (movementCurve.GetStartTimeInMS() + movementCurve.GetDurrationInMS() > endTime)
                {
                    endTime = movementCurve.GetStartTimeInMS() + movementCurve.GetDurrationInMS();
                }
            }

            // Both ends are inclusive; at 50 Hz the step is 20 ms, so the example above samples 0,
            // 20, … 1200, which is 61 samples.
            while (animationTime <= endTime)
            {
                foreach (IMovementCurve movementCurve in curves)
                {
                    IAnimatableDriver driver = movementCurve.GetAnimatableDriver();
                    // A curve is active at a sample when the time lies within its start and end,
                    // both ends included.
                    if (animationTime >= movementCurve.GetStartTimeInMS() &&
                        animationTime <= movementCurve.GetStartTimeInMS() + movementCurve.GetDurrationInMS() &&
                        movementCurve.HasHardwareEffectors() && movementCurve.GetAnimatableDriver() != null)
                    {
                        foreach (IHardwareEffector effector in movementCurve.GetHardwareEffectors())
                        {
                            ISerialCurve serialCurve = driver.ConvertMovementCurveToSerialCurve(movementCurve).CloneAndOffsetByTime(0);
                            if (validEffectors.Contains(effector) && serialCurve != null)
                            {
                                ISerialHardwareConfiguration serialHardwareConfig = effector.GenerateSerialHardwareConfiguration(null);
                                IFutureCommandIntent command = serialCurve.GetSetCurveCommandIntent(serialHardwareConfig);
                                IExecutableCommand executableCommand = command.GetNextExecutableCommand(SerialCommunicationType.Serial, commandConfiguration, animationTime);
                                // A null command is skipped, so a sample may add nothing for an
                                // effector.
                                if (executableCommand != null)
                                {
                                    str += (executableCommand as ExecutableCommand_BottangoSerialAPI).Raw;
                                    if (escapeNewline)
                                    {
                                        str += "\\n";
                                    }
                                    else
                                    {
                                        str += "\n";
                                    }
                                }
                            }
                        }
                    }
                }
                animationTime += 1000 / commandConfiguration.InstantOnlyTargetHz;
            }
        }

        return str;
    }

    public static long GetAnimationDurationInMs(BotAnimationClip clip)
    {
        // Converts the clip's frame count to milliseconds at the clip's own FPS.
        return AnimationTimeUtils.FrameToMS(clip.durationInFrames, clip.FPS);
    }
}
