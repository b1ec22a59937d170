/*
 * Replays the manufacturing screens' calls with the client's own code: ModelService instances over
 * signed-in HttpClients send and read the models, and ClientMapper turns each read view model back
 * into the input a page sends. NewJob posts a job with two parts and attaches a file record, and
 * both tests start from it. The first moves one job through three status changes, checking an
 * engineer's refusal, the approval message, the created mail, files and child requests, and the
 * assignment mails. The second checks that a board card, the request page and the new-task form
 * each send back or keep fields they do not show.
 */
using AutoMapper;
using PELSATRA.Nucleus.Client.UI.Mapping;
using PELSATRA.Nucleus.Data;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Services;

namespace PELSATRA.Nucleus.Tests.Server;

/// <summary>
/// The manufacturing screens' calls as the client makes them: its model services over the running server, and the
/// client's maps from the view models it reads to the inputs it sends back.
/// </summary>
public class ManufacturingTests : IClassFixture<NucleusFactory>
{
    /// <summary>
    /// Built once and shared by every test, from the client's mapping profile plus all maps found
    /// in the assembly holding WorkOrderInput.
    /// </summary>
    private static readonly IMapper ClientMapper = new MapperConfiguration(cfg =>
    {
        cfg.AddProfile<ClientMappingProfile>();
        cfg.AddMaps(typeof(WorkOrderInput).Assembly);
    }).CreateMapper();

    private readonly NucleusFactory _factory;

    public ManufacturingTests(NucleusFactory factory) => _factory = factory;

    /// <summary>A job as the new-job page posts it: the job's fields (no priority, no status), fixed billing, two parts.</summary>
    private static async Task<BatchRequestUpdateViewModel> NewJob(HttpClient client, PELSATRA.Nucleus.Client.UI.Services.ModelService<BatchRequest> jobs, string name)
    {
        // The user list lets each part carry Assignees objects that match its AssigneesIds, as the
        // page fills both.
        var users = (await client.GetAsync("api/User").Read<List<UserViewModel>>()).Result;
        RequestInput Part(string part, params int[] assignees) => new()
        {
            Name = part, AdditionalData = "{}", LanLinks = { $"http://files/{part}" }, AssigneesIds = assignees,
            Assignees = users.Where(u => assignees.Contains(u.Id)).ToList()
        };
        // The job's own fields start as a WorkOrderInput and are mapped into a BatchRequestInput,
        // as the new-job page does.
        var input = ClientMapper.Map<BatchRequestInput>(new WorkOrderInput
        {
            Name = name, ProjectId = ApplicationDbSeed.ProjectId, WorkOrderTypeId = ApplicationDbSeed.WorkRequestTypeId, LanLinks = { "http://files/job" }
        });
        input.BillingType = BillingType.Fixed;
        // Part A has two assignees and part B one; these counts reappear as 2 and 1 among the
        // approved job's children.
        input.Requests = new List<RequestInput> { Part("A", ApplicationDbSeed.RequesterId, ApplicationDbSeed.LeadId), Part("B", ApplicationDbSeed.RequesterId) };
        var created = await jobs.Create<BatchRequestInput, BatchRequestUpdateViewModel>(new ModelRequest<BatchRequestInput> { Value = input });
        Assert.True(created.Succeeded, string.Join(" ", created.Messages));
        // Only a file record pointing at an object key is posted, with no object uploaded; later
        // checks read just its name "drawing".
        Assert.True((await client.PostValue("api/HubFile", new { Name = "drawing", Extension = ".pdf", ObjectKey = $"tasking/{name}/drawing.pdf", WorkOrderId = created.Result.Id }).Read<object>()).Succeeded);
        return created.Result;
    }

