using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Conventions;
using PELSATRA.EFCore;
using PELSATRA.EFCore.Attributes.Relationships;
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Data.Models;

namespace PELSATRA.Nucleus.Data;

/// <summary>
/// The application's database and the authorization tables, in one context. Every model of the data
/// library is mapped; the mapping is read from the models' marks (<see cref="DiscriminatorAttribute"/>,
/// the relationship attributes, <see cref="UpdateNotAllowedAttribute"/>) and their data annotations.
/// Rows whose IsDeleted is true are hidden from queries; saving stamps CreatedOn and UpdatedOn.
/// </summary>
public class ApplicationDbContext : DbContext, IApplicationDbContext, IAuthorizeDbContext
{
    private const string ModelsNamespace = "PELSATRA.Nucleus.Data.Models";

    private static readonly ConcurrentDictionary<Type, string[]> UpdateNotAllowedMembers = new();

    /// <summary>Every model of the data library: the non-abstract <see cref="BaseModel"/> classes of its Models namespaces.</summary>
    private static readonly List<Type> ModelTypes = typeof(User).Assembly.GetTypes()
        .Where(t => t.IsClass && !t.IsAbstract && t.IsSubclassOf(typeof(BaseModel))
                    && t.Namespace != null && t.Namespace.StartsWith(ModelsNamespace))
        .OrderBy(t => t.FullName)
        .ToList();

