/*
 * Workflow definition for a work request type, keyed by WorkRequestTypeId: RequestUpdateBehaviors
 * hold per-status edit flags and StatusUpdateBehaviors list the allowed next statuses. It extends
 * BaseModel, not the auditable base, and writes via api/WorkRequestTypePipeline need the work
 * pipeline type permissions.
 */
using PELSATRA.EFCore;
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.ViewModels;
using System.Collections.Generic;

namespace PELSATRA.Nucleus.Data.Models
{
    [PELSATRA.EFCore.GraphQLObject]
    [GenerateController("api/WorkRequestTypePipeline", typeof(WorkRequestTypePipelineInput), typeof(WorkRequestTypePipelineViewModel))]
    [PutPermission(Permission = nameof(AppPermission.CanCreateWorkPipelineType))]
    [PostPermission(Permission = nameof(AppPermission.CanModifyWorkPipelineType))]
    [DeletePermission(Permission = nameof(AppPermission.CanModifyWorkPipelineType))]
    public class WorkRequestTypePipeline : BaseModel
    {        
        public int WorkRequestTypeId { get; set; }
        public ICollection<RequestUpdateBehavior> RequestUpdateBehaviors { get; set; } = new List<RequestUpdateBehavior>();
        public ICollection<StatusUpdateBehavior> StatusUpdateBehaviors { get; set; } = new List<StatusUpdateBehavior>();
    }
}