    [Fact]
    public async Task A_job_from_the_new_job_page_goes_through_the_job_page_workflow_to_its_child_requests()
    {
        var lead = await _factory.SignedIn(ApplicationDbSeed.LeadEmail);
        var engineer = await _factory.SignedIn(ApplicationDbSeed.EngineerEmail);
        var jobs = new PELSATRA.Nucleus.Client.UI.Services.ModelService<BatchRequest>(lead, ClientMapper);
        Assert.Contains((await lead.GetAsync("api/Project").Read<List<ProjectViewModel>>()).Result, p => p.Id == ApplicationDbSeed.ProjectId && p.StatusId == 40);
        var id = (await NewJob(lead, jobs, "Bracket job")).Id;

        // The job page reads the job, maps it to its input and sends it back with the next status: Review, Accept (not an engineer's to do), Approve.
        foreach (var (status, expected) in new[] { (2, 2), (3, 3), (10, 10) })
        {
            var job = (await jobs.Get<BatchRequestUpdateViewModel>(new ModelRequest<int> { Value = id })).Result;
            // Checked on every round so a read, map and send cycle that lost the parts' assignees
            // would fail at the next read.
            Assert.Equal(new[] { "Carter, Lee", "Jones, Riley" }, job.Requests.First(r => r.Name == "A").Assignees.Select(a => a.FullName).OrderBy(n => n));
            // The whole update view model, parts included, is mapped back, so each status change
            // resends the entire job.
            var input = ClientMapper.Map<BatchRequestInput>(job);
            input.StatusId = status;
            if (status == 3)
            {
                // The engineer sends the same input first and is refused with the permissions
                // message; the lead's update below then makes the change.
                Assert.Equal("User doesn't have the correct permissions.", (await engineer.PutValue("api/BatchRequest", input).Read<object>()).Messages.Single());
            }

            var moved = await jobs.Update<BatchRequestInput, BatchRequestViewModel>(new ModelRequest<BatchRequestInput> { Value = input });
            Assert.True(moved.Succeeded, string.Join(" ", moved.Messages));
            Assert.Equal(expected, moved.Result.StatusId);
        }

        var approved = (await jobs.Get<BatchRequestUpdateViewModel>(new ModelRequest<int> { Value = id })).Result;
        Assert.True(approved.IsAccepted);
        Assert.Contains((await lead.GetAsync("api/WorkOrderMessage").Read<List<MessageViewModel>>()).Result, m => m.ItemId == id && m.Content.Contains("Job was approved."));
        // Single expects exactly one mail with this subject, which holds because each test gives
        // its job a distinct name.
        var createdMail = File.ReadAllText(Directory.GetFiles(_factory.MailFolder).Single(f => File.ReadAllText(f).Contains("Subject: Job created: Bracket job")));
        // Removing "=\r\n", the quoted-printable soft line break, joins wrapped lines so a link
        // split across them is still found.
        Assert.DoesNotContain("/archive/0", createdMail.Replace("=\r\n", ""));
        Assert.Equal(new[] { "drawing" }, approved.Files.Select(f => f.Name));
        Assert.Equal(new[] { ("A", "http://files/A", 2), ("B", "http://files/B", 1) },
            approved.Children.OrderBy(c => c.Name).Select(c => (c.Name, c.LanLinks.Single(), c.AssigneesIds.Count)));

        // An engineer added to the job's assignees: the lead, still assigned, is not told they are unassigned.
        var assign = ClientMapper.Map<BatchRequestInput>(approved);
        // The lead stays in the list and the engineer is added.
        assign.AssigneesIds = new[] { ApplicationDbSeed.LeadId, ApplicationDbSeed.EngineerId };
        Assert.True((await jobs.Update<BatchRequestInput, BatchRequestViewModel>(new ModelRequest<BatchRequestInput> { Value = assign })).Succeeded);
        // Every mail in the folder is read, since the check below must find no unassigned mail
        // anywhere.
        var mails = Directory.GetFiles(_factory.MailFolder).Select(File.ReadAllText).ToList();
        Assert.Contains(mails, m => m.Contains("Subject: Job assigned: Bracket job") && m.Contains(ApplicationDbSeed.EngineerEmail));
        Assert.DoesNotContain(mails, m => m.Contains("Subject: Job unassigned: Bracket job"));
    }

    [Fact]
    public async Task The_board_the_request_page_and_the_new_task_form_keep_what_they_do_not_show()
    {
        var lead = await _factory.SignedIn(ApplicationDbSeed.LeadEmail);
        var jobs = new PELSATRA.Nucleus.Client.UI.Services.ModelService<BatchRequest>(lead, ClientMapper);
        var job = await NewJob(lead, jobs, "Board job");

        // A card dropped on the board: the list's view model, mapped, with the column's status.
        var card = (await jobs.Get<BatchRequestViewModel>(new ModelRequest())).Result.Single(b => b.Id == job.Id);
        var input = ClientMapper.Map<BatchRequestInput>(card);
        input.StatusId = 2;
        Assert.True((await jobs.Update<BatchRequestInput, BatchRequestViewModel>(new ModelRequest<BatchRequestInput> { Value = input })).Succeeded);
        var dropped = (await jobs.Get<BatchRequestUpdateViewModel>(new ModelRequest<int> { Value = job.Id })).Result;
        // After the drop the job still has its link, its file and both parts, so an update mapped
        // from a card keeps what the card doesn't carry.
        Assert.Equal((2, "http://files/job", "drawing", 2), (dropped.StatusId, dropped.LanLinks.Single(), dropped.Files.Single().Name, dropped.Requests.Count));

        // The request page reads a work request with its links and messages; a task made on the new-task form starts Open.
        var requests = new PELSATRA.Nucleus.Client.UI.Services.ModelService<WorkOrder>(lead, ClientMapper);
        // ParentId ties this work request to the job.
        var request = (await requests.Create<WorkOrderInput, WorkOrderViewModel>(new ModelRequest<WorkOrderInput> { Value = new WorkOrderInput
        {
            Name = "Bracket C", ProjectId = ApplicationDbSeed.ProjectId, WorkOrderTypeId = ApplicationDbSeed.WorkRequestTypeId, ParentId = job.Id, LanLinks = { "http://files/C" }
        } })).Result;
        Assert.True((await lead.PostValue("api/WorkOrderMessage", new { Content = "Stock is in", OwnerId = ApplicationDbSeed.LeadId, ItemId = request.Id }).Read<object>()).Succeeded);
        var page = (await requests.Get<WorkOrderUpdateViewModel>(new ModelRequest<int> { Value = request.Id })).Result;
        // The page also holds system messages, so the one comment is picked as the only non-system
        // message.
        Assert.Equal(("http://files/C", "Stock is in"), (page.LanLinks.Single(), page.Messages.Single(m => !m.IsSystemMessage).Content));

        // No status is given, so the task's StatusId must come from the server, which the test
        // expects to be WorkOrderStatus.OpenId.
        var task = await new PELSATRA.Nucleus.Client.UI.Services.ModelService<WorkOrderTask>(lead, ClientMapper).Create<WorkOrderTaskInput, WorkOrderTaskViewModel>(new ModelRequest<WorkOrderTaskInput> { Value = new WorkOrderTaskInput
        {
            Name = "Weld", ProjectId = ApplicationDbSeed.ProjectId, WorkOrderId = request.Id, WorkTaskTypeId = ApplicationDbSeed.WorkTaskTypeId,
            StartDate = new DateTime(2026, 12, 11), DueDate = new DateTime(2026, 12, 18), EstimatedHours = 2, AssigneesIds = { ApplicationDbSeed.LeadId }
        } });
        Assert.True(task.Succeeded, string.Join(" ", task.Messages));
        Assert.Equal(WorkOrderStatus.OpenId, task.Result.StatusId);
    }
}
