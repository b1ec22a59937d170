/*
 * Drives the procurement HTTP routes end to end, using clients signed in through the shared
 * NucleusFactory fixture as the seeded admin, lead, engineer and requester. NewOrder creates a
 * draft with one item. Move and Walk then PUT the whole order view model back with a new status,
 * so each step carries the fields of the previous server response. Side effects are checked
 * afterward: message lists are fetched from a message route and filtered by item id, and mails are
 * read from the factory's mail folder and matched by subject. The fixture is shared by every test
 * in the class, so checks narrow by ids or by subjects that contain them.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Data;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.Models.Constants;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Features.Generic.Commands;

namespace PELSATRA.Nucleus.Tests.Server;

/// <summary>Orders, their items and invoices, shipments, suppliers, projects, project records and charge numbers, through the routes and the rules behind them.</summary>
public class ProcurementRouteTests : IClassFixture<NucleusFactory>
{
    /// <summary>
    /// Shared by all tests in this class through xUnit's class fixture, so rows and mails made by
    /// one test stay around for the others.
    /// </summary>
    private readonly NucleusFactory _factory;

    public ProcurementRouteTests(NucleusFactory factory) => _factory = factory;

    /// <summary>
    /// Each read of one of these properties calls SignedIn again and returns a new Task, so tests
    /// await one into a local when they need the client more than once.
    /// </summary>
    private Task<HttpClient> Admin => _factory.SignedIn(ApplicationDbSeed.AdminEmail);
    private Task<HttpClient> Lead => _factory.SignedIn(ApplicationDbSeed.LeadEmail);
    private Task<HttpClient> Engineer => _factory.SignedIn(ApplicationDbSeed.EngineerEmail);
    private Task<HttpClient> Requester => _factory.SignedIn(ApplicationDbSeed.RequesterEmail);

    /// <summary>A draft order of the requester's (orders start in NeedsAttention) with one item, from a new supplier.</summary>
    private async Task<OrderViewModel> NewOrder(HttpClient requester)
    {
        // Every call creates its own supplier as the admin, so orders from different tests never
        // share a supplier row.
        var supplier = (await (await Admin).PostValue("api/Supplier", new { Name = "Acme Parts", Country = "US" }).Read<SupplierViewModel>()).Result;
        // Posted by the client passed in, which makes that user the order's requestor for the
        // ownership rules the tests check later.
        var order = await requester.PostValue("api/Order", new
        {
            Name = "Bearings", ProjectId = ApplicationDbSeed.ProjectId, SupplierId = supplier.Id, ExpectedOn = new DateTime(2027, 1, 10),
            Street1 = "1 Main St", City = "Springfield", State = "TX", Zip = "75000", Country = "US"
        }).Read<OrderViewModel>();
        // Puts the server's messages into the failure text so a refused create shows why.
        Assert.True(order.Succeeded, string.Join(" ", order.Messages));
        // Adds one item, 10 at 4.5, through UpsertRange, which takes its list wrapped in a Value
        // property. The method still returns the create response, which was taken before this item
        // was added.
        Assert.True((await requester.PostAsJsonAsync("api/OrderItem/UpsertRange", new { Value = new[] { new { OrderId = order.Result.Id, Description = "Bearing 6204", Cost = 4.5m, Quantity = 10 } } }).Read<object>()).Succeeded);
        return order.Result;
    }

    /// <summary>Puts the order back as the client does, in <paramref name="statusId"/>.</summary>
    private static async Task<Envelope<OrderViewModel>> Move(HttpClient client, OrderViewModel order, int statusId, bool? isDelivered = null)
    {
        // Sets the values on the caller's own object before sending. After a refused move, that
        // object still holds the requested status and delivery flag until the next Move or Walk
        // overwrites them.
        order.StatusId = statusId;
        // A null isDelivered keeps whatever flag the object already carries.
        order.IsDelivered = isDelivered ?? order.IsDelivered;
        // The whole view model is sent, so any field the test changed on it, such as Zip, travels
        // with the status change.
        var moved = await client.PutValue("api/Order", order).Read<OrderViewModel>();
        if (moved.Succeeded)
        {
            order = moved.Result;
        }

        // Returns the envelope even on failure so tests can assert on the refusal text in
        // Messages.
        return moved;
    }

    /// <summary>Moves the order through each status in turn, each move required to succeed.</summary>
    private static async Task<OrderViewModel> Walk(HttpClient client, OrderViewModel order, params int[] statusIds)
    {
        // The statuses are applied in the order given. The first refused step fails the test with
        // the server's messages.
        foreach (var statusId in statusIds)
        {
            var moved = await Move(client, order, statusId);
            Assert.True(moved.Succeeded, string.Join(" ", moved.Messages));
            // Each response replaces the model, so values the server sets (approver, purchaser,
            // dates, items) are sent back on the next step.
            order = moved.Result;
        }

        return order;
    }

    /// <summary>
    /// Returns the stored invoices as a list, which lets a test send one back unchanged later.
    /// </summary>
    private static Task<Envelope<List<OrderInvoiceViewModel>>> UpsertInvoices(HttpClient client, object invoices) =>
        client.PostAsJsonAsync("api/OrderInvoice/UpsertRange", new { Value = invoices }).Read<List<OrderInvoiceViewModel>>();

    /// <summary>
    /// Only the new file's Id is used, as the FileId of an invoice.
    /// </summary>
    private async Task<int> NewFile(HttpClient client) =>
        (await client.PostValue("api/HubFile", new { Name = "invoice", Extension = ".pdf", ObjectKey = "Order/invoice.pdf" }).Read<HubFileViewModel>()).Result.Id;

    /// <summary>
    /// Reads every mail file and keeps those with a line exactly equal to "Subject: " plus the
    /// subject. The match is on a whole line, so the subject for order 1 does not pick up a mail
    /// about order 12.
    /// </summary>
    private List<string> Mails(string subject) =>
        Directory.GetFiles(_factory.MailFolder).Select(File.ReadAllText).Where(m => m.Split("\r\n").Contains("Subject: " + subject)).ToList();

    /// <summary>
    /// Fetches the whole message list for the route and filters it here by ItemId, keeping the
    /// order the server returned.
    /// </summary>
    private static async Task<List<string>> Messages(HttpClient client, string model, int itemId) =>
        (await client.GetAsync($"api/{model}").Read<List<MessageViewModel>>()).Result.Where(m => m.ItemId == itemId).Select(m => m.Content).ToList();

    [Fact]
    public async Task An_order_is_sent_for_approval_approved_checked_out_purchased_and_invoiced()
    {
        var requester = await Requester;
        var lead = await Lead;
        var admin = await Admin;
        var order = await NewOrder(requester);
        // A new order starts in NeedsAttention, so the first move is the requestor sending it for
        // approval.
        Assert.Equal(OrderStatus.NeedsAttention, order.StatusId);

        order = await Walk(requester, order, OrderStatus.Pending);
        var refused = await Move(requester, order, OrderStatus.Approved);
        // Pending to Approved is a legal move, so the refusal comes from the requester lacking the
        // approve permission.
        Assert.Equal("User doesn't have CanApproveOrder access.", refused.Messages.Single());

        // The response is not checked. The role added to the lead is not removed afterward, so
        // later tests in this class may run with it in place.
        await admin.PostAsJsonAsync("api/Permissions/Roles/Add", new { Email = ApplicationDbSeed.LeadEmail, RoleNames = new[] { nameof(Roles.OrderApprover) } });
        order = await Walk(lead, order, OrderStatus.Approved);
        // Approving records who approved and when.
        Assert.Equal(ApplicationDbSeed.LeadId, order.ApproverId);
        Assert.NotNull(order.ApprovedOn);

        // CheckedOut, Purchased and Invoiced are reached one at a time, with the admin recorded as
        // purchaser.
        order = await Walk(admin, order, OrderStatus.CheckedOut, OrderStatus.Purchased, OrderStatus.Invoiced);
        Assert.Equal(ApplicationDbSeed.AdminId, order.PurchaserId);
        // Marking delivery keeps the status at Invoiced and only sets the flag. It is done by the
        // requestor.
        order = (await Move(requester, order, OrderStatus.Invoiced, isDelivered: true)).Result;
        Assert.True(order.IsDelivered);

        // One message is recorded per change, in the order the changes were made, naming the
        // acting user.
        Assert.Equal(new[]
        {
            "Jones, Riley has marked this order as awaiting approval.", "Carter, Lee has approved this order.", "Morgan, Alex has checked out this order.",
            "Morgan, Alex has purchased this order.", "Morgan, Alex has invoiced this order.", "Jones, Riley has marked this order as delivered."
        }, await Messages(admin, "OrderMessage", order.Id));
        var mails = Mails($"Order number {order.Id} status has been updated");
        // Five status mails against six recorded messages, so one of these changes is recorded
        // without a mail. Every mail goes to the requester.
        Assert.Equal(5, mails.Count);
        Assert.All(mails, m => Assert.Contains("To: " + ApplicationDbSeed.RequesterEmail, m));
        // The mail body names both the old and the new status.
        Assert.Contains(mails, m => m.Contains("moved from Purchased to Invoiced"));
    }

    [Fact]
    public async Task The_order_rules_refuse_the_moves_and_edits_they_do_not_allow()
    {
        var requester = await Requester;
        var lead = await Lead;
        var admin = await Admin;
        var order = await NewOrder(requester);

        // While in NeedsAttention only the requestor may move the order, even to a status that is
        // a legal next step.
        Assert.Equal("Only the requestor can update this order when status is Needs attention", (await Move(lead, order, OrderStatus.Pending)).Messages.Single());
        // NeedsAttention cannot skip straight to Approved, even for the requestor.
        Assert.Equal("Can't change status from NeedsAttention to Approved", (await Move(requester, order, OrderStatus.Approved)).Messages.Single());
        order = await Walk(requester, order, OrderStatus.Pending);
        // The transition rule refuses Pending to Purchased for the admin too, so the admin's
        // permissions do not bypass the status order.
        Assert.Equal("Can't change status from Pending to Purchased", (await Move(admin, order, OrderStatus.Purchased)).Messages.Single());

        order = await Walk(admin, order, OrderStatus.Approved);
        // Moving to CheckedOut needs the purchase permission, which the requester lacks.
        Assert.Equal("User doesn't have CanPurchaseOrder access.", (await Move(requester, order, OrderStatus.CheckedOut)).Messages.Single());
        // Purchased is reachable only from CheckedOut, not straight from Approved.
        Assert.Equal("Can't change status from Approved to Purchased", (await Move(admin, order, OrderStatus.Purchased)).Messages.Single());

        order = await Walk(admin, order, OrderStatus.CheckedOut, OrderStatus.Purchased, OrderStatus.Invoiced);
        Assert.Equal("Can't change status from Invoiced to Approved", (await Move(admin, order, OrderStatus.Approved)).Messages.Single());
        // An address edit sent with the order at Invoiced is refused with the delivered message.
        order.Zip = "75001";
        Assert.Equal("Order has already been delivered", (await Move(requester, order, OrderStatus.Invoiced)).Messages.Single());
        // Only the requestor may mark delivery. After this refusal the local object still carries
        // IsDelivered true and the new Zip into the next Walk.
        Assert.Equal("Only the requestor can update this order", (await Move(lead, order, OrderStatus.Invoiced, isDelivered: true)).Messages.Single());

        // Purchased may send the order back for approval (its AwaitingApproval is Pending): approver and purchaser are cleared.
        order = await Walk(admin, order, OrderStatus.Purchased, OrderStatus.Pending);
        // Going back to Pending clears both recorded users, so the order must be approved and
        // purchased again.
        Assert.Null(order.ApproverId);
        Assert.Null(order.PurchaserId);
        Assert.Contains("Morgan, Alex has marked this order for reapproval.", await Messages(admin, "OrderMessage", order.Id));
    }

    [Fact]
    public async Task A_comment_on_an_order_is_mailed_to_its_purchaser_and_owner_but_not_to_the_commenter_and_goes_with_the_order()
    {
        var requester = await Requester;
        var admin = await Admin;
        // The requester sends the order for approval, then the admin approves it and checks it
        // out, which makes the admin its purchaser.
        var order = await Walk(admin, await Walk(requester, await NewOrder(requester), OrderStatus.Pending), OrderStatus.Approved, OrderStatus.CheckedOut);

        // The lead, who neither owns nor purchases the order, posts the comment.
        var comment = await (await Lead).PostValue("api/OrderMessage", new { Content = "Is the supplier confirmed?", OwnerId = ApplicationDbSeed.LeadId, ItemId = order.Id }).Read<MessageViewModel>();

        Assert.True(comment.Succeeded);
        // The subject carries the order id, so Single fails if this comment sent more than one
        // mail or none.
        var mail = Mails($"New message on Order {order.Id}").Single();
        // The purchaser comes first and the requester second in the To line.
        Assert.Contains($"To: {ApplicationDbSeed.AdminEmail}, {ApplicationDbSeed.RequesterEmail}", mail);
        // The commenter is left out of the recipients entirely.
        Assert.DoesNotContain(ApplicationDbSeed.LeadEmail, mail);
        Assert.Contains("Is the supplier confirmed?", mail);
        // The order can still be deleted with a message attached to it.
        Assert.True((await admin.DeleteAsync($"api/Order/{order.Id}").Read<OrderViewModel>()).Succeeded);
    }

    [Fact]
    public async Task Order_items_are_added_by_the_requestor_of_a_draft_and_removed_by_a_purchaser_once_purchased()
    {
        var requester = await Requester;
        var admin = await Admin;
        var order = await NewOrder(requester);
        // One body reused for every attempt below, adding a single seal line.
        var items = new[] { new { OrderId = order.Id, Description = "Seal", Cost = 1.2m, Quantity = 4 } };

        var byOther = await (await Lead).PostAsJsonAsync("api/OrderItem/UpsertRange", new { Value = items }).Read<object>();
        // A non-requestor is refused while the order is a draft.
        Assert.Equal("Only the requestor can add items to order when status is Needs attention", byOther.Messages.Single());
        var added = await requester.PostAsJsonAsync("api/OrderItem/UpsertRange", new { Value = items }).Read<List<OrderItemViewModel>>();
        var ids = (await admin.GetAsync($"api/Order/{order.Id}").Read<OrderViewModel>()).Result.Items.Select(i => i.Id).ToList();
        // Two items: the one NewOrder added and the one just added by the requestor.
        Assert.Equal(2, ids.Count);
        Assert.Contains(added.Result.Single().Id, ids);

        order = await Walk(requester, order, OrderStatus.Pending);
        // Once the order is Pending, no one may add or change items.
        Assert.Equal("Cannot upsert items in current order status", (await requester.PostAsJsonAsync("api/OrderItem/UpsertRange", new { Value = items }).Read<object>()).Messages.Single());
        // Removal is refused in Pending even for the admin.
        Assert.Equal("Cannot remove items in current order status", (await admin.PostAsJsonAsync("api/OrderItem/DeleteRange", new { Value = ids }).Read<object>()).Messages.Single());

        // The result is discarded. Only the order's Id is used afterward.
        await Walk(admin, order, OrderStatus.Approved, OrderStatus.CheckedOut, OrderStatus.Purchased);
        // In Purchased, removal needs the purchase permission, which the requester lacks.
        Assert.Equal("User doesn't have CanPurchaseOrder access.", (await requester.PostAsJsonAsync("api/OrderItem/DeleteRange", new { Value = ids }).Read<object>()).Messages.Single());
        // The response lists both removed items.
        Assert.Equal(2, (await admin.PostAsJsonAsync("api/OrderItem/DeleteRange", new { Value = ids }).Read<List<OrderItemViewModel>>()).Result.Count);
        Assert.Empty((await admin.GetAsync($"api/Order/{order.Id}").Read<OrderViewModel>()).Result.Items);
    }

    [Fact]
    public async Task Invoices_are_kept_by_a_purchaser_and_cleared_when_the_order_goes_back_through_approval()
    {
        var requester = await Requester;
        var admin = await Admin;
        // The requester sends the order for approval, then the admin approves it and checks it
        // out.
        var order = await Walk(admin, await Walk(requester, await NewOrder(requester), OrderStatus.Pending), OrderStatus.Approved, OrderStatus.CheckedOut);
        var invoice = new { OrderId = order.Id, FileId = await NewFile(admin), InvoicedOn = new DateTime(2027, 1, 5), InvoiceTotal = 45m };

        // Invoices cannot be added while the order is only CheckedOut.
        Assert.Equal("Cannot upsert order invoices in current order status", (await UpsertInvoices(admin, new[] { invoice })).Messages.Single());
        order = await Walk(admin, order, OrderStatus.Purchased);
        // In Purchased, adding invoices needs the purchase permission.
        Assert.Equal("User doesn't have CanPurchaseOrder access.", (await UpsertInvoices(requester, new[] { invoice })).Messages.Single());
        var stored = (await UpsertInvoices(admin, new[] { invoice })).Result.Single();
        // Sending back the invoice exactly as it was stored changes nothing, and the server says
        // so.
        Assert.Equal("No changes were made to existing invoices", (await UpsertInvoices(admin, new[] { stored })).Messages.Single());

        // Sent back to its requestor, the order keeps its invoices, which only the requestor may remove; leaving NeedsAttention clears them.
        order = await Walk(admin, order, OrderStatus.NeedsAttention);
        // The invoice survives the move back to NeedsAttention.
        Assert.Single((await admin.GetAsync($"api/Order/{order.Id}").Read<OrderViewModel>()).Result.Invoices);
        var byOther = await (await Lead).PostAsJsonAsync("api/OrderInvoice/DeleteRange", new { Value = new[] { stored.Id } }).Read<object>();
        // In NeedsAttention only the requestor may delete invoices, so the lead is refused.
        Assert.Equal("Only the order requestor can delete invoices when status is Needs attention", byOther.Messages.Single());
        order = await Walk(requester, order, OrderStatus.Pending);
        // After the requestor sends it on to Pending, the order has no invoices left.
        Assert.Empty((await admin.GetAsync($"api/Order/{order.Id}").Read<OrderViewModel>()).Result.Invoices);
    }

    [Fact]
    public async Task Payment_methods_are_kept_by_administrators_and_invoice_items_on_invoices()
    {
        var requester = await Requester;
        var admin = await Admin;
        var method = new { Name = "Contoso Amex", CompanyType = "Contoso" };
        // Creating a payment method is refused with HTTP 403 rather than an envelope message, so
        // the raw response is checked without Read.
        Assert.Equal(HttpStatusCode.Forbidden, (await requester.PostValue("api/OrderPaymentMethod", method)).StatusCode);
        var created = (await admin.PostValue("api/OrderPaymentMethod", method).Read<OrderPaymentMethodViewModel>()).Result;
        // Any signed-in user may list payment methods, including the one just made.
        Assert.Contains((await requester.GetAsync("api/OrderPaymentMethod").Read<List<OrderPaymentMethodViewModel>>()).Result, m => m.Id == created.Id);
        // Deleting is also refused with 403 for non-administrators.
        Assert.Equal(HttpStatusCode.Forbidden, (await requester.DeleteAsync($"api/OrderPaymentMethod/{created.Id}")).StatusCode);

        // After the Walk, the order holds the last server response, which supplies the Items used
        // below.
        var order = await Walk(admin, await Walk(requester, await NewOrder(requester), OrderStatus.Pending), OrderStatus.Approved, OrderStatus.CheckedOut, OrderStatus.Purchased);
        var invoice = (await UpsertInvoices(admin, new[] { new { OrderId = order.Id, FileId = await NewFile(admin), InvoicedOn = new DateTime(2027, 1, 5), InvoiceTotal = 45m } })).Result.Single();
        // Links the invoice to the order's single item for all 10 units.
        var item = (await admin.PostValue("api/OrderInvoiceItem", new { InvoiceId = invoice.Id, ItemId = order.Items.Single().Id, Quantity = 10 }).Read<OrderInvoiceItemViewModel>()).Result;
        // The update sends only Id, InvoiceId and the new Quantity, and 7 is stored.
        Assert.Equal(7, (await admin.PutValue("api/OrderInvoiceItem", new { item.Id, InvoiceId = invoice.Id, Quantity = 7 }).Read<OrderInvoiceItemViewModel>()).Result.Quantity);
        // The change shows through the order's own invoices and invoice items.
        Assert.Equal(7, (await admin.GetAsync($"api/Order/{order.Id}").Read<OrderViewModel>()).Result.Invoices.Single().InvoiceItems.Single().Quantity);
    }

    /// <summary>
    /// Every call sends the same owner and, unless given, the seeded project, no tracking number
    /// and IsDelivered false. So a call made only to change status also sends these values.
    /// </summary>
    private static async Task<Envelope<ShipmentViewModel>> Ship(HttpClient client, int id, int statusId, string? trackingNumber = null, bool isDelivered = false, int projectId = ApplicationDbSeed.ProjectId) =>
        await client.PutValue("api/Shipment", new { Id = id, OwnerId = ApplicationDbSeed.RequesterId, ProjectId = projectId, StatusId = statusId, TrackingNumber = trackingNumber, IsDelivered = isDelivered }).Read<ShipmentViewModel>();

    /// <summary>
    /// A new shipment is posted by the requester in AwaitingShipping, and its Id is returned.
    /// </summary>
    private static async Task<int> NewShipment(HttpClient requester) =>
        (await requester.PostValue("api/Shipment", new { ProjectId = ApplicationDbSeed.ProjectId, StatusId = ShipmentStatus.AwaitingShipping }).Read<ShipmentViewModel>()).Result.Id;

    [Fact]
    public async Task A_shipment_is_shipped_by_a_shipper_and_then_only_its_delivery_and_tracking_change()
    {
        var requester = await Requester;
        var admin = await Admin;
        var id = await NewShipment(requester);

        // The requester, as owner, may not move its own shipment to Shipped.
        Assert.Equal("User doesn't have the correct permissions.", (await Ship(requester, id, ShipmentStatus.Shipped)).Messages.Single());
        Assert.Equal("1Z999", (await Ship(admin, id, ShipmentStatus.Shipped, "1Z999")).Result.TrackingNumber);
        // A single message is recorded for the update that shipped it.
        Assert.Equal(new[] { "Morgan, Alex has updated this shipment." }, await Messages(admin, "ShipmentMessage", id));

        // Project 99 is sent along with a new tracking number.
        var other = await Ship(admin, id, ShipmentStatus.Shipped, "1Z888", projectId: 99);
        // Once shipped, the project change is ignored while the tracking number and status are
        // kept from the request.
        Assert.Equal((ApplicationDbSeed.ProjectId, "1Z888", ShipmentStatus.Shipped), (other.Result.ProjectId, other.Result.TrackingNumber, other.Result.StatusId));
        // A shipped shipment cannot go back to AwaitingShipping.
        Assert.Equal("Can't change status from Shipped to AwaitingShipping", (await Ship(admin, id, ShipmentStatus.AwaitingShipping, "1Z888")).Messages.Single());
        // The lead is refused for lacking the ship permission, even when only setting delivery.
        Assert.Equal("User doesn't have CanShipShipment access.", (await Ship(await Lead, id, ShipmentStatus.Shipped, isDelivered: true)).Messages.Single());
        // The owner may set delivery.
        var delivered = (await Ship(requester, id, ShipmentStatus.Shipped, "MINE", isDelivered: true)).Result;
        // The owner's tracking number "MINE" is not applied; the shipper's 1Z888 stays.
        Assert.Equal((true, "1Z888"), (delivered.IsDelivered, delivered.TrackingNumber));
    }

    [Fact]
    public async Task A_shipment_sent_back_is_resubmitted_by_its_owner_and_a_denied_one_is_locked()
    {
        var requester = await Requester;
        var admin = await Admin;
        var id = await NewShipment(requester);

        // The owner cannot edit the tracking number while the shipment awaits shipping.
        Assert.Equal("User doesn't have the correct permissions.", (await Ship(requester, id, ShipmentStatus.AwaitingShipping, "edit")).Messages.Single());
        // The admin sends the shipment back to NeedsAttention.
        Assert.True((await Ship(admin, id, ShipmentStatus.NeedsAttention)).Succeeded);
        // Denied cannot be reached from NeedsAttention.
        Assert.Equal("Can't change status from NeedsAttention to Denied", (await Ship(admin, id, ShipmentStatus.Denied)).Messages.Single());
        // Resubmitting from NeedsAttention is refused for a user who is not the owner.
        Assert.Equal("User doesn't have the correct permissions.", (await Ship(await Lead, id, ShipmentStatus.AwaitingShipping)).Messages.Single());
        // The owner resubmits to AwaitingShipping, and the new tracking value is kept this time.
        Assert.Equal("fixed", (await Ship(requester, id, ShipmentStatus.AwaitingShipping, "fixed")).Result.TrackingNumber);

        // Denied is reachable from AwaitingShipping.
        Assert.True((await Ship(admin, id, ShipmentStatus.Denied)).Succeeded);
        // Denied has no way out.
        Assert.Equal("Can't change status from Denied to AwaitingShipping", (await Ship(admin, id, ShipmentStatus.AwaitingShipping)).Messages.Single());
        // Even the admin cannot edit a denied shipment's tracking number.
        Assert.Equal("User doesn't have the correct permissions.", (await Ship(admin, id, ShipmentStatus.Denied, "x")).Messages.Single());
    }

    [Fact]
    public async Task A_supplier_that_orders_use_is_not_deleted()
    {
        var admin = await Admin;
        var order = await NewOrder(await Requester);

        // The route refuses to delete a supplier that an order still references.
        Assert.False((await admin.DeleteAsync($"api/Supplier/{order.SupplierId}").Read<SupplierViewModel>()).Succeeded);

        // The guard runs where a supplier is soft-deleted as a model (the entity path GraphQL mutations take).
        using var scope = _factory.Services.CreateScope();
        // Code that reads the current user through the accessor sees the admin. The non-empty
        // authentication type makes the identity count as authenticated.
        scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext
        {
            User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Email, ApplicationDbSeed.AdminEmail) }, "test"))
        };
        // A detached entity with the same Id and IsDeleted set true stands for a soft delete.
        var supplier = new Supplier { Id = order.SupplierId, Name = "Acme Parts", IsDeleted = true };
        // Sent through MediatR's generic update, the soft delete throws because orders still use
        // the supplier.
        await Assert.ThrowsAsync<HasRelationshipsException>(() => scope.ServiceProvider.GetRequiredService<IMediator>().Send(new UpdateCommand<Supplier, Supplier>(supplier)));
        // The supplier is still readable with its name, so nothing was saved.
        Assert.Equal("Acme Parts", (await admin.GetAsync($"api/Supplier/{order.SupplierId}").Read<SupplierViewModel>()).Result.Name);
    }

    /// <summary>
    /// Builds a project body with admin as owner, the engineer as engineering lead and the seeded
    /// template. An id of 0 is used for POST; PUT bodies pass the existing id.
    /// </summary>
    private static object Project(string name, int id = 0, int statusId = ProjectStatus.Open, int manager = ApplicationDbSeed.AdminId) => new
    {
        Id = id, Name = name, CompanyType = ProjectConstants.Viable, OwnerId = ApplicationDbSeed.AdminId,
        ProjectManagerId = manager, EngineeringLeadId = ApplicationDbSeed.EngineerId, ProjectTemplateId = ApplicationDbSeed.ProjectTemplateId, StatusId = statusId
    };

    [Fact]
    public async Task Projects_are_shown_to_who_may_see_them_and_changed_by_who_may_change_them()
    {
        var requester = await Requester;
        var lead = await Lead;
        var admin = await Admin;

        // A user with an unseeded email, who has no link to any project.
        var outsider = await _factory.SignedIn("sam.outside@pelsatra.example");
        // Creating a project of this company type needs a permission the requester lacks.
        Assert.Equal("User doesn't have CanCreateViableProjects access.", (await requester.PostValue("api/Project", Project("Pump retrofit")).Read<ProjectViewModel>()).Messages.Single());
        var project = (await admin.PostValue("api/Project", Project("Pump retrofit")).Read<ProjectViewModel>()).Result;
        Assert.Contains((await requester.GetAsync("api/Project").Read<List<ProjectViewModel>>()).Result, p => p.Id == project.Id);
        Assert.Equal(project.Name, (await requester.GetAsync($"api/Project/{project.Id}").Read<ProjectViewModel>()).Result.Name);
        // Page 2 of size 1 holds exactly one row, so the requester sees at least two projects: the
        // seeded one and the new one.
        Assert.Single((await requester.GetAsync("api/Project?CurrentPage=2&PageSize=1").Read<List<ProjectViewModel>>()).Result);
        Assert.Empty((await outsider.GetAsync("api/Project").Read<List<ProjectViewModel>>()).Result);
        // A project the user may not see comes back as a null Result, not as an error status.
        Assert.Null((await outsider.GetAsync($"api/Project/{project.Id}").Read<ProjectViewModel>()).Result);
        Assert.Empty((await outsider.GetAsync("api/Project?CurrentPage=1&PageSize=5").Read<List<ProjectViewModel>>()).Result);

        // Holding the engineering-lead role on the project is not enough without the modify
        // permission.
        Assert.Equal("User doesn't have CanModifyViableProjects access.", (await (await Engineer).PutValue("api/Project", Project("Renamed", project.Id)).Read<ProjectViewModel>()).Messages.Single());
        // On the seeded project the admin is refused by the manager-or-lead rule.
        var notManager = await admin.PutValue("api/Project", Project("Contoso Line Upgrade", ApplicationDbSeed.ProjectId, ProjectStatus.Cancelled, ApplicationDbSeed.LeadId)).Read<ProjectViewModel>();
        Assert.Equal("Only project managers or engineering leads can update a project", notManager.Messages.Single());
        // The admin manages the new project through Project's default manager, so the status
        // change to Completed is stored.
        Assert.Equal(ProjectStatus.Completed, (await admin.PutValue("api/Project", Project("Pump retrofit", project.Id, ProjectStatus.Completed)).Read<ProjectViewModel>()).Result.StatusId);
        Assert.Equal(new[] { "Morgan, Alex has updated this project." }, await Messages(admin, "ProjectMessage", project.Id));
    }

    [Fact]
    public async Task Project_records_are_shown_to_their_project_manager_and_lead_and_retasked_once_no_longer_pending()
    {
        var admin = await Admin;
        // Every route's response is read as a project record view model. Only Id is used, so the
        // type does not matter for the other routes.
        async Task<int> Create(string uri, object value) => (await admin.PostValue(uri, value).Read<ProjectRecordViewModel>()).Result.Id;
        var design = await Create("api/TimesheetTask", new { Name = "Design", ProjectId = ApplicationDbSeed.ProjectId, ProjectTemplateId = ApplicationDbSeed.ProjectTemplateId });
        var build = await Create("api/TimesheetTask", new { Name = "Build", ProjectId = ApplicationDbSeed.ProjectId, ProjectTemplateId = ApplicationDbSeed.ProjectTemplateId });
        var timesheet = await Create("api/Timesheet", new { OwnerId = ApplicationDbSeed.RequesterId, PayPeriodStartDate = new DateTime(2027, 1, 4), PayPeriodEndDate = new DateTime(2027, 1, 17) });
        // Eight regular hours on the design task for 5 January; both project records point at this
        // entry.
        var hours = await Create("api/TimesheetRecord", new { Date = new DateTime(2027, 1, 5), RegularHours = 8m, TaskId = design, TimesheetId = timesheet });
        object Record(int id, int task, int status) => new { Id = id, TaskId = task, TimesheetRecordId = hours, StatusId = status };
        var pending = await Create("api/ProjectRecord", Record(0, design, ProjectRecordStatus.Pending));
        var approved = await Create("api/ProjectRecord", Record(0, design, ProjectRecordStatus.Approved));

        // The lead and the engineer are each checked with the same two reads.
        foreach (var client in new[] { await Lead, await Engineer })
        {
            // The record's date comes from the timesheet entry it points at, 5 January.
            Assert.Equal(new DateTime(2027, 1, 5), (await client.GetAsync($"api/ProjectRecord/{pending}").Read<ProjectRecordViewModel>()).Result.TimesheetRecordDate);
            Assert.Contains((await client.GetAsync("api/ProjectRecord").Read<List<ProjectRecordViewModel>>()).Result, r => r.Id == approved);
        }

        var requester = await Requester;
        // The requester owns the timesheet but sees no project records.
        Assert.Empty((await requester.GetAsync("api/ProjectRecord").Read<List<ProjectRecordViewModel>>()).Result);
        // A single record read by the requester fails outright, unlike the null Result given for
        // hidden projects.
        Assert.False((await requester.GetAsync($"api/ProjectRecord/{pending}").Read<ProjectRecordViewModel>()).Succeeded);

        // A pending record cannot be changed at all.
        Assert.Equal("Cannot update project record when status is Pending", (await admin.PutValue("api/ProjectRecord", Record(pending, build, ProjectRecordStatus.Pending)).Read<ProjectRecordViewModel>()).Messages.Single());
        // Changing an approved record needs a modify permission the lead lacks.
        Assert.Equal("User doesn't have CanModifyViableProjectRecords access.", (await (await Lead).PutValue("api/ProjectRecord", Record(approved, build, ProjectRecordStatus.Approved)).Read<ProjectRecordViewModel>()).Messages.Single());
        // The admin retasks the approved record from design to build.
        Assert.Equal(build, (await admin.PutValue("api/ProjectRecord", Record(approved, build, ProjectRecordStatus.Approved)).Read<ProjectRecordViewModel>()).Result.TaskId);
        // An approved record cannot be put back to Pending.
        Assert.Equal("Cannot update project record", (await admin.PutValue("api/ProjectRecord", Record(approved, build, ProjectRecordStatus.Pending)).Read<ProjectRecordViewModel>()).Messages.Single());
    }

    [Fact]
    public async Task Charge_numbers_named_for_Viable_are_hidden_from_whom_is_not_a_Viable_administrator()
    {
        var admin = await Admin;
        var requester = await Requester;
        // Both charge numbers use the same type ids; only the names differ.
        async Task<int> Create(string name) => (await admin.PostValue("api/ChargeNumber", new { Name = name, SiemensPurchaseOrderTypeId = 2, ViablePurchaseOrderTypeId = 1 }).Read<ChargeNumberViewModel>()).Result.Id;
        // This name contains "Viable", which is what hides it from non-administrators of that
        // company type.
        var hidden = await Create("Viable R&D 2027");
        var shown = await Create("OPEX-77");

        var all = (await requester.GetAsync("api/ChargeNumber").Read<List<ChargeNumberViewModel>>()).Result.Select(c => c.Id).ToList();
        Assert.Contains(shown, all);
        // The hidden number is left out of the plain list.
        Assert.DoesNotContain(hidden, all);
        // Read by id, it comes back as a null Result.
        Assert.Null((await requester.GetAsync($"api/ChargeNumber/{hidden}").Read<ChargeNumberViewModel>()).Result);
        // It is also left out of the paged list.
        Assert.DoesNotContain((await requester.GetAsync("api/ChargeNumber?CurrentPage=1&PageSize=50").Read<List<ChargeNumberViewModel>>()).Result, c => c.Id == hidden);
        // The admin sees it in the same paged list.
        Assert.Contains((await admin.GetAsync("api/ChargeNumber?CurrentPage=1&PageSize=50").Read<List<ChargeNumberViewModel>>()).Result, c => c.Id == hidden);
    }
}
