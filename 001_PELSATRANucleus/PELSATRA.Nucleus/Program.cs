/*
 * Configures and starts the web host. It sets up NLog logging, a SQLite EF Core context exposed
 * through several interfaces, a unit of work with generic repositories, AutoMapper, the
 * application services, generated controllers, GraphQL and sign-in. Before serving, it creates the
 * data directory, makes sure the database schema exists and seeds it. The pipeline then serves
 * static files, routes, authenticates before authorizing, maps the endpoints, and falls back to
 * index.html.
 */
using GraphQL;
using GraphQL.Execution;
using GraphQLParser.AST;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Authentication;
using System.Text.Json.Serialization;
using NLog.Web;
using AutoMapper.Internal;
using ObjectStorage;
using PELSATRA.Nucleus.Controllers;
using PELSATRA.Nucleus.Data;
using PELSATRA.Nucleus.Features.Authentication;
using PELSATRA.Nucleus.Features.Generic;
using PELSATRA.Nucleus.Features.GraphQL;
using PELSATRA.Nucleus.Services.EmailService;
using PELSATRA.Nucleus.Services.FileService;
using PELSATRA.Nucleus.Services.PdfService;
using PELSATRA.Nucleus.Services.TaskingTypeService;
using PELSATRA.Nucleus.Services.WorkRequestPipelineService;
using PELSATRA.Nucleus.Utilities;
using SignIn;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseStaticWebAssets();
// Removing the default providers leaves NLog as the only logging output.
builder.Logging.ClearProviders();
builder.Host.UseNLog();

builder.Services.AddDbContext<ApplicationDbContext>(options =>
    options.UseSqlite(builder.Configuration.GetConnectionString("Nucleus"))
        .ConfigureWarnings(warnings => warnings.Ignore(CoreEventId.NavigationBaseIncludeIgnored)));
// These three registrations resolve to the same scoped ApplicationDbContext, so the unit of work,
// repositories and handlers share one change tracker per request.
builder.Services.AddScoped<DbContext>(sp => sp.GetRequiredService<ApplicationDbContext>());
builder.Services.AddScoped<IApplicationDbContext>(sp => sp.GetRequiredService<ApplicationDbContext>());
builder.Services.AddScoped<IAuthorizeDbContext>(sp => sp.GetRequiredService<ApplicationDbContext>());
builder.Services.AddScoped<IUnitOfWork, UnitOfWork<ApplicationDbContext>>();
builder.Services.AddScoped(typeof(IRepository<>), typeof(Repository<>));

builder.Services.AddHttpContextAccessor();
builder.Services.AddApplicationLayer();
// Every AutoMapper map is passed through MappingPolymorphism.IncludeDerivedMaps.
builder.Services.AddAutoMapper(config => config.Internal().ForAllMaps(MappingPolymorphism.IncludeDerivedMaps));
SharedResponseHandlers.Register(builder.Services, GeneratedControllerFeatureProvider.Models());
builder.Services.AddScoped<ITaskingTypeService, TaskingTypeService>();
builder.Services.AddScoped<IWorkRequestPipelineService, WorkRequestPipelineService>();
builder.Services.Configure<EmailSettings>(builder.Configuration.GetSection("Email"));
builder.Services.AddScoped<IEmailService, EmailService>();
// The storage is one instance for the app's lifetime. A missing ObjectStorage section falls back
// to default settings.
builder.Services.AddSingleton(new LocalObjectStorage(builder.Configuration.GetSection("ObjectStorage").Get<ObjectStorageSettings>() ?? new ObjectStorageSettings()));
builder.Services.AddScoped<IZipper, Zipper>();
builder.Services.AddScoped<IFileService, FileService>();
builder.Services.AddScoped<IPdfService, PdfService>();

builder.Services.AddSignInStandIn();
// ASP.NET Core runs this claims transformation on the authenticated principal, before
// authorization checks read its claims.
builder.Services.AddScoped<IClaimsTransformation, PermissionsClaimsTransformation>();
builder.Services.AddAuthorization();
builder.Services.AddControllers(options =>
    {
        options.Conventions.Add(new GeneratedControllerRouteConvention());
        options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true;
    })
    .ConfigureApplicationPartManager(manager => manager.FeatureProviders.Add(new GeneratedControllerFeatureProvider()))
    .AddJsonOptions(options => options.JsonSerializerOptions.ReferenceHandler = ReferenceHandler.IgnoreCycles);
builder.Services.AddGraphQL(graphQL => graphQL
    .AddSchema<NucleusSchema>()
    .AddSystemTextJson()
    .AddExecutionStrategy<SerialExecutionStrategy>(OperationType.Query));

var app = builder.Build();

Directory.CreateDirectory(Path.Combine(app.Environment.ContentRootPath, "data"));
using (var scope = app.Services.CreateScope())
{
    var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
    // EnsureCreated builds the schema only when the database is absent and applies no migrations.
    // The seed runs on every start.
    context.Database.EnsureCreated();
    ApplicationDbSeed.Seed(context);
}

app.UseBlazorFrameworkFiles();
app.UseStaticFiles();
app.UseRouting();
// Authentication must come before authorization so the policies see the signed-in user.
app.UseAuthentication();
app.UseAuthorization();
app.MapSignInStandIn();
app.Services.GetRequiredService<LocalObjectStorage>().MapEndpoints(app);
app.MapStaticAssets();
app.MapControllers();
// The GraphQL endpoint rejects requests with no authenticated user.
app.MapGraphQL<NucleusSchema>("/graphql", options => options.AuthorizationRequired = true);
// Any path no other endpoint matches gets index.html, so client-side routes load the app.
app.MapFallbackToFile("index.html");
app.Run();

public partial class Program
{
}
