namespace PELSATRA.Nucleus.Services;

/// <summary>Reads and writes the models of <typeparamref name="TObj"/>: on the server through the handlers, on the client through the API.</summary>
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

    /// <summary>Adds or changes several models at once, each by the range rules of its model (POST <c>{route}/UpsertRange</c> on the client).</summary>
    ValueTask<IServiceResponse<IEnumerable<TResponse>>> UpsertRange<TRequest, TResponse>(IServiceRequest<IEnumerable<TRequest>> request);
}
