/*
 * Timesheet task tied to a project template, one of the two BaseTask kinds stored under the
 * TaskType discriminator; name, project and records come from BaseTask, and it is exposed via
 * GraphQL and api/TimesheetTask.
 */
using AutoMapper;
using PELSATRA.EFCore;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.ViewModels;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PELSATRA.Nucleus.Data.Models
{
    [GraphQLObject]
    [GraphQLInputObject(nameof(TimesheetTaskInput))]
    [GenerateController("api/TimesheetTask", typeof(TimesheetTaskInput), typeof(TimesheetTaskViewModel))]
    public class TimesheetTask : BaseTask
    {
        [ForeignKey("ProjectTemplateId")]
        public ProjectTemplate ProjectTemplate { get; set; }
        public int ProjectTemplateId { get; set; }
    }
}
