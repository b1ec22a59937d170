/*
 * Runs the client's GraphQL query texts against /graphql, posting them through Send as {query,
 * variables} with web-default JSON and reading the answer as a raw JsonNode so data and errors can
 * both be inspected. The first test adds a supplier through the REST route, stores an order with
 * the createOrder mutation, then runs each list query and checks either chosen fields or only that
 * no errors came back. The second creates a project and a charge number as admin and compares what
 * different callers get from the same query, then expects errors for an unknown field and for an
 * order whose supplier is refused.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using PELSATRA.Nucleus.Data;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.Models.Constants;

namespace PELSATRA.Nucleus.Tests.Server;

/// <summary>/graphql answered as the client's GraphQLService asks it: a POST of {"query", "variables"} serialized with the web defaults.</summary>
public class GraphQLTests : IClassFixture<NucleusFactory>
{
    // The query texts of the client's GraphQL/Requests.
    private const string Orders = "query{ orders{ id name isDelivered createdOn expectedOn street1 street2 city state country status{ id name } owner{ id firstName lastName } supplier{ name } project{ name laborChargeNumber{ name } procurementChargeNumber{ name } } purchasingType{ name } paymentMethod{ name } purchaser{ firstName lastName } } }";
    /// <summary>
    /// The mutation declares $newOrder, so the variables object must carry a property of exactly
    /// that name, which Send gets from new { newOrder }.
    /// </summary>
    private const string CreateOrder = "mutation ($newOrder: OrderInput){ createOrder(newEntity: $newOrder){ id status{ id name } } }";
    private const string Projects = "query{ projects{ name createdOn status{ name } customerName projectManager{ firstName lastName } engineeringLead{ firstName lastName } dueDate laborChargeNumber{ name } procurementChargeNumber{ name } laborBudget procurementBudget customerFunding procurementSpent priority{ name } } }";
    private const string Suppliers = "query{ suppliers{ name purchasingType{ name } country phone createdOn } }";
    private const string ChargeNumbers = "query{ chargeNumbers{ name viablePurchaseOrderType{ name } siemensPurchaseOrderType{ name } createdOn } }";
    private const string Timesheets = "query{ timesheets{ id payPeriodStartDate payPeriodEndDate status{ id name } } }";
    private const string Users = "query{ users{ id firstName lastName createdOn } }";

    private readonly NucleusFactory _factory;

    public GraphQLTests(NucleusFactory factory) => _factory = factory;

    private static async Task<JsonNode> Send(HttpClient client, string query, object? variables = null)
    {
        // JsonSerializerDefaults.Web writes camelCase names, so the Order object's properties go
        // out as name, projectId, supplierId and so on, matching the input type's fields.
        var response = await client.PostAsJsonAsync("graphql", new { query, variables }, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        return (await response.Content.ReadFromJsonAsync<JsonNode>())!;
    }

    /// <summary>
    /// Takes the "name" of each row under data.&lt;list&gt;; the list name is the query's root
    /// field, such as "projects".
    /// </summary>
    private static IEnumerable<string?> Names(JsonNode answer, string list) =>
        answer["data"]![list]!.AsArray().Select(row => (string?)row!["name"]);

    [Fact]
    public async Task Each_client_query_answers_and_create_order_stores_an_order()
    {
        var admin = await _factory.SignedIn(ApplicationDbSeed.AdminEmail);
        // Created first so the order below can point at it: the order's supplier name is later
        // expected to be this supplier's, which ties SupplierId 1 to it.
        await admin.PostValue("api/Supplier", new { Name = "Acme Tools", Country = "US", Phone = "555-0100" });
        var newOrder = new Order
        {
            Name = "Bearings", ProjectId = ApplicationDbSeed.ProjectId, SupplierId = 1, StatusId = OrderStatus.Pending, ExpectedOn = new DateTime(2027, 1, 15),
            Street1 = "1 Main St", City = "Springfield", State = "IL", Zip = "62701", Country = "US"
        };

        // The mutation selects status { name }, so the name is resolved from StatusId in the same
        // answer.
        var created = await Send(admin, CreateOrder, new { newOrder });
        Assert.Null(created["errors"]);
        Assert.Equal("Pending", (string?)created["data"]!["createOrder"]!["status"]!["name"]);

        // The orders list may hold rows from other tests, so the new order is picked by the id the
        // mutation returned.
        var order = (await Send(admin, Orders))["data"]!["orders"]!.AsArray().Single(o => (int)o!["id"]! == (int)created["data"]!["createOrder"]!["id"]!)!;
        Assert.Equal("Bearings", (string?)order["name"]);
        Assert.Equal("Acme Tools", (string?)order["supplier"]!["name"]);
        Assert.Equal("Morgan", (string?)order["owner"]!["lastName"]);
        // The charge number is reached through the order's project, two levels of nested
        // selection.
        Assert.Equal("LAB-1000", (string?)order["project"]!["laborChargeNumber"]!["name"]);
        // The query text declares no variables, yet the suppliers list is still expected when a
        // manipulations variable is passed.
        Assert.Contains("Acme Tools", Names(await Send(admin, Suppliers, new { manipulations = Array.Empty<object>() }), "suppliers"));
        Assert.Contains("R&D", (await Send(admin, ChargeNumbers))["data"]!["chargeNumbers"]!.AsArray().Select(c => (string?)c!["viablePurchaseOrderType"]!["name"]));
        Assert.Contains("Riley", (await Send(admin, Users))["data"]!["users"]!.AsArray().Select(u => (string?)u!["firstName"]));
        // For timesheets and projects only the absence of errors is checked, not their rows.
        Assert.Null((await Send(admin, Timesheets))["errors"]);
        Assert.Null((await Send(admin, Projects))["errors"]);
    }

    [Fact]
    public async Task Rows_the_user_may_not_see_are_left_out_and_faulty_requests_are_refused()
    {
        var admin = await _factory.SignedIn(ApplicationDbSeed.AdminEmail);
        var engineer = await _factory.SignedIn(ApplicationDbSeed.EngineerEmail);
        // A user outside the seeded set, who still signs in and then serves as the caller who
        // should see fewer rows.
        var outsider = await _factory.SignedIn("sam.outside@pelsatra.example");
        // The engineer is made this project's engineering lead, which is what separates the
        // engineer, who sees it, from the outside user, who does not.
        Assert.True((await admin.PostValue("api/Project", new
        {
            Name = "Siemens Retrofit", CompanyType = "Siemens", OwnerId = ApplicationDbSeed.AdminId, ProjectManagerId = ApplicationDbSeed.LeadId,
            EngineeringLeadId = ApplicationDbSeed.EngineerId, ProjectTemplateId = ApplicationDbSeed.ProjectTemplateId, StatusId = ProjectStatus.Open
        }).Read<object>()).Succeeded);
        Assert.True((await admin.PostValue("api/ChargeNumber", new { Name = "Viable R&D 7", SiemensPurchaseOrderTypeId = PurchaseOrderTypeConstants.ProductionId, ViablePurchaseOrderTypeId = PurchaseOrderTypeConstants.RDId }).Read<object>()).Succeeded);

        Assert.Contains("Siemens Retrofit", Names(await Send(engineer, Projects), "projects"));
        Assert.DoesNotContain("Siemens Retrofit", Names(await Send(outsider, Projects), "projects"));
        // The same charge number query lists the new row for admin and leaves it out for the
        // engineer, so filtering follows the caller.
        Assert.Contains("Viable R&D 7", Names(await Send(admin, ChargeNumbers), "chargeNumbers"));
        Assert.DoesNotContain("Viable R&D 7", Names(await Send(engineer, ChargeNumbers), "chargeNumbers"));

        // An unknown field is rejected with an error message naming that field.
        Assert.Contains("dataKey", (string?)(await Send(admin, "{ timesheets{ dataKey } }"))["errors"]![0]!["message"]);
        // The order's name marks the supplier id as one with no supplier; the test expects errors
        // and a null createOrder, so no order is returned.
        var refused = await Send(admin, CreateOrder, new { newOrder = new Order { Name = "No supplier", ProjectId = ApplicationDbSeed.ProjectId, SupplierId = 999, StatusId = OrderStatus.Pending } });
        Assert.NotNull(refused["errors"]);
        Assert.Null(refused["data"]!["createOrder"]);
    }
}
