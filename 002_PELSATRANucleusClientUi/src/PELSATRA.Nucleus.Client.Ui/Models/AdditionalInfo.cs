/*
 * Holds a named string value, its Type, and a list of drop-down choices that starts empty.
 */
using Microsoft.AspNetCore.Components.Forms;

namespace PELSATRA.Nucleus.Client.UI.Models;

public class AdditionalInfo
{
    public string Name { get; set; }
    public string Value { get; set; }
    public Type ValueType { get; set; }

    public List<string> DropDownValues { get; set; } = new();
}
