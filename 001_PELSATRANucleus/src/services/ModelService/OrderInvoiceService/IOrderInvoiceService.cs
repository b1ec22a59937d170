/*
 * Invoice operations on top of IModelService<OrderInvoice>. The range calls return view models,
 * and ClearInvoices takes an IModelRequest<int> and returns an untyped response.
 */
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Utilities;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace PELSATRA.Nucleus.Services.ModelService.OrderInvoiceService;

public interface IOrderInvoiceService : IModelService<OrderInvoice>
{
    ValueTask<IServiceResponse> ClearInvoices(IModelRequest<int> request);
    /// <summary>
    /// Deletes take invoice ids, and upserts take OrderInvoiceInput.
    /// </summary>
    ValueTask<IServiceResponse<IEnumerable<OrderInvoiceViewModel>>> DeleteRange(IServiceRequest<IEnumerable<int>> request);
    ValueTask<IServiceResponse<IEnumerable<OrderInvoiceViewModel>>> UpsertRange(IServiceRequest<IEnumerable<OrderInvoiceInput>> request);
}
