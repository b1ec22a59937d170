/*
 * Narrows the inherited scheduler events to the visible dates and the supplied users and projects,
 * groups them by user and then project, and gives each group a label and an hour total.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using PELSATRA.Nucleus.Client.UI.Components.Scheduler;
using PELSATRA.Nucleus.Data.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PELSATRA.Nucleus.Client.UI.Components
{
    [Authorize]
    public partial class UserScheduler : BaseScheduler
    {
		protected override void BuildRenderTree(RenderTreeBuilder __builder)
		{
			__builder.AddContent(0, Render);
		}
		[Parameter]
		public IEnumerable<UserViewModel> Users { get; set; }
		[Parameter]
		public IEnumerable<ProjectViewModel> Projects { get; set; }

		protected override IEnumerable<Client.UI.Models.Event> GetEvents()
        {
			DateRange range = new DateRange(StartDate, EndDate);
            // Keeps events that DaysWithinRange places at least one day inside StartDate..EndDate
            // and whose project and user both appear in the parameter lists.
            return Events.Where(e => range.DaysWithinRange(e.Start, e.End) > 0)
						 .Where(e => Projects.Any(p => p.Id == e.ProjectId) && 
										Users.Any(u => u.Id == e.UserId));
        }

		/// <summary>
		/// These GroupName values must match the case labels in GetGroupName, or the groups get
		/// empty labels.
		/// </summary>
		protected override TableGroupDefinition<Models.Event> GroupDefinition { get; } = 
			new TableGroupDefinition<Models.Event>
			{
				GroupName = "Users",
				Expandable = true,
				Indentation = true,
				IsInitiallyExpanded = true,
				Selector = (e) => e.UserId,
				InnerGroup = new TableGroupDefinition<Models.Event>
				{
					GroupName = "Projects",
					Expandable = true,
					Indentation = true,
					IsInitiallyExpanded = false,
					Selector = (e) => e.ProjectId
				}
			};


		protected override string GetGroupName(TableGroupData<object, Models.Event> context)
		{
			try
			{
				// A key that cannot be converted to an int throws, and the catch turns that into
				// an empty label, as happens for an unknown id.
				int id = Convert.ToInt32(context.Key);
				switch (context.GroupName)
				{
					case "Users":
						return Users.FirstOrDefault(p => p.Id == id)?.FullName ?? "";
					case "Projects":
						return Projects.FirstOrDefault(p => p.Id == id)?.Name ?? "";
				}
				return "";
			}
			catch (Exception)
			{ 
				return ""; 
			}
		}

		protected override string GetHours(TableGroupData<object, Models.Event> context)
		{
			return context.Items.Sum(e => 
						 {
							 // Clamping to the visible range counts only the shown days: an event
							 // running from two days before StartDate to one day after it, with
							 // Hours 8, gives 1 + 1 = 2 days, or 16.00.
							 DateTime start = e.Start < StartDate ? StartDate : e.Start;
							 DateTime end = e.End > EndDate ? EndDate : e.End;
							 return e.Hours * ((end - start).Days + 1);
						 }).ToString("0.00");
		}
		

	}
}
