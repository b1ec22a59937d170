/*
 * Carries only a name, for nested objects selected by name alone.
 */
using PELSATRA.Nucleus.Data.Models;

namespace PELSATRA.Nucleus.Client.UI.GraphQL.CustomTypes;

public class NameOnlyType
{
    public string Name { get; set; }
}
