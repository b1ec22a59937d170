/*
 * Pairs a current status id with the ids of the statuses allowed next and a permission flag, and
 * is mapped both ways with StatusUpdateBehavior by AutoMapper.
 */
using AutoMapper;
using PELSATRA.Nucleus.Data.Models;

namespace PELSATRA.Nucleus.Data.ViewModels;

[AutoMap(typeof(StatusUpdateBehavior), ReverseMap = true)]
public class StatusUpdateBehaviorViewModel
{
    public int CurrentStatusId { get; set; }
    public bool RequiresRequestModifierPermissions { get; set; }
    public ICollection<int> NextStatusIds { get; set; } = new List<int>();
}
