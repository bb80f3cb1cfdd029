/*
 * Tests calibration of kit servos. StartKit builds a networked project (or a USB one over a pty
 * pair) with Jaw and a copy of it as Neck, and sets the kit key, live-on-launch and any saved
 * calibration before Start. CalibrationSpawner wires a calibration menu template into the spawner,
 * and KitView builds the status view and collects its calibrate buttons. Tests click those buttons
 * and then check the menu, the check, X and reset icons, each servo's offset and bounds, and the
 * serial lines sent to the board.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DeviceEmulator;
using JalveVio.Bottango.Articulation;
using JalveVio.Core.Events;
using JalveVio.Core.UI;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using Xunit;

/// <summary>
/// A kit project ("Maxwell" unless said) with a networked driver (or a USB one on a pty), Jaw on pin 9
/// and Neck on pin 10 (both 1000..2000); the kit data file lists both. The calibration menu and the
/// kit status view with its calibrate buttons are built as the scene holds them.
/// </summary>
public class BoltCalibrationTests : StudioTest
{
    /// <summary>
    /// Set by StartKit for USB or by ConnectBoard for networked; the ??= in ConnectBoard keeps a
    /// USB board already opened.
    /// </summary>
    private Board board;
    private Motor jaw;
    private Motor neck;

    private void StartKit(bool live = true, int jawStart = 1500, string boltKey = "Maxwell", JObject calibration = null, bool usb = false)
    {
        int port = FreePort();
        JObject shared = new JObject { ["driverSignalPrecision"] = "Signal" };
        // The search query matches the studio end of the pty pair made below.
        JObject project = usb ? UsbSerialTests.UsbProject(new JObject { ["SearchQuery"] = "EMUi17Studio", ["sharedSerialAPIMetadata"] = shared }) : NetworkedProject(port, shared);
        if (usb)
        {
            PtyPair("/dev/ttyEMUi17Board", "/dev/ttyEMUi17Studio");
            // The pair and the board end exist before Start, so the studio can find its port when
            // it launches.
            board = OpenBoard("/dev/ttyEMUi17Board");
        }
        project["defaults"]["BoltKey"] = boltKey;
        project["defaults"]["liveOnLaunch"] = live;
        // Neck is cloned from Jaw before Jaw's start signal changes, so it keeps the original
        // start; only the name and pin differ.
        JObject neckPart = (JObject)project["parts"][0].DeepClone();
        neckPart["Name"] = "Neck";
        neckPart["pin"] = 10;
        project["parts"][0]["startSignal"] = jawStart;
        ((JArray)project["parts"]).Add(neckPart);
        if (calibration != null)
        {
            project["boltCalibration"] = calibration;
        }
        Start(project);
        jaw = PartDepot.Instance.GetParts<Motor>().Single(m => m.Name == "Jaw");
        neck = PartDepot.Instance.GetParts<Motor>().Single(m => m.Name == "Neck");
        if (live)
        {
            ConnectBoard(port);
        }
    }

    private void ConnectBoard(int port)
    {
        board ??= Connect(port);
        // Two effectors register on the board: Jaw and Neck.
        Assert.True(Until(() => board.WaitFor(b => b.Effectors.Count == 2, 0)));
    }

    private static T Under<T>(Component parent, string name) where T : Component
    {
        T child = new GameObject(name).AddComponent<T>();
        // Passing false keeps the child's local transform rather than its world position.
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    /// <summary>
    /// The kit status view with the calibrate button as its template: the buttons its rows hold.
    /// </summary>
    private static List<BoltHardwareStatusCalibrationButton> KitView()
    {
        HardwareStatusMenu view = HardwareMenuTest.Build<HardwareStatusMenu>();
        view.gameObject.SetActive(true);
        view.Rebuild();
        // Rows are the view's direct children and the buttons sit one level below; children
        // without a button are dropped.
        return view.transform.Cast<Transform>().SelectMany(row => row.Cast<Transform>())
            .Select(child => child.GetComponent<BoltHardwareStatusCalibrationButton>()).Where(button => button != null).ToList();
    }

    private static void CalibrationSpawner()
    {
        GameObject template = new GameObject("BoltCalibrationMenu");
        // The template stays inactive, so it never runs as a menu of its own; the spawner makes
        // the open copies.
        template.SetActive(false);
        BoltCalibrationMenu menu = template.AddComponent<BoltCalibrationMenu>();
        BoltCalibrationStep_Wiggle wiggle = Under<BoltCalibrationStep_Wiggle>(menu, "wiggleStep");
        Wire(wiggle, "instructionText", Under<TextMeshProUGUI>(wiggle, "instruction"));
        Wire(menu, "wiggleStep", wiggle);
        Wire(menu, "doneButton", Under<JalveVioButton>(menu, "done"));
        Wire(Make<MenuSpawner_BoltCalibration>(), "menuTemplate", menu);
    }

    private static BoltCalibrationMenu OpenMenu() => Object.FindObjectOfType<BoltCalibrationMenu>();

    /// <summary>
    /// doneButton is private, so it is read by reflection; a rename of that field breaks this
    /// helper.
    /// </summary>
    private static bool Done(BoltCalibrationMenu menu) => ((JalveVioButton)typeof(BoltCalibrationMenu).GetField("doneButton", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(menu)).desiredInteractableState;

    private static bool Showing(BoltHardwareStatusCalibrationButton button, string icon) => HardwareMenuTest.Get<GameObject>(button, icon).activeSelf;

    private static (bool, bool, bool) Icons(BoltHardwareStatusCalibrationButton button) => (Showing(button, "calibratedCheck"), Showing(button, "calibratedX"), Showing(button, "resetButton"));

    private static bool Enabled(BoltHardwareStatusCalibrationButton button) => HardwareMenuTest.Get<JalveVioButton>(button, "thisButton").desiredInteractableState;

    [Fact]
    public void CalibrationWigglesTheServoToTheKitsSignalsInOrderThenMarksTheStepDone()
    {
        StartKit(jawStart: 1000, usb: true);
        CalibrationSpawner();
        List<BoltHardwareStatusCalibrationButton> buttons = KitView();
        Assert.Equal(2, buttons.Count);
        int mark = board.ReceivedSnapshot().Length;

        buttons[0].HandleClick();
        BoltCalibrationMenu menu = OpenMenu();
        BoltCalibrationStep_Wiggle wiggle = Object.FindObjectOfType<BoltCalibrationStep_Wiggle>();
        Assert.StartsWith("Press Wiggle: the servo on pin 9", HardwareMenuTest.Get<TextMeshProUGUI>(wiggle, "instructionText").text);
        // The opening movement has to finish first, or Done could be checked mid-sequence.
        Assert.True(Until(() => MovementManager.Instance.inProgressSequence == null));
        Assert.False(Done(menu));

        wiggle.Wiggle();
        Assert.True(Until(() => Done(menu)));
        // The board may still be taking the last curve when the studio's jog ends.
        string[] ends = null;
        // The result is not asserted here; the next line fails with the actual signals if fewer
        // than four arrived.
        Until(() => (ends = board.ReceivedSnapshot().Skip(mark).Select(line => line.Split(',')).Where(t => t[0] == "sC" && t[1] == "9").Select(t => t[7]).ToArray()).Length >= 4);
        // The four end signals on pin 9 must arrive in this order.
        Assert.Equal(new[] { "1500", "1350", "1650", "1500" }, ends);

        menu.HandleDone();
        Assert.Null(OpenMenu());
        // Icons are read as (check, X, reset): uncalibrated shows only the X.
        Assert.Equal((false, true, false), Icons(buttons[0]));

        // A calibration saved while the menu is open shows, with its reset, once it closes.
        buttons[0].HandleClick();
        // The offset is saved while the menu is still open; the icons update when it closes.
        jaw.SetBoltCalibration(20);
        OpenMenu().HandleDone();
        Assert.Equal((true, false, true), Icons(buttons[0]));
    }

    [Fact]
    public void CalibrateButtonIsEnabledOnlyWhileTheServoIsLiveAndConnected()
    {
        StartKit(live: false);
        CalibrationSpawner();
        BoltHardwareStatusCalibrationButton button = KitView()[0];
        Assert.False(Enabled(button));

        SerialCommsManager.Instance.SetLive(true);
        Frames(2);
        // Live but not yet connected still leaves the button disabled.
        Assert.False(Enabled(button));
        // The networked port is read back from the driver's metadata, since StartKit kept it
        // local.
        ConnectBoard(((SerialCommunicationType_Networked_MetaData)SerialCommsManager.Instance.controllerMetaData[Driver()].communicationTypeMetaData).networkPort);
        Assert.True(Until(() => Enabled(button)));

        // A menu open for the servo closes when it drops off, as the button turns off.
        button.HandleClick();
        Assert.NotNull(OpenMenu());
        SerialCommsManager.Instance.SetControllerLive(Driver(), false);
        Frames(1);
        Assert.False(Enabled(button));
        Assert.Null(OpenMenu());
    }

    [Fact]
    public void ResetAsksFirstThenClearsTheOffsetAndSendsTheBoardTheServosOwnBounds()
    {
        // A saved offset of 20 on pin 9 shifts Jaw's bounds before the board hears them: 1020 and
        // 2020, speed 300, start 1520.
        StartKit(usb: true, calibration: new JObject { ["boltKey"] = "Maxwell", ["calibration"] = new JObject { ["9"] = 20 } });
        Assert.Equal(new[] { "1020", "2020", "300", "1520" }, board.Effectors["9"].Skip(2).ToArray());
        HardwareMenuTest.BuildSpawners();
        List<BoltHardwareStatusCalibrationButton> buttons = KitView();
        Assert.Equal(((true, false, true), (false, true, false)), (Icons(buttons[0]), Icons(buttons[1])));

        buttons[0].HandleReset();
        GenericModalMenu modal = HardwareMenuTest.Shown<GenericModalMenu>();
        // The confirmation modal is shown and the offset is still 20, so nothing is cleared until
        // the user confirms.
        Assert.Equal(("Reset Calibration?", 20), (HardwareMenuTest.Get<TextMeshProUGUI>(modal, "titleText").text, jaw.boltCalibrationOffset.Value));

        int mark = board.ReceivedSnapshot().Length;
        // Confirming clears the offset and sends the board the servo's own bounds, 1000..2000.
        modal.HandleButtonOne();
        Assert.Null(jaw.boltCalibrationOffset);
        Assert.Equal((false, true, false), Icons(buttons[0]));
        Assert.True(Until(() => board.ReceivedSnapshot().Skip(mark).Any(line => line.StartsWith("upE,9,1000,2000,300,"))));
    }

    [Theory]
    [InlineData("Maxwell", "Maxwell", 20)]
    [InlineData("Maxwell", "Cogbrow", null)]
    [InlineData("", "", null)]
    public void SavedOffsetsApplyOnLoadToServosWhoseIdentifiersMatchInTheirKitsProject(string projectKey, string savedKey, int? jawOffset)
    {
        // The saved entry for pin 12 matches no servo, and Neck on pin 10 has none; the offset
        // applies only when the kit keys match and are not empty.
        StartKit(live: false, boltKey: projectKey, calibration: new JObject { ["boltKey"] = savedKey, ["calibration"] = new JObject { ["9"] = 20, ["12"] = 5 } });

        Assert.Equal(jawOffset, jaw.boltCalibrationOffset);
        Assert.Null(neck.boltCalibrationOffset);
        // The minimum signal is the servo's 1000 plus any applied offset, so 1020 when it applies.
        Assert.Equal(1000 + jawOffset.GetValueOrDefault(), jaw.GetMinSignal());
    }

    [Theory]
    [InlineData("Louie_p1", "BoltProjectAssets/louie")]
    [InlineData("Maxwell", "BoltProjectAssets/bird")]
    [InlineData("Cogbrow", "BoltProjectAssets/pirate")]
    [InlineData("Unknown", "")]
    [InlineData("", "")]
    public void KitBundlePathFollowsTheProjectsKitKey(string boltKey, string path)
    {
        StartKit(live: false, boltKey: boltKey);

        Assert.Equal(path, StreamingAssetManager.Instance.GetBoltProjectAssetBundlePath());
        // A known key gives a path that must exist under the streaming assets; an unknown or empty
        // key gives an empty path.
        Assert.True(path == "" || File.Exists(Path.Combine(Application.streamingAssetsPath, path)));
    }
}
