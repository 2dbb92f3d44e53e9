namespace DutyIsland.Models;

/// <summary>
/// A cleaning task; named DutyTask because Task clashes with System.Threading.Tasks.
/// </summary>
public class DutyTask
{
    public string Icon { get; set; } = "";
    public string Name { get; set; } = "";
}
