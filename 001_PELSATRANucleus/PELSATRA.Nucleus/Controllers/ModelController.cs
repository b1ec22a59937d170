using System.Reflection;
using FluentValidation;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Controllers;
using PELSATRA.Nucleus.Data.Controllers;
using PELSATRA.Nucleus.Features.Generic;

namespace PELSATRA.Nucleus.Controllers;

/// <summary>
/// The routes of one model marked with <see cref="GenerateControllerAttribute"/>, each through the model's
/// <see cref="IModelService{TObj}"/>: GET all (or a page, given CurrentPage), GET by id, POST to create,
/// PUT to update, DELETE by id, and POST DeleteRange/UpsertRange for several items at once.
/// </summary>
[Authorize]
public class ModelController<TModel, TCreate, TUpdate, TResponse> : ControllerBase
    where TModel : BaseModel, IModel
    where TCreate : class
    where TUpdate : class
    where TResponse : class
{
    private readonly IModelService<TModel> _service;

    public ModelController(IModelService<TModel> service) => _service = service;

    [HttpGet]
    public Task<IActionResult> Get([FromQuery] PaginationRequest request) =>
        Answer(async () => Request.Query.ContainsKey(nameof(PaginationRequest.CurrentPage))
            ? await _service.Get<TResponse>((IPagenationRequest)request)
            : await _service.Get<TResponse>(new ModelRequest()));

    [HttpGet("{id:int}")]
    public Task<IActionResult> Get(int id) =>
        Answer(async () => await _service.Get<TResponse>(new ModelRequest<int> { Value = id }));

    [HttpPost]
    public Task<IActionResult> Create([FromBody] ModelRequest<TCreate> request) =>
        Answer(async () => await _service.Create<TCreate, TResponse>(request), typeof(PostPermissionAttribute));

    [HttpPut]
    public Task<IActionResult> Update([FromBody] ModelRequest<TUpdate> request) =>
        Answer(async () => await _service.Update<TUpdate, TResponse>(request), typeof(PutPermissionAttribute));

    [HttpDelete("{id:int}")]
    public Task<IActionResult> Delete(int id) =>
        Answer(async () => await _service.Delete<TResponse>(new ModelRequest<int> { Value = id }), typeof(DeletePermissionAttribute));

    /// <summary>
    /// The range commands check each item by their own rules (the hours one may change on which timesheet...):
    /// the model's verb permissions are those of its single create and delete.
    /// </summary>
    [HttpPost(nameof(ModelService<TModel>.DeleteRange))]
    public Task<IActionResult> DeleteRange([FromBody] ServiceRequest<IEnumerable<int>> request) =>
        Answer(async () => await RangeService().DeleteRange<TResponse>(request));

    [HttpPost(nameof(ModelService<TModel>.UpsertRange))]
    public Task<IActionResult> UpsertRange([FromBody] ServiceRequest<IEnumerable<TUpdate>> request) =>
        Answer(async () => await RangeService().UpsertRange<TUpdate, TResponse>(request));

    private ModelService<TModel> RangeService() =>
        _service as ModelService<TModel> ?? throw new NotSupportedException($"{typeof(TModel).Name} has no range commands.");

    /// <summary>Runs the call once the model's permission attribute for the verb is met, and answers its service response.</summary>
    private async Task<IActionResult> Answer(Func<Task<IServiceResponse>> call, Type? permissionAttribute = null)
    {
        try
        {
            RequestedModel.Set(HttpContext, typeof(TModel));
            var permission = permissionAttribute == null ? null : (typeof(TModel).GetCustomAttribute(permissionAttribute) as PermissionAttribute)?.Permission;
            if (permission != null && !User.HasPermission(Enum.Parse<Permissions>(permission)))
            {
                throw new PermissionsException(Enum.Parse<Permissions>(permission));
            }

            return ServiceResult(await call());
        }
        catch (Exception e)
        {
            return ServiceResult(e is ValidationException validation
                ? new ServiceResponse { Succeeded = false, Messages = validation.Errors.Select(f => f.ErrorMessage).ToList() }
                : ServiceResponse.Failure(e));
        }
    }

    private IActionResult ServiceResult(IServiceResponse response) => StatusCode(response switch
    {
        { Succeeded: true } => StatusCodes.Status200OK,
        _ when response.Messages.Any(m => m.StartsWith("User doesn't have")) => StatusCodes.Status403Forbidden,
        _ => StatusCodes.Status400BadRequest
    }, (object)response);
}

/// <summary>Adds a <see cref="ModelController{TModel,TCreate,TUpdate,TResponse}"/> for each model marked with <see cref="GenerateControllerAttribute"/>.</summary>
public class GeneratedControllerFeatureProvider : IApplicationFeatureProvider<ControllerFeature>
{
    public static IEnumerable<(Type Model, GenerateControllerAttribute Attribute)> Models() =>
        typeof(User).Assembly.GetTypes()
            .Where(t => t.IsClass && !t.IsAbstract)
            .SelectMany(t => t.GetCustomAttributes<GenerateControllerAttribute>(false).Select(a => (t, a)));

    public void PopulateFeature(IEnumerable<ApplicationPart> parts, ControllerFeature feature)
    {
        foreach (var (model, attribute) in Models())
        {
            var controller = typeof(ModelController<,,,>)
                .MakeGenericType(model, attribute.CreateInput, attribute.UpdateInput, attribute.Response ?? model)
                .GetTypeInfo();
            if (!feature.Controllers.Contains(controller))
            {
                feature.Controllers.Add(controller);
            }
        }
    }
}

/// <summary>Routes each generated controller at the route its model's attribute names.</summary>
public class GeneratedControllerRouteConvention : IControllerModelConvention
{
    public void Apply(ControllerModel controller)
    {
        if (!controller.ControllerType.IsGenericType || controller.ControllerType.GetGenericTypeDefinition() != typeof(ModelController<,,,>))
        {
            return;
        }

        var model = controller.ControllerType.GetGenericArguments()[0];
        var attribute = model.GetCustomAttributes<GenerateControllerAttribute>(false).First();
        controller.ControllerName = model.Name;
        foreach (var selector in controller.Selectors)
        {
            selector.AttributeRouteModel = new AttributeRouteModel(new RouteAttribute(attribute.Route));
        }
    }
}
