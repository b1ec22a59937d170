/*
 * Describes one line on an order with its cost, quantity and description. The part number and item
 * link default to empty strings.
 */
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.ViewModels;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PELSATRA.Nucleus.Data.Models
{
    [GenerateController("api/OrderItem", typeof(OrderItemInput), typeof(OrderItemViewModel))]
    [GraphQLInputObject("OrderItemInput")]
    [GraphQLObject]
    public class OrderItem : BaseAuditableModel
    {
        [Required]
        public decimal Cost { get; set; }
        [Required]
        public string Description { get; set; }
        [DefaultValue("")]
        public string LinkToItem { get; set; }
        /// <summary>
        /// The order link is optional, and both Order and OrderId are marked UpdateNotAllowed.
        /// </summary>
        [UpdateNotAllowed]
        [ForeignKey("OrderId")]
        public Order Order { get; set; }
        [UpdateNotAllowed]
        public int? OrderId { get; set; }
        [DefaultValue("")]
        public string PartNumber { get; set; }
        [Required]
        public int Quantity { get; set; }
    }
}
