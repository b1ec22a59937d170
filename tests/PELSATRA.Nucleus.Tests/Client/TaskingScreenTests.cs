/*
 * Two test classes cover the tasking screens. TaskingScreenRouteTests sends work requests, tasks,
 * timesheet records, request types and pipelines through clients signed in on the shared
 * NucleusFactory, reads each one back, and checks the defaults and links the server fills in.
 * TaskingClientRuleTests runs WorkRequestPipelineService over in-memory FakeModels built around
 * one request type, with no server involved. It also builds the filter drawer's predicate by
 * calling the drawer's non-public members through reflection.
 */
using System.Reflection;
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Client.UI;
using PELSATRA.Nucleus.Client.UI.Components;
using PELSATRA.Nucleus.Client.UI.Services;
using PELSATRA.Nucleus.Data;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Services;
using PELSATRA.Nucleus.Tests.Server;

namespace PELSATRA.Nucleus.Tests.Client;

/// <summary>What the tasking screens send and read back, through the routes.</summary>
public class TaskingScreenRouteTests : IClassFixture<NucleusFactory>
{
    private readonly NucleusFactory _factory;

    public TaskingScreenRouteTests(NucleusFactory factory) => _factory = factory;

    [Fact]
    public async Task Requests_and_tasks_as_the_forms_post_them_are_stored_and_read_back_with_their_links_and_project_leads()
    {
        var lead = await _factory.SignedIn(ApplicationDbSeed.LeadEmail);
        // The create form sets neither a priority nor a status.
        var request = await lead.PostValue("api/WorkOrder", new { Name = "Bracket", ProjectId = ApplicationDbSeed.ProjectId, WorkOrderTypeId = ApplicationDbSeed.WorkRequestTypeId, LanLinks = new[] { @"\\fs\bracket" } }).Read<WorkOrderViewModel>();
        Assert.True(request.Succeeded, string.Join(" ", request.Messages));
        // When the form gives no priority or status, the server stores priority 10 and the New
        // status.
        Assert.Equal((10, WorkOrderStatus.NewId), (request.Result.PriorityId, request.Result.StatusId));

        var detail = (await lead.GetAsync($"api/WorkOrder/{request.Result.Id}").Read<WorkOrderUpdateViewModel>()).Result;
        // The detail read returns the LAN link as it was sent. It also carries the project's two
        // leads: the seeded engineer as engineering lead and the seeded lead as project manager.
        Assert.Equal(new[] { @"\\fs\bracket" }, detail.LanLinks);
        Assert.Equal((ApplicationDbSeed.EngineerId, ApplicationDbSeed.LeadId), (detail.ProjectEngineeringLeadId, detail.ProjectProjectManagerId));

        var task = await lead.PostValue("api/WorkOrderTask", new WorkOrderTaskInput { Name = "Cut", ProjectId = ApplicationDbSeed.ProjectId, WorkOrderId = request.Result.Id, WorkTaskTypeId = ApplicationDbSeed.WorkTaskTypeId, StartDate = new DateTime(2026, 12, 14) }).Read<WorkOrderTaskViewModel>();
        Assert.True(task.Succeeded, string.Join(" ", task.Messages));
        // A task starts as Open, not as New like its request.
        Assert.Equal(WorkOrderStatus.OpenId, task.Result.StatusId);
    }

