/*
 * Exercises work requests (the WorkOrder routes), their tasks, checklist items, request types and
 * type statuses through clients signed in from the shared NucleusFactory fixture. WorkRequest and
 * Task build anonymous bodies with a seeded owner and project, and callers override only what a
 * test varies. NewType creates a request type and finds the task type the server makes with it.
 * Messages reads a message route filtered by item id, so tests can check both the envelope's
 * refusal text and the messages a change records.
 */
using System.Net;
using PELSATRA.Nucleus.Data;
using PELSATRA.Nucleus.Data.ViewModels;

namespace PELSATRA.Nucleus.Tests.Server;

/// <summary>Work requests, jobs, tasks, checklists and their types, through the routes and the rules behind them.</summary>
public class TaskingRouteTests : IClassFixture<NucleusFactory>
{
    /// <summary>
    /// Shared by all tests in this class, so request types and requests from one test stay visible
    /// to the others.
    /// </summary>
    private readonly NucleusFactory _factory;

    public TaskingRouteTests(NucleusFactory factory) => _factory = factory;

    /// <summary>
    /// An id of 0 is used when posting; PUT bodies pass the request's existing id and the status to
    /// move to.
    /// </summary>
    private static object WorkRequest(string name, int typeId = ApplicationDbSeed.WorkRequestTypeId, int id = 0, int statusId = 1) => new
    {
        Id = id,
        OwnerId = ApplicationDbSeed.LeadId,
        Name = name,
        ProjectId = ApplicationDbSeed.ProjectId,
        WorkOrderTypeId = typeId,
        StatusId = statusId,
        PriorityId = 10
    };

    /// <summary>
    /// Assignees default to the seeded engineer. DueDate stays null unless given, so a PUT without
    /// it clears any due date already set.
    /// </summary>
    private static object Task(string name, int workOrderId, int typeId, int id = 0, int statusId = 10, int[]? assignees = null, DateTime? dueDate = null) => new
    {
        Id = id,
        OwnerId = ApplicationDbSeed.LeadId,
        Name = name,
        WorkOrderId = workOrderId,
        ProjectId = ApplicationDbSeed.ProjectId,
        WorkTaskTypeId = typeId,
        StatusId = statusId,
        EstimatedHours = 2m,
        StartDate = new DateTime(2026, 12, 11),
        DueDate = dueDate,
        AssigneesIds = assignees ?? new[] { ApplicationDbSeed.EngineerId }
    };

    /// <summary>
    /// Single throws unless exactly one task type points at the new request type, so the test fails
    /// if the server makes none or more than one.
    /// </summary>
    private async Task<(WorkRequestTypeViewModel Type, WorkTaskTypeViewModel TaskType)> NewType(HttpClient admin, object type)
    {
        var created = await admin.PostValue("api/WorkRequestType", type).Read<WorkRequestTypeViewModel>();
        Assert.True(created.Succeeded, string.Join(" ", created.Messages));
        // All task types are listed and filtered here by the new type's Id.
        var taskType = (await admin.GetAsync("api/WorkTaskType").Read<List<WorkTaskTypeViewModel>>()).Result.Single(t => t.WorkRequestTypeId == created.Result.Id);
        return (created.Result, taskType);
    }

    /// <summary>
    /// The first Result unwraps the completed Task and the second unwraps the envelope. A failed
    /// GET rethrows here wrapped in an AggregateException.
    /// </summary>
    private static Task<List<string>> Messages(HttpClient client, string model, int itemId) =>
        client.GetAsync($"api/{model}").Read<List<MessageViewModel>>().ContinueWith(t => t.Result.Result.Where(m => m.ItemId == itemId).Select(m => m.Content).ToList());

