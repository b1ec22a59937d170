namespace PELSATRA.Nucleus.Services;

/// <summary>Create, read, update and delete of one kind of model: the server's ModelService sends these
/// through MediatR, the client's through the model's REST routes (api/&lt;Model&gt;).</summary>
/// <typeparam name="TObj">The model the calls are about.</typeparam>
public interface IModelService<TObj> where TObj : class, IModel
{
    ValueTask<IServiceResponse<TResponse>> Create<TRequest, TResponse>(IModelRequest<TRequest> request)
        where TRequest : class
        where TResponse : class;

    ValueTask<IServiceResponse<TResponse>> Delete<TResponse>(IModelRequest<int> request) where TResponse : class;

    ValueTask<IServiceResponse<IEnumerable<TResponse>>> Get<TResponse>(IModelRequest request) where TResponse : class;

    ValueTask<IServiceResponse<IEnumerable<TResponse>>> Get<TResponse>(IPagenationRequest request) where TResponse : class;

    ValueTask<IServiceResponse<TResponse>> Get<TResponse>(IModelRequest<int> request) where TResponse : class;

    ValueTask<IServiceResponse<TResponse>> Update<TRequest, TResponse>(IModelRequest<TRequest> request)
        where TRequest : class
        where TResponse : class;
}
