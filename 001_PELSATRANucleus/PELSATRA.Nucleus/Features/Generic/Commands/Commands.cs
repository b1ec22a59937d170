/*
 * MediatR request messages for the generic create, update, delete, delete-range and upsert-range
 * operations. Each carries only its input: a request object, an id, or a sequence of either. Its
 * interface fixes what the handler answers with: a service response of TResponse, or of a sequence
 * of TResponse for the range commands.
 */
namespace PELSATRA.Nucleus.Features.Generic.Commands;

public class CreateCommand<TRequest, TResponse> : IRequest<IServiceResponse<TResponse>>
{
    public CreateCommand(TRequest value) => Value = value;

    public TRequest Value { get; set; }
}

public class UpdateCommand<TRequest, TResponse> : IRequest<IServiceResponse<TResponse>>
{
    public UpdateCommand(TRequest value) => Value = value;

    public TRequest Value { get; set; }
}

public class DeleteCommand<TResponse> : IRequest<IServiceResponse<TResponse>>
{
    public DeleteCommand(int id) => Id = id;

    public int Id { get; set; }
}

public class DeleteRangeCommand<TResponse> : IRequest<IServiceResponse<IEnumerable<TResponse>>>
{
    public DeleteRangeCommand(IEnumerable<int> ids) => Ids = ids;

    public IEnumerable<int> Ids { get; set; }
}

/// <summary>
/// Upserts is a single sequence of TRequest inputs, so one command can carry both new items and
/// changed ones.
/// </summary>
public class UpsertRangeCommand<TRequest, TResponse> : IRequest<IServiceResponse<IEnumerable<TResponse>>>
{
    public UpsertRangeCommand(IEnumerable<TRequest> upserts) => Upserts = upserts;

    public IEnumerable<TRequest> Upserts { get; set; }
}
