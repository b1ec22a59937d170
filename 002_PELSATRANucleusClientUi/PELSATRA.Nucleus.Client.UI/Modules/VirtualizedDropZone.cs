using MudBlazor;

namespace PELSATRA.Nucleus.Client.UI.Modules;

/// <summary>A drop zone of the Kanban board (one status column); the board's container supplies its items and renderer.</summary>
public class VirtualizedDropZone<T> : MudDropZone<T>
{
}
