/*
 * Drives the hardware menu and its driver details panel through the calls and events the studio
 * itself uses. Each step is then checked against what the comms manager, the undo stack and the
 * recorded events report. Each test builds either the details panel alone or the whole menu with
 * the base class's reflection builder, then wires the sections together as the scene would. A new
 * selection only reaches the panel once its "refresh" animation event is raised, and the tests
 * raise that event by hand after each create or click.
 */
using System.Collections.Generic;
using System.Linq;
using BotTangoSerial;
using JalveVio.Bottango.Articulation;
using JalveVio.Bottango.UI;
using JalveVio.Core.Events;
using JalveVio.Core.UI;
using TMPro;
using UnityEngine;
using Xunit;

public class HardwareMenuTests : HardwareMenuTest
{
    /// <summary>
    /// The whole menu as its template holds it: each view in its group, the kit view hidden.
    /// </summary>
    private HardwareMenu BuildMenu()
    {
        // Depth 4 lets the builder fill one more level of nested serialized components than its
        // default of three, so the views inside the menu's groups get their own children.
        HardwareMenu menu = Build<HardwareMenu>(depth: 4);
        // The builder's own details panel has no sections wired to one another, so it is destroyed
        // and replaced by the one BuildDetails makes, placed under the configure group.
        Object.Destroy(Get<HardwareMenuDriverDetails>(menu, "driverDetails").gameObject);
        Wire(menu, "driverDetails", BuildDetails(Get<GameObject>(menu, "configureGroup").transform));
        // The builder puts every view directly under the menu; these moves put each one under its
        // group object, so hiding a group in Unity also hides the views inside it.
        Get<HardwareMenuDriversList>(menu, "driversList").transform.SetParent(Get<GameObject>(menu, "configureGroup").transform, false);
        Get<HardwareMenuDriverDetails_StatusAndUpload>(menu, "connectionViewBolt").transform.SetParent(Get<GameObject>(menu, "boltStatusGroup").transform, false);
        Get<HardwareLogMenu>(menu, "driverLogMenu").transform.SetParent(Get<GameObject>(menu, "logGroup").transform, false);
        return menu;
    }

    private static List<HardwareMenuDriverCell> Cells(HardwareMenu menu)
    {
        // The cells are read from the hierarchy: every sibling of the list's cell template that
        // carries a cell component, minus the template, in child order.
        HardwareMenuDriverCell template = Get<HardwareMenuDriverCell>(Get<HardwareMenuDriversList>(menu, "driversList"), "controllerCellTemplate");
        return template.transform.parent.Cast<Transform>().Select(child => child.GetComponent<HardwareMenuDriverCell>())
            .Where(cell => cell != null && cell != template).ToList();
    }

    /// <summary>
    /// Single throws when no cell or more than one cell has the name, so this is only called while
    /// names are unique.
    /// </summary>
    private static HardwareMenuDriverCell CellFor(HardwareMenu menu, string name) => Cells(menu).Single(cell => cell.controllerName.text == name);

