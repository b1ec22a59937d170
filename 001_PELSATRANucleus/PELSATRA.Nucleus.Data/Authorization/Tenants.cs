/*
 * Keeps a tree of tenants in one table. Each tenant's DataKey is its parent's key followed by its
 * own id and an ending: "|" for companies and sub-groups, "*" for departments. New tenants go
 * through AddWithSaveChanges, which saves twice because the key is built from the id assigned on
 * the first save. MoveToNewParent swaps the old key prefix for the new one on the moved tenant, on
 * every tenant below it and on the timesheets under it. It does not save, so the caller must call
 * SaveChanges.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PELSATRA.Nucleus.Authorization;

/// <summary>
/// A node of the tenant tree: a company, its sub-groups and their departments. The DataKey lists the ids
/// from the company down ("1|4|9*"); the data of a user is keyed with the DataKey of the tenant they are in.
/// </summary>
public abstract class TenantBase
{
    protected TenantBase()
    {
    }

    protected TenantBase(string name, TenantBase? parent)
    {
        Name = name;
        Parent = parent;
    }

    [Key]
    public int TenantItemId { get; set; }

    [Required]
    [MaxLength(100)]
    public string Name { get; set; }

    [MaxLength(64)]
    public string DataKey { get; set; }

    public int? ParentItemId { get; set; }

    [ForeignKey(nameof(ParentItemId))]
    public TenantBase? Parent { get; set; }

    public ICollection<TenantBase> Children { get; set; } = new HashSet<TenantBase>();

    protected abstract string KeyEnding { get; }

    /// <summary>
    /// Reads the number before the first "|". For example, key "1|4|9*" gives company id 1.
    /// </summary>
    public int ExtractCompanyId() => int.Parse(DataKey.Substring(0, DataKey.IndexOf('|')));

    /// <summary>Moves this tenant under <paramref name="newParent"/>, re-keying it, everything below it and the timesheets keyed under it.</summary>
    public void MoveToNewParent(TenantBase newParent, IAuthorizeDbContext context)
    {
        if (this is Company)
        {
            throw new InvalidOperationException("A company cannot be moved.");
        }

        // A department takes no children. A new parent whose key starts with this key is this
        // tenant or one below it, and moving under it would make a loop.
        if (newParent is Department || newParent.DataKey.StartsWith(DataKey))
        {
            throw new InvalidOperationException($"{Name} cannot be moved under {newParent.Name}.");
        }

        // The old key is taken before SetDataKey replaces it, because it is the prefix used to
        // find every row to re-key.
        var oldKey = DataKey;
        Parent = newParent;
        ParentItemId = newParent.TenantItemId;
        SetDataKey();
        // The query compares stored keys, so this tenant's own row still matches and is excluded
        // by id. For example, moving sub-group 4 ("1|4|") under sub-group 7 ("1|7|") gives
        // "1|7|4|", and child "1|4|9*" becomes "1|7|4|9*". The trailing "|" keeps "1|4|" from
        // matching "1|45|".
        foreach (var child in context.Tenants.Where(t => t.DataKey.StartsWith(oldKey) && t.TenantItemId != TenantItemId).ToList())
        {
            child.DataKey = DataKey + child.DataKey.Substring(oldKey.Length);
        }

        // Timesheets keyed under the old prefix get the same prefix swap through
        // SetBottomLevelDataKey.
        foreach (var keyed in context.Set<PELSATRA.Nucleus.Data.Models.Timesheet>().Where(t => t.DataKey.StartsWith(oldKey)).ToList())
        {
            keyed.SetBottomLevelDataKey(DataKey + keyed.DataKey.Substring(oldKey.Length));
        }
    }

    /// <summary>
    /// A company has no parent, so id 1 gives "1|". Department 9 under "1|4|" gives "1|4|9*".
    /// </summary>
    protected void SetDataKey() => DataKey = (Parent?.DataKey ?? "") + TenantItemId + KeyEnding;

    protected static TTenant AddWithSaveChanges<TTenant>(TTenant tenant, IAuthorizeDbContext context) where TTenant : TenantBase
    {
        if (tenant.Parent != null)
        {
            // The parent passed in is replaced by the tenant loaded by its id, so the new row
            // links to the stored parent; an unknown id throws.
            tenant.Parent = context.Find<TenantBase>(tenant.Parent.TenantItemId)
                            ?? throw new InvalidOperationException($"Tenant {tenant.Parent.TenantItemId} was not found.");
        }

        if (tenant.Parent is Department)
        {
            throw new InvalidOperationException("A department cannot hold other tenants.");
        }

        // The first save gives the tenant its TenantItemId. SetDataKey then builds the key from
        // it, and the second save stores that key.
        context.Add(tenant);
        context.SaveChanges();
        tenant.SetDataKey();
        context.SaveChanges();
        return tenant;
    }
}

public class Company : TenantBase
{
    private Company()
    {
    }

    public Company(string name, CompanyFeatures allowedFeatures) : base(name, null) => AllowedFeatures = allowedFeatures;

    public CompanyFeatures AllowedFeatures { get; set; }

    protected override string KeyEnding => "|";

    public static Company AddTenantToDatabaseWithSaveChanges(string name, CompanyFeatures features, IAuthorizeDbContext context) =>
        AddWithSaveChanges(new Company(name, features), context);
}

public class SubGroup : TenantBase
{
    private SubGroup()
    {
    }

    public SubGroup(string name, TenantBase parent) : base(name, parent)
    {
    }

    protected override string KeyEnding => "|";

    public static SubGroup AddTenantToDatabaseWithSaveChanges(string name, TenantBase parent, IAuthorizeDbContext context) =>
        AddWithSaveChanges(new SubGroup(name, parent), context);
}

public class Department : TenantBase
{
    private Department()
    {
    }

    public Department(string name, TenantBase parent) : base(name, parent)
    {
    }

    protected override string KeyEnding => "*";

    public static Department AddTenantToDatabaseWithSaveChanges(string name, TenantBase parent, IAuthorizeDbContext context) =>
        AddWithSaveChanges(new Department(name, parent), context);
}