    [Fact]
    public async Task A_task_pages_record_is_added_through_the_owners_range_route_and_read_back()
    {
        var admin = await _factory.SignedIn(ApplicationDbSeed.AdminEmail);
        var lead = await _factory.SignedIn(ApplicationDbSeed.LeadEmail);
        var request = (await lead.PostValue("api/WorkOrder", new { Name = "Hub", ProjectId = ApplicationDbSeed.ProjectId, WorkOrderTypeId = ApplicationDbSeed.WorkRequestTypeId }).Read<WorkOrderViewModel>()).Result;
        var task = (await lead.PostValue("api/WorkOrderTask", new { Name = "Bore", ProjectId = ApplicationDbSeed.ProjectId, WorkOrderId = request.Id, WorkTaskTypeId = ApplicationDbSeed.WorkTaskTypeId, AssigneesIds = new[] { ApplicationDbSeed.LeadId } }).Read<WorkOrderTaskViewModel>()).Result;
        // The admin creates the timesheet but the lead owns it, and the lead's client then adds a
        // record to it on a day inside the pay period.
        var sheet = (await admin.PostValue("api/Timesheet", new { OwnerId = ApplicationDbSeed.LeadId, PayPeriodStartDate = new DateTime(2025, 1, 5), PayPeriodEndDate = new DateTime(2025, 1, 18) }).Read<TimesheetViewModel>()).Result;
        // The client's own ModelService sends the record through the range route the task page
        // uses.
        var records = new PELSATRA.Nucleus.Client.UI.Services.ModelService<TimesheetRecord>(lead, null!);

        // UpsertRange sends a list of one record and gets back a list of one stored record
        // carrying its new id.
        var added = (await records.UpsertRange<TimesheetRecordInput, TimesheetRecordViewModel>(new ServiceRequest<IEnumerable<TimesheetRecordInput>>(
            new[] { new TimesheetRecordInput { Date = new DateTime(2025, 1, 6), RegularHours = 6, TaskId = task.Id, TimesheetId = sheet.Id } }))).Result.Single();
        // The record is found three ways: in the task's detail with its hours, in the full record
        // list, and by its id together with the task it was logged against.
        Assert.Contains((await lead.GetAsync($"api/WorkOrderTask/{task.Id}").Read<WorkOrderTaskUpdateViewModel>()).Result.Records, r => r.Id == added.Id && r.RegularHours == 6);
        Assert.Contains((await lead.GetAsync("api/TimesheetRecord").Read<List<TimesheetRecordViewModel>>()).Result, r => r.Id == added.Id);
        Assert.Equal(task.Id, (await lead.GetAsync($"api/TimesheetRecord/{added.Id}").Read<TimesheetRecordViewModel>()).Result.TaskId);
    }