    [Fact]
    public void DriversAreCreatedSelectedRenamedAndDeletedWithUndo()
    {
        HardwareMenu menu = BuildMenu();
        menu.Configure();
        menu.SetLog();
        // The log view must turn on the log tab and group and leave the status tab off; the test
        // then goes back to the configure view for the rest.
        Assert.Equal((true, false, true), (Get<ModeTab>(menu, "logTab").IsActive, Get<ModeTab>(menu, "statusTab").IsActive, Get<GameObject>(menu, "logGroup").activeSelf));
        menu.SetConfigure();
        SerialController first = Comms.GetDefaultController();
        StudioStringInputField nameField = Get<StudioStringInputField>(nameSection, "nameInputField");

        menu.CreateController();
        // Creating a driver selects it, but the panel only shows the new selection after this
        // refresh event.
        details.OnAnimationEvent(null, "refresh");
        // Index 1 is the new driver, as the default driver is listed first (checked again after
        // the delete below).
        SerialController second = Comms.GetAllControllers()[1];
        Motor jaw = new Motor { Name = "jaw" };
        // The jaw motor goes on the second driver, so the delete and its undo can show which
        // driver the motor ends up on.
        jaw.RegisterWithSerialController(second);
        Assert.Equal(2, Cells(menu).Count);
        Assert.Equal("selected", Cells(menu)[1].selectedTransition.CurrentTransition);

        // HandleEndEdit stands for the user confirming the typed name; the rename must reach both
        // the driver's metadata and its cell.
        nameField.HandleEndEdit("Arm");
        Assert.Equal("Arm", Meta(second).Name);
        Assert.Equal("Arm", Cells(menu)[1].controllerName.text);
        // Both drivers were created with the same default name, so after one undo the two cells
        // read alike and the field shows that name again.
        Undo.Undo();
        Assert.Equal(new[] { "New Driver", "New Driver" }, Cells(menu).Select(cell => cell.controllerName.text));
        Assert.Equal("New Driver", nameField.text);
        Undo.Redo();
        Assert.Equal("Arm", nameField.text);

        // A click on a cell moves the selection; the name field follows only after the refresh,
        // and the other cell's transition goes to "unselected".
        CellFor(menu, "New Driver").HandleClick();
        details.OnAnimationEvent(null, "refresh");
        Assert.Equal("New Driver", nameField.text);
        Assert.Equal("unselected", CellFor(menu, "Arm").selectedTransition.CurrentTransition);
        CellFor(menu, "Arm").HandleClick();
        details.OnAnimationEvent(null, "refresh");
        Assert.Equal("Arm", nameField.text);

        // Deleting first asks through the generic modal, and calling the modal's onConfirm stands
        // for the user's yes.
        details.HandleDelete();
        Assert.Equal("Delete Driver?", LastModal().titleText);
        LastModal().onConfirm();
        // After the delete, the jaw must sit on the remaining driver, that driver must be
        // selected, and one cell must be left.
        Assert.Equal(new[] { first }, Comms.GetAllControllers());
        Assert.Equal(first, Comms.GetControllerForHardwareEffector(jaw));
        Assert.Equal(first, Heard<UIEvent_ControllerSelected>().Last().controller);
        Assert.Single(Cells(menu));

        Undo.Undo();
        // Undoing the delete must put the driver back in its old place, move the jaw back off the
        // first driver, and select it again.
        Assert.Equal(new[] { first, second }, Comms.GetAllControllers());
        Assert.Equal(second, Comms.GetControllerForHardwareEffector(jaw));
        Assert.DoesNotContain(jaw, Meta(first).Effectors);
        Assert.Equal(second, Heard<UIEvent_ControllerSelected>().Last().controller);
        Assert.Equal("selected", CellFor(menu, "Arm").selectedTransition.CurrentTransition);
        Undo.Redo();
        Assert.Equal(new[] { first }, Comms.GetAllControllers());

        // Three undos step back past the delete, the rename and the creation, leaving only the
        // default driver selected; one redo then brings the created driver back with the jaw on
        // it.
        Undo.Undo();
        Undo.Undo();
        Undo.Undo();
        Assert.Equal(new[] { first }, Comms.GetAllControllers());
        Assert.Equal(first, Heard<UIEvent_ControllerSelected>().Last().controller);
        Undo.Redo();
        Assert.Equal(new[] { first, second }, Comms.GetAllControllers());
        Assert.Equal(second, Comms.GetControllerForHardwareEffector(jaw));
    }

    [Theory]
    [InlineData(false, "Only Driver")]
    [InlineData(true, "Cannot delete driver")]
    public void DeletingTheOnlyDriverOrTheOnlyCompatibleOneIsRefused(bool secondDynamixelDriver, string title)
    {
        ShowDetails();
        SerialController driver = Comms.GetDefaultController();
        if (secondDynamixelDriver)
        {
            // The second driver is made Dynamixel and given a Dynamixel effector, while the
            // default driver stays on serial, so no other driver shares its link type.
            Comms.CreateController("Bus");
            driver = Comms.GetAllControllers()[1];
            Meta(driver).SetCommunicationType(SerialCommunicationType.Dynamixel, false, null);
            new Dynamixel { Name = "neck" }.RegisterWithSerialController(driver);
            // Selecting it makes the panel's delete act on this driver instead of the default one.
            Select(driver);
        }

        details.HandleDelete();

        Assert.Equal(title, LastModal().titleText);
        // A refusal is a modal with no onConfirm, so there is nothing to accept, and the driver
        // stays.
        Assert.Null(LastModal().onConfirm);
        Assert.Contains(driver, Comms.GetAllControllers());
    }

