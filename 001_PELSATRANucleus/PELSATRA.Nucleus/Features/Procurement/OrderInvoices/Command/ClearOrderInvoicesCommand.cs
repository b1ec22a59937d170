namespace PELSATRA.Nucleus.Features.Procurement.OrderInvoices.Command;

/// <summary>Removes every invoice of an order.</summary>
public class ClearOrderInvoicesCommand : IRequest<IServiceResponse>
{
    public int OrderId { get; set; }
}
