/*
 * Checks the two scheduler components, the DateRange helpers and the scheduled-event routes.
 * GroupHeaders renders a scheduler with bUnit over one fixed week and a shared set of users,
 * projects and events. It then reads each group heading's text and whether the heading carries the
 * error class, and the first test compares those headings for both schedulers. The route test uses
 * a client signed in on the shared NucleusFactory to create, edit and read back one event, in that
 * order.
 */
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using MudBlazor.Services;
using PELSATRA.Nucleus.Client.UI.Components;
using PELSATRA.Nucleus.Client.UI.Models;
using PELSATRA.Nucleus.Data;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Tests.Server;

namespace PELSATRA.Nucleus.Tests.Client;

/// <summary>Scheduled events: the route the event dialogs save through, the two schedulers' groups and hours, the date-range helpers.</summary>
public class SchedulingTests : IClassFixture<NucleusFactory>
{
    private readonly NucleusFactory _factory;

    public SchedulingTests(NucleusFactory factory) => _factory = factory;

    /// <summary>
    /// Start of the week that every scheduler render and range check here is measured from; the
    /// rendered week runs from this day to six days later.
    /// </summary>
    private static readonly DateTime Monday = new(2026, 12, 14);

    private static readonly UserViewModel[] Users =
    {
        new() { Id = 2, FirstName = "Lee", LastName = "Carter" },
        new() { Id = 3, FirstName = "Erin", LastName = "Walsh" }
    };

    private static readonly ProjectViewModel[] Projects = { new() { Id = 1, Name = "Line" }, new() { Id = 2, Name = "Crane" } };

    /// <summary>
    /// Hours are per day and count only on days inside the rendered week. Two entries share Id 1
    /// for different users, and each counts for its own user. For Lee, 4 × 5 on Line plus 6 on
    /// Crane is 26. For Erin, 4 × 5 on Line plus 2 × 2 on Crane is 24, so her event on the unlisted
    /// project adds nothing to her total.
    /// </summary>
    private static readonly Event[] Events =
    {
        new() { Id = 1, UserId = 2, ProjectId = 1, Hours = 4, Start = Monday, End = Monday.AddDays(4) },           // 5 days
        new() { Id = 1, UserId = 3, ProjectId = 1, Hours = 4, Start = Monday, End = Monday.AddDays(4) },
        new() { Id = 2, UserId = 2, ProjectId = 2, Hours = 6, Start = Monday.AddDays(2), End = Monday.AddDays(2) }, // one day, 10 h for Lee
        new() { Id = 3, UserId = 3, ProjectId = 2, Hours = 2, Start = Monday.AddDays(-3), End = Monday.AddDays(1) }, // 2 days in range
        new() { Id = 4, UserId = 3, ProjectId = 9, Hours = 8, Start = Monday, End = Monday },                       // a project not listed
        new() { Id = 5, UserId = 2, ProjectId = 1, Hours = 8, Start = Monday.AddDays(10), End = Monday.AddDays(11) } // after the range
    };

    private static List<(string Text, bool OverMax)> GroupHeaders<TScheduler>() where TScheduler : Microsoft.AspNetCore.Components.IComponent
    {
        using var context = new BunitContext();
        context.Services.AddMudServices();
        // In loose mode, JavaScript calls made by the MudBlazor components return defaults instead
        // of failing the render.
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        var scheduler = context.Render(builder =>
        {
            builder.OpenComponent<TScheduler>(0);
            builder.AddAttribute(1, "StartDate", Monday);
            builder.AddAttribute(2, "EndDate", Monday.AddDays(6));
            builder.AddAttribute(3, "Events", Events);
            builder.AddAttribute(4, "Users", Users);
            builder.AddAttribute(5, "Projects", Projects);
            builder.CloseComponent();
        });
        // Each group heading is a p inside a header cell of the table body; the second tuple value
        // tells whether it has the mud-error-text class.
        return scheduler.FindAll("tbody th p").Select(p => (p.TextContent, p.ClassList.Contains("mud-error-text"))).ToList();
    }