    [Fact]
    public async Task A_type_edited_on_its_tabs_reaches_its_assigned_requests_and_tasks_and_its_pipeline_keeps_the_behaviours()
    {
        var admin = await _factory.SignedIn(ApplicationDbSeed.AdminEmail);
        var type = (await admin.PostValue("api/WorkRequestType", new { Name = "Welding" }).Read<WorkRequestTypeViewModel>()).Result;
        // Creating a request type also creates exactly one task type linked to it; Single would
        // throw on none or several.
        var taskType = (await admin.GetAsync("api/WorkTaskType").Read<List<WorkTaskTypeViewModel>>()).Result.Single(t => t.WorkRequestTypeId == type.Id);
        var request = (await admin.PostValue("api/WorkOrder", new { Name = "Frame", ProjectId = ApplicationDbSeed.ProjectId, WorkOrderTypeId = type.Id, AdditionalData = "{\"Rod\":\"E6013\",\"Amps\":\"90\"}", AssigneesIds = new[] { ApplicationDbSeed.EngineerId } }).Read<WorkOrderViewModel>()).Result;
        var task = (await admin.PostValue("api/WorkOrderTask", new { Name = "Tack", ProjectId = ApplicationDbSeed.ProjectId, WorkOrderId = request.Id, WorkTaskTypeId = taskType.Id, AssigneesIds = new[] { ApplicationDbSeed.EngineerId } }).Read<WorkOrderTaskViewModel>()).Result;

        // A request keeps its values of the fields the type still has, and gets the type's new fields.
        Assert.True((await admin.PutValue("api/WorkRequestType", new { type.Id, type.Name, AdditionalData = "{\"Rod\":\"E7018\",\"Passes\":\"\"}" }).Read<object>()).Succeeded);
        Assert.True((await admin.PutValue("api/WorkTaskType", new { taskType.Id, taskType.Name, WorkRequestTypeId = type.Id, AdditionalData = "{\"Passes\":2}" }).Read<object>()).Succeeded);
        // Worked trace: the request had Rod and Amps, and the type now lists Rod and Passes. Rod
        // keeps the request's E6013, Amps is dropped, and Passes arrives with the type's empty
        // value.
        Assert.Equal("{\"Rod\":\"E6013\",\"Passes\":\"\"}", (await admin.GetAsync($"api/WorkOrder/{request.Id}").Read<WorkOrderViewModel>()).Result.AdditionalData);
        // The task had no data of its own, so it takes the task type's new field with its value
        // unchanged.
        Assert.Equal("{\"Passes\":2}", (await admin.GetAsync($"api/WorkOrderTask/{task.Id}").Read<WorkOrderTaskViewModel>()).Result.AdditionalData);

        // The pipeline is first created empty for the type; the following update sets its
        // behaviours.
        var pipeline = (await admin.PostValue("api/WorkRequestTypePipeline", new { WorkRequestTypeId = type.Id }).Read<WorkRequestTypePipelineViewModel>()).Result;
        var behaviours = new { pipeline.Id, WorkRequestTypeId = type.Id, RequestUpdateBehaviors = new[] { new { CurrentStatusId = 1, OwnerCanEdit = true } }, StatusUpdateBehaviors = new[] { new { CurrentStatusId = 1, NextStatusIds = new[] { 10 } } } };
        Assert.True((await admin.PutValue("api/WorkRequestTypePipeline", behaviours).Read<object>()).Succeeded);
        var stored = (await admin.GetAsync($"api/WorkRequestTypePipeline/{pipeline.Id}").Read<WorkRequestTypePipelineViewModel>()).Result;
        // Both behaviour lists come back as sent: one update behaviour with OwnerCanEdit, and one
        // status behaviour leading only to status 10.
        Assert.True(stored.RequestUpdateBehaviors.Single().OwnerCanEdit);
        Assert.Equal(new[] { 10 }, stored.StatusUpdateBehaviors.Single().NextStatusIds);

        // The type can still be deleted while a request and a task use it.
        Assert.True((await admin.DeleteAsync($"api/WorkRequestType/{type.Id}").Read<object>()).Succeeded);
    }
}

/// <summary>The client rules the tasking screens rest on: the pipeline service and the filter drawer.</summary>
public class TaskingClientRuleTests
{
    /// <summary>
    /// Request type shared by every fake record and helper here. Status 30 is given to the next
    /// type id, so the tests can check that other types' statuses are left out.
    /// </summary>
    private const int TypeId = 7;

    /// <summary>
    /// Answers reads only. A list read returns the items of the requested type, and a single read
    /// returns the first view model whose Id matches, or null. Every write throws, so the service
    /// under test must not write.
    /// </summary>
    private sealed class FakeModels<T> : IModelService<T> where T : class, IModel
    {
        private readonly object[] _items;

        public FakeModels(params object[] items) => _items = items;

        public ValueTask<IServiceResponse<IEnumerable<TResponse>>> Get<TResponse>(IModelRequest request) where TResponse : class =>
            ValueTask.FromResult(ServiceResponse<IEnumerable<TResponse>>.Success(_items.OfType<TResponse>().ToList()));

        public ValueTask<IServiceResponse<TResponse>> Get<TResponse>(IModelRequest<int> request) where TResponse : class =>
            ValueTask.FromResult(ServiceResponse<TResponse>.Success(_items.OfType<TResponse>().FirstOrDefault(i => (i as BaseViewModel)?.Id == request.Value)!));

