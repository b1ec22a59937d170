using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using PELSATRA.Nucleus.Client.UI.Components.Scheduler;
using PELSATRA.Nucleus.Client.UI.Models;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;

namespace PELSATRA.Nucleus.Client.UI.Pages.Scheduling;

/// <summary>
/// A routable <see cref="Scheduler"/>: its toolbar above the <typeparamref name="TScheduler"/> component, which gets the
/// picked date range, the events, the users and the projects; a clicked event opens the edit dialog. The page is drawn
/// again each time the events are loaded (at start, every minute, after an add or an edit).
/// </summary>
public abstract class SchedulerPage<TScheduler> : Scheduler where TScheduler : BaseScheduler
{
    [Inject] protected IModelService<User> UserService { get; set; }
    [Inject] protected IModelService<Project> ProjectService { get; set; }

    protected IEnumerable<UserViewModel> _users = Enumerable.Empty<UserViewModel>();
    protected IEnumerable<ProjectViewModel> _projects = Enumerable.Empty<ProjectViewModel>();

    protected override async Task OnInitializedAsync()
    {
        _users = (await UserService.Get<UserViewModel>(new ModelRequest()))?.Result ?? _users;
        _projects = (await ProjectService.Get<ProjectViewModel>(new ModelRequest()))?.Result ?? _projects;
        _searching = false;
    }

    protected override async ValueTask GetViewModels()
    {
        await base.GetViewModels();
        await InvokeAsync(StateHasChanged);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddContent(0, Toolbar);
        if (_searching)
        {
            builder.OpenComponent<MudProgressLinear>(1);
            builder.AddAttribute(2, "Indeterminate", true);
            builder.AddAttribute(3, "Color", Color.Primary);
            builder.CloseComponent();
        }

        builder.OpenComponent<TScheduler>(4);
        builder.AddAttribute(5, "StartDate", _dateRange.Start ?? DateTime.Today);
        builder.AddAttribute(6, "EndDate", _dateRange.End ?? _endOfMonth);
        builder.AddAttribute(7, "Events", _events);
        builder.AddAttribute(8, "Users", _users);
        builder.AddAttribute(9, "Projects", _projects);
        builder.AddAttribute(10, "EventClicked", EventCallback.Factory.Create<Event>(this, OnEditEvent));
        builder.CloseComponent();
    }
}

/// <summary>The scheduled events by user, then by project.</summary>
[Route(Routes.UserScheduler)]
public class UserSchedulerPage : SchedulerPage<Components.UserScheduler>
{
}

/// <summary>The scheduled events by project, then by user.</summary>
[Route(Routes.ProjectScheduler)]
public class ProjectSchedulerPage : SchedulerPage<Components.ProjectScheduler>
{
}
