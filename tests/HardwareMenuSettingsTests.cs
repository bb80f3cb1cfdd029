/*
 * Exercises the driver-detail sections of the hardware menu against the default serial controller.
 * Most tests edit a field, dropdown or toggle through its handler, check the value stored on the
 * controller's metadata and the text or state of the control, then undo and redo and check both
 * again. SwitchTo drives the name section's communication-type dropdown, and Warnings counts the
 * "WARNING!" modals heard so far. A few tests bring the driver live against a board on a free
 * network port or a symlinked tty path, and wait frames for its status to change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BotTangoSerial;
using DeviceEmulator;
using JalveVio.Bottango.Articulation;
using JalveVio.Bottango.UI;
using JalveVio.Core.UI;
using TMPro;
using UnityEngine;
using Xunit;

public class HardwareMenuSettingsTests : HardwareMenuTest
{
    /// <summary>
    /// The default controller, read once per test after the details panel is shown; all assertions
    /// reach its data through Meta(driver) or Shared(driver).
    /// </summary>
    private readonly SerialController driver;

    /// <summary>
    /// xUnit builds a fresh instance for each test, so every test starts with the details panel
    /// just opened and its own reference to the default controller.
    /// </summary>
    public HardwareMenuSettingsTests()
    {
        ShowDetails();
        driver = Comms.GetDefaultController();
    }

    /// <summary>
    /// Passes the enum's numeric value as the dropdown index, the same way a user's pick would
    /// reach the handler.
    /// </summary>
    private void SwitchTo(SerialCommunicationType type) => nameSection.HandleCommuncationTypeDropdownChanged((int)type);

    /// <summary>
    /// Heard events pile up over a test, so this count is cumulative: three warning-raising edits
    /// in one test give 3.
    /// </summary>
    private int Warnings() => Heard<UIEvent_ShowGenericModal>().FindAll(modal => modal.genericModalData.titleText == "WARNING!").Count;

    [Fact]
    public void PortQueryAndSearchTypeEditAndUndo()
    {
        // USB serial is the default type, and its starting search query is "ACM0", as the next
        // lines assert.
        SerialCommunicationType_USBSerial_MetaData usb = Meta(driver).communicationTypeMetaData as SerialCommunicationType_USBSerial_MetaData;
        StudioStringInputField query = Get<StudioStringInputField>(portSection, "queryInput");
        TMP_Dropdown searchType = Get<TMP_Dropdown>(portSection, "connectionTypeDropdown");
        Assert.Equal("ACM0", query.text);

        // Ending the edit writes the query to the metadata and leaves the controller unpaused.
        query.HandleEndEdit("USB1");
        Assert.Equal("USB1", usb.SearchQuery);
        Assert.False(Meta(driver).Paused);
        // Undo restores the metadata and also pushes the old query back into the input's text.
        Undo.Undo();
        Assert.Equal("ACM0", usb.SearchQuery);
        Assert.Equal("ACM0", query.text);

        // Index 1 is exact-path mode: the manual-connect row appears, and because comms were never
        // set live the status reads MasterNotLive.
        portSection.HandleConnectionTypeDropdownChanged(1);
        Assert.True(usb.UseExactPath);
        Assert.True(Get<GameObject>(portSection, "manualConnectParent").activeSelf);
        Assert.Equal(SerialControllerStatus.MasterNotLive, Meta(driver).Status);
        // Assigned directly, so no undo step is recorded; only the two dropdown changes count as
        // steps.
        usb.SearchExactPath = "/dev/ttyUSB3";
        // Going back to search mode (index 0) clears the exact path to the empty string.
        portSection.HandleConnectionTypeDropdownChanged(0);
        Assert.Equal(string.Empty, usb.SearchExactPath);
        // The first undo reverts the switch back to search mode, restoring the path, dropdown
        // index 1 and the selected-port row with the path in it.
        Undo.Undo();
        Assert.Equal(("/dev/ttyUSB3", 1), (usb.SearchExactPath, searchType.value));
        Assert.Equal((true, "/dev/ttyUSB3"), (Get<GameObject>(portSection, "selectedPortParent").activeSelf, Get<TextMeshProUGUI>(portSection, "selectedPortText").text));
        // The second undo reverts the earlier switch to exact-path mode, which hides the
        // selected-port row and shows the search row again.
        Undo.Undo();
        Assert.False(usb.UseExactPath);
        Assert.False(Get<GameObject>(portSection, "selectedPortParent").activeSelf);
        Assert.True(Get<GameObject>(portSection, "searchConnectParent").activeSelf);
        Assert.Equal(0, searchType.value);
    }

    [Fact]
    public void NetworkPortAndRelaySettingsAreWrittenWithoutUndo()
    {
        // A second controller named "Hub" gives the relay parent dropdown an entry besides "None".
        SerialController hub = Comms.CreateController("Hub");
        SwitchTo(SerialCommunicationType.NetworkedSockets);
        // Snapshot taken after the type switch, so the final check counts only what the later
        // edits push.
        int pushed = Heard<UIEvent_UndoStackChanged>().Count;

        // The port is stored on the networked metadata, and the server IP text is filled in.
        Get<StudioIntInputField>(portSection, "networkPort").HandleEndEdit("59300");
        Assert.Equal(59300, (Meta(driver).communicationTypeMetaData as SerialCommunicationType_Networked_MetaData).networkPort);
        Assert.NotEqual(string.Empty, Get<TextMeshProUGUI>(portSection, "serverIPText").text);

        SwitchTo(SerialCommunicationType.Relay);
        List<StudioStringInputField> mac = Get<List<StudioStringInputField>>(portSection, "relayMacAddressInputs");
        // "1a" is stored as 0x1A and shown as "1A"; "zz" is not hex, so that byte is stored as 0
        // and shown as "00". Only the first two bytes are checked.
        mac[0].HandleEndEdit("1a");
        mac[1].HandleEndEdit("zz");
        Get<StudioStringInputField>(portSection, "relayIdentInput").HandleEndEdit("arm");
        Assert.Equal(new byte[] { 0x1A, 0 }, Meta(driver).relayMacAddress[..2]);
        Assert.Equal(("1A", "00"), (mac[0].text, mac[1].text));
        Assert.Equal("arm", Meta(driver).relayIdentifier);

        // Options are "None" followed by controllers by name, so index 1 picks "Hub".
        Assert.Equal(new[] { "None", "Hub" }, Get<TMP_Dropdown>(portSection, "relayParentSelectDropdown").options.ConvertAll(option => option.text));
        // Choosing a parent also sets the relay type to ESPNOW; choosing index 0 clears the parent
        // to null and the type to None.
        portSection.HandleSelectParentController(1);
        Assert.Equal((Meta(hub), RelayCommunicationType.ESPNOW), (Meta(driver).parentControllerMetadata, Meta(driver).relayCommunicationType));
        portSection.HandleSelectParentController(0);
        Assert.Equal((null, RelayCommunicationType.None), (Meta(driver).parentControllerMetadata, Meta(driver).relayCommunicationType));
        // Together, the relay switch and all the writes above raise the heard undo-stack count by
        // exactly one.
        Assert.Equal(pushed + 1, Heard<UIEvent_UndoStackChanged>().Count);
    }

    [Theory]
    [InlineData(SerialCommunicationType.Serial, "Baud Rate: (Default: 115200)", 115200)]
    [InlineData(SerialCommunicationType.Dynamixel, "Baud Rate: (Default: 57600)", 57600)]
    public void BaudRateAndMessageLengthEditAndUndo(SerialCommunicationType type, string header, int defaultRate)
    {
        // Each row gives a type and its default rate; the header names that default, for example
        // 57600 for Dynamixel.
        SwitchTo(type);
        StudioIntInputField baudRate = Get<StudioIntInputField>(commsSection, "baudRateInputField");
        // Dynamixel keeps its rate in the baudRate field, while Serial keeps it in BaudRate on the
        // USB metadata.
        Func<int> readRate = () => Meta(driver).communicationTypeMetaData is SerialCommunicationType_Dynamixel_MetaData dynamixel
            ? dynamixel.baudRate : (Meta(driver).communicationTypeMetaData as SerialCommunicationType_USBSerial_MetaData).BaudRate;
        Assert.Equal(header, Get<TextMeshProUGUI>(commsSection, "baudRateHeader").text);
        // The message-length row is shown only for Serial.
        Assert.Equal(type == SerialCommunicationType.Serial, Get<GameObject>(commsSection, "messageLengthParent").activeSelf);

        baudRate.HandleEndEdit("9600");
        // "fast" is not a number, so it leaves 9600 in place and adds no undo step; one Undo
        // therefore returns to the default rather than to 9600.
        baudRate.HandleEndEdit("fast");
        Assert.Equal(9600, readRate());
        Undo.Undo();
        Assert.Equal((defaultRate, defaultRate.ToString()), (readRate(), baudRate.text));

        if (type == SerialCommunicationType.Serial)
        {
            StudioIntInputField messageLength = Get<StudioIntInputField>(commsSection, "messageLengthInputField");
            messageLength.HandleEndEdit("64");
            Assert.Equal(64, Shared(driver).maxMessageLength);
            Undo.Undo();
            // 100 is the starting max message length that the undo returns to.
            Assert.Equal((100, "100"), (Shared(driver).maxMessageLength, messageLength.text));
        }
    }

    [Fact]
    public void ANetworkPortEditRestartsAConnectedDriverOnTheNewPort()
    {
        SwitchTo(SerialCommunicationType.NetworkedSockets);
        SerialCommunicationType_Networked_MetaData networked = Meta(driver).communicationTypeMetaData as SerialCommunicationType_Networked_MetaData;
        // The port is set on the metadata directly, before going live, so the board connects there
        // and no restart is triggered yet.
        networked.networkPort = FreePort();
        Comms.SetLive(true);
        Comms.SetControllerLive(driver, true);
        Board board = Connect(networked.networkPort);
        Assert.True(FramesUntil(() => Meta(driver).Status == SerialControllerStatus.Connected));
        int port = FreePort();

        // Editing the port while connected must close the board's link and leave the driver
        // waiting on the new port, where a second board then connects.
        Get<StudioIntInputField>(portSection, "networkPort").HandleEndEdit(port.ToString());

        Assert.True(FramesUntil(() => board.IsClosed && Meta(driver).Status == SerialControllerStatus.WaitingForNetworkConnection));
        Connect(port);
        Assert.True(FramesUntil(() => Meta(driver).Status == SerialControllerStatus.Connected));
        // The restart must not pass through MiscError at any point.
        Assert.DoesNotContain(Heard<UIEvent_ControllerStatusChanged>(), change => change.status == SerialControllerStatus.MiscError);
    }

    [Fact]
    public void AQueryBeingTypedKeepsItsDriverClosedUntilFocusEnds()
    {
        Config.SerialMode = SerialMode.JustLogging;
        // Makes a path under /dev that matches the query typed next, so the search finds a port.
        File.CreateSymbolicLink("/dev/ttyEMU15query", "/dev/tty");
        try
        {
            StudioStringInputField query = Get<StudioStringInputField>(portSection, "queryInput");
            query.HandleEndEdit("EMU15query");
            Comms.SetLive(true);
            Assert.True(FramesUntil(() => Meta(driver).Status == SerialControllerStatus.Connected));

            // Calls the input's setter as typing would, without ending the edit, so the query
            // "EMU15" is still being typed.
            Get<Action<string>>(query, "setter")("EMU15");
            // The baud edit restarts the driver: it logs that it stopped on the old path, and five
            // frames later it is still not started while the query is being typed.
            Get<StudioIntInputField>(commsSection, "baudRateInputField").HandleEndEdit("9600");
            Assert.True(FramesUntil(() => LogManager.Instance.logMessages.Exists(line => line.message.Contains(" stopped on /dev/ttyEMU15query"))));
            Frames(5);
            Assert.False(driver.IsStarted);

            // Ending the edit with an empty query leaves the driver unpaused with status
            // EmptyQuery.
            query.HandleEndEdit("");
            Assert.Equal((false, SerialControllerStatus.EmptyQuery), (Meta(driver).Paused, Meta(driver).Status));
        }
        finally
        {
            Config.SerialMode = SerialMode.Normal;
            File.Delete("/dev/ttyEMU15query");
        }
    }

    [Theory]
    [InlineData("intMaxInputField", "4096", 4096, 1)]
    [InlineData("inputJitHz", "0", 1, 0)]
    [InlineData("inputCurveBuffer", "5", 5, 1)]
    [InlineData("inputLeadBuffer", "-3", 0, 1)]
    [InlineData("dynamixelInstantHzInput", "-1", 1, 0)]
    public void CurveFieldsHoldTheirBoundsWarnAndUndo(string field, string typed, int stored, int warnings)
    {
        // The Dynamixel JIT Hz field belongs to that type, so the driver is switched first.
        if (field == "dynamixelInstantHzInput")
        {
            SwitchTo(SerialCommunicationType.Dynamixel);
        }
        StudioIntInputField input = Get<StudioIntInputField>(curveSection, field);
        // Picks the stored value that matches the field under test.
        Func<int> read = field switch
        {
            "intMaxInputField" => () => Shared(driver).compressedIntMax,
            "inputJitHz" => () => Shared(driver).targetInstantHz,
            "inputCurveBuffer" => () => Shared(driver).CurvesBufferSize,
            "inputLeadBuffer" => () => Shared(driver).MaxCurveLeadTimeMS,
            _ => () => (Meta(driver).communicationTypeMetaData as SerialCommunicationType_Dynamixel_MetaData).JITHz,
        };
        // The text before the edit equals the stored value, so after undo the value and the text
        // must both equal it again.
        string before = input.text;

        input.HandleEndEdit(typed);
        // Both the stored value and the field's text hold the bounded number, not the raw typed
        // text.
        Assert.Equal((stored, stored.ToString()), (read(), input.text));
        Assert.Equal(warnings, Warnings());

        Undo.Undo();
        Assert.Equal((before, before), (read().ToString(), input.text));
        // Redo reapplies the bounded value.
        Undo.Redo();
        Assert.Equal(stored, read());
    }

    [Theory]
    [InlineData("allowInstantToggle", "HandleAllowInstant")]
    [InlineData("allowSerialSyncToggle", "HandleAllowSerialSync")]
    [InlineData("offsetBySyncTimeToggle", "HandleOffsetTimeToggle")]
    [InlineData("includeJITTimestampToggle", "HandleJITTimeStamps")]
    public void CurveTogglesWarnWhenLeavingTheStockDriverAndUndo(string toggleField, string handler)
    {
        JalveVioToggle toggle = Get<JalveVioToggle>(curveSection, toggleField);
        // Connects the toggle to the section's public handler named in the row, looked up by
        // reflection, so a click reaches that handler.
        toggle.onValueChanged += value => typeof(HardwareMenuDriverDetails_Advanced_CurveHandling).GetMethod(handler).Invoke(curveSection, new object[] { value });
        Func<bool> read = toggleField switch
        {
            "allowInstantToggle" => () => Shared(driver).allowInstant,
            "allowSerialSyncToggle" => () => Shared(driver).allowSyncCurves,
            "offsetBySyncTimeToggle" => () => Shared(driver).offsetBySyncTime,
            _ => () => Shared(driver).includeJITTimeStamps,
        };
        bool before = read();
        Assert.Equal(before, toggle.IsOn);

        // Flipping any of these toggles, in either direction, raises exactly one warning.
        toggle.HandleClick();
        Assert.Equal(!before, read());
        Assert.Equal(1, Warnings());

        Undo.Undo();
        Assert.Equal(before, read());
        Undo.Redo();
        Assert.Equal(!before, read());
    }

    [Fact]
    public void StandardSignalRangeReclampsMotorsAndUndoRestoresThem()
    {
        // maxSignal 40000 and startSignal 35000 both lie above 32767, so they only fit the
        // extended range.
        Motor jaw = new Motor { Name = "jaw", minSignal = 1000, maxSignal = 40000, startSignal = 35000 };
        jaw.RegisterWithSerialController(driver);
        TMP_Dropdown range = Get<TMP_Dropdown>(curveSection, "maxMotorRangeDropdown");

        // Moving to Extended warns once; moving back to Standard clamps max and start to 32767 and
        // leaves min at 1000.
        curveSection.HandleDriverSignalRangeChanged((int)MaxMotorSignalRange.Extended);
        Assert.Equal(1, Warnings());
        curveSection.HandleDriverSignalRangeChanged((int)MaxMotorSignalRange.Standard);
        Assert.Equal((1000, 32767, 32767), (jaw.minSignal, jaw.maxSignal, jaw.startSignal));

        // Undo brings back Extended (dropdown index 1) and the motor's 40000 and 35000; redo
        // brings back Standard at index 0 and max 32767.
        Undo.Undo();
        Assert.Equal((MaxMotorSignalRange.Extended, 40000, 35000, 1), (Shared(driver).signalRange, jaw.maxSignal, jaw.startSignal, range.value));
        Undo.Redo();
        Assert.Equal((MaxMotorSignalRange.Standard, 32767, 0), (Shared(driver).signalRange, jaw.maxSignal, range.value));
    }

    [Fact]
    public void PrecisionAndStrategyShowTheirRowsAndUndo()
    {
        TMP_Dropdown precision = Get<TMP_Dropdown>(curveSection, "signalPrecisionDropdown");
        // Four options are added so that setting value to Signal's index is within range and
        // raises onValueChanged for the listener added next.
        precision.options = new List<TMP_Dropdown.OptionData> { new("Default"), new("Percent"), new("Signal"), new("Float") };
        precision.onValueChanged.AddListener(curveSection.HandleDriverSignalPrecisionChanged);
        precision.value = (int)DriverSignalPrecision.Signal;
        Assert.Equal(DriverSignalPrecision.Signal, Shared(driver).driverSignalPrecision);
        // Signal precision hides the int max row.
        Assert.False(Get<GameObject>(curveSection, "intMaxParent").activeSelf);
        Undo.Undo();
        Assert.Equal((DriverSignalPrecision.Default, 0), (Shared(driver).driverSignalPrecision, precision.value));

        // JITInstant shows the JIT Hz and timestamp rows and hides the curve buffer; Precached
        // hides JIT Hz and shows the buffer and lead rows.
        curveSection.HandleCurveStrategyChanged((int)DriverCurveStrategy.JITInstant);
        Assert.Equal((true, true, false), (Get<GameObject>(curveSection, "jitHzParent").activeSelf, Get<GameObject>(curveSection, "includeJITTimestampParent").activeSelf, Get<GameObject>(curveSection, "curveBufferParent").activeSelf));
        curveSection.HandleCurveStrategyChanged((int)DriverCurveStrategy.Precached);
        Assert.Equal((false, true, true), (Get<GameObject>(curveSection, "jitHzParent").activeSelf, Get<GameObject>(curveSection, "curveBufferParent").activeSelf, Get<GameObject>(curveSection, "curveLeadParent").activeSelf));
        // One warning each for the precision change and the two strategy changes.
        Assert.Equal(3, Warnings());
        // Two undos revert both strategy changes, leaving Upload as the strategy.
        Undo.Undo();
        Undo.Undo();
        Assert.Equal(DriverCurveStrategy.Upload, Shared(driver).curveStrategy);
    }

    [Fact]
    public void DriverOptionsEditAndUndoResyncTheirControls()
    {
        JalveVioToggle liveOnLaunch = Get<JalveVioToggle>(driverSection, "driverLiveOnLaunchToggle");
        // Live-on-launch starts on, so one click turns it off.
        liveOnLaunch.onValueChanged += driverSection.HandleDriverLiveOnLaunch;
        liveOnLaunch.HandleClick();
        Assert.False(Meta(driver).LiveOnLaunch);
        Undo.Undo();
        Assert.Equal((true, true), (Meta(driver).LiveOnLaunch, liveOnLaunch.IsOn));

        SwitchTo(SerialCommunicationType.NetworkedSockets);
        TMP_Dropdown keyframeType = Get<TMP_Dropdown>(driverSection, "keyframeTypeDropdown");
        // indexAudio is shown at dropdown index 1 and TriggerEvent at index 0.
        driverSection.SetKeyframeType((int)SharedBottangoSerialAPIMetaData.AudioKeyframeType.indexAudio);
        Undo.Undo();
        Assert.Equal((SharedBottangoSerialAPIMetaData.AudioKeyframeType.TriggerEvent, 0), (Shared(driver).audioKeyframeType, keyframeType.value));
        Undo.Redo();
        Assert.Equal(1, keyframeType.value);

        SwitchTo(SerialCommunicationType.Dynamixel);
        JalveVioToggle verbose = Get<JalveVioToggle>(driverSection, "dynamixelVerboseLogToggle");
        verbose.onValueChanged += driverSection.SetDynamixelVerboseLog;
        verbose.HandleClick();
        Assert.True((Meta(driver).communicationTypeMetaData as SerialCommunicationType_Dynamixel_MetaData).verboseLog);
        Undo.Undo();
        Assert.Equal((false, false), ((Meta(driver).communicationTypeMetaData as SerialCommunicationType_Dynamixel_MetaData).verboseLog, verbose.IsOn));

        // Undone and redone while the panel shows another (USB) driver.
        Select(Comms.CreateController("Hub"));
        // The redo still writes to the driver that recorded the edit, not to the one on screen.
        Undo.Redo();
        Assert.True((Meta(driver).communicationTypeMetaData as SerialCommunicationType_Dynamixel_MetaData).verboseLog);

        Select(driver);
        SwitchTo(SerialCommunicationType.Relay);
        // After switching to Relay, building the command configuration gives a non-null result.
        Assert.NotNull(Meta(driver).GenerateCommandConfiguration(driver, false));
    }
}
