/*
 * Records an invoice against a required order, with its date, its total and its line items. A
 * required FileId gives the one-to-one link to the stored invoice file.
 */
using PELSATRA.Nucleus.Data.DTOs;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PELSATRA.Nucleus.Data.Models
{
    [GenerateController("api/OrderInvoice", typeof(OrderInvoiceInput), typeof(ViewModels.OrderInvoiceViewModel))]
    [HasManyWithOne(typeof(OrderInvoiceItem), "InvoiceItems", "Invoice")]
    [HasOneWithOne(typeof(HubFile), nameof(File), nameof(HubFile.OrderInvoice))]
    [GraphQLInputObject("OrderInvoiceInput")]
    [GraphQLObject]
    public class OrderInvoice : BaseAuditableModel
    {
        [ForeignKey("FileId")]
        public HubFile File { get; set; }
        [Required]
        public int FileId { get; set; }
        [Required]
        public DateTime InvoicedOn { get; set; }
        [Required]
        public decimal InvoiceTotal { get; set; }
        [ForeignKey("OrderId")]
        public Order Order { get; set; }
        [Required]
        public int OrderId { get; set; }
        public ICollection<OrderInvoiceItem> InvoiceItems { get; set; } = new List<OrderInvoiceItem>();
    }
}
