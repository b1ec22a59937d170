/*
 * Drives the generated CRUD routes of the models over HTTP as a signed-in lead, sending bodies
 * wrapped as {"Value": ...} and reading replies through the Envelope that Read unwraps. One test
 * walks a work request through create, read, list, paging, update and delete, and checks the mail
 * file and the system messages those steps leave. The others check refusals by status code and
 * message, and that two message models sharing MessageViewModel are each reached only through
 * their own route. All data is created in the tests on the seeded project, users and types.
 */
using System.Net;
using PELSATRA.Nucleus.Data;
using PELSATRA.Nucleus.Data.ViewModels;

namespace PELSATRA.Nucleus.Tests.Server;

/// <summary>The generated routes of the models, through the running server.</summary>
public class GeneratedRouteTests : IClassFixture<NucleusFactory>
{
    private readonly NucleusFactory _factory;

    public GeneratedRouteTests(NucleusFactory factory) => _factory = factory;

    /// <summary>
    /// Assignees is a params array, so a call with no ids sends an empty AssigneesIds list.
    /// </summary>
    private static object NewWorkRequest(string name, params int[] assignees) => new
    {
        Name = name,
        ProjectId = ApplicationDbSeed.ProjectId,
        WorkOrderTypeId = ApplicationDbSeed.WorkRequestTypeId,
        StatusId = 1,
        PriorityId = 10,
        AssigneesIds = assignees
    };

    [Fact]
    public async Task A_work_request_is_created_read_listed_paged_updated_and_deleted()
    {
        var client = await _factory.SignedIn(ApplicationDbSeed.LeadEmail);

        // No owner is sent; the test expects the server to make the signed-in lead the owner.
        var created = await client.PostValue("api/WorkOrder", NewWorkRequest("Bracket machining", ApplicationDbSeed.EngineerId)).Read<WorkOrderViewModel>();
        Assert.True(created.Succeeded, string.Join(" ", created.Messages));
        var id = created.Result.Id;
        Assert.Equal(ApplicationDbSeed.LeadId, created.Result.OwnerId);
        Assert.Equal(new[] { ApplicationDbSeed.EngineerId }, created.Result.AssigneesIds);
        // Assigning the engineer writes a mail to the pickup folder; any file is searched because
        // the folder is shared by every test in the class.
        Assert.Contains(Directory.GetFiles(_factory.MailFolder), f => File.ReadAllText(f).Contains("erin.walsh@pelsatra.example"));

        var read = await client.GetAsync($"api/WorkOrder/{id}").Read<WorkOrderViewModel>();
        // Only the type id was sent, so the read fills WorkOrderTypeName from it.
        Assert.Equal("Manufacturing", read.Result.WorkOrderTypeName);
        Assert.Contains((await client.GetAsync("api/WorkOrder").Read<List<WorkOrderViewModel>>()).Result, w => w.Id == id);
        // With PageSize=1 exactly one item comes back, while the unpaged list above holds the new
        // one among others.
        Assert.Single((await client.GetAsync("api/WorkOrder?CurrentPage=1&PageSize=1").Read<List<WorkOrderViewModel>>()).Result);

        // The update sends the whole record with its OwnerId and replaces the engineer with the
        // requester as sole assignee.
        var update = new { Id = id, OwnerId = ApplicationDbSeed.LeadId, Name = "Bracket machining v2", ProjectId = ApplicationDbSeed.ProjectId, WorkOrderTypeId = ApplicationDbSeed.WorkRequestTypeId, StatusId = 1, PriorityId = 10, AssigneesIds = new[] { ApplicationDbSeed.RequesterId } };
        var updated = await client.PutValue("api/WorkOrder", update).Read<WorkOrderViewModel>();
        Assert.True(updated.Succeeded, string.Join(" ", updated.Messages));
        Assert.Equal(new[] { ApplicationDbSeed.RequesterId }, updated.Result.AssigneesIds);

        // Filtered by ItemId because other tests in the class add messages to other work orders.
        var messages = (await client.GetAsync("api/WorkOrderMessage").Read<List<MessageViewModel>>()).Result.Where(m => m.ItemId == id).ToList();
        Assert.Contains(messages, m => m.IsSystemMessage && m.Content.Contains("has created"));
        // A field change is logged as "<Field> has changed from <old> to <new>".
        Assert.Contains(messages, m => m.Content.Contains("Name has changed from Bracket machining to Bracket machining v2"));

        Assert.True((await client.DeleteAsync($"api/WorkOrder/{id}").Read<WorkOrderViewModel>()).Succeeded);
        Assert.False((await client.GetAsync($"api/WorkOrder/{id}").Read<WorkOrderViewModel>()).Succeeded);
    }

