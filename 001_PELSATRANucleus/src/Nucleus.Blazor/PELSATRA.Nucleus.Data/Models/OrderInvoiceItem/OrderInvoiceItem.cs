/*
 * Records how many units of one order item appear on an invoice. The invoice link is optional.
 */
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.ViewModels;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PELSATRA.Nucleus.Data.Models
{
    [GenerateController("api/OrderInvoiceItem", typeof(OrderInvoiceItemCreateInput), typeof(OrderInvoiceItemUpdateInput), typeof(OrderInvoiceItemViewModel))]
    [GraphQLInputObject("OrderInvoiceItemInput")]
    [GraphQLObject]
    public class OrderInvoiceItem : BaseAuditableModel
    {
        [ForeignKey("InvoiceId")]
        public OrderInvoice Invoice { get; set; }
        public int? InvoiceId { get; set; }
        /// <summary>
        /// Item and ItemId are marked UpdateNotAllowed. The generated controller is given separate
        /// create and update input types.
        /// </summary>
        [UpdateNotAllowed]
        [ForeignKey("ItemId")]
        public OrderItem Item { get; set; }
        [Required]
        [UpdateNotAllowed]
        public int ItemId { get; set; }
        [Required]
        public int Quantity { get; set; }
    }
}
