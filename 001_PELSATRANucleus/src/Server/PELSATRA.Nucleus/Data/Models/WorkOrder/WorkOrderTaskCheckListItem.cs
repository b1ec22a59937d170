/*
 * Checklist item on a work order task: text, checked flag and owning task id. It also acts as an
 * IEqualityComparer that counts two items as equal when Content and IsChecked both match, ignoring
 * ids and task, and its hash agrees with that.
 */
using PELSATRA.EFCore;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;

namespace PELSATRA.Nucleus.Data.Models
{
    [GraphQLObject]
    [GenerateController("api/WorkOrderTaskCheckListItem", typeof(WorkOrderTaskCheckListItemInput), typeof(WorkOrderTaskCheckListItemViewModel))]
    public class WorkOrderTaskCheckListItem : BaseAuditableModel, IEqualityComparer<WorkOrderTaskCheckListItem>
    {
        [Required]
        public string Content { get; set; }
        public bool IsChecked { get; set; }

        [ForeignKey("WorkOrderTaskId")]
        public WorkOrderTask Task { get; set; }

        [Required]
        public int WorkOrderTaskId { get; set; }

        public bool Equals(WorkOrderTaskCheckListItem x, WorkOrderTaskCheckListItem y)
        {
            // Content must be non-null on the first item; the string comparison is ordinal and
            // case-sensitive.
            return x.Content.Equals(y.Content) ? x.IsChecked.Equals(y.IsChecked) : false;
        }

        public int GetHashCode([DisallowNull] WorkOrderTaskCheckListItem obj)
        {
            // Adds both hashes, so items equal under Equals always get equal hashes.
            return obj.Content.GetHashCode() + obj.IsChecked.GetHashCode();
        }
        public override string ToString()
        {
            return Content;
        }
    }
}
