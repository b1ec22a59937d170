/*
 * Defines a purchase order. The name, supplier, project, full street address and expected date are
 * required, while the approver, purchaser, payment method and purchasing type are optional links.
 * The HasManyWithOne attributes tie the files, messages, invoices and items collections to the
 * matching navigation on each child type. Every collection starts as an empty list.
 */
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PELSATRA.Nucleus.Data.Models
{
    /// <summary>
    /// Each attribute names a collection on this class and its inverse navigation on the child
    /// type. Because both names use nameof, renaming either side shows up at compile time.
    /// </summary>
    [GenerateController("api/Order", typeof(OrderInput), typeof(OrderViewModel))]
    [HasManyWithOne(typeof(HubFile), nameof(Files), nameof(HubFile.Order))]
    [HasManyWithOne(typeof(OrderMessage), nameof(Messages), nameof(OrderMessage.Item))]
    [HasManyWithOne(typeof(OrderInvoice), nameof(Invoices), nameof(OrderInvoice.Order))]
    [HasManyWithOne(typeof(OrderItem), nameof(Items), nameof(OrderItem.Order))]
    [GraphQLInputObject("OrderInput")]
    [GraphQLObject]
    public class Order : BaseOwnerModel
    {
        public DateTime? ApprovedOn { get; set; }
        [ForeignKey("ApproverId")]
        public User Approver { get; set; }
        public int? ApproverId { get; set; }
        [Required]
        public string City { get; set; }
        [Required]
        public string Country { get; set; }
        public DateTime? DeliveredOn { get; set; }
        [Required]
        public DateTime ExpectedOn { get; set; }
        /// <summary>
        /// IsDelivered is nullable, so it can hold null as well as its declared default of false.
        /// This class does not keep it in step with DeliveredOn.
        /// </summary>
        [DefaultValue(false)]
        public bool? IsDelivered { get; set; }
        public ICollection<HubFile> Files { get; set; } = new List<HubFile>();
        [Required]
        
        public string Name { get; set; }
        [ForeignKey("OwnerId")]
        public User Owner { get; set; }
        [ForeignKey("PaymentMethodId")]
        public OrderPaymentMethod PaymentMethod { get; set; }
        public int? PaymentMethodId { get; set; }
        [ForeignKey("ProjectId")]
        public Project Project { get; set; }
        [Required]
        
        public int ProjectId { get; set; }
        public DateTime? PurchasedOn { get; set; }
        [ForeignKey("PurchaserId")]
        public User Purchaser { get; set; }
        public int? PurchaserId { get; set; }
        [ForeignKey("PurchasingTypeId")]
        public PurchasingType PurchasingType { get; set; }
        public int? PurchasingTypeId { get; set; }
        [Required]
        public string State { get; set; }
        [ForeignKey("StatusId")]
        public OrderStatus Status { get; set; }
        /// <summary>
        /// StatusId declares 30 as its default and points to an OrderStatus through the Status
        /// navigation.
        /// </summary>
        [DefaultValue(30)]
        public int StatusId { get; set; }
        [Required]
        public string Street1 { get; set; }
        [DefaultValue("")]
        public string Street2 { get; set; }
        [ForeignKey("SupplierId")]
        public Supplier Supplier { get; set; }
        [Required]
        public int SupplierId { get; set; }
        /// <summary>
        /// Messages and Invoices are marked UpdateNotAllowed, while Items and Files carry no such
        /// mark.
        /// </summary>
        [UpdateNotAllowed]
        public ICollection<OrderMessage> Messages { get; set; } = new List<OrderMessage>();
        [UpdateNotAllowed]
        public ICollection<OrderInvoice> Invoices { get; set; } = new List<OrderInvoice>();
        public ICollection<OrderItem> Items { get; set; } = new List<OrderItem>();
        [ForeignKey("UpdatedById")]
        public User UpdatedBy { get; set; }
        [Required]
        public string Zip { get; set; }
    }
}
