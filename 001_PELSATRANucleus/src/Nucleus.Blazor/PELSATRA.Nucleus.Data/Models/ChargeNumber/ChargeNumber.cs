/*
 * Defines a charge number with a required, indexed name, two required purchase order type links,
 * and navigations to its owner and last updater. The generated API allows deletion only with the
 * AccessAll permission.
 */
using PELSATRA.Nucleus.Data.Controllers;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Data.DTOs;
using Microsoft.EntityFrameworkCore;

namespace PELSATRA.Nucleus.Data.Models
{
    [GenerateController("api/ChargeNumber", typeof(ChargeNumberInput), typeof(ChargeNumberViewModel))]
    [DeletePermission(Permission = nameof(Nucleus.Authorization.Permissions.AccessAll))]
    [Index(nameof(Name))]
    [GraphQLInputObject("ChargeNumberInput")]
    [GraphQLObject]
    public class ChargeNumber : BaseOwnerModel
    {
        [Required]
        public string Name { get; set; }

        /// <summary>
        /// The ForeignKey attributes on Owner and UpdatedBy name OwnerId and UpdatedById, and this
        /// class does not declare either property.
        /// </summary>
        [ForeignKey("OwnerId")]
        public User Owner { get; set; }

        [ForeignKey("SiemensPurchaseOrderTypeId")]
        public PurchaseOrderType SiemensPurchaseOrderType { get; set; }
        [Required]
        public int SiemensPurchaseOrderTypeId { get; set; }

        [ForeignKey("UpdatedById")]
        public User UpdatedBy { get; set; }

        [ForeignKey("ViablePurchaseOrderTypeId")]
        public PurchaseOrderType ViablePurchaseOrderType { get; set; }
        [Required]
        public int ViablePurchaseOrderTypeId { get; set; }
    }
}
