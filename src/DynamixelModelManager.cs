/*
 * Holds a list of control table data objects on a Unity component and looks one up by model name.
 * Instance caches the first component that FindObjectOfType finds; while none exists it returns
 * null and searches again on the next access.
 */
using System.Collections.Generic;
using UnityEngine;

public class DynamixelModelManager : MonoBehaviour
{
    private static DynamixelModelManager _instance;
    public static DynamixelModelManager Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = FindObjectOfType<DynamixelModelManager>();
            }
            return _instance;
        }
    }

    public List<DynamixelControlTableDataObject> controlTables;

    /// <summary>
    /// This is a linear search with exact string comparison: the first table whose modelName equals
    /// model wins, and null means no match.
    /// </summary>
    public DynamixelControlTable GetControlTableForModel(string model)
    {
        foreach (var dataObject in controlTables)
        {
            if (dataObject.controlTable.modelName == model)
            {
                return dataObject.controlTable;
            }
        }
        return null;
    }
}
