/*
 * Holds a current status id with three flags saying whether the owner, project engineer and
 * project manager may edit, and is mapped both ways with RequestUpdateBehavior by AutoMapper.
 */
using AutoMapper;
using PELSATRA.Nucleus.Data.Models;

namespace PELSATRA.Nucleus.Data.ViewModels;

[AutoMap(typeof(RequestUpdateBehavior), ReverseMap = true)]
public class RequestUpdateBehaviorViewModel
{
    public int CurrentStatusId { get; set; }
    public bool OwnerCanEdit { get; set; }
    public bool ProjectEngineerCanEdit { get; set; }
    public bool ProjectManagerCanEdit { get; set; }
}
