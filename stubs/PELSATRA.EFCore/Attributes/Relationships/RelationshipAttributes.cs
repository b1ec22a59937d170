// Stand-in for the maker's PELSATRA.EFCore library: relationship marks read when the EF model is built.
using Microsoft.EntityFrameworkCore;

namespace PELSATRA.EFCore.Attributes.Relationships;

public enum Relationship
{
    OneToOne,
    OneToMany,
    ManyToMany
}

/// <summary>
/// A relationship from the marked class through <see cref="NavigationProperty"/> to <see cref="Related"/>,
/// whose inverse navigation is <see cref="AssociatedFields"/>.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public abstract class RelationshipAttribute : Attribute
{
    protected RelationshipAttribute(Type related, string navigationProperty, string associatedFields,
        Relationship relationship, DeleteBehavior deleteBehavior)
    {
        Related = related;
        NavigationProperty = navigationProperty;
        AssociatedFields = associatedFields;
        Relationship = relationship;
        DeleteBehavior = deleteBehavior;
    }

    public Type Related { get; }
    public string NavigationProperty { get; }
    public string AssociatedFields { get; }
    public Relationship Relationship { get; }
    public DeleteBehavior DeleteBehavior { get; }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class HasManyWithOneAttribute : RelationshipAttribute
{
    public HasManyWithOneAttribute(Type related, string navigationProperty, string associatedFields,
        Relationship relationship = Relationship.OneToMany, DeleteBehavior deleteBehavior = DeleteBehavior.ClientSetNull)
        : base(related, navigationProperty, associatedFields, relationship, deleteBehavior)
    {
    }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class HasManyWithManyAttribute : RelationshipAttribute
{
    public HasManyWithManyAttribute(Type related, string navigationProperty, string associatedFields,
        Relationship relationship = Relationship.ManyToMany, DeleteBehavior deleteBehavior = DeleteBehavior.Cascade)
        : base(related, navigationProperty, associatedFields, relationship, deleteBehavior)
    {
    }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class HasOneWithOneAttribute : RelationshipAttribute
{
    public HasOneWithOneAttribute(Type related, string navigationProperty, string associatedFields,
        Relationship relationship = Relationship.OneToOne, DeleteBehavior deleteBehavior = DeleteBehavior.ClientSetNull)
        : base(related, navigationProperty, associatedFields, relationship, deleteBehavior)
    {
    }
}
