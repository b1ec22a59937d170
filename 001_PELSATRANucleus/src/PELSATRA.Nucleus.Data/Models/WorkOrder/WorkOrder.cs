/*
 * Work order entity: owned by a user, tied to a project, priority, type and optional parent, with
 * assignees, tags, files, messages, dependencies and tasks. Hour figures are computed in memory
 * from the loaded Tasks and their Records, so they read 0 when those collections are empty. Plain
 * work orders and BatchRequest share storage split by RequestType, and deleting one cascades to
 * its messages and files.
 */
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.EFCore;

using System.Linq;
using System.ComponentModel.DataAnnotations;
using System;
using PELSATRA.Nucleus.Authorization;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace PELSATRA.Nucleus.Data.Models
{
    [GraphQLObject]
    [HasManyWithOne(typeof(WorkOrderMessage), nameof(Messages), associatedFields: nameof(WorkOrderMessage.Item), relationship: Relationship.OneToMany, deleteBehavior: DeleteBehavior.Cascade)]
    [HasManyWithOne(typeof(HubFile), nameof(Files), associatedFields: nameof(HubFile.WorkOrder), relationship: Relationship.OneToMany, deleteBehavior: DeleteBehavior.Cascade)]
    [HasManyWithMany(typeof(User), nameof(Assignees), associatedFields: $"{nameof(WorkOrder)}s", relationship: Relationship.ManyToMany, deleteBehavior: DeleteBehavior.Cascade)]
    [HasManyWithMany(typeof(WorkOrderTag), nameof(Tags), associatedFields: $"{nameof(WorkOrderTag.Models)}", relationship: Relationship.ManyToMany, deleteBehavior: DeleteBehavior.Cascade)]
    [Discriminator(nameof(RequestType), typeof(WorkOrder), typeof(BatchRequest))]
    [GenerateController("api/WorkOrder", typeof(WorkOrderInput), typeof(WorkOrderViewModel))]
    public class WorkOrder : BaseOwnerModel
    {
        /// <summary>
        /// Same projection as AssigneesIds; each call builds a new list from the loaded Assignees.
        /// </summary>
        public ICollection<int> GetAssigneesIds()
        {
            return Assignees.Select(a => a.Id).ToList();
        }
        public ICollection<int> AssigneesIds => Assignees.Select(a => a.Id).ToList();
        public string AdditionalData { get; set; }
        public string DepreciatedData { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Adds each task's HoursWorked, which counts only records with StatusId HubStatus.Active;
        /// an order with no loaded tasks gives 0.
        /// </summary>
        public decimal? HoursWorked => Tasks.Sum(t => t.HoursWorked);
        public DateTime? DueDate { get; set; }

        public DateTime? EstimatedCompletionDate { get; set; }
        public DateTime? CompletedOn { get; set; }
        public decimal? EstimatedHours { get; set; }
        /// <summary>
        /// Billed totals count only records whose StatusId equals 30, across all tasks. Example:
        /// task A has such a record with 8 regular and 2 overtime hours, task B one with 4 regular
        /// and null overtime; ST is 12, OT is 2 because the null is skipped, and BilledHours is 14.
        /// </summary>
        public decimal? BilledHours => STBilledHours + OTBilledHours;
        public decimal? OTBilledHours => Tasks.Sum(t => t.Records
                                                .Where(r => r.StatusId.Equals(30))
                                                .Sum(r => r.OvertimeHours));
        public decimal? STBilledHours => Tasks.Sum(t => t.Records
                                                .Where(r => r.StatusId.Equals(30))
                                                .Sum(r => r.RegularHours));
        [Required]
        public string Name { get; set; }
        [ForeignKey("OwnerId")]
        public User Owner { get; set; }
        [ForeignKey("ParentId")]
        public WorkOrder Parent { get; set; }
        public int? ParentId { get; set; }
        [ForeignKey("PriorityId")]
        public WorkOrderPriority Priority { get; set; }
        /// <summary>
        /// Declared default is the low priority id from PriorityConstants.
        /// </summary>
        [Required]
        [System.ComponentModel.DefaultValue(Constants.PriorityConstants.WorkOrderLowId)]
        public int PriorityId { get; set; }
        [ForeignKey("ProjectId")]
        public Project Project { get; set; }
        [Required]
        public int ProjectId { get; set; }
        public DateTime? StartDate { get; set; }

        [Required]
        [System.ComponentModel.DefaultValue(1)]
        public int StatusId { get; set; }
        [ForeignKey("UpdatedById")]
        public User UpdatedBy { get; set; }
        [Required]
        public int WorkOrderTypeId { get; set; }
        
        public ICollection<User> Assignees { get; set; } = new List<User>();
        public ICollection<WorkOrder> Children { get; set; } = new List<WorkOrder>();
        public ICollection<string> LanLinks { get; set; } = new List<string>();
        public ICollection<HubFile> Files { get; set; } = new List<HubFile>();
        public ICollection<WorkOrderMessage> Messages { get; set; } = new List<WorkOrderMessage>();

        /// <summary>
        /// Dependency rows where this order is the Successor are its predecessors, and the reverse
        /// holds for Successors.
        /// </summary>
        [InverseProperty("Successor")]
        public ICollection<WorkOrderDependency> Predecessors { get; set; } = new List<WorkOrderDependency>();
        [InverseProperty("Predecessor")]
        public ICollection<WorkOrderDependency> Successors { get; set; } = new List<WorkOrderDependency>();
        public ICollection<WorkOrderTag> Tags { get; set; } = new List<WorkOrderTag>();
        public ICollection<WorkOrderTask> Tasks { get; set; } = new List<WorkOrderTask>();

        /// <summary>
        /// Discriminator value that tells plain work orders from BatchRequest rows.
        /// </summary>
        public string RequestType { get; set; }
    }
}
