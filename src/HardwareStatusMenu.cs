using System.Collections.Generic;
using BotTangoSerial;
using JalveVio.Bottango.Articulation;
using TMPro;
using UnityEngine;

/// <summary>
/// The hardware menu's status view: a row for each driver, with its name and status light, followed
/// by a row for each of its effectors. Rows are clones of the two hidden templates. Where the kit's
/// calibrate button is given as a template (the kit view), each servo's row holds a clone of it for
/// that servo.
/// </summary>
public class HardwareStatusMenu : MonoBehaviour
{
    [SerializeField] private HardwareMenuDriverCell driverRowTemplate;
    [SerializeField] private TextMeshProUGUI effectorRowTemplate;
    [SerializeField] private BoltHardwareStatusCalibrationButton calibrationButtonTemplate;

    private readonly List<GameObject> rows = new List<GameObject>();

    public void Configure()
    {
        driverRowTemplate.gameObject.SetActive(false);
        effectorRowTemplate.gameObject.SetActive(false);
        Rebuild();
    }

    /// <summary>
    /// Drops every row and makes them again from the drivers as they are now.
    /// </summary>
    public void Rebuild()
    {
        foreach (GameObject row in rows)
        {
            Destroy(row);
        }
        rows.Clear();

        foreach (SerialController controller in SerialCommsManager.Instance.GetAllControllers())
        {
            HardwareMenuDriverCell driverRow = Instantiate(driverRowTemplate, driverRowTemplate.transform.parent);
            driverRow.gameObject.SetActive(true);
            driverRow.Configure(controller);
            rows.Add(driverRow.gameObject);

            foreach (IHardwareEffector effector in SerialCommsManager.Instance.controllerMetaData[controller].Effectors)
            {
                TextMeshProUGUI effectorRow = Instantiate(effectorRowTemplate, effectorRowTemplate.transform.parent);
                effectorRow.gameObject.SetActive(true);
                effectorRow.text = effector is Part part ? part.Name : effector.GetSerialIdentifier();
                rows.Add(effectorRow.gameObject);

                if (calibrationButtonTemplate != null && effector is Motor motor)
                {
                    BoltHardwareStatusCalibrationButton calibrationButton = Instantiate(calibrationButtonTemplate, effectorRow.transform);
                    calibrationButton.gameObject.SetActive(true);
                    calibrationButton.Configure(motor);
                }
            }
        }
    }
}
