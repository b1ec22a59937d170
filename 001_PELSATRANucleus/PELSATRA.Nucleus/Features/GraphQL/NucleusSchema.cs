using System.Reflection;
using GraphQL;
using GraphQL.Resolvers;
using GraphQL.Types;

namespace PELSATRA.Nucleus.Features.GraphQL;

/// <summary>
/// The GraphQL endpoint's schema: the data library's types (<see cref="ModelGraphTypes"/>), the lists the client
/// queries and the orders it creates, each answered by the model's MediatR handler, so that the rules of the
/// handlers (which rows the user may see) and of the commands apply as they do on the REST routes.
/// </summary>
public class NucleusSchema : Schema
{
    /// <summary>The list fields of the query, each the models of <c>GetAllQuery&lt;Model&gt;</c>.</summary>
    private static readonly (string Name, Type Model)[] Lists =
    {
        ("orders", typeof(Order)),
        ("projects", typeof(Project)),
        ("suppliers", typeof(Supplier)),
        ("chargeNumbers", typeof(ChargeNumber)),
        ("timesheets", typeof(Timesheet)),
        ("users", typeof(User))
    };

    /// <summary>The create fields of the mutation, each <c>create{Model}(newEntity: {Model}Input)</c> through <c>CreateCommand&lt;Model, Model&gt;</c>.</summary>
    private static readonly Type[] Creates = { typeof(Order) };

    public NucleusSchema(IServiceProvider services) : base(services)
    {
        var types = new ModelGraphTypes(typeof(User).Assembly);
        foreach (var type in types.All)
        {
            RegisterType(type);
        }

        var query = new ObjectGraphType { Name = "Query" };
        foreach (var (name, model) in Lists)
        {
            query.AddField(new FieldType
            {
                Name = name,
                ResolvedType = new ListGraphType(types.Object(model)!),
                Resolver = new FuncFieldResolver<object?>(Resolver(nameof(GetAll), model))
            });
        }

        var mutation = new ObjectGraphType { Name = "Mutation" };
        foreach (var model in Creates)
        {
            mutation.AddField(new FieldType
            {
                Name = "create" + model.Name,
                ResolvedType = types.Object(model),
                Arguments = new QueryArguments(new QueryArgument(types.Input(model)!) { Name = "newEntity" }),
                Resolver = new FuncFieldResolver<object?>(Resolver(nameof(Create), model))
            });
        }

        Query = query;
        Mutation = mutation;
    }

    private static Func<IResolveFieldContext, ValueTask<object?>> Resolver(string method, Type model) =>
        typeof(NucleusSchema).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.MakeGenericMethod(model)
            .CreateDelegate<Func<IResolveFieldContext, ValueTask<object?>>>();

    private static async ValueTask<object?> GetAll<TModel>(IResolveFieldContext context) =>
        Result(await Send(context, new GetAllQuery<TModel>()));

    private static async ValueTask<object?> Create<TModel>(IResolveFieldContext context) =>
        Result(await Send(context, new CreateCommand<TModel, TModel>(context.GetArgument<TModel>("newEntity"))));

    private static async Task<IServiceResponse<T>> Send<T>(IResolveFieldContext context, IRequest<IServiceResponse<T>> request)
    {
        try
        {
            return await context.RequestServices!.GetRequiredService<IMediator>().Send(request, context.CancellationToken);
        }
        catch (Exception e) when (e is PermissionsException or FluentValidation.ValidationException)
        {
            throw new ExecutionError(e is FluentValidation.ValidationException validation
                ? string.Join(" ", validation.Errors.Select(f => f.ErrorMessage))
                : e.Message, e);
        }
    }

    /// <summary>The handler's result, or its messages as the field's error.</summary>
    private static object? Result<T>(IServiceResponse<T> response) =>
        response.Succeeded ? response.Result : throw new ExecutionError(string.Join(" ", response.Messages));
}
