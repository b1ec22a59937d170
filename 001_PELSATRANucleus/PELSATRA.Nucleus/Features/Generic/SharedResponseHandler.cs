using System.Reflection;
using Microsoft.Extensions.DependencyInjection;

namespace PELSATRA.Nucleus.Features.Generic;

/// <summary>
/// Several models answer with the same response type (every message model with MessageViewModel), and the
/// queries and the delete command name only the response type. For those requests one handler is
/// registered that passes each request on to the handler of the model whose route was called (see
/// <see cref="RequestedModel"/>).
/// </summary>
public class SharedResponseHandler<TRequest, TResult> : IRequestHandler<TRequest, TResult> where TRequest : IRequest<TResult>
{
    private readonly IServiceProvider _provider;
    private readonly IHttpContextAccessor _accessor;
    private readonly IReadOnlyDictionary<Type, Type> _handlerByModel;

    public SharedResponseHandler(IServiceProvider provider, IHttpContextAccessor accessor, IReadOnlyDictionary<Type, Type> handlerByModel)
    {
        _provider = provider;
        _accessor = accessor;
        _handlerByModel = handlerByModel;
    }

    public Task<TResult> Handle(TRequest request, CancellationToken cancellationToken)
    {
        var model = RequestedModel.Of(_accessor.HttpContext);
        var handlerType = model != null && _handlerByModel.TryGetValue(model, out var type)
            ? type
            : throw new InvalidOperationException($"{typeof(TRequest).Name} is answered by several models; call it through a model's route.");
        var handler = (IRequestHandler<TRequest, TResult>)ActivatorUtilities.CreateInstance(_provider, handlerType);
        return handler.Handle(request, cancellationToken);
    }
}

public static class SharedResponseHandlers
{
    /// <summary>Registers the passing-on handlers for every response type that more than one model's route answers with.</summary>
    public static void Register(IServiceCollection services, IEnumerable<(Type Model, GenerateControllerAttribute Attribute)> models)
    {
        var handlers = Assembly.GetExecutingAssembly().GetTypes().Where(t => t.IsClass && !t.IsAbstract).ToList();
        var kinds = new[]
        {
            (Handler: typeof(Queries.GetAllQueryHandler<,>), Request: typeof(Queries.GetAllQuery<>), Many: true),
            (Handler: typeof(Queries.GetByIdQueryHandler<,>), Request: typeof(Queries.GetByIdQuery<>), Many: false),
            (Handler: typeof(Queries.GetWithPaginationQueryHandler<,>), Request: typeof(Queries.GetWithPaginationQuery<>), Many: true),
            (Handler: typeof(Commands.DeleteCommandHandler<,>), Request: typeof(Commands.DeleteCommand<>), Many: false)
        };
        foreach (var shared in models.GroupBy(m => m.Attribute.Response).Where(g => g.Count() > 1))
        {
            var response = shared.Key!;
            foreach (var kind in kinds)
            {
                var request = kind.Request.MakeGenericType(response);
                var result = typeof(IServiceResponse<>).MakeGenericType(kind.Many ? typeof(IEnumerable<>).MakeGenericType(response) : response);
                var byModel = shared.ToDictionary(m => m.Model, m =>
                {
                    var generic = kind.Handler.MakeGenericType(m.Model, response);
                    return handlers.FirstOrDefault(h => h.IsSubclassOf(generic)) ?? generic;
                });
                var dispatcher = typeof(SharedResponseHandler<,>).MakeGenericType(request, result);
                services.AddScoped(typeof(IRequestHandler<,>).MakeGenericType(request, result),
                    sp => ActivatorUtilities.CreateInstance(sp, dispatcher, (IReadOnlyDictionary<Type, Type>)byModel));
            }
        }
    }
}

/// <summary>The model whose generated route the current request called.</summary>
public static class RequestedModel
{
    private static readonly object Key = new();

    public static void Set(HttpContext context, Type model) => context.Items[Key] = model;

    public static Type? Of(HttpContext? context) => context?.Items[Key] as Type;
}