        public ValueTask<IServiceResponse<IEnumerable<TResponse>>> Get<TResponse>(IPagenationRequest request) where TResponse : class => throw new NotSupportedException();
        public ValueTask<IServiceResponse<TResponse>> Create<TRequest, TResponse>(IModelRequest<TRequest> request) where TRequest : class where TResponse : class => throw new NotSupportedException();
        public ValueTask<IServiceResponse<TResponse>> Update<TRequest, TResponse>(IModelRequest<TRequest> request) where TRequest : class where TResponse : class => throw new NotSupportedException();
        public ValueTask<IServiceResponse<TResponse>> Delete<TResponse>(IModelRequest<int> request) where TResponse : class => throw new NotSupportedException();
        public ValueTask<IServiceResponse<IEnumerable<TResponse>>> UpsertRange<TRequest, TResponse>(IServiceRequest<IEnumerable<TRequest>> request) => throw new NotSupportedException();
    }

    /// <summary>
    /// Builds a pipeline service for a user with the given id, tenant DataKey and permissions. The
    /// type's pipeline lets the owner edit at status 1, moves status 1 to 10 or 20, and moves 10 to
    /// 5001 only for request modifiers. Status 20 has no behaviour at all.
    /// </summary>
    private static WorkRequestPipelineService Pipeline(int userId, string dataKey, WorkRequestTypeViewModel type, params Permissions[] permissions)
    {
        var session = new SessionState { CurrentUser = new UserViewModel { Id = userId, DataKey = dataKey } };
        session.SetPermissions(permissions);
        var pipeline = new WorkRequestTypePipelineViewModel
        {
            WorkRequestTypeId = TypeId,
            RequestUpdateBehaviors = { new RequestUpdateBehaviorViewModel { CurrentStatusId = 1, OwnerCanEdit = true } },
            StatusUpdateBehaviors =
            {
                new StatusUpdateBehaviorViewModel { CurrentStatusId = 1, NextStatusIds = { 10, 20 } },
                new StatusUpdateBehaviorViewModel { CurrentStatusId = 10, RequiresRequestModifierPermissions = true, NextStatusIds = { 5001 } }
            }
        };
        var statuses = new[] { 1, 10, 20, 5001 }.Select(id => new WorkRequestTypeStatusViewModel { StatusId = id, Name = "S" + id, WorkRequestTypeId = TypeId })
            .Append(new WorkRequestTypeStatusViewModel { StatusId = 30, Name = "Other type", WorkRequestTypeId = TypeId + 1 }).ToArray<object>();
        var request = new WorkOrderViewModel { Id = 1, WorkOrderTypeId = TypeId };
        return new WorkRequestPipelineService(session, new FakeModels<WorkRequestTypePipeline>(pipeline), new FakeModels<WorkRequestType>(type),
            new FakeModels<WorkRequestTypeStatus>(statuses), new FakeModels<WorkTaskType>(), new FakeModels<WorkOrder>(request));
    }

    /// <summary>
    /// Builds a request of the test type, owned by user 2 unless told otherwise, on a project whose
    /// engineering lead is 3 and project manager is 4, with the given assignees.
    /// </summary>
    private static WorkOrder Request(int statusId, int ownerId = 2, params int[] assignees) => new()
    {
        StatusId = statusId, OwnerId = ownerId, WorkOrderTypeId = TypeId,
        Project = new Project { EngineeringLeadId = 3, ProjectManagerId = 4 },
        Assignees = assignees.Select(id => new User { Id = id }).ToList()
    };

