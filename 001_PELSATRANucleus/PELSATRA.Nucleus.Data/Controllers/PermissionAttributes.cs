namespace PELSATRA.Nucleus.Data.Controllers;

/// <summary>The permission (a <see cref="Authorization.Permissions"/> name) that one of the model's generated routes requires.</summary>
[AttributeUsage(AttributeTargets.Class)]
public abstract class PermissionAttribute : Attribute
{
    public string Permission { get; set; }
}

/// <summary>The permission that the model's generated POST route requires.</summary>
public class PostPermissionAttribute : PermissionAttribute
{
}

/// <summary>The permission that the model's generated PUT route requires.</summary>
public class PutPermissionAttribute : PermissionAttribute
{
}

/// <summary>The permission that the model's generated DELETE route requires.</summary>
public class DeletePermissionAttribute : PermissionAttribute
{
}
