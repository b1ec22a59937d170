/*
 * Maps ProjectTag entities both ways, adding nothing to TagViewModel's members.
 */
using AutoMapper;
using PELSATRA.Nucleus.Data.Models;

namespace PELSATRA.Nucleus.Data.ViewModels
{
    [AutoMapAttribute(typeof(ProjectTag), ReverseMap = true)]
    public class ProjectTagViewModel : TagViewModel
    {
    }
}
