/*
 * Abstract base for tasks that time is logged against: a required name and project plus the
 * timesheet records booked to it. Subtypes share one table split by the TaskType discriminator,
 * and deleting a task cascades to its records.
 */
using PELSATRA.EFCore;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PELSATRA.Nucleus.Data.Models
{
    [GraphQLObject]
    [HasManyWithOne(typeof(TimesheetRecord), nameof(Records), associatedFields: nameof(TimesheetRecord.Task), relationship: Relationship.OneToMany, deleteBehavior: DeleteBehavior.Cascade)]
    [Discriminator("TaskType", typeof(TimesheetTask), typeof(WorkOrderTask))]
    public abstract class BaseTask : BaseAuditableModel
    {
        [Required]
        public string Name { get; set; }
        [ForeignKey("ProjectId")]
        public Project Project { get; set; }
        [Required]
        public int ProjectId { get; set; }
        public ICollection<TimesheetRecord> Records { get; set; } = new List<TimesheetRecord>();
    }
}
