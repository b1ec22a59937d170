/*
 * Blocks deleting a supplier that any order still references. When the update sets IsDeleted to
 * true, it looks for the first Order whose SupplierId equals the request's Id and throws
 * HasRelationshipsException if one exists.
 */
using PELSATRA.Nucleus.Features.Generic.Commands.Behaviors.Pre;
using PELSATRA.Nucleus.Services;
using PELSATRA.Repositories;
using System.Security.Claims;

namespace PELSATRA.Nucleus.Features.Procurement.Suppliers.Command.UpdateBehaviors.PreUpdate;

internal class OldDeleted : UpdatePreProcessor<Supplier, Supplier, Supplier>
{
    public OldDeleted(IHttpContextAccessor accessor, IUnitOfWork unitOfWork) : base(accessor, unitOfWork)
    {
    }

    protected override async ValueTask ShouldUpdate(ClaimsPrincipal user, Supplier request, Supplier oldItem, User currentUser)
    {
        if (request.IsDeleted == true)
        {
            // The lookup uses request.Id, not oldItem.Id, and a single matching order is enough to
            // refuse.
            var relationships = await _unitOfWork.Repository<Order>().Entities.FirstOrDefaultAsync(e => e.SupplierId == request.Id);
            if (relationships != null)
                throw new HasRelationshipsException();
        }
    }
}
