namespace PELSATRA.Nucleus.Data.Controllers;

/// <summary>The permission (a <see cref="Authorization.Permissions"/> name) that the model's generated POST route requires.</summary>
[AttributeUsage(AttributeTargets.Class)]
public class PostPermissionAttribute : Attribute
{
    public string Permission { get; set; }
}

/// <summary>The permission that the model's generated PUT route requires.</summary>
[AttributeUsage(AttributeTargets.Class)]
public class PutPermissionAttribute : Attribute
{
    public string Permission { get; set; }
}

/// <summary>The permission that the model's generated DELETE route requires.</summary>
[AttributeUsage(AttributeTargets.Class)]
public class DeletePermissionAttribute : Attribute
{
    public string Permission { get; set; }
}