    [Fact]
    public async Task A_signed_out_call_is_refused()
    {
        // A client from CreateClient carries no sign-in cookie, and the API answers 401 instead of
        // redirecting to a login page.
        var response = await _factory.CreateClient().GetAsync("api/WorkOrder");

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }

    [Fact]
    public async Task Validators_and_permissions_refuse_with_their_message()
    {
        var client = await _factory.SignedIn(ApplicationDbSeed.LeadEmail);

        // The raw response is needed here for its status code; JsonValue builds the same {"Value"}
        // body PutValue would.
        var withoutId = await client.PutAsync("api/WorkOrder", JsonValue(new { Name = "x" }));
        Assert.Equal(HttpStatusCode.BadRequest, withoutId.StatusCode);
        Assert.Contains("An update needs the Id of the item.", (await Task.FromResult(withoutId).Read<object>()).Messages);

        // No item has Id 0, so the read fails; only Succeeded is checked.
        var byZero = await client.GetAsync("api/WorkOrder/0").Read<object>();
        Assert.False(byZero.Succeeded);

        var forbidden = await client.PostAsync("api/WorkRequestType", JsonValue(new { Name = "Welding" }));
        Assert.Equal(HttpStatusCode.Forbidden, forbidden.StatusCode);
        // The refusal names the missing permission in its single message.
        Assert.Contains("CanModifyWorkRequestType", (await Task.FromResult(forbidden).Read<object>()).Messages.Single());
    }

    [Fact]
    public async Task Models_sharing_a_response_are_read_and_deleted_through_their_own_route()
    {
        var client = await _factory.SignedIn(ApplicationDbSeed.LeadEmail);
        var workOrder = (await client.PostValue("api/WorkOrder", NewWorkRequest("Shared responses")).Read<WorkOrderViewModel>()).Result;
        var comment = (await client.PostValue("api/WorkOrderMessage", new { Content = "Please hurry", OwnerId = ApplicationDbSeed.LeadId, ItemId = workOrder.Id }).Read<MessageViewModel>()).Result;

        Assert.Equal("Please hurry", (await client.GetAsync($"api/WorkOrderMessage/{comment.Id}").Read<MessageViewModel>()).Result.Content);
        // The comment's id sent to the other message route finds nothing, so the shared view model
        // does not make the two models interchangeable.
        Assert.False((await client.GetAsync($"api/ScheduledEventMessage/{comment.Id}").Read<MessageViewModel>()).Succeeded);

        Assert.True((await client.DeleteAsync($"api/WorkOrderMessage/{comment.Id}").Read<MessageViewModel>()).Succeeded);
        Assert.DoesNotContain((await client.GetAsync("api/WorkOrderMessage").Read<List<MessageViewModel>>()).Result, m => m.Id == comment.Id);
    }

    /// <summary>
    /// Default System.Text.Json options keep property names as declared, so the body reads
    /// {"Value":{"Name":...}}.
    /// </summary>
    private static StringContent JsonValue(object value) =>
        new(System.Text.Json.JsonSerializer.Serialize(new { Value = value }), System.Text.Encoding.UTF8, "application/json");
}
