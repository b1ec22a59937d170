/*
 * Work order priority entity holding only a required name, exposed as a GraphQL object.
 */
using PELSATRA.EFCore;

namespace PELSATRA.Nucleus.Data.Models
{
    [GraphQLObject]
    public class WorkOrderPriority : BaseAuditableModel
    {
        [System.ComponentModel.DataAnnotations.Required]
        public string Name { get; set; }
    }
}
