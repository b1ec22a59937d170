/*
 * Work order task: a BaseTask under a work order, with owner, assignees, schedule dates, estimated
 * hours, status, checklist, tags, messages and task dependencies. Worked hours are derived in
 * memory from the loaded timesheet Records, and WorkOrder.HoursWorked adds up these per-task
 * figures. Deleting a task cascades to its messages and checklist items.
 */
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.EFCore;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System;
using PELSATRA.Nucleus.Authorization;
using System.Collections.Generic;
using System.Linq;

namespace PELSATRA.Nucleus.Data.Models
{
    [GraphQLObject]
    [HasManyWithMany(typeof(User), nameof(Assignees), associatedFields: $"{nameof(WorkOrderTask)}s", relationship: Relationship.ManyToMany, deleteBehavior: DeleteBehavior.Cascade)]
    [HasManyWithMany(typeof(WorkOrderTaskTag), nameof(Tags), associatedFields: $"{nameof(WorkOrderTaskTag.Models)}", relationship: Relationship.ManyToMany, deleteBehavior: DeleteBehavior.Cascade)]
    [HasManyWithOne(typeof(WorkOrderTaskMessage), nameof(Messages), associatedFields: nameof(WorkOrderTaskMessage.Item), relationship: Relationship.OneToMany, deleteBehavior: DeleteBehavior.Cascade)]
    [HasManyWithOne(typeof(WorkOrderTaskCheckListItem), nameof(CheckList), associatedFields: nameof(WorkOrderTaskCheckListItem.Task), relationship: Relationship.OneToMany, deleteBehavior: DeleteBehavior.Cascade)]
    [GraphQLInputObject(nameof(WorkOrderTaskInput))]
    [GenerateController("api/WorkOrderTask", typeof(WorkOrderTaskInput), typeof(WorkOrderTaskViewModel))]
    public class WorkOrderTask : BaseTask
    {
        public string AdditionalData { get; set; }
        public string DepreciatedData { get; set; }
        public string Description { get; set; }
        public DateTime? DueDate { get; set; }
        public DateTime? EstimatedCompletionDate { get; set; }
        public DateTime? CompletedOn { get; set; }
        [Required]
        public decimal EstimatedHours { get; set; }
        /// <summary>
        /// Only records whose StatusId is HubStatus.Active count. Example: active records with 6
        /// and 2 regular hours and overtime null and 1.5 give STWorkedHours 8, OTWorkedHours 1.5
        /// with the null skipped, and HoursWorked 9.5. Because Sum skips nulls and yields 0 for an
        /// empty list, the result is never null.
        /// </summary>
        public decimal? HoursWorked => STWorkedHours + OTWorkedHours;
        public decimal? OTWorkedHours => Records.Where(r => r.StatusId.Equals(HubStatus.Active)).Sum(r => r.OvertimeHours);
        public decimal? STWorkedHours => Records.Where(r => r.StatusId.Equals(HubStatus.Active)).Sum(r => r.RegularHours);
        [ForeignKey("OwnerId")]
        public User Owner { get; set; }
        [Required]
        public int OwnerId { get; set; }
        [Required]
        public DateTime StartDate { get; set; }
        [ForeignKey("StatusId")]
        public WorkOrderStatus Status { get; set; }
        [Required]
        [System.ComponentModel.DefaultValue(HubStatus.Active)]
        public int StatusId { get; set; }

        [ForeignKey("WorkOrderId")]
        public WorkOrder WorkOrder { get; set; }
        [Required]
        public int WorkOrderId { get; set; }
        /// <summary>
        /// Plain id of the task type, with no navigation property.
        /// </summary>
        public int WorkTaskTypeId { get; set; }


        public ICollection<User> Assignees { get; set; } = new List<User>();
        public ICollection<WorkOrderTaskCheckListItem> CheckList { get; set; } = new List<WorkOrderTaskCheckListItem>();
        public ICollection<string> LanLinks { get; set; } = new List<string>();

        /// <summary>
        /// Marked UpdateNotAllowed, so messages are not replaced through task updates.
        /// </summary>
        [UpdateNotAllowed]
        public ICollection<WorkOrderTaskMessage> Messages { get; set; } = new List<WorkOrderTaskMessage>();

        /// <summary>
        /// Dependency rows with this task as Successor are its predecessors; Successors is the
        /// reverse.
        /// </summary>
        [InverseProperty("Successor")]
        public ICollection<WorkOrderTaskDependency> Predecessors { get; set; } = new List<WorkOrderTaskDependency>();
        [InverseProperty("Predecessor")]
        public ICollection<WorkOrderTaskDependency> Successors { get; set; } = new List<WorkOrderTaskDependency>();

        public ICollection<WorkOrderTaskTag> Tags { get; set; } = new List<WorkOrderTaskTag>();

        /// <summary>
        /// Builds a new id list from the loaded Assignees on each read.
        /// </summary>
        public ICollection<int> AssigneesIds => Assignees.Select(a => a.Id).ToList();
    }
}
