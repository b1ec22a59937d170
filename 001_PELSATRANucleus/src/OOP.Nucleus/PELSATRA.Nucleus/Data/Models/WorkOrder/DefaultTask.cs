/*
 * Named task linked to a project template by ProjectTemplateId; unlike TimesheetTask it is a plain
 * auditable model, not a BaseTask, so it holds no records.
 */
using PELSATRA.EFCore;
using PELSATRA.Nucleus.Authorization;
using System.ComponentModel.DataAnnotations.Schema;

namespace PELSATRA.Nucleus.Data.Models
{
    public class DefaultTask : BaseAuditableModel
    {
        [System.ComponentModel.DataAnnotations.Required]
        public string Name { get; set; }
        [ForeignKey("ProjectTemplateId")]
        public ProjectTemplate ProjectTemplate { get; set; }
        public int ProjectTemplateId { get; set; }
    }
}