    [Fact]
    public async Task A_status_the_pipeline_does_not_know_is_refused()
    {
        var lead = await _factory.SignedIn(ApplicationDbSeed.LeadEmail);
        var request = (await lead.PostValue("api/WorkOrder", WorkRequest("Bracket")).Read<WorkOrderViewModel>()).Result;

        // 4242 is a status the request's pipeline has no entry for.
        var moved = await lead.PutValue("api/WorkOrder", WorkRequest("Bracket", id: request.Id, statusId: 4242)).Read<WorkOrderViewModel>();

        Assert.False(moved.Succeeded);
        Assert.Equal("Cannot update status.", moved.Messages.Single());
        // The request is still usable after the refusal and moves to status 10.
        Assert.True((await lead.PutValue("api/WorkOrder", WorkRequest("Bracket", id: request.Id, statusId: 10)).Read<WorkOrderViewModel>()).Succeeded);
        // The recorded message names both statuses instead of giving their numbers.
        Assert.Contains(await Messages(lead, "WorkOrderMessage", request.Id), m => m.Contains("Status has changed from New to Open"));
    }

    [Fact]
    public async Task Task_rules_guard_creation_moves_and_edits()
    {
        var admin = await _factory.SignedIn(ApplicationDbSeed.AdminEmail);
        var lead = await _factory.SignedIn(ApplicationDbSeed.LeadEmail);
        var requester = await _factory.SignedIn(ApplicationDbSeed.RequesterEmail);
        // This type requires both the creator permission and the modifier permission for its
        // tasks.
        var (strict, strictTasks) = await NewType(admin, new { Name = "Strict", Department = "1|2*", NeedsTaskCreatorPermissions = true, NeedsTaskModifierPermission = true });
        // This type sets neither flag; its task type is unused.
        var (other, _) = await NewType(admin, new { Name = "Other", Department = "1|3*" });
        var request = (await lead.PostValue("api/WorkOrder", WorkRequest("Strict request", strict.Id)).Read<WorkOrderViewModel>()).Result;
        var otherRequest = (await lead.PostValue("api/WorkOrder", WorkRequest("Other request", other.Id)).Read<WorkOrderViewModel>()).Result;

        // The requester is refused on the strict type for lacking the create permission.
        Assert.Equal("User doesn't have CanCreateTask access.", (await requester.PostValue("api/WorkOrderTask", Task("Deburr", request.Id, strictTasks.Id)).Read<object>()).Messages.Single());
        var task = (await lead.PostValue("api/WorkOrderTask", Task("Cut", request.Id, strictTasks.Id)).Read<WorkOrderTaskViewModel>()).Result;

        // The task's type stays the strict one while its request becomes one of the other type,
        // which the server refuses as a type change.
        Assert.Equal("Cannot change task type.", (await lead.PutValue("api/WorkOrderTask", Task("Cut", otherRequest.Id, strictTasks.Id, task.Id)).Read<object>()).Messages.Single());
        // Editing a task on the strict type needs the modify permission.
        Assert.Equal("User doesn't have CanModifyTask access.", (await requester.PutValue("api/WorkOrderTask", Task("Cut", request.Id, strictTasks.Id, task.Id)).Read<object>()).Messages.Single());

        var engineer = await _factory.SignedIn(ApplicationDbSeed.EngineerEmail);
        // The engineer, who is the task's default assignee, may move it to 5001.
        Assert.True((await engineer.PutValue("api/WorkOrderTask", Task("Cut", request.Id, strictTasks.Id, task.Id, statusId: 5001)).Read<WorkOrderTaskViewModel>()).Succeeded);
        Assert.Contains(await Messages(lead, "WorkOrderTaskMessage", task.Id), m => m.Contains("Status has changed from Open to Completed"));

        // A due date set and then cleared: the change is told in the task's messages.
        Assert.True((await lead.PutValue("api/WorkOrderTask", Task("Cut", request.Id, strictTasks.Id, task.Id, statusId: 5001, dueDate: new DateTime(2026, 12, 20))).Read<object>()).Succeeded);
        // Leaving dueDate out sends null, which clears the date set just before.
        var cleared = await lead.PutValue("api/WorkOrderTask", Task("Cut", request.Id, strictTasks.Id, task.Id, statusId: 5001)).Read<WorkOrderTaskViewModel>();
        Assert.True(cleared.Succeeded, string.Join(" ", cleared.Messages));
        // The cleared date is recorded as a change in the task's messages.
        Assert.Contains(await Messages(lead, "WorkOrderTaskMessage", task.Id), m => m.Contains("Due Date has changed from"));
    }

