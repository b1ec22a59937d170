using System.Collections;
using System.Reflection;
using GraphQL;
using GraphQL.Resolvers;
using GraphQL.Types;
using PELSATRA.EFCore;
using PELSATRA.Nucleus.Data;

namespace PELSATRA.Nucleus.Features.GraphQL;

/// <summary>
/// The GraphQL types of the data library, made at start from its marks: an object type (named as the class) for
/// each class marked [GraphQLObject], an input type for each class marked [GraphQLInputObject] (named as the mark
/// says) and an enum type for each enum marked [GraphQLEnum]. Their fields are the classes' properties, camelCased,
/// except those marked [NoGraphQLField]; the classes those properties lead to get types of their own alike (an
/// input type "{Class}Input" when unmarked). A related row that the query did not load is read when asked for.
/// </summary>
public class ModelGraphTypes
{
    /// <summary>
    /// Nullable forms are unwrapped before this lookup, so int? maps as int; double and float both
    /// become GraphQL Float.
    /// </summary>
    private static readonly Dictionary<Type, Type> Scalars = new()
    {
        [typeof(string)] = typeof(StringGraphType),
        [typeof(int)] = typeof(IntGraphType),
        [typeof(short)] = typeof(ShortGraphType),
        [typeof(long)] = typeof(LongGraphType),
        [typeof(byte)] = typeof(ByteGraphType),
        [typeof(decimal)] = typeof(DecimalGraphType),
        [typeof(double)] = typeof(FloatGraphType),
        [typeof(float)] = typeof(FloatGraphType),
        [typeof(bool)] = typeof(BooleanGraphType),
        [typeof(DateTime)] = typeof(DateTimeGraphType),
        [typeof(DateTimeOffset)] = typeof(DateTimeOffsetGraphType),
        [typeof(DateOnly)] = typeof(DateOnlyGraphType),
        [typeof(TimeOnly)] = typeof(TimeOnlyGraphType),
        [typeof(Guid)] = typeof(GuidGraphType)
    };

    private readonly Assembly _assembly;
    private readonly Dictionary<Type, ObjectGraphType?> _objects = new();
    private readonly Dictionary<Type, ModelInputGraphType?> _inputs = new();
    /// <summary>
    /// The root type names start out taken, so a model class named Query or Mutation gets no type
    /// (null) and does not clash with the roots.
    /// </summary>
    private readonly HashSet<string> _names = new() { "Query", "Mutation" };

    public ModelGraphTypes(Assembly assembly)
    {
        _assembly = assembly;
        var types = assembly.GetTypes().Where(t => !t.IsGenericTypeDefinition).ToList();
        // Object types are made before input types, so when an input's name equals an object's,
        // the object keeps the name and the input is dropped.
        foreach (var type in types.Where(t => t.IsClass && t.GetCustomAttribute<GraphQLObjectAttribute>(false) != null))
        {
            Object(type);
        }

        foreach (var type in types.Where(t => t.IsClass && t.GetCustomAttribute<GraphQLInputObjectAttribute>(false) != null))
        {
            Input(type);
        }

        Enums = types.Where(t => t.IsEnum && t.GetCustomAttribute<GraphQLEnumAttribute>(false) != null)
            .Select(t => (IGraphType)Activator.CreateInstance(typeof(EnumerationGraphType<>).MakeGenericType(t))!)
            .ToList();
    }

    /// <summary>Every type made, to register with the schema.</summary>
    public IEnumerable<IGraphType> All =>
        _objects.Values.OfType<IGraphType>().Concat(_inputs.Values.OfType<IGraphType>()).Concat(Enums);

    private List<IGraphType> Enums { get; }

    /// <summary>The object type of <paramref name="type"/>, made on first use; null when it has no fields or its name is taken.</summary>
    public ObjectGraphType? Object(Type type)
    {
        if (_objects.TryGetValue(type, out var existing))
        {
            return existing;
        }

        // Stored before its fields are walked, so a property that leads back to this class,
        // directly or through others, gets this same type and does not recurse forever.
        var graphType = Named(new ObjectGraphType(), type.Name);
        _objects[type] = graphType;
        if (graphType == null)
        {
            return null;
        }

        foreach (var property in Properties(type))
        {
            var field = Field(property, OutputType);
            if (field != null)
            {
                // Navigation properties to models can read their rows on demand (see Related);
                // other values are read from the source as they are. Each lambda captures its own
                // loop property.
                field.Resolver = IsRelated(property.PropertyType) ? new FuncFieldResolver<object?>(ctx => Related(ctx, property)) : new FuncFieldResolver<object?>(ctx => property.GetValue(ctx.Source));
                graphType.AddField(field);
            }
        }

        // GraphQL does not allow an object type without fields, so such a type is stored as null,
        // which leaves it out of All.
        return graphType.Fields.Count > 0 ? graphType : _objects[type] = null;
    }

