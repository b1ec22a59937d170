/*
 * Declares the authorization tables and the context calls that role, tenant and permission code
 * uses (Add, Set, Find and both SaveChanges). That code can therefore run against any context with
 * these members.
 */
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace PELSATRA.Nucleus.Authorization;

/// <summary>The authorization tables: tenants, roles and what each user may do and see.</summary>
public interface IAuthorizeDbContext
{
    DbSet<TenantBase> Tenants { get; set; }
    DbSet<UserToRole> UserToRoles { get; set; }
    DbSet<UserDataHierarchical> DataAccess { get; set; }
    DbSet<RoleToPermissions> RolesToPermissions { get; set; }
    DbSet<FeaturesForUser> FeaturesForUsers { get; set; }

    EntityEntry Add(object entity);

    DbSet<TEntity> Set<TEntity>() where TEntity : class;

    TEntity? Find<TEntity>(params object?[]? keyValues) where TEntity : class;

    int SaveChanges();

    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}
