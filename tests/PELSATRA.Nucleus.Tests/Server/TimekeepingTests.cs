/*
 * Exercises timesheets, their records and timesheet tasks through the running server. Helpers
 * create the data each test needs: the administrator creates timesheets, projects and tasks, and
 * Move sends the same sheet back with a new status. Stored opens its own database scope to check
 * what was written, bypassing the HTTP layer, and MailTo finds a written mail by its text. Tests
 * share one factory, so every check looks for ids created in that test rather than exact totals.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using PELSATRA.Nucleus.Data;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;

namespace PELSATRA.Nucleus.Tests.Server;

/// <summary>The timekeeping jobs through the running server: timesheets and their rules and mails, records, tasks.</summary>
public class TimekeepingTests : IClassFixture<NucleusFactory>
{
    /// <summary>
    /// Short aliases for the seeded engineer and lead ids, used as timesheet owners and project
    /// roles.
    /// </summary>
    private const int Engineer = ApplicationDbSeed.EngineerId, Lead = ApplicationDbSeed.LeadId;

    private readonly NucleusFactory _factory;

    public TimekeepingTests(NucleusFactory factory) => _factory = factory;

    /// <summary>
    /// Creates a timesheet for the pay period 5–18 January 2025 as the administrator; if creation
    /// fails, the server's messages become the assertion text.
    /// </summary>
    private async Task<TimesheetViewModel> NewTimesheet(int ownerId)
    {
        var admin = await _factory.SignedIn(ApplicationDbSeed.AdminEmail);
        var created = await admin.PostValue("api/Timesheet", new { OwnerId = ownerId, PayPeriodStartDate = new DateTime(2025, 1, 5), PayPeriodEndDate = new DateTime(2025, 1, 18) }).Read<TimesheetViewModel>();
        Assert.True(created.Succeeded, string.Join(" ", created.Messages));
        return created.Result;
    }

    /// <summary>
    /// Resends the sheet's own id, owner and period with only the status changed, so each call is a
    /// pure status transition judged by the server's rules.
    /// </summary>
    private static Task<HttpResponseMessage> Move(HttpClient client, TimesheetViewModel sheet, int statusId) =>
        client.PutValue("api/Timesheet", new { sheet.Id, sheet.OwnerId, sheet.PayPeriodStartDate, sheet.PayPeriodEndDate, StatusId = statusId });

    /// <summary>A new project of the company.</summary>
    private async Task<int> NewProject()
    {
        var admin = await _factory.SignedIn(ApplicationDbSeed.AdminEmail);
        // The lead is the project manager and the engineer is the engineering lead; the project
        // uses the seeded template and labor charge number, and only the new id is returned.
        return (await admin.PostValue("api/Project", new { Name = "Line 2", CompanyType = PELSATRA.Nucleus.Data.Models.Constants.ProjectConstants.Viable, CustomerName = "Contoso", ProjectTemplateId = ApplicationDbSeed.ProjectTemplateId, LaborChargeNumberId = ApplicationDbSeed.LaborChargeNumberId, PriorityId = 10, StatusId = ProjectStatus.Open, ProjectManagerId = Lead, EngineeringLeadId = Engineer }).Read<ProjectViewModel>()).Result.Id;
    }

    /// <summary>
    /// Every call also creates a fresh project, so tasks never share a project; templateId lets a
    /// test attach a template that does not fit the project.
    /// </summary>
    private async Task<int> NewTask(int templateId = ApplicationDbSeed.ProjectTemplateId)
    {
        var admin = await _factory.SignedIn(ApplicationDbSeed.AdminEmail);
        return (await admin.PostValue("api/TimesheetTask", new { Name = "Wiring", ProjectId = await NewProject(), ProjectTemplateId = templateId }).Read<TimesheetTaskViewModel>()).Result.Id;
    }

    /// <summary>
    /// Builds one record on a January 2025 day. With id 0 the record is new; a nonzero id makes the
    /// upsert route update that record, as the 7.5-hour update below shows.
    /// </summary>
    private static object Record(int timesheetId, int taskId, int day, decimal hours, int id = 0) =>
        new { Id = id, Date = new DateTime(2025, 1, day), RegularHours = hours, TaskId = taskId, TimesheetId = timesheetId };

    private T Stored<T>(Func<ApplicationDbContext, T> read)
    {
        // A new scope gives a fresh DbContext, so reads see committed data rather than cached
        // entities. The scope is disposed on return, so read must finish its query (ToList, Find,
        // Any) inside the delegate.
        using var scope = _factory.Services.CreateScope();
        return read(scope.ServiceProvider.GetRequiredService<ApplicationDbContext>());
    }

    private string MailTo(string content) =>
        File.ReadAllLines(Directory.GetFiles(_factory.MailFolder).Single(f => File.ReadAllText(f).Contains(content))).Single(l => l.StartsWith("To:"));

    [Fact]
    public async Task Timesheets_are_created_by_hour_modifiers_and_read_by_their_owner_or_by_the_readers_of_their_tenant()
    {
        var engineer = await _factory.SignedIn(ApplicationDbSeed.EngineerEmail);
        var lead = await _factory.SignedIn(ApplicationDbSeed.LeadEmail);
        var admin = await _factory.SignedIn(ApplicationDbSeed.AdminEmail);
        // The engineer may not create timesheets and is refused with 403, so creation goes through
        // the administrator in NewTimesheet.
        Assert.Equal(HttpStatusCode.Forbidden, (await engineer.PostValue("api/Timesheet", new { OwnerId = Engineer, PayPeriodStartDate = DateTime.Today, PayPeriodEndDate = DateTime.Today })).StatusCode);
        var engineers = await NewTimesheet(Engineer);
        var leads = await NewTimesheet(Lead);

        var own = (await engineer.GetAsync("api/Timesheet").Read<List<TimesheetViewModel>>()).Result.Select(t => t.Id).ToList();
        Assert.Contains(engineers.Id, own);
        Assert.DoesNotContain(leads.Id, own);
        // A paged request large enough to hold everything must return the same ids in the same
        // order as the unpaged list.
        Assert.Equal(own, (await engineer.GetAsync("api/Timesheet?CurrentPage=1&PageSize=100").Read<List<TimesheetViewModel>>()).Result.Select(t => t.Id));
        Assert.True((await engineer.GetAsync($"api/Timesheet/{engineers.Id}").Read<TimesheetViewModel>()).Succeeded);
        // Reading someone else's sheet by id is not a 403; the response comes back with Succeeded
        // false.
        Assert.False((await engineer.GetAsync($"api/Timesheet/{leads.Id}").Read<TimesheetViewModel>()).Succeeded);

        // The lead sees their own sheet but not the engineer's, although both were created by the
        // administrator; only the administrator's list includes the engineer's sheet.
        var manufacturing = (await lead.GetAsync("api/Timesheet").Read<List<TimesheetViewModel>>()).Result.Select(t => t.Id).ToList();
        Assert.Contains(leads.Id, manufacturing);
        Assert.DoesNotContain(engineers.Id, manufacturing);
        Assert.False((await lead.GetAsync($"api/Timesheet/{engineers.Id}").Read<TimesheetViewModel>()).Succeeded);
        Assert.Contains(engineers.Id, (await admin.GetAsync("api/Timesheet").Read<List<TimesheetViewModel>>()).Result.Select(t => t.Id));
    }

    [Fact]
    public async Task A_timesheet_submitted_approved_and_locked_mails_its_owner_and_on_submit_and_lock_the_approvers_above_them()
    {
        var engineer = await _factory.SignedIn(ApplicationDbSeed.EngineerEmail);
        var lead = await _factory.SignedIn(ApplicationDbSeed.LeadEmail);
        var sheet = await NewTimesheet(Engineer);

        // The owner submits, the lead approves and the lead locks; each step is one allowed
        // transition and writes one mail.
        Assert.Equal(TimesheetStatus.AwaitingApproval, (await Move(engineer, sheet, TimesheetStatus.AwaitingApproval).Read<TimesheetViewModel>()).Result.StatusId);
        Assert.True((await Move(lead, sheet, TimesheetStatus.Approved).Read<TimesheetViewModel>()).Succeeded);
        Assert.True((await Move(lead, sheet, TimesheetStatus.Locked).Read<TimesheetViewModel>()).Succeeded);

        // Submit and lock mail the owner and the administrator, but approval mails only the owner.
        // Mail text uses spaced status names such as "Awaiting approval".
        Assert.Equal($"To: {ApplicationDbSeed.EngineerEmail}, {ApplicationDbSeed.AdminEmail}", MailTo($"Timesheet {sheet.Id} moved from Pending submission to Awaiting approval."));
        Assert.Equal($"To: {ApplicationDbSeed.EngineerEmail}", MailTo($"Timesheet {sheet.Id} moved from Awaiting approval to Approved."));
        Assert.Equal($"To: {ApplicationDbSeed.EngineerEmail}, {ApplicationDbSeed.AdminEmail}", MailTo($"Timesheet {sheet.Id} moved from Approved to Locked."));
    }

    [Fact]
    public async Task The_status_rules_refuse_a_submit_by_another_a_skipped_status_an_own_approval_and_any_change_once_locked()
    {
        var engineer = await _factory.SignedIn(ApplicationDbSeed.EngineerEmail);
        var requester = await _factory.SignedIn(ApplicationDbSeed.RequesterEmail);
        var lead = await _factory.SignedIn(ApplicationDbSeed.LeadEmail);
        var engineers = await NewTimesheet(Engineer);
        var leads = await NewTimesheet(Lead);

        // A user who is not the owner is refused with 403 before any status rule is checked.
        Assert.Equal(HttpStatusCode.Forbidden, (await Move(requester, engineers, TimesheetStatus.AwaitingApproval)).StatusCode);
        // Skipping from PendingSubmission straight to Approved is refused with a message; these
        // rule messages use the unspaced status names.
        Assert.Contains("Can't change status from PendingSubmission to Approved", (await Move(engineer, engineers, TimesheetStatus.Approved).Read<object>()).Messages);

        Assert.True((await Move(lead, leads, TimesheetStatus.AwaitingApproval).Read<object>()).Succeeded);
        // The lead may submit their own sheet but not approve it, even though they can approve the
        // engineer's.
        Assert.Contains("Owner cannot approve their own Timesheet", (await Move(lead, leads, TimesheetStatus.Approved).Read<object>()).Messages);

        Assert.True((await Move(engineer, engineers, TimesheetStatus.AwaitingApproval).Read<object>()).Succeeded);
        // Locking needs an approved sheet, so AwaitingApproval to Locked is refused; after
        // Approved the lock succeeds.
        Assert.Contains("Can't change status from AwaitingApproval to Locked", (await Move(lead, engineers, TimesheetStatus.Locked).Read<object>()).Messages);
        Assert.True((await Move(lead, engineers, TimesheetStatus.Approved).Read<object>()).Succeeded);
        Assert.True((await Move(lead, engineers, TimesheetStatus.Locked).Read<object>()).Succeeded);
        // Once locked, even a move back to Approved is refused.
        Assert.Contains("This timesheet is locked and cannot be modified", (await Move(lead, engineers, TimesheetStatus.Approved).Read<object>()).Messages);
    }

    [Fact]
    public async Task Records_are_upserted_on_ones_own_timesheet_only_and_read_by_their_owner_or_a_timesheet_reader()
    {
        var engineer = await _factory.SignedIn(ApplicationDbSeed.EngineerEmail);
        var requester = await _factory.SignedIn(ApplicationDbSeed.RequesterEmail);
        var admin = await _factory.SignedIn(ApplicationDbSeed.AdminEmail);
        var task = await NewTask();
        var engineers = await NewTimesheet(Engineer);
        var leads = await NewTimesheet(Lead);

        // The third record targets the lead's sheet. The call still succeeds and returns only the
        // engineer's two records, so records on other people's sheets are dropped rather than
        // failing the batch.
        var upserted = await engineer.PostValue("api/TimesheetRecord/UpsertRange", new[] { Record(engineers.Id, task, 6, 8), Record(engineers.Id, task, 7, 6), Record(leads.Id, task, 6, 8) }).Read<List<TimesheetRecordViewModel>>();
        Assert.True(upserted.Succeeded, string.Join(" ", upserted.Messages));
        Assert.All(upserted.Result, r => Assert.Equal(engineers.Id, r.TimesheetId));
        var first = upserted.Result[0].Id;
        // Both stored records carry "LAB-1000", which the server fills in on its own because the
        // records sent here contain no charge number.
        Assert.Equal(new[] { "LAB-1000", "LAB-1000" }, Stored(db => db.TimesheetRecords.Where(r => r.TaskId == task).Select(r => r.ChargeNumber).ToList()));

        // The requester's update of the engineer's record returns an empty result instead of an
        // error.
        Assert.Empty((await requester.PostValue("api/TimesheetRecord/UpsertRange", new[] { Record(engineers.Id, task, 6, 1, first) }).Read<List<TimesheetRecordViewModel>>()).Result);
        Assert.Equal(7.5m, (await engineer.PostValue("api/TimesheetRecord/UpsertRange", new[] { Record(engineers.Id, task, 6, 7.5m, first) }).Read<List<TimesheetRecordViewModel>>()).Result.Single().RegularHours);

        var all = await engineer.GetAsync("api/TimesheetRecord").Read<List<TimesheetRecordViewModel>>();
        // Exactly two records exist for this task, the updated one and the second day, and the
        // read returns no messages.
        Assert.Equal((2, 0), (all.Result.Count(r => r.TaskId == task), all.Messages.Count));
        // Page 2 with page size 1 returns the second record alone.
        var page = await engineer.GetAsync("api/TimesheetRecord?CurrentPage=2&PageSize=1").Read<List<TimesheetRecordViewModel>>();
        Assert.Equal((1, 0), (page.Result.Count, page.Messages.Count));
        Assert.Equal(Engineer, (await engineer.GetAsync($"api/TimesheetRecord/{first}").Read<TimesheetRecordViewModel>()).Result.Timesheet.OwnerId);
        // Reading a single foreign record by id is refused with 403, while the list route just
        // leaves it out.
        Assert.Equal(HttpStatusCode.Forbidden, (await requester.GetAsync($"api/TimesheetRecord/{first}")).StatusCode);
        Assert.DoesNotContain((await requester.GetAsync("api/TimesheetRecord").Read<List<TimesheetRecordViewModel>>()).Result, r => r.Id == first);

        // Creating a single record through the plain route is refused for the engineer but allowed
        // for the administrator. The engineer can still update that record with PUT because it
        // sits on their own sheet.
        Assert.Equal(HttpStatusCode.Forbidden, (await engineer.PostValue("api/TimesheetRecord", Record(engineers.Id, task, 9, 2))).StatusCode);
        var single = await admin.PostValue("api/TimesheetRecord", Record(engineers.Id, task, 9, 2)).Read<TimesheetRecordViewModel>();
        Assert.Equal(2.5m, (await engineer.PutValue("api/TimesheetRecord", Record(engineers.Id, task, 9, 2.5m, single.Result.Id)).Read<TimesheetRecordViewModel>()).Result.RegularHours);
    }

    [Fact]
    public async Task Hours_on_a_task_of_a_fixed_price_job_are_charged_to_the_jobs_redirect_number_and_deleted_by_their_owner()
    {
        var lead = await _factory.SignedIn(ApplicationDbSeed.LeadEmail);
        var engineer = await _factory.SignedIn(ApplicationDbSeed.EngineerEmail);
        var projectId = await NewProject();
        // A fixed-price batch request carries redirect number "RD-77"; a work order under it and a
        // task on that work order link the hours to the job.
        var job = await lead.PostValue("api/BatchRequest", new { Name = "Job", ProjectId = projectId, WorkOrderTypeId = ApplicationDbSeed.WorkRequestTypeId, StatusId = 1, PriorityId = 10, BillingType = BillingType.Fixed, RedirectChargeNumber = "RD-77" }).Read<BatchRequestUpdateViewModel>();
        var part = await lead.PostValue("api/WorkOrder", new { Name = "Part", ProjectId = projectId, WorkOrderTypeId = ApplicationDbSeed.WorkRequestTypeId, StatusId = 1, PriorityId = 10, ParentId = job.Result.Id }).Read<WorkOrderViewModel>();
        var task = await lead.PostValue("api/WorkOrderTask", new { Name = "Cut", ProjectId = projectId, WorkOrderId = part.Result.Id, WorkTaskTypeId = ApplicationDbSeed.WorkTaskTypeId, StatusId = 1, StartDate = DateTime.Today, EstimatedHours = 2, OwnerId = Lead }).Read<WorkOrderTaskViewModel>();
        var sheet = await NewTimesheet(Engineer);

        // Record is reused with a work order task id as TaskId.
        var record = (await engineer.PostValue("api/TimesheetRecord/UpsertRange", new[] { Record(sheet.Id, task.Result.Id, 6, 3) }).Read<List<TimesheetRecordViewModel>>()).Result.Single();

        // Because the job is fixed price, the stored charge number is the job's redirect number
        // rather than the project's labor number.
        Assert.Equal("RD-77", Stored(db => db.TimesheetRecords.Find(record.Id)!.ChargeNumber));
        Assert.Single((await engineer.PostValue("api/TimesheetRecord/DeleteRange", new[] { record.Id }).Read<List<TimesheetRecordViewModel>>()).Result);
    }

    [Fact]
    public async Task Records_are_deleted_in_a_range_while_their_timesheet_is_new_or_sent_back_and_only_ones_own()
    {
        var engineer = await _factory.SignedIn(ApplicationDbSeed.EngineerEmail);
        var requester = await _factory.SignedIn(ApplicationDbSeed.RequesterEmail);
        var lead = await _factory.SignedIn(ApplicationDbSeed.LeadEmail);
        var task = await NewTask();
        var sheet = await NewTimesheet(Engineer);
        var ids = (await engineer.PostValue("api/TimesheetRecord/UpsertRange", new[] { Record(sheet.Id, task, 6, 8), Record(sheet.Id, task, 7, 8) }).Read<List<TimesheetRecordViewModel>>()).Result.Select(r => r.Id).ToArray();
        // Checks the database directly whether a record still exists, independent of what the
        // route returned.
        bool Kept(int id) => Stored(db => db.TimesheetRecords.Any(r => r.Id == id));

        // The requester cannot delete the engineer's record: the result is empty and the record
        // stays.
        Assert.Empty((await requester.PostValue("api/TimesheetRecord/DeleteRange", new[] { ids[0] }).Read<List<TimesheetRecordViewModel>>()).Result);
        Assert.True(Kept(ids[0]));
        Assert.Single((await engineer.PostValue("api/TimesheetRecord/DeleteRange", new[] { ids[0] }).Read<List<TimesheetRecordViewModel>>()).Result);
        Assert.False(Kept(ids[0]));

        await Move(engineer, sheet, TimesheetStatus.AwaitingApproval);
        // After submission the owner's delete is refused with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await engineer.PostValue("api/TimesheetRecord/DeleteRange", new[] { ids[1] })).StatusCode);
        // The lead sends the sheet back to NeedsAttention, which allows deletion again.
        await Move(lead, sheet, TimesheetStatus.NeedsAttention);
        Assert.True((await engineer.PostValue("api/TimesheetRecord/DeleteRange", new[] { ids[1] }).Read<List<TimesheetRecordViewModel>>()).Succeeded);
        Assert.False(Kept(ids[1]));
    }

    [Fact]
    public async Task Timesheet_tasks_are_listed_paged_and_read_only_where_their_template_fits_their_project()
    {
        var engineer = await _factory.SignedIn(ApplicationDbSeed.EngineerEmail);
        // Adds a template of another company type straight into the database, since no route is
        // used to create one here.
        var siemensTemplate = Stored(db =>
        {
            var template = db.ProjectTemplates.Add(new ProjectTemplate { Name = "Siemens Standard", CompanyType = "Siemens" }).Entity;
            db.SaveChanges();
            return template.Id;
        });
        var shown = await NewTask();
        // This task's template does not match the company type of the project NewTask creates, so
        // the task must be hidden.
        var hidden = await NewTask(siemensTemplate);

        var listed = (await engineer.GetAsync("api/TimesheetTask").Read<List<TimesheetTaskViewModel>>()).Result.Select(t => t.Id).ToList();
        Assert.Contains(shown, listed);
        Assert.DoesNotContain(hidden, listed);
        // As with timesheets, a large enough page returns the same ids in the same order.
        Assert.Equal(listed, (await engineer.GetAsync("api/TimesheetTask?CurrentPage=1&PageSize=100").Read<List<TimesheetTaskViewModel>>()).Result.Select(t => t.Id));
        Assert.True((await engineer.GetAsync($"api/TimesheetTask/{shown}").Read<TimesheetTaskViewModel>()).Succeeded);
        // A hidden task read by id comes back with Succeeded false, not 403.
        Assert.False((await engineer.GetAsync($"api/TimesheetTask/{hidden}").Read<TimesheetTaskViewModel>()).Succeeded);
    }

    [Fact]
    public async Task A_user_moved_to_another_tenant_has_their_timesheets_keyed_to_it()
    {
        var admin = await _factory.SignedIn(ApplicationDbSeed.AdminEmail);
        var lead = await _factory.SignedIn(ApplicationDbSeed.LeadEmail);
        // A new address is provisioned on sign-in. Only its id is kept, for use as the timesheet
        // owner.
        var newcomer = (await (await _factory.SignedIn("sam.new@pelsatra.example")).GetAsync("api/Account/GetCurrentUser").Read<UserViewModel>()).Result;
        var sheet = await NewTimesheet(newcomer.Id);
        var manufacturing = Stored(db => db.Tenants.Single(t => t.Name == ApplicationDbSeed.ManufacturingDepartment).TenantItemId);
        // Before joining a tenant, the newcomer's sheet is outside the lead's view.
        Assert.DoesNotContain((await lead.GetAsync("api/Timesheet").Read<List<TimesheetViewModel>>()).Result, t => t.Id == sheet.Id);

        // Adding the newcomer to the manufacturing department is enough for the sheet they already
        // own to appear in the lead's list, so sheet visibility follows the owner's current
        // tenant.
        Assert.True((await admin.PutAsync($"api/Tenant/{manufacturing}/Member/{newcomer.Id}", null).Read<object>()).Succeeded);

        Assert.Contains((await lead.GetAsync("api/Timesheet").Read<List<TimesheetViewModel>>()).Result, t => t.Id == sheet.Id);
    }
}
