/*
 * Per-controller metadata that is saved and loaded with Newtonsoft.Json. It holds the
 * communication type and its metadata, name, launch flag, associated effectors and relay settings;
 * fields marked JsonIgnore are runtime state only. The class changes the communication type and
 * records an undo step, and it prunes effectors against the project. It also builds the objects a
 * serial controller runs with: a configuration whose delegates read this object live, a loop
 * configuration from bridge start arguments, and a command configuration chosen by communication
 * type.
 */
using System;
using System.Collections.Generic;
using BotTangoSerial;
using JalveVio.Bottango.Articulation;
using UnityEngine;
using Newtonsoft.Json;

public class SerialControllerMetaData
{
    /// <summary>
    /// Runtime state, not saved. The named constructor sets it to NoPort.
    /// </summary>
    [JsonIgnoreAttribute] public SerialControllerStatus Status { get; set; }

    [JsonProperty] public SerialCommunicationType communicationType;
    /// <summary>
    /// Its concrete type follows communicationType: USB serial, networked or Dynamixel metadata, as
    /// set in SetCommunicationType.
    /// </summary>
    [JsonProperty] public ICommunicationTypeMetaData communicationTypeMetaData;

    [JsonProperty] public string Name = string.Empty;
    [JsonProperty] public bool LiveOnLaunch;
    [JsonProperty] public string LastSuccessfulPort = string.Empty;

    [JsonProperty] public List<IHardwareEffector> Effectors = new();

    [JsonProperty] public RelayCommunicationType relayCommunicationType;
    [JsonProperty] public string relayIdentifier = string.Empty;
    /// <summary>
    /// A six-byte buffer, the length of a MAC address, copied into relay configurations by
    /// reference.
    /// </summary>
    [JsonProperty] public byte[] relayMacAddress = new byte[6];

    /// <summary>
    /// When set, populateRelayConfig sends this controller's relay identifier, type and MAC; when
    /// null, the relay type goes out as None.
    /// </summary>
    [JsonProperty] public SerialControllerMetaData parentControllerMetadata;

    [JsonIgnore] public string errorString = string.Empty;
    [JsonIgnore] public bool Paused;
    [JsonIgnore] public bool Disabled;
    [JsonIgnore] public bool AcceptingCommands;

    [JsonIgnore] public string DriverVersion = string.Empty;

    [JsonIgnore] public string LastOpenedPort = string.Empty;

    /// <summary>
    /// A new named controller starts live on launch with no effectors, on USB serial with fresh
    /// metadata, and with "None" as its last port.
    /// </summary>
    public SerialControllerMetaData(string Name)
    {
        this.Name = Name;
        LiveOnLaunch = true;
        Effectors = new List<IHardwareEffector>();
        Status = SerialControllerStatus.NoPort;
        Paused = false;
        Disabled = false;
        LastSuccessfulPort = "None";

        communicationType = SerialCommunicationType.Serial;
        communicationTypeMetaData = new SerialCommunicationType_USBSerial_MetaData(null);
    }

    /// <summary>
    /// Leaves every field at its initializer, so Status and communicationTypeMetaData stay unset
    /// until data is read in.
    /// </summary>
    public SerialControllerMetaData()
    { }

    /// <summary>
    /// Same type returns early, with no metadata change and no undo step. The deassociated
    /// effectors are only handed to the undo record.
    /// </summary>
    public void SetCommunicationType(SerialCommunicationType communicationType, bool registerCommandState, List<IHardwareEffector> deasscoatedEffectors)
    {
        if(this.communicationType == communicationType)
        {
            //silently ignore 
            return;
        }

        ControllerCommunicationTypeChangedCommandState commandState = null;

        if (registerCommandState)
        {
            // Must run before communicationType and the metadata are overwritten, because it
            // captures the old type and metadata for undo.
            commandState = new ControllerCommunicationTypeChangedCommandState(SerialCommsManager.Instance.GetControllerForMetadata(this), this.communicationType, communicationTypeMetaData, deasscoatedEffectors);
        }

        // The shared serial API settings are read from the old metadata so they carry over into
        // the new serial or networked metadata. A relay keeps serial or networked metadata, and
        // takes serial metadata in place of a Dynamixel bus's, which has no shared settings.
        var sharedMetaData = communicationTypeMetaData.sharedSerialAPIMetadata;
        this.communicationType = communicationType;
        switch (this.communicationType)
        {
            // A relay whose old metadata has shared settings matches no case, so its existing
            // metadata object is kept as it is.
            case SerialCommunicationType.Relay when sharedMetaData == null:
            case SerialCommunicationType.Serial:
                communicationTypeMetaData = new SerialCommunicationType_USBSerial_MetaData(sharedMetaData);
                break;
            case SerialCommunicationType.NetworkedSockets:
                communicationTypeMetaData = new SerialCommunicationType_Networked_MetaData(sharedMetaData);
                break;
            case SerialCommunicationType.Dynamixel:
                // Built without shared settings, so switching back to serial afterward passes null
                // to the new serial metadata.
                communicationTypeMetaData = new SerialCommunicationType_Dynamixel_MetaData();
                break;
        }

        if (registerCommandState)
        {
            // commandState was created under the same flag above, so it is non-null here.
            commandState.newCommunicationType = communicationType;
            commandState.newCommsMetadata = communicationTypeMetaData;

            StudioUndo.Instance.RegisterCommandState(commandState);
        }
    }

