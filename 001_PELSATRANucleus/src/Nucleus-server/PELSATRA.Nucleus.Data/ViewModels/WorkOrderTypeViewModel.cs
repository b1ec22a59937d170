/*
 * Describes a type by name, department and required flag, and two instances are equal exactly when
 * their Id values match.
 */
using AutoMapper;
using System.ComponentModel.DataAnnotations;
using PELSATRA.Nucleus.Data.Models;

namespace PELSATRA.Nucleus.Data.ViewModels;

[AutoMap(typeof(WorkOrderType), ReverseMap = true)]
public class WorkOrderTypeViewModel : BaseViewModel
{
    public string? AdditionalData { get; set; }

    public string Department { get; set; } = "";

    public bool IsRequired { get; set; }

    [Required]
    public string Name { get; set; }

    /// <summary>
    /// Compares Id only, so a null or a non-matching type gives null?.Id, which never equals an int
    /// and returns false. Subclasses inherit this, so a subclass instance equals a base instance
    /// with the same Id.
    /// </summary>
    public override bool Equals(object obj) => (obj as WorkOrderTypeViewModel)?.Id == Id;

    public override int GetHashCode() => Id.GetHashCode();

    public override string ToString() => Name;
}
