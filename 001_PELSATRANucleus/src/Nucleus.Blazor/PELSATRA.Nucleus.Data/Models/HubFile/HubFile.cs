/*
 * Describes a stored file with a required name, extension and object key. A file can hang off an
 * order, invoice, project, shipment, supplier or work order, and each of these links is an
 * optional nullable id. Every link except the invoice one names its key with a ForeignKey
 * attribute.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using PELSATRA.EFCore;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.ViewModels;

namespace PELSATRA.Nucleus.Data.Models
{
    [GenerateController("api/HubFile", typeof(HubFileInput), typeof(HubFileViewModel))]
    [GraphQLInputObject("HubFileInput")]
    [GraphQLObject]
    public class HubFile : BaseOwnerModel
    {
        [Required]
        public string Extension { get; set; }
        [Required]
        public string Name { get; set; }
        [Required]
        public string ObjectKey { get; set; }

        [ForeignKey("OrderId")]
        public Order Order { get; set; }
        public int? OrderId { get; set; }
        /// <summary>
        /// This navigation has no ForeignKey attribute. OrderInvoice pairs it with its File
        /// property through HasOneWithOne, so a rename on either side must be made on both.
        /// </summary>
        public OrderInvoice OrderInvoice { get; set; }
        public int? OrderInvoiceId { get; set; }

        [ForeignKey("OwnerId")]
        public User Owner { get; set; }

        [ForeignKey("ProjectId")]
        public Project Project { get; set; }
        public int? ProjectId { get; set; }

        [ForeignKey("ShipmentId")]
        public Shipment Shipment { get; set; }
        public int? ShipmentId { get; set; }

        [ForeignKey("SupplierId")]
        public Supplier Supplier { get; set; }
        public int? SupplierId { get; set; }

        [ForeignKey("UpdatedById")]
        public User UpdatedBy { get; set; }

        [ForeignKey("WorkOrderId")]
        public WorkOrder WorkOrder { get; set; }
        public int? WorkOrderId { get; set; }
    }
}
