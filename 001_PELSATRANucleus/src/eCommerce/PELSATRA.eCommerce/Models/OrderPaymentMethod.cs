/*
 * Defines a payment method with a unique name and a company type that is marked UpdateNotAllowed.
 * The generated API requires AccessAll to create, update or delete one.
 */
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.ViewModels;
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using PELSATRA.Nucleus.Authorization;

namespace PELSATRA.Nucleus.Data.Models
{
    /// <summary>
    /// The same input type is given for both create and update, so update requests carry the
    /// UpdateNotAllowed CompanyType as well.
    /// </summary>
    [GenerateController("api/OrderPaymentMethod", typeof(OrderPaymentMethodCreateInput), typeof(OrderPaymentMethodCreateInput), typeof(OrderPaymentMethodViewModel))]
    [PostPermission(Permission = nameof(Permissions.AccessAll))]
    [PutPermission(Permission = nameof(Permissions.AccessAll))]
    [DeletePermission(Permission = nameof(Permissions.AccessAll))]
    [Index(nameof(Name), IsUnique = true)]
    [GraphQLObject]
    public class OrderPaymentMethod : BaseAuditableModel
    {
        [Required]
        [UpdateNotAllowed]
        public string CompanyType { get; set; }
        [Required]
        public string Name { get; set; }
    }
}
