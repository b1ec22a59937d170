using GraphQL.Client.Abstractions;
using GraphQL.Client.Http;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using MudBlazor.Services;
using PELSATRA.Nucleus.Client;
using PELSATRA.Nucleus.Client.Authentication;
using PELSATRA.Nucleus.Client.UI;
using PELSATRA.Nucleus.Client.UI.Mapping;
using PELSATRA.Nucleus.Client.UI.Services;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Services;

var builder = WebAssemblyHostBuilder.CreateDefault(args);
builder.RootComponents.Add<App>("#app");
builder.RootComponents.Add<HeadOutlet>("head::after");

// The server serves the client, so every call goes to the same origin and carries the sign-in cookie.
var baseAddress = new Uri(builder.HostEnvironment.BaseAddress);
builder.Services.AddScoped(_ => new HttpClient { BaseAddress = baseAddress });

builder.Services.AddMudServices();
builder.Services.AddAutoMapper(cfg => cfg.AddProfile<ClientMappingProfile>(), typeof(WorkOrderInput).Assembly);

// Session and sign-in
builder.Services.AddScoped<SessionState>();
builder.Services.AddScoped<IAccountService, AccountService>();
builder.Services.AddScoped<AccountService>();
builder.Services.AddScoped<IAuthorizationService, AuthorizationService>();
builder.Services.AddScoped<AuthenticationStateProvider, CookieAuthenticationStateProvider>();
builder.Services.AddAuthorizationCore();

// The REST services of the models (api/<Model>) and the services built on them
builder.Services.AddScoped(typeof(IModelService<>), typeof(ModelService<>));
builder.Services.AddScoped<ViewModelService>();
builder.Services.AddScoped<IWorkRequestPipelineService, WorkRequestPipelineService>();

// Browser storage, files, exports
builder.Services.AddScoped<IEncryptionService, EncryptionService>();
builder.Services.AddScoped<IBrowserStorageService, BrowserStorageService>();
builder.Services.AddScoped<FileDownloadService>();
builder.Services.AddScoped<IFileService, FileService>();
builder.Services.AddScoped<ExcelService>();
builder.Services.AddScoped<PdfService>();

// GraphQL at the same origin's /graphql
builder.Services.AddScoped<IGraphQLClient>(sp => new GraphQLHttpClient(new Uri(baseAddress, "graphql"), sp.GetRequiredService<HttpClient>()));
builder.Services.AddScoped<GraphQLService>();

await builder.Build().RunAsync();
