/*
 * Base for work request and work task types: a required name and department, an IsRequired flag
 * and free-form additional data on an auditable model.
 */
namespace PELSATRA.Nucleus.Data.Models
{
    public class WorkOrderType : BaseAuditableModel
    {        
        public string AdditionalData { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        public string Department { get; set; }
        public bool IsRequired { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        public string Name { get; set; }
    }
}
