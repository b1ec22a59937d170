/*
 * Stores messages attached to a shipment in the ShipmentMessages table. Content, owner and the
 * required item link all come from BaseMessage<Shipment>.
 */
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.ViewModels;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PELSATRA.Nucleus.Data.Models
{
    [GenerateController("api/ShipmentMessage", typeof(ShipmentMessageInput), typeof(MessageViewModel))]
    [GraphQLInputObject("ShipmentMessageInput")]
    [GraphQLObject]
    [Table("ShipmentMessages")]
    public class ShipmentMessage : BaseMessage<Shipment>, IMessageModel<Shipment>
    {

    }
}
