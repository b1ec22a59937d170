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
/// whose inverse navigation is <see cref="AssociatedFields"/>. Without a <see cref="DeleteBehavior"/>, the
/// relationship deletes as EF Core's convention gives it.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public abstract class RelationshipAttribute : Attribute
{
    protected RelationshipAttribute(Type related, string navigationProperty, string associatedFields,
        Relationship relationship, DeleteBehavior? deleteBehavior)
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
    public DeleteBehavior? DeleteBehavior { get; }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class HasManyWithOneAttribute : RelationshipAttribute
{
    public HasManyWithOneAttribute(Type related, string navigationProperty, string associatedFields)
        : base(related, navigationProperty, associatedFields, Relationship.OneToMany, null)
    {
    }

    public HasManyWithOneAttribute(Type related, string navigationProperty, string associatedFields,
        Relationship relationship, DeleteBehavior deleteBehavior)
        : base(related, navigationProperty, associatedFields, relationship, deleteBehavior)
    {
    }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class HasManyWithManyAttribute : RelationshipAttribute
{
    public HasManyWithManyAttribute(Type related, string navigationProperty, string associatedFields)
        : base(related, navigationProperty, associatedFields, Relationship.ManyToMany, null)
    {
    }

    public HasManyWithManyAttribute(Type related, string navigationProperty, string associatedFields,
        Relationship relationship, DeleteBehavior deleteBehavior)
        : base(related, navigationProperty, associatedFields, relationship, deleteBehavior)
    {
    }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class HasOneWithOneAttribute : RelationshipAttribute
{
    public HasOneWithOneAttribute(Type related, string navigationProperty, string associatedFields)
        : base(related, navigationProperty, associatedFields, Relationship.OneToOne, null)
    {
    }

    public HasOneWithOneAttribute(Type related, string navigationProperty, string associatedFields,
        Relationship relationship, DeleteBehavior deleteBehavior)
        : base(related, navigationProperty, associatedFields, relationship, deleteBehavior)
    {
    }
}
