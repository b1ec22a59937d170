namespace PELSATRA.Nucleus.Authorization;

/// <summary>The features a company has; a permission linked to a feature is only granted where the user's company has it.</summary>
[Flags]
public enum CompanyFeatures
{
    None = 0,
    Orders = 1,
    Shipments = 2,
    Projects = 4,
    Timesheets = 8,
    WorkRequests = 16,
    Scheduling = 32
}

public static class PermissionNames
{
    public const string AccessAll = nameof(Permissions.AccessAll);
}

public static class CustomClaimTypes
{
    public const string Permissions = "Permissions";
    public const string DataKey = "DataKey";
}

public enum TenantType
{
    Company,
    SubGroup,
    Department
}

/// <summary>Implemented by data that is keyed to the tenant of its owner.</summary>
public interface IBottomLevelDataKey
{
    void SetBottomLevelDataKey(string key);
}
