/*
 * Work task type: a WorkOrderType that belongs to a work request type by plain id, with no
 * navigation property; writes through api/WorkTaskType are guarded by the work task type
 * permissions.
 */
using PELSATRA.EFCore;
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.ViewModels;

namespace PELSATRA.Nucleus.Data.Models
{
    [GraphQLObject]
    [GenerateController("api/WorkTaskType", typeof(WorkTaskTypeInput), typeof(WorkTaskTypeViewModel))]
    [PutPermission(Permission = nameof(AppPermission.CanCreateWorkTaskType))]
    [PostPermission(Permission = nameof(AppPermission.CanModifyWorkTaskType))]
    [DeletePermission(Permission = nameof(AppPermission.CanModifyWorkTaskType))]
    public class WorkTaskType : WorkOrderType
    {
        [System.ComponentModel.DataAnnotations.Required]
        public int WorkRequestTypeId { get; set; }
    }
}