    public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options) : base(options)
    {
    }

    public DbSet<ChargeNumber> ChargeNumbers { get; set; }
    public DbSet<OrderInvoiceItem> OrderInvoiceItems { get; set; }
    public DbSet<OrderInvoice> OrderInvoices { get; set; }
    public DbSet<OrderItem> OrderItems { get; set; }
    public DbSet<OrderPaymentMethod> OrderPaymentMethods { get; set; }
    public DbSet<Order> Orders { get; set; }
    public DbSet<ProjectPriority> ProjectPriorities { get; set; }
    public DbSet<ProjectRecord> ProjectRecords { get; set; }
    public DbSet<Project> Projects { get; set; }
    public DbSet<ProjectTag> ProjectTags { get; set; }
    public DbSet<ProjectTemplate> ProjectTemplates { get; set; }
    public DbSet<PurchaseOrderType> PurchaseOrderType { get; set; }
    public DbSet<PurchasingType> PurchasingTypes { get; set; }
    public DbSet<ShipmentItem> ShipmentItems { get; set; }
    public DbSet<Shipment> Shipments { get; set; }
    public DbSet<SupplierContact> SupplierContacts { get; set; }
    public DbSet<Supplier> Suppliers { get; set; }
    public DbSet<LaborRate> LaborRates { get; set; }
    public DbSet<Dependency> Dependencies { get; set; }
    public DbSet<BaseTask> Tasks { get; set; }
    public DbSet<WorkOrderPriority> WorkOrderPriorities { get; set; }
    public DbSet<WorkOrder> WorkOrders { get; set; }
    public DbSet<WorkOrderTag> WorkOrderTags { get; set; }
    public DbSet<DefaultTask> DefaultTasks { get; set; }
    public DbSet<TimesheetRecord> TimesheetRecords { get; set; }
    public DbSet<Timesheet> Timesheets { get; set; }
    public DbSet<HubFile> Files { get; set; }
    public DbSet<OrderStatus> OrderStatuses { get; set; }
    public DbSet<ProjectRecordStatus> ProjectRecordStatuses { get; set; }
    public DbSet<ProjectStatus> ProjectStatuses { get; set; }
    public DbSet<ShipmentStatus> ShipmentStatuses { get; set; }
    public DbSet<TimesheetStatus> TimesheetStatuses { get; set; }
    public DbSet<User> Users { get; set; }
    public DbSet<UserStatus> UserStatuses { get; set; }
    public DbSet<WorkOrderStatus> WorkOrderStatuses { get; set; }

    public DbSet<TenantBase> Tenants { get; set; }
    public DbSet<UserToRole> UserToRoles { get; set; }
    public DbSet<UserDataHierarchical> DataAccess { get; set; }
    public DbSet<RoleToPermissions> RolesToPermissions { get; set; }
    public DbSet<FeaturesForUser> FeaturesForUsers { get; set; }

    /// <summary>
    /// The models mark required members with [Required] and required relationships with non-nullable keys:
    /// a string or a navigation without them may be null, although the projects compile with nullable
    /// annotations on.
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        configurationBuilder.Conventions.Remove(typeof(NonNullableReferencePropertyConvention));
        configurationBuilder.Conventions.Remove(typeof(NonNullableNavigationConvention));
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        foreach (var type in ModelTypes)
        {
            modelBuilder.Entity(type);
        }

        ConfigureDocuments(modelBuilder);
        ConfigureAuthorization(modelBuilder);
        ConfigureHierarchies(modelBuilder);
        ConfigureRelationships(modelBuilder);
        ConfigureUserReferences(modelBuilder);
        ConfigureSoftDelete(modelBuilder);
        ConfigureAlwaysLoaded(modelBuilder);
        ConfigureDefaultValues(modelBuilder);
    }

    /// <summary>
    /// A property marked [DefaultValue] gets that value in the database when a new row leaves it unset. Not the members of
    /// a derived class of a hierarchy: its column is shared, and the rows of the other classes (a timesheet task beside the
    /// work order tasks) would get the value too.
    /// </summary>
    private static void ConfigureDefaultValues(ModelBuilder modelBuilder)
    {
        foreach (var entityType in modelBuilder.Model.GetEntityTypes().Where(e => e.ClrType.IsSubclassOf(typeof(BaseModel)) && !e.IsOwned() && e.BaseType == null))
        {
            foreach (var property in entityType.GetDeclaredProperties().Where(p => p.PropertyInfo != null))
            {
                var defaultValue = property.PropertyInfo!.GetCustomAttribute<System.ComponentModel.DefaultValueAttribute>();
                if (defaultValue?.Value != null)
                {
                    property.SetDefaultValue(defaultValue.Value);
                }
            }
        }
    }

    /// <summary>
    /// The related rows the models' own members and the rules read (AssigneesIds, the assignee checks, the
    /// project's manager) and the update handlers replace as a whole (Assignees, Files): loaded with the model
    /// wherever it is read.
    /// </summary>
    private static void ConfigureAlwaysLoaded(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<WorkOrder>().Navigation(w => w.Assignees).AutoInclude();
        modelBuilder.Entity<WorkOrder>().Navigation(w => w.Files).AutoInclude();
        modelBuilder.Entity<WorkOrder>().Navigation(w => w.Project).AutoInclude();
        modelBuilder.Entity<WorkOrderTask>().Navigation(t => t.Assignees).AutoInclude();
        // The project records are shown to whom their task's project names (CanViewProjectRecord), dated by their timesheet record.
        modelBuilder.Entity<ProjectRecord>().Navigation(r => r.Task).AutoInclude();
        modelBuilder.Entity<ProjectRecord>().Navigation(r => r.TimesheetRecord).AutoInclude();
        modelBuilder.Entity<BaseTask>().Navigation(t => t.Project).AutoInclude();

        // The companion task type a new request type gets is stored without a department.
        modelBuilder.Entity<WorkTaskType>().Property(t => t.Department).IsRequired(false);
    }

    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        PrepareSave();
        return base.SaveChanges(acceptAllChangesOnSuccess);
    }

    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        PrepareSave();
        return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
    }

    private static void ConfigureAuthorization(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<UserToRole>().HasKey(u => new { u.UserEmail, u.RoleName });
        modelBuilder.Entity<TenantBase>()
            .HasOne(t => t.Parent)
            .WithMany(t => t.Children)
            .HasForeignKey(t => t.ParentItemId);
        modelBuilder.Entity<Company>();
        modelBuilder.Entity<SubGroup>();
        modelBuilder.Entity<Department>();
    }

    /// <summary>
    /// [Discriminator(column, types)]: table per hierarchy on the column, each listed type stored under its
    /// class name. The work order types are not one hierarchy: the request types and the task types number
    /// their ids each from 1 (the app gives them max + 1), so each is a table of its own.
    /// </summary>
    private static void ConfigureHierarchies(ModelBuilder modelBuilder)
    {
        foreach (var entityType in Classes(modelBuilder))
        {
            var mark = entityType.ClrType.GetCustomAttribute<DiscriminatorAttribute>(false);
            if (mark == null)
            {
                continue;
            }

            var discriminator = modelBuilder.Entity(entityType.ClrType).HasDiscriminator(mark.Column, typeof(string));
            foreach (var type in mark.Types)
            {
                modelBuilder.Entity(type);
                discriminator.HasValue(type, type.Name);
            }
        }

        modelBuilder.Entity<WorkRequestType>().HasBaseType((Type)null);
        modelBuilder.Entity<WorkTaskType>().HasBaseType((Type)null);
        foreach (var type in new[] { typeof(WorkOrderType), typeof(WorkRequestType), typeof(WorkTaskType), typeof(WorkRequestTypeStatus), typeof(WorkRequestTypePipeline) })
        {
            modelBuilder.Entity(type).Property(nameof(BaseModel.Id)).ValueGeneratedNever();
        }
    }

    /// <summary>
    /// [HasManyWithOne], [HasManyWithMany] and [HasOneWithOne] on a model: the relationship from its
    /// NavigationProperty to Related, whose inverse navigation is AssociatedFields, deleting as DeleteBehavior
    /// where the mark gives one (a join row goes with either side), else as EF's conventions have it.
    /// The foreign key is the one a [ForeignKey] names on the dependent's navigation; many-to-many
    /// relationships get a join table each, named after the model and its navigation.
    /// </summary>
    private static void ConfigureRelationships(ModelBuilder modelBuilder)
    {
        foreach (var entityType in Classes(modelBuilder))
        {
            var type = entityType.ClrType;
            var builder = modelBuilder.Entity(type);
            foreach (var mark in OwnClasses(type, entityType.BaseType?.ClrType)
                         .SelectMany(c => c.GetCustomAttributes<RelationshipAttribute>(false)))
            {
                switch (mark)
                {
                    case HasManyWithManyAttribute:
                        builder.HasMany(mark.Related, mark.NavigationProperty)
                            .WithMany(mark.AssociatedFields)
                            .UsingEntity($"{type.Name}_{mark.NavigationProperty}",
                                right => right.HasOne(mark.Related).WithMany().OnDelete(mark.DeleteBehavior ?? DeleteBehavior.Cascade),
                                left => left.HasOne(type).WithMany().OnDelete(mark.DeleteBehavior ?? DeleteBehavior.Cascade));
                        break;
                    case HasManyWithOneAttribute:
                        var many = builder.HasMany(mark.Related, mark.NavigationProperty)
                            .WithOne(mark.AssociatedFields);
                        if (mark.DeleteBehavior is { } manyDelete)
                        {
                            many.OnDelete(manyDelete);
                        }

                        var manyKey = ForeignKeyName(mark.Related, mark.AssociatedFields);
                        if (manyKey != null)
                        {
                            many.HasForeignKey(manyKey);
                        }

                        break;
                    case HasOneWithOneAttribute:
                        var one = builder.HasOne(mark.Related, mark.NavigationProperty)
                            .WithOne(mark.AssociatedFields);
                        if (mark.DeleteBehavior is { } oneDelete)
                        {
                            one.OnDelete(oneDelete);
                        }

                        var ownKey = ForeignKeyName(type, mark.NavigationProperty);
                        var relatedKey = ForeignKeyName(mark.Related, mark.AssociatedFields);
                        if (ownKey != null)
                        {
                            one.HasForeignKey(type, ownKey);
                        }
                        else if (relatedKey != null)
                        {
                            one.HasForeignKey(mark.Related, relatedKey);
                        }

                        break;
                }
            }
        }
    }

    /// <summary>
    /// A model can point at users several times (Owner, UpdatedBy, ProjectManager...), while User holds
    /// only the assignee collections: each [ForeignKey] reference to User is its own relationship, with
    /// no inverse navigation.
    /// </summary>
    private static void ConfigureUserReferences(ModelBuilder modelBuilder)
    {
        foreach (var entityType in Classes(modelBuilder))
        {
            var type = entityType.ClrType;
            var baseType = entityType.BaseType?.ClrType;
            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                         .Where(p => p.PropertyType == typeof(User) && (baseType == null || !p.DeclaringType!.IsAssignableFrom(baseType))))
            {
                var key = property.GetCustomAttribute<ForeignKeyAttribute>()?.Name;
                if (key == null)
                {
                    continue;
                }

                modelBuilder.Entity(type).HasOne(typeof(User), property.Name).WithMany().HasForeignKey(key);
            }
        }
    }

    /// <summary>
    /// Lists of plain objects are stored as JSON in their owner's row. A batch request's specs keep their
    /// assignees' view models beside the ids: the job page shows them and sends the ids back from them.
    /// </summary>
    private static void ConfigureDocuments(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<WorkRequestTypePipeline>(pipeline =>
        {
            pipeline.OwnsMany(p => p.RequestUpdateBehaviors, b => b.ToJson());
            pipeline.OwnsMany(p => p.StatusUpdateBehaviors, b => b.ToJson());
        });
        modelBuilder.Entity<BatchRequest>().OwnsMany(b => b.Requests, specs =>
        {
            specs.ToJson();
            specs.OwnsMany(s => s.Assignees);
        });
    }

    /// <summary>
    /// Soft delete: every hierarchy of auditable models hides its rows whose IsDeleted is true, unless its
    /// root class is marked [NoQueryFilterNeeded].
    /// </summary>
    private static void ConfigureSoftDelete(ModelBuilder modelBuilder)
    {
        foreach (var entityType in Classes(modelBuilder)
                     .Where(e => e.BaseType == null && typeof(BaseAuditableModel).IsAssignableFrom(e.ClrType)))
        {
            if (entityType.ClrType.GetCustomAttribute<NoQueryFilterNeeded>(true) != null)
            {
                continue;
            }

            var model = Expression.Parameter(entityType.ClrType, "model");
            var isDeleted = Expression.Property(model, nameof(BaseAuditableModel.IsDeleted));
            var filter = Expression.Lambda(Expression.NotEqual(isDeleted, Expression.Constant(true, typeof(bool?))), model);
            modelBuilder.Entity(entityType.ClrType).HasQueryFilter(filter);
        }
    }

    /// <summary>The entity types of the models (abstract roots included) and of the authorization tables.</summary>
    private static List<IMutableEntityType> Classes(ModelBuilder modelBuilder) =>
        modelBuilder.Model.GetEntityTypes()
            .Where(e => !e.IsOwned() && !e.HasSharedClrType
                        && (e.ClrType.IsSubclassOf(typeof(BaseModel)) && e.ClrType.Namespace!.StartsWith(ModelsNamespace)
                            || e.ClrType.Namespace == typeof(TenantBase).Namespace))
            .ToList();

    /// <summary>The class and its ancestors below the entity type it derives from: where its own members and marks are declared.</summary>
    private static IEnumerable<Type> OwnClasses(Type type, Type? baseEntityType)
    {
        for (var current = type; current != null && current != baseEntityType && current != typeof(object); current = current.BaseType)
        {
            yield return current;
        }
    }

    private static string? ForeignKeyName(Type type, string navigation) =>
        type.GetProperty(navigation)?.GetCustomAttribute<ForeignKeyAttribute>()?.Name;

    /// <summary>Stamps the auditable models, keys a new timesheet to its owner, and keeps the stored value of every [UpdateNotAllowed] member of a modified model.</summary>
    private void PrepareSave()
    {
        var now = DateTime.UtcNow;
        foreach (var entry in ChangeTracker.Entries().ToList())
        {
            if (entry.State == EntityState.Modified)
            {
                KeepUpdateNotAllowed(entry);
            }

            if (entry.Entity is not BaseAuditableModel)
            {
                continue;
            }

            switch (entry.State)
            {
                case EntityState.Added:
                    entry.Property(nameof(BaseAuditableModel.CreatedOn)).CurrentValue = now;
                    entry.Property(nameof(BaseAuditableModel.UpdatedOn)).CurrentValue = now;
                    if (entry.Entity is IBottomLevelDataKey keyed and BaseOwnerModel owned)
                    {
                        keyed.SetBottomLevelDataKey(OwnerDataKey(owned.OwnerId));
                    }

                    break;
                case EntityState.Modified:
                    Keep(entry.Property(nameof(BaseAuditableModel.CreatedOn)));
                    entry.Property(nameof(BaseAuditableModel.UpdatedOn)).CurrentValue = now;
                    break;
            }
        }
    }

    /// <summary>The DataKey of the tenant the owner is in: a new timesheet is keyed to its owner's tenant (and re-keyed when they move).</summary>
    private string OwnerDataKey(int ownerId) =>
        new CalcDataKey(this).CalcDataKeyForUser(Users.AsNoTracking().Where(u => u.Id == ownerId).Select(u => u.Email).FirstOrDefault() ?? "");

    private static void KeepUpdateNotAllowed(EntityEntry entry)
    {
        var members = UpdateNotAllowedMembers.GetOrAdd(entry.Metadata.ClrType, type => type
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.GetCustomAttribute<UpdateNotAllowedAttribute>() != null)
            .Select(p => p.Name)
            .ToArray());
        foreach (var member in members)
        {
            if (entry.Metadata.FindProperty(member) != null)
            {
                Keep(entry.Property(member));
            }
            else if (entry.Metadata.FindNavigation(member) is { IsCollection: false, IsOnDependent: true } navigation)
            {
                foreach (var key in navigation.ForeignKey.Properties)
                {
                    Keep(entry.Property(key.Name));
                }
            }
        }
    }

    private static void Keep(PropertyEntry property)
    {
        property.CurrentValue = property.OriginalValue;
        property.IsModified = false;
    }
}
