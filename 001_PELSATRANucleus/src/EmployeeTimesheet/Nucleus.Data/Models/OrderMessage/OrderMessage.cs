/*
 * Stores messages attached to an order in the OrderMessages table. Content, owner and the required
 * item link all come from BaseMessage<Order>.
 */
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.ViewModels;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PELSATRA.Nucleus.Data.Models
{
    [GenerateController("api/OrderMessage", typeof(OrderMessageInput), typeof(MessageViewModel))]
    [GraphQLInputObject("OrderMessageInput")]
    [GraphQLObject]
    [Table("OrderMessages")]
    public class OrderMessage : BaseMessage<Order>, IMessageModel<Order>
    {

    }
}
