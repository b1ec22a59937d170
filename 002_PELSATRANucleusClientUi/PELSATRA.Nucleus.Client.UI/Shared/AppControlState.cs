namespace PELSATRA.Nucleus.Client.UI.Shared;

/// <summary>Shared UI states of the application's controls.</summary>
public static class AppControlState
{
    /// <summary>What a form does with its model.</summary>
    public enum FormType
    {
        Create,
        Edit
    }
}
