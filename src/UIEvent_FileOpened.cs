using JalveVio.Core.Events;
using Newtonsoft.Json.Linq;

/// <summary>
/// Sent once a project file is read; each manager takes its own part of the project from it.
/// </summary>
public class UIEvent_FileOpened : BaseEvent
{
    public JObject project;

    public UIEvent_FileOpened(JObject project)
    {
        this.project = project;
    }
}
