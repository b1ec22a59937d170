/*
 * Work request type: extends WorkOrderType with flags for the permissions and steps a request of
 * this type needs, requirement text, a fixed-price charge number and user id lists for default
 * reviewers and acceptors. Put, Post and Delete on the generated api/WorkRequestType controller
 * are each guarded by a work request type permission.
 */
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Authorization;
using PELSATRA.EFCore;
using System.Collections.Generic;
using System.Reflection.Metadata;

namespace PELSATRA.Nucleus.Data.Models
{
    [GraphQLObject]
    [GenerateController("api/WorkRequestType", typeof(WorkRequestTypeInput), typeof(WorkRequestTypeViewModel))]
    [PutPermission(Permission = nameof(AppPermission.CanCreateWorkRequestType))]
    [PostPermission(Permission = nameof(AppPermission.CanModifyWorkRequestType))]
    [DeletePermission(Permission = nameof(AppPermission.CanModifyWorkRequestType))]
    public class WorkRequestType : WorkOrderType
    {
        public bool NeedsRequestModifierPermission { get; set; }
        public bool NeedsTaskCreatorPermissions { get; set; }
        public bool NeedsTaskModifierPermission { get; set; }
        public bool RequiresTime { get; set; }
        public bool BatchRequiresApprover { get; set; }
        public bool BatchRequiresAccepter { get; set; }
        /// <summary>
        /// Both strings start empty rather than null.
        /// </summary>
        public string WorkOrderRequirements { get; set; } = "";
        public string FixedPriceChargeNumber { get; set; } = "";
        /// <summary>
        /// These hold user ids, not User entities.
        /// </summary>
        public ICollection<int> DefaultReviewer { get; set; } = new List<int>();
        public ICollection<int> DefaultAcceptors { get; set; } = new List<int>();
    }
}