    public void AddEffector(IHardwareEffector effector)
    {
        // A mismatched effector is only logged and is still added below.
        if (!CanRegisterEffector(effector))
        {
            Debug.LogError("Attempting to associate an effector with an invalid serial controller");
        }

        // Adding an effector that is already present changes nothing.
        if (!Effectors.Contains(effector))
            Effectors.Add(effector);
    }

    public void RemoveEffector(IHardwareEffector effector)
    {
        if(Effectors.Contains(effector))
            Effectors.Remove(effector);
    }

    public void ValidateEffectors()
    {
        // Invalid entries are gathered first and removed afterward, because removing from a List
        // during its foreach throws InvalidOperationException.
        List<IHardwareEffector> invalidEffectors = new List<IHardwareEffector>();
        foreach (var effector in Effectors)
        {
            // Part effectors are checked against the part depot and media effectors against the
            // media manager; other kinds are kept.
            if (effector is EffectorPart part && !PartDepot.Instance.GetAllParts().Contains(part))
            {
                invalidEffectors.Add(effector);
                Debug.LogWarning("invalid part effector found in controller meta data: " + part.Name);
            }
            else if (effector is BotMediaEffector mediaEffector && !MediaManager.Instance.GetAllMediaEffectors().Contains(mediaEffector))
            {
                invalidEffectors.Add(effector);
                Debug.LogWarning("invalid media effector found in controller meta data: " + mediaEffector.GetName());
            }
        }

        foreach (var invalidEffector in invalidEffectors)
        {
            RemoveEffector(invalidEffector);
        }
    }

    //returns true if edits were made
    public bool Sanitize(List<IHardwareEffector> projectEffectors)
    {
        // Drops every effector absent from projectEffectors and logs once per drop. It returns
        // true if anything was removed, for example 1 of 3 missing gives true.
        List<IHardwareEffector> missingEffectors = new List<IHardwareEffector>();
        foreach (var effector in Effectors)
        {
            if (!projectEffectors.Contains(effector))
            {
                LogManager.Instance.Log("WARN sanitize controller effector " + Name);
                missingEffectors.Add(effector);
            }
        }
        foreach (var effector in missingEffectors)
        {
            RemoveEffector(effector);
        }

        return missingEffectors.Count > 0;
    }

    public SerialControllerConfiguration GenerateConfiguration()
    {
        // Reads Name when invoked, so a rename after generation still reaches the configuration.
        Func<string> name = () => { return Name; };


        // Reads the relay fields when invoked, not when generated, so later edits to this metadata
        // are seen.
        Action<RelayControllerConfiguration> populateRelayConfig = (RelayControllerConfiguration configuration) =>
        {
            if (parentControllerMetadata != null)
            {
                configuration.relayIdentifier = relayIdentifier;
                configuration.communicationType = relayCommunicationType;
                configuration.macAddress = relayMacAddress;
            }
            else
            {
                configuration.communicationType = RelayCommunicationType.None;
            }

        };

        // Accepts every hardware configuration.
        Func<BotTangoSerial.ISerialHardwareConfiguration, bool> couldRegisterHardware = (BotTangoSerial.ISerialHardwareConfiguration config) => { return true; };

        return new SerialControllerConfiguration(name, couldRegisterHardware, populateRelayConfig);
    }

    public SerialControllerLoopConfiguration GenerateLoopConfiguration(IBridgeStartArguments bridgeStartArguments)
    {
        var config = new SerialControllerLoopConfiguration();
        config.BridgeStartArguments = bridgeStartArguments;
        config.serialCommunicationType = communicationType;
        config.TrySyncronizeCurveWrites = bridgeStartArguments.AllowSyncCurves;

        // Pattern-matches on the argument type. Networked uses the port number, and any unmatched
        // type displays "no port".
        switch (bridgeStartArguments)
        {
            case BridgeStartArguments_Serial serialStartArgs:
                config.portDisplayName = serialStartArgs.portName;
                break;
            case BridgeStartArguments_Networked socketStartArgs:
                config.portDisplayName = socketStartArgs.port.ToString();
                break;
            case BridgeStartArguments_Dynamixel dynamixelStartArgs:
                config.portDisplayName = dynamixelStartArgs.portName;
                break;
            case BridgeStartArguments_Relay relayStartArgs:
                // The parent's name is read once here, so renaming the parent later does not
                // change this display string.
                config.portDisplayName = "Relay to " + relayStartArgs.parentController.Name;
                break;
            default:
                config.portDisplayName = "no port";
                break;
        }
        return config;
    }

