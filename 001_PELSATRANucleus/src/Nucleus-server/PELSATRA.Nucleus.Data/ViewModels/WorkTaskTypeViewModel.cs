/*
 * Extends WorkOrderTypeViewModel with a required WorkRequestTypeId, and is mapped one way, from
 * WorkTaskType.
 */
using AutoMapper;
using PELSATRA.Nucleus.Data.Models;
using System.ComponentModel.DataAnnotations;

namespace PELSATRA.Nucleus.Data.ViewModels;

[AutoMap(typeof(WorkTaskType))]
public class WorkTaskTypeViewModel : WorkOrderTypeViewModel
{
    [Required]
    public int WorkRequestTypeId { get; set; }
}