    [Theory]
    [InlineData(SerialCommunicationType.NetworkedSockets, "networkPortParent")]
    [InlineData(SerialCommunicationType.Relay, "relayIdentParent")]
    [InlineData(SerialCommunicationType.Dynamixel, "manualConnectParent")]
    public void LinkTypeChangesRedrawTheSectionsAndUndo(SerialCommunicationType type, string portPanel)
    {
        ShowDetails();
        SerialController driver = Comms.GetDefaultController();
        TMP_Dropdown dropdown = Get<TMP_Dropdown>(nameSection, "communicationTypeDropdown");

        // The handler takes the dropdown index as the link type, so the enum's values must follow
        // the dropdown's order.
        nameSection.HandleCommuncationTypeDropdownChanged((int)type);

        Assert.Equal(type, Meta(driver).communicationType);
        // Each non-serial type shows its own port panel and hides the connection type choice; only
        // Dynamixel shows the rate setting in the curve section.
        Assert.True(Get<GameObject>(portSection, portPanel).activeSelf);
        Assert.False(Get<GameObject>(portSection, "connectionTypeParent").activeSelf);
        Assert.Equal(type == SerialCommunicationType.Dynamixel, Get<GameObject>(curveSection, "dynamixelInstantHzParent").activeSelf);
        Undo.Undo();
        Assert.Equal(SerialCommunicationType.Serial, Meta(driver).communicationType);

        // Choosing Serial again brings back the connection type choice, and the dropdown reads 0,
        // the index Serial casts to.
        nameSection.HandleCommuncationTypeDropdownChanged((int)SerialCommunicationType.Serial);
        Assert.True(Get<GameObject>(portSection, "connectionTypeParent").activeSelf);
        Assert.Equal(0, dropdown.value);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void LinkTypeChangeThatStrandsEffectorsIsRefused(bool secondDynamixelDriver)
    {
        ShowDetails();
        SerialController driver = Comms.GetDefaultController();
        // The plain motor on the default driver makes a switch to Dynamixel leave an effector
        // behind, whether or not a second Dynamixel driver exists.
        new Motor { Name = "jaw" }.RegisterWithSerialController(driver);
        if (secondDynamixelDriver)
        {
            Meta(Comms.CreateController("Bus")).SetCommunicationType(SerialCommunicationType.Dynamixel, false, null);
        }
        TMP_Dropdown dropdown = Get<TMP_Dropdown>(nameSection, "communicationTypeDropdown");
        // The builder leaves the dropdown with no options and no listener; TMP_Dropdown clamps
        // value to its option count, so options are added first, and the listener makes the value
        // set below go through the same handler as a user's pick.
        dropdown.options = new List<TMP_Dropdown.OptionData> { new("USB"), new("Network"), new("Relay"), new("Dynamixel") };
        dropdown.onValueChanged.AddListener(nameSection.HandleCommuncationTypeDropdownChanged);

        dropdown.value = (int)SerialCommunicationType.Dynamixel;

        Assert.Equal("Cannot change driver type", LastModal().titleText);
        Assert.Equal(SerialCommunicationType.Serial, Meta(driver).communicationType);
        // The refused change also puts the dropdown back on index 0, Serial.
        Assert.Equal(0, dropdown.value);
    }

    [Fact]
    public void SpawnerShowsTheMenuInHardwareModeAndHidesItInTheOthers()
    {
        HardwareMenuSpawner spawner = Make<HardwareMenuSpawner>();
        Wire(spawner, "menuTemplate", BuildMenu());

        EventsManager.Instance.SendEvent(new UIEvent_SetModeHardware());
        // Hardware mode spawns the template's copy as the spawner's first child, shown on the
        // status tab with one active row for the default driver.
        HardwareMenu shown = spawner.transform.GetChild(0).GetComponent<HardwareMenu>();
        Assert.True(shown.gameObject.activeInHierarchy);
        Assert.True(Get<ModeTab>(shown, "statusTab").IsActive);
        Assert.Single(Get<HardwareStatusMenu>(shown, "statusMenu").transform.Cast<Transform>(), row => row.gameObject.activeSelf && row.GetComponent<HardwareMenuDriverCell>() != null);
        // A second hardware mode event must not spawn a second copy.
        EventsManager.Instance.SendEvent(new UIEvent_SetModeHardware());
        Assert.Single(spawner.transform.Cast<Transform>());

        // Animate mode removes the copy, and a clear for file opening removes it as well, even
        // right after hardware mode has shown it.
        EventsManager.Instance.SendEvent(new UIEvent_SetModeAnimate());
        Assert.Empty(spawner.transform.Cast<Transform>());
        EventsManager.Instance.SendEvent(new UIEvent_SetModeHardware());
        EventsManager.Instance.SendEvent(new UIEvent_ClearForFileOpening());
        Assert.Empty(spawner.transform.Cast<Transform>());
    }
}