    public ICommandConfiguration GenerateCommandConfiguration(BotTangoSerial.SerialController controller, bool isExport)
    {
        ICommandConfiguration commandConfiguration = null;
        // Serial, networked and relay share one Bottango serial API configuration built from the
        // shared metadata. Dynamixel gets its own, and any other type returns null.
        switch (communicationType)
        {
            case SerialCommunicationType.Serial:
            case SerialCommunicationType.NetworkedSockets:
            case SerialCommunicationType.Relay:
                var BOTConfiguration = new CommandConfiguration_BottangoSerialAPI();
                // The last sync time is fetched from the controller each time the configuration
                // asks, not copied now.
                BOTConfiguration.GetLastSyncTime = () => { return controller.GetLastTimeSyncMS(); };
                BOTConfiguration.curveSignalPrecision = communicationTypeMetaData.sharedSerialAPIMetadata.driverSignalPrecision;
                BOTConfiguration.CurveMovementMultiplier = communicationTypeMetaData.sharedSerialAPIMetadata.compressedIntMax;
                BOTConfiguration.DriverCurveStrategy = communicationTypeMetaData.sharedSerialAPIMetadata.curveStrategy;
                BOTConfiguration.InstantOnlyTargetHz = communicationTypeMetaData.sharedSerialAPIMetadata.targetInstantHz;
                BOTConfiguration.IncludeJITTimeStamps = communicationTypeMetaData.sharedSerialAPIMetadata.includeJITTimeStamps;
                BOTConfiguration.CurvesBufferSize = communicationTypeMetaData.sharedSerialAPIMetadata.CurvesBufferSize;
                BOTConfiguration.MaxCurveLeadTimeMS = communicationTypeMetaData.sharedSerialAPIMetadata.MaxCurveLeadTimeMS;
                BOTConfiguration.MaxCommandLength = communicationTypeMetaData.sharedSerialAPIMetadata.maxMessageLength;
                if (isExport)
                {
                    //no notion of a "start" or last sync time on build, which means there's nothing to offset by
                    //if an user wants to target that they should use the relay driver.
                    BOTConfiguration.allowInstantCurves = false;
                    BOTConfiguration.offsetCurvesFromLastSync = false;
                }
                else
                {
                    BOTConfiguration.allowInstantCurves = communicationTypeMetaData.sharedSerialAPIMetadata.allowInstant;
                    BOTConfiguration.offsetCurvesFromLastSync = communicationTypeMetaData.sharedSerialAPIMetadata.offsetBySyncTime;
                }
                commandConfiguration = BOTConfiguration;
                break;
            case SerialCommunicationType.Dynamixel:
                // The cast relies on SetCommunicationType pairing the Dynamixel type with
                // Dynamixel metadata; otherwise the as cast gives null.
                commandConfiguration = new CommandConfiguration_Dynamixel();
                (commandConfiguration as CommandConfiguration_Dynamixel).InstantOnlyTargetHz = (communicationTypeMetaData as SerialCommunicationType_Dynamixel_MetaData).JITHz;
                break;
        }
        return commandConfiguration;
    }

    public bool CanRegisterEffector(IHardwareEffector effector)
    {
        // Dynamixel effectors fit only Dynamixel controllers, and every other effector fits only
        // non-Dynamixel ones.
        if (effector is Dynamixel)
        {
            return communicationType == SerialCommunicationType.Dynamixel;
        }
        else
        {
            return !(communicationType == SerialCommunicationType.Dynamixel);
        }
    }
}

/// <summary>
/// Defaults for the shared serial API settings. GenerateCommandConfiguration copies them into the
/// command configuration, for example compressedIntMax into CurveMovementMultiplier and
/// maxMessageLength into MaxCommandLength.
/// </summary>
public class SharedBottangoSerialAPIMetaData
{
    public enum AudioKeyframeType
    {
        TriggerEvent,
        indexAudio
    }

    public int compressedIntMax = 8192;
    public MaxMotorSignalRange signalRange;
    public DriverSignalPrecision driverSignalPrecision;
    public DriverCurveStrategy curveStrategy;

    public int targetInstantHz = 30;
    public bool includeJITTimeStamps;
    public int MaxCurveLeadTimeMS = 1000;
    public int CurvesBufferSize = 3;
    /// <summary>
    /// These two flags take effect only outside export, where the command configuration forces both
    /// off.
    /// </summary>
    public bool allowInstant = true;
    public bool offsetBySyncTime = true;
    public bool allowSyncCurves;
    public int maxMessageLength = 100;

    public AudioKeyframeType audioKeyframeType;
}
