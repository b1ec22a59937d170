using System.Reflection;
using Humanizer;
using Newtonsoft.Json;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.ViewModels;

namespace PELSATRA.Nucleus.Client.UI.Models;

/// <summary>
/// How a work request type lays out its requests (stored as JSON in WorkRequestType.WorkOrderRequirements):
/// which fields the create form shows and requires, which the detail page shows and lets modify, and which
/// groups of fields are shown. Properties and groups are named by the fields' display names.
/// </summary>
public class CustomWorkOrder
{
    /// <summary>Create-form entries that are not one property's field: the file area, the LAN links and the assignees.</summary>
    private static readonly string[] ExtraCreateNames = { "Files", "Lan Links", "Request Specifications", nameof(WorkOrderViewModel.Assignees) };

    public List<CustomCreateProperty> CreateProperties { get; set; } = new();
    public List<CustomUpdateProperty> UpdateProperties { get; set; } = new();
    public List<CustomGroups> Groups { get; set; } = new();

    public IReadOnlyList<CustomCreateProperty> GetCreateProperties() => CreateProperties;

    public IReadOnlyList<CustomUpdateProperty> GetUpdateProperties() => UpdateProperties;

    /// <summary>Every field shown; the create form requires what the input requires; every field can be modified.</summary>
    public static CustomWorkOrder CreateDefault()
    {
        var createFields = DisplayedProperties(typeof(WorkOrderInput)).ToList();
        var updateFields = DisplayedProperties(typeof(WorkOrderUpdateViewModel)).ToList();

        return new CustomWorkOrder
        {
            CreateProperties = createFields
                .Select(f => new CustomCreateProperty { Name = f.Name, IsShown = true, IsRequired = f.Required })
                .Concat(ExtraCreateNames.Select(n => new CustomCreateProperty { Name = n, IsShown = true }))
                .GroupBy(p => p.Name).Select(g => g.First())
                .ToList(),
            UpdateProperties = updateFields
                .Select(f => new CustomUpdateProperty { Name = f.Name, IsShown = true, CanModify = true })
                .GroupBy(p => p.Name).Select(g => g.First())
                .ToList(),
            Groups = createFields.Concat(updateFields)
                .Select(f => f.Group)
                .Concat(new[] { "Files", "Lan Links", "Request Specifications" })
                .Where(g => g != null)
                .Distinct()
                .Select(g => new CustomGroups { Name = g!, IsShown = true })
                .ToList()
        };
    }

    /// <summary><paramref name="custom"/> with the entries it lacks taken from the default, and the ones no field has any more left out.</summary>
    public static CustomWorkOrder CheckCustomWorkOrder(CustomWorkOrder custom)
    {
        var defaults = CreateDefault();
        return new CustomWorkOrder
        {
            CreateProperties = defaults.CreateProperties
                .Select(d => custom.CreateProperties?.FirstOrDefault(p => p.Name == d.Name) ?? d)
                .ToList(),
            UpdateProperties = defaults.UpdateProperties
                .Select(d => custom.UpdateProperties?.FirstOrDefault(p => p.Name == d.Name) ?? d)
                .ToList(),
            Groups = defaults.Groups
                .Select(d => custom.Groups?.FirstOrDefault(g => g.Name == d.Name) ?? d)
                .ToList()
        };
    }

    public override bool Equals(object? obj) =>
        obj is CustomWorkOrder other && JsonConvert.SerializeObject(this) == JsonConvert.SerializeObject(other);

    public override int GetHashCode() => JsonConvert.SerializeObject(this).GetHashCode();

    /// <summary>The properties of <paramref name="type"/> that carry a Display attribute, under their display names (as the generic fields name them).</summary>
    private static IEnumerable<(string Name, string? Group, bool Required)> DisplayedProperties(Type type) =>
        type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Select(p => (Property: p, Display: p.GetCustomAttribute<PELSATRA.DisplayAttribute>()))
            .Where(p => p.Display != null)
            .Select(p => (p.Display!.Name ?? p.Property.Name.Humanize(LetterCasing.Title),
                          p.Display.GroupName,
                          p.Property.GetCustomAttribute<System.ComponentModel.DataAnnotations.RequiredAttribute>() != null));
}

public class CustomCreateProperty
{
    public string Name { get; set; } = "";
    public bool IsShown { get; set; } = true;
    public bool IsRequired { get; set; }
}

public class CustomUpdateProperty
{
    public string Name { get; set; } = "";
    public bool IsShown { get; set; } = true;
    public bool CanModify { get; set; } = true;
}

public class CustomGroups
{
    public string Name { get; set; } = "";
    public bool IsShown { get; set; } = true;
}
