/*
 * Builds the system message for a shipment update event, and only when the update changed the
 * status.
 */
using PELSATRA.Nucleus.Features.Generic.Notifications;
using PELSATRA.Repositories;

namespace PELSATRA.Nucleus.Features.Procurement.Shipments.Notifications
{
    internal class ShipmentUpdateEventHandler : BaseUpdateEventHandler<Shipment, ShipmentMessage>
    {
        public ShipmentUpdateEventHandler(IHttpContextAccessor accessor, IUnitOfWork unitOfWork)
            : base(accessor, unitOfWork)
        {
        }

        public override ShipmentMessage? CreateSystemMessage(UpdateEvent<Shipment> notification)
        {
            // When the old and new StatusId match, null is returned in place of a message, so
            // edits to other fields alone produce none.
            if (notification.OldItem.StatusId == notification.NewItem.StatusId)
                return null;

            return new ShipmentMessage
            {
                ItemId = notification.NewItem.Id,
                Content = UpdatedMessage()
            };
        }
    }
}
