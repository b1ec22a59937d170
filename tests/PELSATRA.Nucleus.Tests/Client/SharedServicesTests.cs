/*
 * Creates a work request through the routes, adds one user message and one file record to it, then
 * reads the request back. The test checks the messages and files that the shared message and file
 * areas show with the request.
 */
using PELSATRA.Nucleus.Data;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Tests.Server;

namespace PELSATRA.Nucleus.Tests.Client;

/// <summary>What the shared message area and file area read with a work request.</summary>
public class SharedServicesTests : IClassFixture<NucleusFactory>
{
    private readonly NucleusFactory _factory;

    public SharedServicesTests(NucleusFactory factory) => _factory = factory;

    [Fact]
    public async Task A_work_request_is_read_with_its_user_and_system_messages_and_its_files()
    {
        var lead = await _factory.SignedIn(ApplicationDbSeed.LeadEmail);
        var id = (await lead.PostValue("api/WorkOrder", new
        {
            Name = "Gearbox housing", ProjectId = ApplicationDbSeed.ProjectId, WorkOrderTypeId = ApplicationDbSeed.WorkRequestTypeId, StatusId = 1, PriorityId = 10
        }).Read<WorkOrderViewModel>()).Result.Id;
        Assert.True((await lead.PostValue("api/WorkOrderMessage", new { Content = "Bores oversize", OwnerId = ApplicationDbSeed.LeadId, ItemId = id }).Read<MessageViewModel>()).Succeeded);
        Assert.True((await lead.PostValue("api/HubFile", new { Name = "GH-4", Extension = ".pdf", ObjectKey = "tasking/a/GH-4.pdf", WorkOrderId = id }).Read<HubFileViewModel>()).Succeeded);

        var request = (await lead.GetAsync($"api/WorkOrder/{id}").Read<WorkOrderUpdateViewModel>()).Result;

        // The posted message comes first, then the system message the server writes on creation,
        // which names the creator last name first.
        Assert.Equal(new[] { (false, "Bores oversize"), (true, "Carter, Lee has created this work order.") },
            request.Messages.Select(m => (m.IsSystemMessage, m.Content)));
        Assert.Equal("tasking/a/GH-4.pdf", request.Files.Single().ObjectKey);
    }
}
