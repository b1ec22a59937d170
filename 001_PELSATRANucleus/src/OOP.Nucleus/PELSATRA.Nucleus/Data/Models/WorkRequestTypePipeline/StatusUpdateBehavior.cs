/*
 * Pipeline rule for one status: the statuses it may move to and whether that move needs request
 * modifier permissions.
 */
using System.Collections.Generic;

namespace PELSATRA.Nucleus.Data.Models
{
    [PELSATRA.EFCore.GraphQLObject]
    public class StatusUpdateBehavior
    {
        public int CurrentStatusId { get; set; }
        public bool RequiresRequestModifierPermissions { get; set; }
        public ICollection<int> NextStatusIds { get; set; } = new List<int>();
    }
}
