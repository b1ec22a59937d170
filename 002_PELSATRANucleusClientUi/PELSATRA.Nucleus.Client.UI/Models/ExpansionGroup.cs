namespace PELSATRA.Nucleus.Client.UI.Models;

/// <summary>An expansion panel of a form: the fields whose GroupName is <see cref="Name"/>. Sorts "_default" (the fields outside a group) first, then by name.</summary>
public class ExpansionGroup : IComparable<ExpansionGroup>
{
    public string Name { get; set; } = "";
    public bool IsExpanded { get; set; }

    public int CompareTo(ExpansionGroup? other)
    {
        if (other is null) return 1;
        if (Name == other.Name) return 0;
        if (Name == "_default") return -1;
        if (other.Name == "_default") return 1;
        return string.Compare(Name, other.Name, StringComparison.Ordinal);
    }

    public override string ToString() => Name;
}