    [Fact]
    public async Task The_pipeline_lets_add_tasks_and_edit_requests_as_the_type_and_its_behaviours_say()
    {
        var strict = new WorkRequestTypeViewModel { Id = TypeId, Department = "1|2*", NeedsTaskCreatorPermissions = true };
        // A type that needs task creator permissions refuses a user without CanModifyTask, even
        // one in the type's department.
        Assert.False(await Pipeline(9, "1|2*", strict).CanAddTask(1));
        Assert.True(await Pipeline(9, "1|2*", strict, Permissions.CanModifyTask).CanAddTask(1));
        // Without that flag on the type, the same user may add tasks with no permission at all.
        Assert.True(await Pipeline(9, "1|2*", new WorkRequestTypeViewModel { Id = TypeId, Department = "1|2*" }).CanAddTask(1));

        var type = new WorkRequestTypeViewModel { Id = TypeId, Department = "1|2*" };
        // Status 1 has a behaviour: its owner may edit, else a request modifier of the type's department.
        Assert.True(await Pipeline(2, "1|3*", type).CanEdit(1, Request(1)));
        // User 3 is the project's engineering lead, yet at status 1 only the owner or a request
        // modifier may edit.
        Assert.False(await Pipeline(3, "1|3*", type).CanEdit(1, Request(1)));
        Assert.True(await Pipeline(9, "1|2*", type, Permissions.CanModifyRequest).CanEdit(1, Request(1)));
        // CanModifyRequest alone is not enough; the user's DataKey must also match the type's
        // department.
        Assert.False(await Pipeline(9, "1|3*", type, Permissions.CanModifyRequest).CanEdit(1, Request(1)));
        // Status 10 has none: the owner, the project's leads and the assignees may.
        Assert.True(await Pipeline(3, "1|3*", type).CanEdit(10, Request(10)));
        // User 3, refused at status 1, is allowed at status 10 as the project's engineering lead.
        // User 8 passes only as an assignee, and user 9 is neither owner, lead nor assignee.
        Assert.True(await Pipeline(8, "1|3*", type).CanEdit(10, Request(10, 2, 8)));
        Assert.False(await Pipeline(9, "1|3*", type).CanEdit(10, Request(10, 2, 8)));
    }

    [Fact]
    public async Task The_pipeline_offers_the_next_statuses_of_the_current_one_and_keeps_the_guarded_ones_for_modifiers()
    {
        var type = new WorkRequestTypeViewModel { Id = TypeId, Department = "1|2*" };
        var ids = async (WorkRequestPipelineService p, int current) => (await p.GetAvailableWorkRequestStatues(current, TypeId)).Select(s => s.StatusId);

        // From status 1 the list is the current status followed by its next statuses, 10 and 20.
        Assert.Equal(new[] { 1, 10, 20 }, await ids(Pipeline(2, "1|3*", type), 1));
        // Status 10 leads only to the guarded 5001, so a user without CanModifyRequest sees just
        // the current status.
        Assert.Equal(new[] { 10 }, await ids(Pipeline(2, "1|3*", type), 10));
        // A request modifier in the type's department also gets 5001.
        Assert.Equal(new[] { 10, 5001 }, await ids(Pipeline(2, "1|2*", type, Permissions.CanModifyRequest), 10));
        // Status 20 has no behaviour, so every status of this type is offered, and the other
        // type's status 30 is not.
        Assert.Equal(new[] { 1, 10, 20, 5001 }, await ids(Pipeline(2, "1|3*", type), 20));

        // ShouldUpdateStatus follows the same rules. 20 is a next status of 1 and 30 is not, and
        // 5001 from 10 needs a request modifier of the type's department.
        Assert.True(await Pipeline(2, "1|3*", type).ShouldUpdateStatus(1, 20, TypeId));
        Assert.False(await Pipeline(2, "1|3*", type).ShouldUpdateStatus(1, 30, TypeId));
        Assert.False(await Pipeline(2, "1|3*", type).ShouldUpdateStatus(10, 5001, TypeId));
        Assert.True(await Pipeline(2, "1|2*", type, Permissions.CanModifyRequest).ShouldUpdateStatus(10, 5001, TypeId));
    }