    /// <summary>The input type of <paramref name="type"/>: named by its [GraphQLInputObject] mark, else "{Class}Input".</summary>
    public ModelInputGraphType? Input(Type type)
    {
        if (_inputs.TryGetValue(type, out var existing))
        {
            return existing;
        }

        var name = type.GetCustomAttribute<GraphQLInputObjectAttribute>(false)?.InputTypeName ?? type.Name + "Input";
        var graphType = Named(new ModelInputGraphType(type), name);
        _inputs[type] = graphType;
        if (graphType == null)
        {
            return null;
        }

        foreach (var property in Properties(type))
        {
            var field = Field(property, InputType);
            if (field != null)
            {
                graphType.AddField(field);
                // ParseDictionary looks properties up by field name, e.g. field "dueDate" for
                // property DueDate.
                graphType.Properties[field.Name] = property;
            }
        }

        return graphType.Fields.Count > 0 ? graphType : _inputs[type] = null;
    }

    private TGraphType? Named<TGraphType>(TGraphType graphType, string name) where TGraphType : IGraphType
    {
        if (!_names.Add(name))
        {
            return default;
        }

        graphType.Name = name;
        return graphType;
    }

    /// <summary>
    /// A property hidden with new shows up twice in reflection; only the first one is kept, so each
    /// field name is unique.
    /// </summary>
    private static IEnumerable<PropertyInfo> Properties(Type type) =>
        type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.GetIndexParameters().Length == 0 && p.GetMethod != null && p.GetCustomAttribute<NoGraphQLFieldAttribute>() == null)
            .GroupBy(p => p.Name)
            .Select(g => g.First());

    /// <summary>A field for the property, typed by <paramref name="graphTypeOf"/>, or null when its type has no GraphQL type.</summary>
    private FieldType? Field(PropertyInfo property, Func<Type, IGraphType?> graphTypeOf)
    {
        var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
        var element = ElementType(type);
        // Only the first letter is lowered: "WorkOrderId" gives "workOrderId", and "ID" gives
        // "iD".
        var field = new FieldType { Name = char.ToLowerInvariant(property.Name[0]) + property.Name[1..] };
        var scalar = ScalarType(element ?? type);
        if (scalar != null)
        {
            // Scalars and enums are given as CLR graph types for the schema to create; model types
            // are the instances built here, so they go in ResolvedType instead.
            field.Type = element == null ? scalar : typeof(ListGraphType<>).MakeGenericType(scalar);
            return field;
        }

        // A property whose type maps to nothing, e.g. a class from another assembly or a
        // dictionary, gets no field.
        if (graphTypeOf(element ?? type) is not { } graphType)
        {
            return null;
        }

        field.ResolvedType = element == null ? graphType : new ListGraphType(graphType);
        return field;
    }

    private static Type? ScalarType(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        return Scalars.TryGetValue(type, out var scalar) ? scalar
            : type.IsEnum ? typeof(EnumerationGraphType<>).MakeGenericType(type)
            : null;
    }

    private IGraphType? OutputType(Type type) => IsOwnClass(type) ? Object(type) : null;

    /// <summary>
    /// ParseDictionary creates the instance with Activator.CreateInstance, so only concrete classes
    /// with a parameterless constructor can be inputs; properties of any other class get no input
    /// field.
    /// </summary>
    private IGraphType? InputType(Type type) => IsOwnClass(type) && !type.IsAbstract && type.GetConstructor(Type.EmptyTypes) != null ? Input(type) : null;

    private bool IsOwnClass(Type type) => type.IsClass && type.Assembly == _assembly && !type.IsGenericTypeDefinition;

    /// <summary>The element type of a collection (other than a string), else null.</summary>
    private static Type? ElementType(Type type) =>
        type == typeof(string) || !typeof(IEnumerable).IsAssignableFrom(type) ? null
        : type.IsArray ? type.GetElementType()
        : type.GetInterfaces().Append(type).FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))?.GetGenericArguments()[0];

    private static bool IsRelated(Type type) => typeof(BaseModel).IsAssignableFrom(ElementType(type) ?? type);

    /// <summary>
    /// The related row(s) of a model's navigation property: as loaded with the model, or else read from the
    /// database (another query of the model by id that includes the navigation).
    /// </summary>
    private static async ValueTask<object?> Related(IResolveFieldContext context, PropertyInfo property)
    {
        var value = property.GetValue(context.Source);
        // The value as loaded stands when it is non-null and not an empty collection (an empty one
        // may just be unloaded). It also stands when the source is not a saved model (Id 0 or
        // less), since there is nothing to read.
        if ((value != null && value is not ICollection { Count: 0 }) || context.Source is not BaseModel { Id: > 0 } model)
        {
            return value;
        }

        // A scope of its own gives this field its own DbContext. Sibling fields can resolve at the
        // same time, and a DbContext takes one operation at a time.
        using var scope = context.RequestServices!.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var entityType = db.Model.FindEntityType(model.GetType());
        // Only EF navigations can be included; any other property is returned as it is.
        if (entityType == null || (entityType.FindNavigation(property.Name) == null && entityType.FindSkipNavigation(property.Name) == null))
        {
            return value;
        }

        // db.Set<TModel>() needs the model's runtime type as a type argument, so LoadWith is made
        // generic through reflection.
        var reloaded = await (Task<BaseModel?>)LoadWithMethod.MakeGenericMethod(model.GetType())
            .Invoke(null, new object[] { db, model.Id, property.Name, context.CancellationToken })!;
        return reloaded == null ? value : property.GetValue(reloaded);
    }

    private static readonly MethodInfo LoadWithMethod = typeof(ModelGraphTypes).GetMethod(nameof(LoadWith), BindingFlags.NonPublic | BindingFlags.Static)!;

    /// <summary>
    /// Untracked, as the context is disposed with the scope right after.
    /// </summary>
    private static async Task<BaseModel?> LoadWith<TModel>(ApplicationDbContext db, int id, string navigation, CancellationToken cancellationToken) where TModel : BaseModel =>
        await db.Set<TModel>().AsNoTracking().Where(m => m.Id == id).Include(navigation).FirstOrDefaultAsync(cancellationToken);
}

