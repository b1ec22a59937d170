/*
 * Bulk order item operations on top of IModelService<OrderItem>. The caller picks the response
 * type, and for upserts also the request element type.
 */
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Utilities;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace PELSATRA.Nucleus.Services.ModelService.OrderItemService;

public interface IOrderItemService : IModelService<OrderItem>
{
    /// <summary>
    /// Deletes take item ids, and the mapped results come back as TResponse.
    /// </summary>
    ValueTask<IServiceResponse<IEnumerable<TResponse>>> DeleteRange<TResponse>(IServiceRequest<IEnumerable<int>> request);
    ValueTask<IServiceResponse<IEnumerable<TResponse>>> UpsertRange<TRequest, TResponse>(IServiceRequest<IEnumerable<TRequest>> request);
}