    [Fact]
    public async Task Checklist_items_are_added_checked_and_removed_with_a_message_each()
    {
        var lead = await _factory.SignedIn(ApplicationDbSeed.LeadEmail);
        var request = (await lead.PostValue("api/WorkOrder", WorkRequest("Checklist")).Read<WorkOrderViewModel>()).Result;
        // This task uses the seeded task type, not one made by NewType.
        var task = (await lead.PostValue("api/WorkOrderTask", Task("Weld", request.Id, ApplicationDbSeed.WorkTaskTypeId)).Read<WorkOrderTaskViewModel>()).Result;

        var item = (await lead.PostValue("api/WorkOrderTaskCheckListItem", new { Content = "Order rods", WorkOrderTaskId = task.Id }).Read<WorkOrderTaskCheckListItemViewModel>()).Result;
        Assert.True((await lead.PutValue("api/WorkOrderTaskCheckListItem", new { item.Id, Content = "Order rods", IsChecked = true, WorkOrderTaskId = task.Id }).Read<object>()).Succeeded);
        Assert.True((await lead.DeleteAsync($"api/WorkOrderTaskCheckListItem/{item.Id}").Read<object>()).Succeeded);

        var messages = await Messages(lead, "WorkOrderTaskMessage", task.Id);
        // Adding, checking and deleting each leave their own message on the owning task.
        Assert.Contains(messages, m => m.Contains("has added item: \"Order rods\""));
        Assert.Contains(messages, m => m.Contains("\"Order rods\" was checked"));
        Assert.Contains(messages, m => m.Contains("has deleted checklist item: \"Order rods\""));
    }

    [Fact]
    public async Task A_request_type_keeps_its_task_type_and_statuses_and_its_removal_releases_its_requests()
    {
        var admin = await _factory.SignedIn(ApplicationDbSeed.AdminEmail);
        var (type, taskType) = await NewType(admin, new { Name = "Painting", Department = "1|2*" });
        // The task type made with the request type takes the request type's name.
        Assert.Equal("Painting", taskType.Name);
        // Task types come only from request types and cannot be posted directly.
        Assert.Equal("Cannot manually create task types.", (await admin.PostValue("api/WorkTaskType", new { Name = "x", WorkRequestTypeId = type.Id }).Read<object>()).Messages.Single());

        var status = (await admin.PostValue("api/WorkRequestTypeStatus", new { Name = "Open", StatusId = 10, WorkRequestTypeId = type.Id }).Read<WorkRequestTypeStatusViewModel>()).Result;
        // The status is renamed from Open to Ready, keeping StatusId 10.
        Assert.True((await admin.PutValue("api/WorkRequestTypeStatus", new { status.Id, Name = "Ready", StatusId = 10, WorkRequestTypeId = type.Id }).Read<object>()).Succeeded);
        Assert.Contains((await admin.GetAsync("api/WorkRequestTypeStatus").Read<List<WorkRequestTypeStatusViewModel>>()).Result, s => s.Id == status.Id && s.Name == "Ready");

        var request = (await admin.PostValue("api/WorkOrder", WorkRequest("Door", type.Id)).Read<WorkOrderViewModel>()).Result;
        // AdditionalData is a JSON string stored on the request.
        request.AdditionalData = "{\"Color\":\"Red\"}";
        Assert.True((await admin.PutValue("api/WorkOrder", request).Read<object>()).Succeeded);

        Assert.True((await admin.DeleteAsync($"api/WorkRequestType/{type.Id}").Read<object>()).Succeeded);
        // Removing the request type removes its task type too.
        Assert.DoesNotContain((await admin.GetAsync("api/WorkTaskType").Read<List<WorkTaskTypeViewModel>>()).Result, t => t.Id == taskType.Id);
        var released = (await admin.GetAsync($"api/WorkOrder/{request.Id}").Read<WorkOrderViewModel>()).Result;
        // The request survives with its type id set to 0 and its AdditionalData reset to an empty
        // JSON object.
        Assert.Equal(0, released.WorkOrderTypeId);
        Assert.Equal("{}", released.AdditionalData);
        // Deleting the type's status afterward returns this single message.
        Assert.Equal("WorkRequestTypeStatus was deleted.", (await admin.DeleteAsync($"api/WorkRequestTypeStatus/{status.Id}").Read<object>()).Messages.Single());
    }
}