    [Fact]
    public void The_user_scheduler_groups_by_user_then_project_and_the_project_scheduler_the_other_way_with_the_hours_in_the_range()
    {
        // The user scheduler gives each user's total, then one heading per project under that
        // user. Only Lee's 26 h carries the error class; Erin's 24 h does not.
        Assert.Equal(new[]
        {
            ("Carter, Lee: 26.00 h", true), ("Line: 20.00 h", false), ("Crane: 6.00 h", false),
            ("Walsh, Erin: 24.00 h", false), ("Line: 20.00 h", false), ("Crane: 4.00 h", false)
        }, GroupHeaders<UserScheduler>());

        // The project scheduler groups the other way round. Line's 40 h is Lee's 20 plus Erin's
        // 20, Crane's 10 h is Lee's 6 plus Erin's 4, and no heading is flagged.
        Assert.Equal(new[]
        {
            ("Line: 40.00 h", false), ("Carter, Lee: 20.00 h", false), ("Walsh, Erin: 20.00 h", false),
            ("Crane: 10.00 h", false), ("Carter, Lee: 6.00 h", false), ("Walsh, Erin: 4.00 h", false)
        }, GroupHeaders<ProjectScheduler>());
    }

    [Fact]
    public void Date_range_helpers_count_the_days_both_ends_included_and_find_overlaps()
    {
        var week = new DateRange(Monday, Monday.AddDays(6));

        // DaysWithinRange counts the days of the given span that fall inside the week, ends
        // included. A span around the whole week gives 7, one ending on the Tuesday gives 2
        // (Monday and Tuesday), one starting on the last day gives 1, and one starting the day
        // after gives 0.
        Assert.Equal(7, week.DaysWithinRange(Monday.AddDays(-3), Monday.AddDays(9)));
        Assert.Equal(2, week.DaysWithinRange(Monday.AddDays(-3), Monday.AddDays(1)));
        Assert.Equal(1, week.DaysWithinRange(Monday.AddDays(6), Monday.AddDays(8)));
        Assert.Equal(0, week.DaysWithinRange(Monday.AddDays(7), Monday.AddDays(8)));

        Assert.True(week.Contains(Monday.AddDays(6)));
        Assert.False(week.Contains(Monday.AddDays(7)));
        // A range with no end contains no date, not even its own start.
        Assert.False(new DateRange(Monday, null).Contains(Monday));

        // IsInSameWeek is true when the span shares at least one day with the week. That holds for
        // a span covering the week, one overlapping its end and one ending exactly on its first
        // day; a span ending the day before is false.
        Assert.True(week.IsInSameWeek(Monday.AddDays(-1), Monday.AddDays(8)));
        Assert.True(week.IsInSameWeek(Monday.AddDays(5), Monday.AddDays(8)));
        Assert.True(week.IsInSameWeek(Monday.AddDays(-5), Monday));
        Assert.False(week.IsInSameWeek(Monday.AddDays(-5), Monday.AddDays(-1)));
    }

    [Fact]
    public async Task An_event_is_created_for_its_users_and_edited_to_other_users_and_approved()
    {
        var lead = await _factory.SignedIn(ApplicationDbSeed.LeadEmail);
        // The event is posted once with two user ids, and the answer lists both users, checked
        // here by sorted last name.
        var created = await lead.PostValue("api/ScheduledEvent", new
        {
            Start = Monday, End = Monday.AddDays(4), Hours = 4m, ProjectId = ApplicationDbSeed.ProjectId,
            UserIds = new[] { ApplicationDbSeed.LeadId, ApplicationDbSeed.EngineerId }
        }).Read<ScheduledEventViewModel>();
        Assert.True(created.Succeeded, string.Join(" ", created.Messages));
        Assert.Equal(new[] { "Carter", "Walsh" }, created.Result.Users.Select(u => u.LastName).OrderBy(n => n));

        // The edit sends the whole event again with an earlier end, fractional hours, a single
        // user id and Approved set.
        var edited = await lead.PutValue("api/ScheduledEvent", new
        {
            created.Result.Id, Start = Monday, End = Monday.AddDays(1), Hours = 5.25m, ProjectId = ApplicationDbSeed.ProjectId,
            UserIds = new[] { ApplicationDbSeed.EngineerId }, Approved = true
        }).Read<ScheduledEventViewModel>();
        Assert.True(edited.Succeeded, string.Join(" ", edited.Messages));

        // A fresh read shows the edit was stored: the user list was replaced so only the engineer
        // remains, the event is approved, and the hours keep their two decimals.
        var read = (await lead.GetAsync($"api/ScheduledEvent/{created.Result.Id}").Read<ScheduledEventViewModel>()).Result;
        Assert.Equal(new[] { ApplicationDbSeed.EngineerId }, read.UserIds);
        Assert.True(read.Approved);
        Assert.Equal((5.25m, Monday.AddDays(1)), (read.Hours, read.End));
    }
}