    /// <summary>The drawer's filter over <paramref name="filters"/> (display name, values), as Apply builds it.</summary>
    private static Func<T, bool> Drawer<T>(IEnumerable<WorkRequestTypeStatusViewModel> statuses, params (string Key, object?[] Values)[] filters) where T : BaseViewModel
    {
        // Follows the drawer's own order of calls: OnInitialized, then the statuses it would
        // otherwise load, then one FilterValueChanged per value with the value's position, then
        // CreateFilterExpression. The members are looked up by name at run time, so renaming any
        // of them fails here with a null reference rather than at compile time.
        var drawer = new FilterViewModel<T>();
        var call = (string name, object?[] args) => typeof(FilterViewModel<T>).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(drawer, args);
        call("OnInitialized", Array.Empty<object>());
        typeof(FilterViewModel<T>).GetField("_statuses", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(drawer, statuses);
        foreach (var (key, values) in filters)
        {
            for (var i = 0; i < values.Length; i++)
            {
                // The position says which slot the value fills; for the hours filter below, 0 is
                // the lower bound and 1 the upper.
                call("FilterValueChanged", new object?[] { key, values[i], i });
            }
        }

        return (Func<T, bool>)call("CreateFilterExpression", Array.Empty<object>())!;
    }

    [Fact]
    public void The_filter_drawer_keeps_the_items_matching_any_value_of_each_filter_and_every_filter()
    {
        WorkOrderTaskViewModel Task(int statusId, decimal hours, DateTime due, params string[] assignees) => new()
        {
            StatusId = statusId, EstimatedHours = hours, DueDate = due,
            Assignees = assignees.Select(a => new UserViewModel { FirstName = a.Split(' ')[0], LastName = a.Split(' ')[1] }).ToList()
        };
        // The three tasks are: Open with 6 hours and two assignees, Completed with 2 hours and
        // only Lee, and New with 9 hours and an assignee no filter names.
        var tasks = new[]
        {
            Task(WorkOrderStatus.OpenId, 6, new DateTime(2026, 12, 18), "Erin Walsh", "Lee Carter"),
            Task(WorkOrderStatus.CompletedId, 2, new DateTime(2026, 12, 20), "Lee Carter"),
            Task(WorkOrderStatus.NewId, 9, new DateTime(2026, 12, 21), "Riley Jones")
        };
        var none = Enumerable.Empty<WorkRequestTypeStatusViewModel>();
        bool[] Kept(Func<WorkOrderTaskViewModel, bool> filter) => tasks.Select(filter).ToArray();

        // Values of one filter are alternatives, so Open or Completed keeps the first two tasks.
        Assert.Equal(new[] { true, true, false }, Kept(Drawer<WorkOrderTaskViewModel>(none, ("Status", new object?[] { "Open", "Completed" }))));
        // Filters combine, so adding Erin Walsh as assignee leaves only the first task, the only
        // one she is assigned to.
        Assert.Equal(new[] { true, false, false }, Kept(Drawer<WorkOrderTaskViewModel>(none, ("Status", new object?[] { "Open", "Completed" }), ("Assigned To", new object?[] { "Erin Walsh" }))));
        // A lower bound of 5 with no upper bound keeps the 6- and 9-hour tasks and drops the
        // 2-hour one. In the next check only the second task's due day is the range end; the first
        // falls before the range and the third after it.
        Assert.Equal(new[] { true, false, true }, Kept(Drawer<WorkOrderTaskViewModel>(none, ("Estimated Hours", new object?[] { 5m, null }))));
        // The end of a date range counts the whole day.
        Assert.Equal(new[] { false, true, false }, Kept(Drawer<WorkOrderTaskViewModel>(none, ("Due Date", new object?[] { new DateTime(2026, 12, 19), new DateTime(2026, 12, 20) }))));

        // A request's status is named by its own type's statuses.
        var statuses = new[] { new WorkRequestTypeStatusViewModel { StatusId = 10, Name = "In work", WorkRequestTypeId = 1 }, new WorkRequestTypeStatusViewModel { StatusId = 10, Name = "Cutting", WorkRequestTypeId = 2 } };
        // Both statuses have id 10 but a different name for each type, so filtering on Cutting
        // keeps only the request of type 2.
        var byName = Drawer<WorkOrderViewModel>(statuses, ("Status", new object?[] { "Cutting" }));
        Assert.Equal(new[] { false, true }, new[] { 1, 2 }.Select(t => byName(new WorkOrderViewModel { StatusId = 10, WorkOrderTypeId = t })).ToArray());
    }
}
