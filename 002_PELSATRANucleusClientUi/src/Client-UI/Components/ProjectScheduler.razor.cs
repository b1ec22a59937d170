/*
 * Specializes a base event table to group events by project, then by user. It keeps only events
 * that overlap the StartDate–EndDate range and belong to a listed project and user. Group headers
 * turn ids back into project names or user full names. Hours are summed per group over the part of
 * each event inside the range, and the base over-maximum check is skipped for project groups.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using PELSATRA.Nucleus.Client.UI.Models;
using PELSATRA.Nucleus.Data.ViewModels;

namespace PELSATRA.Nucleus.Client.UI.Components
{
    [Authorize]
    public partial class ProjectScheduler
    {
        [Parameter] public IEnumerable<UserViewModel> Users { get; set; }
        [Parameter] public IEnumerable<ProjectViewModel> Projects { get; set; }

        /// <summary>
        /// Project groups start expanded and user subgroups start collapsed; both selectors key on
        /// integer ids that GetGroupName converts back.
        /// </summary>
        protected override TableGroupDefinition<Event> GroupDefinition { get; } = new TableGroupDefinition<Event>
        {
            GroupName = "Projects",
            Expandable = true,
            Indentation = true,
            IsInitiallyExpanded = true,
            Selector = (e) => e.ProjectId,
            InnerGroup = new TableGroupDefinition<Event>
            {
                GroupName = "Users",
                Expandable = true,
                Indentation = true,
                IsInitiallyExpanded = false,
                Selector = (e) => e.UserId
            }
        };

        protected override IEnumerable<Event> GetEvents()
        {
            var range = new DateRange(StartDate, EndDate);
            return Events.Where(e => range.DaysWithinRange(e.Start, e.End) > 0).Where(e => Projects.Any(p => p.Id == e.ProjectId) && Users.Any(u => u.Id == e.UserId));
        }

        protected override string GetGroupName(TableGroupData<object, Event> context)
        {
            try
            {
                // A key that can't convert to an integer throws here, and the catch below turns
                // that into an empty header.
                var id = Convert.ToInt32(context.Key);
                return context.GroupName switch {
                    "Users" => Users.FirstOrDefault(p => p.Id == id)?.FullName ?? "",
                    "Projects" => Projects.FirstOrDefault(p => p.Id == id)?.Name ?? "",
                    _ => ""
                };
            }
            catch(Exception) 
            { 
                return "";
            }
        }
        
        protected override string GetHours(TableGroupData<object, Event> context)
        {
            return context.Items.Sum(e => {
                var start = e.Start < StartDate ? StartDate : e.Start;
                var end = e.End > EndDate ? EndDate : e.End;
                // Hours counts per day over the inclusive days inside the range: a 2-hour event
                // from day 3 to day 10, with a range of day 5 to day 7, counts 3 days and gives
                // 6.00.
                return e.Hours * ((end - start).Days + 1); 
            }).ToString("0.00");
        }

        protected override bool OverMax(string groupName, IEnumerable<Event> events)
        {
            if (groupName == "Projects")
            {
                return false;
            }
            else
            {
                return base.OverMax(groupName, events);
            }
        }


    }
}
