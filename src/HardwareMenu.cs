/*
 * Switches the hardware menu between status, configure and log views by toggling each view's tab,
 * content group and nose object. Configure sets up every child panel. It opens the status view for
 * normal projects and the bolt status view for bolt projects, and hides the configure tab in bolt
 * projects. SetStatus hands off to SetBoltStatus in a bolt project, so only one status group is
 * shown. CreateController adds a new driver, announces it as selected and records an undo entry.
 */
using JalveVio.Core.UI;
using UnityEngine;
using JalveVio.Bottango.UI;
using JalveVio.Core.Events;
using BotTangoSerial;

public class HardwareMenu : BaseMenu
{
    [SerializeField] HardwareMenuPortsList portsList;
    [SerializeField] HardwareMenuDriversList driversList;
    [SerializeField] HardwareMenuDriverDetails driverDetails;
    [SerializeField] HardwareStatusMenu statusMenu;
    [SerializeField] HardwareStatusMenu statusMenuBolt;
    [SerializeField] HardwareMenuDriverDetails_StatusAndUpload connectionViewBolt;
    [SerializeField] HardwareLogMenu driverLogMenu;

    [SerializeField] GameObject statusGroup;
    [SerializeField] GameObject configureGroup;
    [SerializeField] GameObject logGroup;
    [SerializeField] GameObject boltStatusGroup;

    [SerializeField] ModeTab statusTab;
    [SerializeField] ModeTab configureTab;
    [SerializeField] ModeTab logTab;

    [SerializeField] GameObject configureNose;
    [SerializeField] GameObject logNose;
    [SerializeField] GameObject statusNose;

    public override void Configure()
    {
        base.Configure();

        if(!ProjectDefaults.Instance.BoltProject)
            SetStatus();
        else
            SetBoltStatus();

        // statusMenu is configured even in bolt projects, whose status view uses statusMenuBolt
        // instead.
        statusMenu.Configure();

        portsList.Configure();
        driversList.Configure();
        driverDetails.Configure(SerialCommsManager.Instance.GetDefaultController());

        driverLogMenu.Configure();

        if(ProjectDefaults.Instance.BoltProject)
        {
            configureTab.gameObject.SetActive(false); //we don't want configure to be accessible in bolt mode
        }
    }

    /// <summary>
    /// Passes destruction on to the log menu so it unregisters its event responder.
    /// </summary>
    public override void OnDestroy()
    {
        driverLogMenu.OnDestroy();
    }

    public void CreateController()
    {
        SerialController newController = SerialCommsManager.Instance.CreateController("New Driver");

        EventsManager.Instance.SendEvent(new UIEvent_ControllerSelected(newController));
        // The undo entry gets the new controller's index in the full controller list, read after
        // the controller is created.
        ControllerCreatedCommandState createdAction = new ControllerCreatedCommandState(newController, SerialCommsManager.Instance.GetAllControllers().IndexOf(newController));
        StudioUndo.Instance.RegisterCommandState(createdAction);
    }

    public void SetStatus()
    {
        if(ProjectDefaults.Instance.BoltProject)
        {
            SetBoltStatus();
            return;
        }

        configureTab.SetActive(false);
        configureGroup.SetActive(false);
        configureNose.SetActive(false);

        logTab.SetActive(false);
        logGroup.SetActive(false);
        logNose.SetActive(false);

        statusTab.SetActive(true);
        statusGroup.SetActive(true);
        boltStatusGroup.SetActive(false);
        statusNose.SetActive(true);

        statusMenu.Rebuild();
    }

    public void SetBoltStatus()
    {
        // Unlike SetStatus, this leaves the configure tab, group and nose as they are.
        logTab.SetActive(false);
        logGroup.SetActive(false);
        logNose.SetActive(false);

        statusTab.SetActive(true);
        boltStatusGroup.SetActive(true);
        statusGroup.SetActive(false);
        statusNose.SetActive(true);

        statusMenuBolt.Rebuild();
        // The bolt connection view is bound to the default controller each time this view is
        // opened.
        connectionViewBolt.Configure(SerialCommsManager.Instance.GetDefaultController());
    }

    /// <summary>
    /// Both the normal and the bolt status groups are hidden, whichever one was showing.
    /// </summary>
    public void SetConfigure()
    {
        configureTab.SetActive(true);
        configureGroup.SetActive(true);
        configureNose.SetActive(true);

        logTab.SetActive(false);
        logGroup.SetActive(false);
        logNose.SetActive(false);

        statusTab.SetActive(false);
        statusGroup.SetActive(false);
        boltStatusGroup.SetActive(false);
        statusNose.SetActive(false);
    }

    public void SetLog()
    {
        configureTab.SetActive(false);
        configureGroup.SetActive(false);
        configureNose.SetActive(false);

        logTab.SetActive(true);
        logGroup.SetActive(true);
        logNose.SetActive(true);

        statusTab.SetActive(false);
        statusGroup.SetActive(false);
        boltStatusGroup.SetActive(false);
        statusNose.SetActive(false);
    }
}
