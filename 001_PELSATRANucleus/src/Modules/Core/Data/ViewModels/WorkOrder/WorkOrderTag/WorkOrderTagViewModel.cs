/*
 * Maps WorkOrderTag entities both ways onto the inherited TagViewModel shape.
 */
using AutoMapper;
using PELSATRA.Nucleus.Data.Models;

namespace PELSATRA.Nucleus.Data.ViewModels
{
    [AutoMapAttribute(typeof(WorkOrderTag), ReverseMap = true)]
    public class WorkOrderTagViewModel : TagViewModel
    {
    }
}
