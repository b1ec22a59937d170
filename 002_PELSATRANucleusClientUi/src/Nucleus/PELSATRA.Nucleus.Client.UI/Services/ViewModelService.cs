/*
 * Loads view models for a model type through reflection. If the type carries
 * GenerateControllerAttribute, it resolves IModelService<T> for that type from the service
 * provider, closes its generic Get method, calls it with a new ModelRequest and awaits the
 * returned ValueTask. Any exception is logged and leaves the result empty.
 */
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using PELSATRA;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Services;

namespace PELSATRA.Nucleus.Client.UI.Services;

public class ViewModelService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    public ViewModelService(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }
    
    public async ValueTask<IEnumerable<IViewModel>> GetViewModels(Type modelType)
    {
        var viewModels = Enumerable.Empty<IViewModel>();

        try
        {
            var attr = modelType.GetCustomAttribute<GenerateControllerAttribute>();
            if(attr != null)
            {
                _logger.Trace($"Service: IModelService<{modelType.Name}>");
                var viewModelType = typeof(IModelService<>).MakeGenericType(modelType);
                // Asks for the overload with one generic parameter taking IModelRequest; the
                // attribute's Response type picks the generic argument, and the model type is used
                // when Response is null.
                var method = viewModelType.GetMethod("Get", 1, new[] { typeof(IModelRequest) })?.MakeGenericMethod(attr.Response ?? modelType);

                var generics = string.Join(", ", method?.GetGenericArguments().Select(p => p.Name) ?? Enumerable.Empty<string>());
                var parameters = string.Join(", ", method?.GetParameters().Select(p => p.ParameterType.Name) ?? Enumerable.Empty<string>());

                _logger.Trace($"GetMethod: {method?.Name}<{generics}>({parameters})");
                // Throws when no IModelService<T> is registered; the catch below turns that into
                // an empty result.
                var service = _serviceProvider.GetRequiredService(viewModelType);
                if (method != null && service != null)
                {
                    _logger.Trace("Calling GetMethod");
                    var task = method.Invoke(service, new object[] { new ModelRequest() });
                    if (task != null)
                    {
                        _logger.Trace($"object is ValueTask: {task is ValueTask}");
                        _logger.Trace($"object is ValueTask<IServiceResponse<IEnumerable<IViewModel>>?>: {task is ValueTask<IServiceResponse<IEnumerable<IViewModel>>?>}");
                        // This pattern matches only when Get returns exactly this ValueTask type;
                        // a ValueTask with any other result type falls through to the dynamic
                        // branch.
                        if (task is ValueTask<IServiceResponse<IEnumerable<IViewModel>>?> typedTask)
                        {
                            _logger.Trace("object from invoke: ValueTask<IServiceResponse<IEnumerable<IViewModel>>?>");
                            await typedTask.AsTask();
                            var response = typedTask.Result;
                            viewModels = response?.Result ?? Enumerable.Empty<IViewModel>();
                        }
                        else
                        {
                            _logger.Trace($"object from invoke: {task.GetType().FullName}");
                            object valueTask = task;

                            // Dynamic binding calls AsTask on whatever ValueTask came back, so any
                            // response type can be awaited.
                            await ((Task) ((dynamic)valueTask).AsTask());

                            // The first Result is the response, the second is its Result property;
                            // both are bound at runtime.
                            viewModels = ((dynamic)valueTask).Result?.Result ?? Enumerable.Empty<IViewModel>();
                        }
                    }
                }
            }
            
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
        }

        // Drops WorkOrderViewModel items named "Default", also from results of the typed branch.
        viewModels = viewModels.Where(v => v is not WorkOrderViewModel { Name: "Default" });

        return viewModels;
    }
}
