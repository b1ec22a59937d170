using PELSATRA.Nucleus.Client.UI.Components;
using PELSATRA.Nucleus.Data.ViewModels;

namespace PELSATRA.Nucleus.Client.UI.Models;

/// <summary>One part request of a job while it is edited (BatchArea, AddRequest); its specifications are <see cref="Fields"/>.</summary>
public class Request
{
    public string Name { get; set; } = "";
    public DateTime? DueDate { get; set; }
    public ICollection<UserViewModel> Assignees { get; set; } = new List<UserViewModel>();
    public ICollection<FileLinks.FileLink> LanLinks { get; set; } = new List<FileLinks.FileLink>();
    public Dictionary<string, object> Fields { get; set; } = new();
}
