/*
 * Drives the hardware menu's master switch, driver status section, port list, kit port picker and
 * log view, and checks what each shows as controllers change state. Status checks either set a
 * status and send its event directly, or bring a controller live against a board on a pty or a TCP
 * port and wait frames for the status to move. Upload tests point streamingAssetsPath at a
 * temporary folder holding a firmware file, start the upload through the type menu and check
 * status, progress and the bytes the board received. Tests that open menus first set up their
 * spawners, and finally blocks put back the assets path and remove temporary files and processes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BotTangoSerial;
using DeviceEmulator;
using JalveVio.Bottango.UI;
using JalveVio.Core.Events;
using JalveVio.Core.Transitionable;
using JalveVio.Core.UI;
using TMPro;
using UnityEngine;
using Xunit;

public class HardwareMenuStatusTests : HardwareMenuTest
{
    [Fact]
    public void MasterLiveAndLiveOnLaunchFollowTheirTogglesAndUndo()
    {
        // The master menu is built and activated before its toggles are wired to its handlers.
        HardwareMenuMaster master = Build<HardwareMenuMaster>();
        master.gameObject.SetActive(true);
        JalveVioToggle live = Get<JalveVioToggle>(master, "masterToggle");
        JalveVioToggle onLaunch = Get<JalveVioToggle>(master, "masterLiveOnLaunchToggle");
        StatusIndicator light = Get<StatusIndicator>(master, "masterStatusIndicator");
        live.onValueChanged += master.HandleMasterToggleChanged;
        onLaunch.onValueChanged += master.HandleMasterLiveOnLaunch;
        // Master starts off, with a red indicator.
        Assert.Equal((false, StatusIndicatiorColor.Red), (live.IsOn, light.CurrentColor));

        // Turning master on sets Comms.live and turns the indicator green.
        live.HandleClick();
        Assert.Equal((true, true, StatusIndicatiorColor.Green), (Comms.live, live.IsOn, light.CurrentColor));
        ShowDetails();
        JalveVioToggle driverLive = Get<JalveVioToggle>(details, "liveToggle");
        driverLive.onValueChanged += details.HandleLiveToggle;
        // With master live, turning the driver off gives ControllerNotLive; turning it back on
        // gives NoPort, because no port matches the query.
        driverLive.HandleClick();
        Assert.Equal((false, SerialControllerStatus.ControllerNotLive), (driverLive.IsOn, Meta(Comms.GetDefaultController()).Status));
        driverLive.HandleClick();
        Assert.Equal((true, SerialControllerStatus.NoPort), (driverLive.IsOn, Meta(Comms.GetDefaultController()).Status));
        // Turning master off overrides the driver's own switch and shows MasterNotLive.
        live.HandleClick();
        Assert.Equal((false, StatusIndicatiorColor.Red, SerialControllerStatus.MasterNotLive), (Comms.live, light.CurrentColor, Meta(Comms.GetDefaultController()).Status));

        // Live-on-launch starts false and is stored in project defaults; undo and redo move both
        // the default and the toggle.
        onLaunch.HandleClick();
        Assert.True(ProjectDefaults.Instance.defaults.liveOnLaunch);
        Undo.Undo();
        Assert.Equal((false, false), (ProjectDefaults.Instance.defaults.liveOnLaunch, onLaunch.IsOn));
        Undo.Redo();
        Assert.Equal((true, true), (ProjectDefaults.Instance.defaults.liveOnLaunch, onLaunch.IsOn));
    }

    /// <summary>
    /// Columns: status, whether the driver is Dynamixel, text expected in the status or
    /// upload-button label, whether upload is allowed, the animator's State integer and the
    /// indicator colour. For example, a connected Dynamixel shows "Success!" and offers no upload.
    /// </summary>
    [Theory]
    [InlineData(SerialControllerStatus.NoPort, false, "No available ports contain the query: ACM0.", false, 5, StatusIndicatiorColor.Red)]
    [InlineData(SerialControllerStatus.ControllerNotLive, false, "Not Live.", false, 5, StatusIndicatiorColor.Red)]
    [InlineData(SerialControllerStatus.WaitingForHandshake, false, "waiting to recieve handshake", false, 5, StatusIndicatiorColor.Yellow)]
    [InlineData(SerialControllerStatus.HandshakeTimedOut, false, "Upload Bottango Driver", true, 3, StatusIndicatiorColor.Yellow)]
    [InlineData(SerialControllerStatus.BadVersion, false, "Update Bottango Driver", true, 3, StatusIndicatiorColor.Yellow)]
    [InlineData(SerialControllerStatus.Connected, false, "Reupload Bottango Driver", true, 0, StatusIndicatiorColor.Green)]
    [InlineData(SerialControllerStatus.Connected, true, "Success!", false, 0, StatusIndicatiorColor.Green)]
    [InlineData(SerialControllerStatus.Uploading, false, "Uploading driver", false, 5, StatusIndicatiorColor.Red)]
    [InlineData(SerialControllerStatus.UploadFailed, false, "Failed to upload", true, 3, StatusIndicatiorColor.Red)]
    public void EachDriverStatusShowsItsTextUploadButtonAndColour(SerialControllerStatus status, bool dynamixel, string shown, bool canUpload, int animatorState, StatusIndicatiorColor color)
    {
        ShowDetails();
        SerialController driver = Comms.GetDefaultController();
        if (dynamixel)
        {
            nameSection.HandleCommuncationTypeDropdownChanged((int)SerialCommunicationType.Dynamixel);
        }

        // Sets both the stored status and the event, so the view agrees whichever one it reads.
        Meta(driver).Status = status;
        EventsManager.Instance.SendEvent(new UIEvent_ControllerStatusChanged(driver, status));

        // The two texts are joined, so the expected words may sit in either one.
        string text = Get<TextMeshProUGUI>(statusSection, "statusText").text + " " + Get<TextMeshProUGUI>(statusSection, "uploadButtonText").text;
        Assert.Contains(shown, text);
        Assert.Equal(canUpload, Get<JalveVioButton>(statusSection, "uploadButton").desiredInteractableState);
        Assert.Equal(animatorState, Get<Animator>(statusSection, "uploadProgressAnimator").GetInteger("State"));
        Assert.Equal(color, Get<ControllerStatusIndicator>(statusSection, "statusIndicator").CurrentColor);
    }

    [Fact]
    public void UploadAsksForTheBoardAndConfirmsFirstWhenConnected()
    {
        ShowDetails();
        BuildSpawners();
        // With the driver not connected, upload opens the board-type menu straight away, without a
        // confirm modal.
        statusSection.HandleUpload();
        Assert.Null(Shown<GenericModalMenu>());
        Shown<ArduinoUploadTypeMenu>().HandleCancel();
        Assert.Null(Shown<ArduinoUploadTypeMenu>());

        // Once connected, upload first asks to confirm, with a "Yes" button, a second button and
        // no close button.
        Meta(Comms.GetDefaultController()).Status = SerialControllerStatus.Connected;
        statusSection.HandleUpload();
        GenericModalMenu modal = Shown<GenericModalMenu>();
        Assert.Equal(("Reupload Arduino Driver?", "Yes", true, false), (Get<TextMeshProUGUI>(modal, "titleText").text,
            Get<TextMeshProUGUI>(modal, "buttonOneText").text, Get<GameObject>(modal, "buttonTwo").activeSelf, Get<GameObject>(modal, "closeButton").activeSelf));
        // Closing the modal adds no begin-select event, so only the one from the first upload is
        // heard.
        modal.HandleClose();
        Assert.Null(Shown<GenericModalMenu>());
        Assert.Single(Heard<UIEvent_BeginSelectArduinoUploadType>());
        statusSection.HandleUpload();
        // Confirming raises a second begin-select event and opens the type menu, but no firmware
        // type has been picked yet.
        Shown<GenericModalMenu>().HandleButtonOne();
        Assert.Equal(2, Heard<UIEvent_BeginSelectArduinoUploadType>().Count);
        Assert.Null(Shown<GenericModalMenu>());
        Assert.NotNull(Shown<ArduinoUploadTypeMenu>());
        Assert.Empty(Heard<UIEvent_SelectedDriverFirmwareUploadType>());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void UploadRunsTheLoaderOnTheDriversPortAndShowsItsStatesAndProgress(bool portOpens)
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        string assets = Application.streamingAssetsPath;
        string port = Path.Combine(folder, "ttyBoard");
        string received = Path.Combine(folder, "received.bin");
        // A firmware file named the way the loader looks it up; its payload is checked only as the
        // 32 received bytes at the end.
        File.WriteAllText(Path.Combine(folder, "BottangoArduinoDriverUno.ino.hex"),
            ":10000000000102030405060708090A0B0C0D0E0F78\n:10001000101112131415161718191A1B1C1D1E1F68\n:00000001FF\n");
        // socat makes a pty linked at the port path and copies what it receives into the received
        // file; with no board, no process runs and the path never exists.
        Process board = portOpens ? Process.Start("socat", $"-u pty,raw,echo=0,link={port} CREATE:{received}") : null;
        try
        {
            Application.streamingAssetsPath = folder;
            // Waits for the link to appear before the driver is pointed at it, unless no board was
            // started.
            Assert.True(!portOpens || FramesUntil(() => File.Exists(port)));
            ShowDetails();
            SerialController driver = Comms.GetDefaultController();
            // The upload uses the driver's last opened port, which is either the pty link or a
            // path with nothing behind it.
            Meta(driver).LastOpenedPort = portOpens ? port : Path.Combine(folder, "ttyNone");
            Animator progress = Get<Animator>(statusSection, "uploadProgressAnimator");

            // The pty's far end writes its file on its own time, so the last page is seen by the progress the view shows.
            float progressAtSuccess = -1;
            // Records the animator's progress at the moment UploadingSuccess is heard; other
            // events keep the value, so -1 means success was never heard.
            OnHeard(heard => progressAtSuccess = heard is UIEvent_ControllerStatusChanged { status: SerialControllerStatus.UploadingSuccess } ? progress.GetFloat("Progress") : progressAtSuccess);
            BuildSpawners();
            statusSection.HandleUpload();
            // Picking the board type starts the upload: the menu closes, status becomes Uploading,
            // and the upload button and the disabled-on-upload group become non-interactive.
            Shown<ArduinoUploadTypeMenu>().HandleUnoNano();
            Assert.Null(Shown<ArduinoUploadTypeMenu>());
            Assert.Equal(SerialControllerStatus.Uploading, Meta(driver).Status);
            Assert.False(Get<JalveVioButton>(statusSection, "uploadButton").desiredInteractableState);
            Assert.False(Get<CanvasGroup>(statusSection, "disableOnUploadCanvasGroup").interactable);

            SerialControllerStatus ending = portOpens ? SerialControllerStatus.UploadingSuccess : SerialControllerStatus.UploadFailed;
            // Success must also show "100%"; failure ends with progress back at 0.
            Assert.True(FramesUntil(() => Meta(driver).Status == ending && (!portOpens || Get<TextMeshProUGUI>(statusSection, "uploadProgressText").text == "100%")));
            Assert.Equal(portOpens ? 1f : 0f, progress.GetFloat("Progress"));
            Assert.True(Get<CanvasGroup>(statusSection, "disableOnUploadCanvasGroup").interactable);
            Assert.Contains(portOpens ? "Successfully uploaded driver" : "Failed to upload", Get<TextMeshProUGUI>(statusSection, "statusText").text);
            if (portOpens)
            {
                Assert.Equal(1f, progressAtSuccess);
                // Waits until all 32 bytes have arrived, then requires them to be 0 to 31 in
                // order.
                Assert.True(FramesUntil(() => new FileInfo(received).Length == 32));
                Assert.Equal(Enumerable.Range(0, 32).Select(b => (byte)b), File.ReadAllBytes(received));
            }
            else
            {
                // A failed upload logs a line starting with "ERR: Upload to ".
                Assert.True(FramesUntil(() => LogManager.Instance.logMessages.Any(line => line.message.StartsWith("ERR: Upload to "))));
            }
        }
        finally
        {
            Application.streamingAssetsPath = assets;
            // Kills socat and waits for it to exit before the folder it writes into is deleted.
            board?.Kill();
            board?.WaitForExit();
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void NetworkBoardUploadGoesOverTheAirOnTheDriversLinkAndReconnects()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        string assets = Application.streamingAssetsPath;
        // 2000 bytes counting up; the byte cast wraps, so 256 becomes 0.
        byte[] image = Enumerable.Range(0, 2000).Select(b => (byte)b).ToArray();
        File.WriteAllBytes(Path.Combine(folder, "BottangoArduinoDriver_Impulse.bin"), image);
        Board board = null;
        try
        {
            Application.streamingAssetsPath = folder;
            ShowDetails();
            BuildSpawners();
            SerialController driver = Comms.GetDefaultController();
            nameSection.HandleCommuncationTypeDropdownChanged((int)SerialCommunicationType.NetworkedSockets);
            // The chained assignment stores the free port on the metadata and keeps it locally for
            // the reconnect.
            int port = ((SerialCommunicationType_Networked_MetaData)Meta(driver).communicationTypeMetaData).networkPort = FreePort();
            Comms.SetLive(true);
            Comms.SetControllerLive(driver, true);
            board = Connect(port);
            Assert.True(FramesUntil(() => Meta(driver).Status == SerialControllerStatus.Connected));
            bool wholeImageAtSuccess = false;
            // Becomes true when UploadingSuccess is heard while the board already holds the whole
            // image; a null firmware counts as empty, and the |= keeps it true afterwards.
            OnHeard(heard => wholeImageAtSuccess |= heard is UIEvent_ControllerStatusChanged { status: SerialControllerStatus.UploadingSuccess }
                && board.WaitFor(b => image.SequenceEqual(b.Firmware ?? new byte[0]), 0));

            statusSection.HandleUpload();
            // The driver is connected, so the confirm modal comes first, then the board type is
            // picked.
            Shown<GenericModalMenu>().HandleButtonOne();
            Shown<ArduinoUploadTypeMenu>().HandleImpulse();

            Assert.True(FramesUntil(() => wholeImageAtSuccess && Get<TextMeshProUGUI>(statusSection, "uploadProgressText").text == "100%"));
            // After the image is sent, the board's link closes and the driver waits; reconnecting
            // over TCP on the same port brings it back to Connected.
            Assert.True(FramesUntil(() => board.IsClosed && Meta(driver).Status == SerialControllerStatus.WaitingForNetworkConnection));
            board.ConnectTcp("127.0.0.1", port);
            Assert.True(FramesUntil(() => Meta(driver).Status == SerialControllerStatus.Connected));
        }
        finally
        {
            Application.streamingAssetsPath = assets;
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void PortListPicksABoardsPortThroughTheIndicationConnectsItAndShowsTheDriverOnItsRow()
    {
        // The board end of the pty pair is opened by the emulator, so the studio end appears as a
        // port.
        PtyPair("/dev/ttyEMU22Board", "/dev/ttyEMU22Studio");
        OpenBoard("/dev/ttyEMU22Board");
        ShowDetails();
        SerialController driver = Comms.GetDefaultController();
        HardwareMenuPortsList list = Build<HardwareMenuPortsList>();
        list.gameObject.SetActive(true);
        list.Configure();
        Dictionary<string, HardwareMenuPortCell> cells = Get<Dictionary<string, HardwareMenuPortCell>>(list, "stringsToPortCells");
        // The list holds one cell for each port path the utility reports.
        Assert.Equal(SerialPortsUtility.GetAllPossiblePorts().OrderBy(p => p), cells.Keys.OrderBy(p => p));
        HardwareMenuPortCell studio = cells["/dev/ttyEMU22Studio"];
        TransitionableObject studioIndication = Get<TransitionableObject>(studio, "indcationAnimation");
        Comms.SetLive(true);

        // In exact-path mode, manual select starts the indication on every cell and the button
        // reads "Cancel"; pressing it again cancels and returns the cells.
        portSection.HandleConnectionTypeDropdownChanged(1);
        portSection.HandleManualSelect();
        Assert.Equal("Cancel", Get<TextMeshProUGUI>(portSection, "selectPortButtonText").text);
        Assert.All(cells.Values, cell => Assert.Equal("BeginIndication", Get<TransitionableObject>(cell, "indcationAnimation").CurrentTransition));
        portSection.HandleManualSelect();
        Assert.Equal("Select Port", Get<TextMeshProUGUI>(portSection, "selectPortButtonText").text);
        Assert.Equal("ReturnFromIndication", studioIndication.CurrentTransition);
        // A click made while not selecting stores nothing, so with an empty exact path the live
        // driver reports BadExactPort.
        studio.HandleClick();
        Assert.Equal(string.Empty, (Meta(driver).communicationTypeMetaData as SerialCommunicationType_USBSerial_MetaData).SearchExactPath);
        Assert.True(FramesUntil(() => Meta(driver).Status == SerialControllerStatus.BadExactPort));
        // Selecting again and clicking stores the cell's path, marks that cell as indicated and
        // returns all the others.
        portSection.HandleManualSelect();
        studio.HandleClick();
        Assert.Equal("/dev/ttyEMU22Studio", (Meta(driver).communicationTypeMetaData as SerialCommunicationType_USBSerial_MetaData).SearchExactPath);
        Assert.Equal(("/dev/ttyEMU22Studio", "Select Port"), (Get<TextMeshProUGUI>(portSection, "selectedPortText").text, Get<TextMeshProUGUI>(portSection, "selectPortButtonText").text));
        Assert.Equal(("SetAsIndicated", true), (studioIndication.CurrentTransition, studioIndication.gameObject.activeSelf));
        Assert.All(cells.Values.Where(cell => cell != studio), cell => Assert.Equal("ReturnFromIndication", Get<TransitionableObject>(cell, "indcationAnimation").CurrentTransition));

        // Once connected, the cell's row shows the driver's name and follows a rename through undo
        // and redo, from "New Driver" to "Arm".
        Assert.True(FramesUntil(() => Meta(driver).Status == SerialControllerStatus.Connected));
        Assert.Equal("/dev/ttyEMU22Studio", Meta(driver).LastOpenedPort);
        Assert.True(Get<GameObject>(studio, "connectedDriverParent").activeSelf);
        Assert.Equal(StatusIndicatiorColor.Green, Get<ControllerStatusIndicator>(studio, "statusIndicator").CurrentColor);
        Get<StudioStringInputField>(nameSection, "nameInputField").HandleEndEdit("Arm");
        Assert.Equal("Arm", Get<TextMeshProUGUI>(studio, "connectedDriverText").text);
        Undo.Undo();
        Assert.Equal("New Driver", Get<TextMeshProUGUI>(studio, "connectedDriverText").text);
        Undo.Redo();
        Assert.Equal("Arm", Get<TextMeshProUGUI>(studio, "connectedDriverText").text);

        // Going not live hides the driver row again after some frames.
        Comms.SetLive(false);
        Assert.True(FramesUntil(() => !Get<GameObject>(studio, "connectedDriverParent").activeSelf));
    }

    [Fact]
    public void KitPortPickerPutsTheKitsBoardOnThePickedPortAndItsCancelKeepsThePath()
    {
        PtyPair("/dev/ttyEMU22kitBoard", "/dev/ttyEMU22kitStudio");
        OpenBoard("/dev/ttyEMU22kitBoard");
        ProjectDefaults.Instance.defaults.BoltKey = "Maxwell";
        ShowDetails();
        // The spawner is given the kit port menu as its template so the pick button can open it.
        Wire(Make<MenuSpawner_BoltConnectionPort>(), "menuTemplate", Build<BoltConnectionPortMenu>());
        SerialController driver = Comms.GetDefaultController();
        SerialCommunicationType_USBSerial_MetaData usb = Meta(driver).communicationTypeMetaData as SerialCommunicationType_USBSerial_MetaData;
        // A path with nothing behind it, so kit connection type 1 with comms live gives
        // BadExactPort.
        usb.SearchExactPath = "/dev/ttyEMU22missing";
        Comms.SetLive(true);
        statusSection.HandleBoltConnectionTypeDropdown(1);
        Assert.True(FramesUntil(() => Meta(driver).Status == SerialControllerStatus.BadExactPort));

        statusSection.HandleSelectPortBolt();
        // Cancel closes the menu and keeps the old path.
        Shown<BoltConnectionPortMenu>().HandleCancel();
        Assert.Null(Shown<BoltConnectionPortMenu>());
        Assert.Equal("/dev/ttyEMU22missing", usb.SearchExactPath);

        statusSection.HandleSelectPortBolt();
        HardwareMenuPortsList list = Get<HardwareMenuPortsList>(Shown<BoltConnectionPortMenu>(), "portsList");
        // Picking a cell in the menu's list closes the menu, stores that path and connects.
        Get<Dictionary<string, HardwareMenuPortCell>>(list, "stringsToPortCells")["/dev/ttyEMU22kitStudio"].HandleClick();
        Assert.Null(Shown<BoltConnectionPortMenu>());
        Assert.Equal("/dev/ttyEMU22kitStudio", usb.SearchExactPath);
        Assert.True(FramesUntil(() => Meta(driver).Status == SerialControllerStatus.Connected));
        Assert.Equal("/dev/ttyEMU22kitStudio", Meta(driver).LastOpenedPort);
    }

    [Fact]
    public void LogViewShowsTheLast250LinesFollowsNewOnesSavesAndClears()
    {
        LogManager.Instance.Clear();
        for (int i = 0; i < 300; i++)
        {
            LogManager.Instance.Log("line " + i);
        }
        // One frame lets the logged lines reach the manager before the view is built.
        Frames(1);
        HardwareLogMenu view = Build<HardwareLogMenu>();
        view.gameObject.SetActive(true);
        view.Configure();
        HardwareLogCell template = Get<HardwareLogCell>(view, "driverLogCellTemplate");
        // Reads the text of each sibling cell under the template's parent, skipping the template
        // itself.
        Func<List<string>> shown = () => template.transform.parent.Cast<Transform>().Select(child => child.GetComponent<HardwareLogCell>())
            .Where(cell => cell != null && cell != template).Select(cell => Get<TextMeshProUGUI>(cell, "text").text.Trim()).ToList();
        Assert.Equal(250, shown().Count);
        Assert.Equal("line 50", shown()[0]);
        Assert.True(Get<GameObject>(view, "truncatedMessage").activeSelf);

        UnityEngine.UI.ScrollRect scroll = Get<UnityEngine.UI.ScrollRect>(view, "scrollRect");
        scroll.normalizedPosition = new Vector2(0f, 0.5f);
        view.OnScroll();
        LogManager.Instance.Log("line 300");
        Frames(1);
        Assert.Equal((250, "line 51", "line 300"), (shown().Count, shown()[0], shown()[249]));
        Assert.Equal(0.5f, scroll.normalizedPosition.y);
        // Back at the bottom (0), the view follows again, so a later move to 0.3 is pulled back to
        // 0 on the next frame.
        scroll.normalizedPosition = new Vector2(0f, 0f);
        view.OnScroll();
        scroll.normalizedPosition = new Vector2(0f, 0.3f);
        Frames(1);
        Assert.Equal(0f, scroll.normalizedPosition.y);

        string saved = Path.GetTempFileName();
        try
        {
            FileBrowserSingleton.Instance.SavePath = saved;
            view.SaveLog();
            // Saving writes every line, including those not shown, each ended by CRLF.
            Assert.StartsWith("line 0\r\nline 1\r\n", File.ReadAllText(saved));
            Assert.Contains("line 300\r\n", File.ReadAllText(saved));
            File.Delete(saved);
            FileBrowserSingleton.Instance.SavePath = string.Empty;
            // An empty save path writes nothing.
            view.SaveLog();
            Assert.False(File.Exists(saved));
            // The save path sits under a file, so it cannot be written and a "Log Save Failed"
            // modal appears.
            FileBrowserSingleton.Instance.SavePath = Path.Combine(saved, "log.txt");
            view.SaveLog();
            Assert.Equal("Log Save Failed", LastModal().titleText);
        }
        finally
        {
            File.Delete(saved);
        }

        // Clear empties both the log manager and the view.
        view.Clear();
        Assert.Empty(LogManager.Instance.logMessages);
        Assert.Empty(shown());
    }
}
