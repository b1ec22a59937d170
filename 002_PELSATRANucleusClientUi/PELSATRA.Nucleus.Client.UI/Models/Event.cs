namespace PELSATRA.Nucleus.Client.UI.Models;

/// <summary>One user's share of a scheduled event: the scheduler shows one row per event and user.</summary>
public class Event
{
    public int Id { get; set; }
    public DateTime Start { get; set; }
    public DateTime End { get; set; }

    /// <summary>Hours a day.</summary>
    public decimal Hours { get; set; }

    public int ProjectId { get; set; }
    public int UserId { get; set; }
}
