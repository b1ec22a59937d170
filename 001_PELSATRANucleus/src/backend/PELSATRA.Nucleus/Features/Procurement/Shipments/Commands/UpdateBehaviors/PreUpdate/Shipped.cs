/*
 * Restricts updates to a shipment that is already Shipped; other shipments pass through unchanged.
 * The status must not change. A caller with the ship permission may alter only delivery and
 * tracking, the owner may alter only delivery, and anyone else is refused. The restriction reads
 * the wanted values, sets every ShipmentInput property to null through reflection, then writes
 * back only fields that differ from the stored shipment.
 */
using Microsoft.AspNetCore.Http;
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Features.Generic.Commands.Behaviors.Pre;
using PELSATRA.Repositories;
using System.Reflection;
using System.Security.Claims;

namespace PELSATRA.Nucleus.Features.Procurement.Shipments.Commands.UpdateBehaviors.PreUpdate;

class Shipped : UpdatePreProcessor<Shipment, ShipmentInput, ShipmentViewModel>
{
    public Shipped(IHttpContextAccessor accessor, IUnitOfWork unitOfWork) : base(accessor, unitOfWork)
    {
    }

    protected override ValueTask ShouldUpdate(ClaimsPrincipal user, ShipmentInput request, Shipment oldItem, User currentUser)
    {
        if (oldItem.StatusId == ShipmentStatus.Shipped)
        {
            if(oldItem.StatusId != request.StatusId)
            {
                throw new StatusChangeException<ShipmentStatus>(oldItem.StatusId, request.StatusId);
            }

            if (user.HasPermission(Permissions.CanShipShipment))
            {
                //prevent updates to anything besides delivery and tracking
                bool isDelivered = request.IsDelivered;
                string trackingNumber = request.TrackingNumber;

                //reset everything
                var properties = typeof(ShipmentInput).GetProperties();
                foreach (var property in properties)
                {
                    // SetValue with null gives value-type properties their default value, so a
                    // bool becomes false and a string becomes null.
                    property.SetValue(request, null);
                }

                //now set only the fields of the request that we want
                if (oldItem.IsDelivered != isDelivered)
                {
                    request.IsDelivered = isDelivered;
                }

                if (oldItem.TrackingNumber != trackingNumber)
                {
                    request.TrackingNumber = trackingNumber;
                }
            }
            else if (user.IsSameUserId(oldItem.OwnerId, currentUser?.Id))
            {
                bool isDelivered = request.IsDelivered;

                //reset everything
                var properties = typeof(ShipmentInput).GetProperties();
                foreach (var property in properties)
                {
                    property.SetValue(request, null);
                }

                //now set only the fields of the request that we want
                if (oldItem.IsDelivered != isDelivered)
                {
                    request.IsDelivered = isDelivered;
                }
            }
            else
            {
                throw new PermissionsException(Permissions.CanShipShipment);
            }
        }

        return ValueTask.CompletedTask;
    }
}