/// <summary>An input type of a class: its value is an instance of the class with the fields that have setters set.</summary>
public class ModelInputGraphType : InputObjectGraphType
{
    private readonly Type _type;

    public ModelInputGraphType(Type type) => _type = type;

    /// <summary>The property of each field.</summary>
    public Dictionary<string, PropertyInfo> Properties { get; } = new();

    /// <summary>
    /// Keys are GraphQL field names. A key without a mapped property or without a public setter is
    /// ignored; properties with no key keep what the constructor set.
    /// </summary>
    public override object ParseDictionary(IDictionary<string, object?> value)
    {
        var item = Activator.CreateInstance(_type)!;
        foreach (var (name, fieldValue) in value)
        {
            if (Properties.TryGetValue(name, out var property) && property.SetMethod is { IsPublic: true })
            {
                property.SetValue(item, Convert(fieldValue, property.PropertyType));
            }
        }

        return item;
    }

    /// <summary>A parsed field value as the property's type: lists become lists of the element type.</summary>
    private static object? Convert(object? value, Type type)
    {
        // Strings and other non-list values pass through as parsed. So do values for properties
        // that are neither arrays nor generic.
        if (value is not IEnumerable items || value is string || (!type.IsGenericType && !type.IsArray))
        {
            return value;
        }

        var elementType = type.IsArray ? type.GetElementType()! : type.GetGenericArguments()[0];
        // Elements are added as parsed, with no conversion of their own. For example, [1, 2] for
        // an int[] property becomes a List<int> and then an int[2].
        var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType))!;
        foreach (var item in items)
        {
            list.Add(item);
        }

        if (type.IsArray)
        {
            var array = Array.CreateInstance(elementType, list.Count);
            list.CopyTo(array, 0);
            return array;
        }

        // A List<T> fits IList<T>, ICollection<T> or IEnumerable<T> properties. For other generic
        // types, e.g. HashSet<T>, the parsed value is set as it came.
        return type.IsAssignableFrom(list.GetType()) ? list : value;
    }
}
