/*
 * Maps WorkOrderTaskTag entities both ways, adding nothing to the inherited TagViewModel members.
 */
using AutoMapper;
using PELSATRA.Nucleus.Data.Models;

namespace PELSATRA.Nucleus.Data.ViewModels
{
    [AutoMapAttribute(typeof(WorkOrderTaskTag), ReverseMap = true)]
    public class WorkOrderTaskTagViewModel : TagViewModel
    {
    }
}
