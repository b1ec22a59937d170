/*
 * Maps a timesheet task both ways through AutoMapper, exposing its name and its project and
 * template ids.
 */
using AutoMapper;
using PELSATRA.Nucleus.Data.Models;

namespace PELSATRA.Nucleus.Data.ViewModels
{
    [GraphQLObject]
    [AutoMap(typeof(TimesheetTask), ReverseMap = true)]
    public class TimesheetTaskViewModel : BaseViewModel
    {
        public string Name { get; set; }
        public int ProjectId { get; set; }
        public int ProjectTemplateId { get; set; }
    }
}
