// Stand-in for the maker's PELSATRA core library: the service envelope and request contracts
// shared by server and client.
namespace PELSATRA;

public interface IServiceResponse
{
    bool Succeeded { get; set; }
    ICollection<string> Messages { get; set; }
}

public interface IServiceResponse<T> : IServiceResponse
{
    T Result { get; set; }
}

/// <summary>A response that succeeded unless it says otherwise (callers build successes as <c>new ServiceResponse&lt;T&gt; { Result = ... }</c>).</summary>
public class ServiceResponse : IServiceResponse
{
    public bool Succeeded { get; set; } = true;
    public ICollection<string> Messages { get; set; } = new List<string>();

    public static IServiceResponse Success() => new ServiceResponse { Succeeded = true };

    public static IServiceResponse Failure(Exception e) =>
        new ServiceResponse { Succeeded = false, Messages = new List<string> { e.GetBaseException().Message } };
}

public class ServiceResponse<T> : IServiceResponse<T>
{
    public bool Succeeded { get; set; } = true;
    public ICollection<string> Messages { get; set; } = new List<string>();
    public T Result { get; set; }

    public static IServiceResponse<T> Success(T result) => new ServiceResponse<T> { Succeeded = true, Result = result };

    public static IServiceResponse<T> Failure(Exception e) => Failure(e, e.GetBaseException().Message);

    public static IServiceResponse<T> Failure(string message) => Failure(null, message);

    public static IServiceResponse<T> Failure(Exception? e, string message) =>
        new ServiceResponse<T> { Succeeded = false, Messages = new List<string> { message ?? e?.Message ?? "" } };

    public static IServiceResponse<T> NotFound<TModel>() =>
        Failure($"{typeof(TModel).Name} was not found.");

    public static IServiceResponse<T> Created<TModel>(T result) => Done<TModel>(result, "created");

    public static IServiceResponse<T> Updated(T result) => Done<T>(result, "updated");

    public static IServiceResponse<T> Updated<TModel>(T result) => Done<TModel>(result, "updated");

    public static IServiceResponse<T> Deleted(T result) => Done<T>(result, "deleted");

    public static IServiceResponse<T> Deleted<TModel>(T result) => Done<TModel>(result, "deleted");

    private static IServiceResponse<T> Done<TModel>(T result, string verb) => new ServiceResponse<T>
    {
        Succeeded = true,
        Result = result,
        Messages = new List<string> { $"{typeof(TModel).Name} was {verb}." }
    };
}

public interface IServiceRequest
{
}

public interface IServiceRequest<T> : IServiceRequest
{
    T Value { get; set; }
}

public class ServiceRequest<T> : IServiceRequest<T>
{
    public ServiceRequest()
    {
    }

    public ServiceRequest(T value) => Value = value;

    public T Value { get; set; }
}

public interface IModelRequest
{
    List<string> RelatedEntities { get; set; }
}

public interface IModelRequest<T> : IModelRequest
{
    T Value { get; set; }
}

public interface IPagenationRequest
{
    int CurrentPage { get; set; }
    int? PagePadding { get; set; }
    int? PageSize { get; set; }
}
