/*
 * Exercises the file and PDF routes end to end against the in-memory server. An upload asks
 * api/File/Upload for a URL and a separate signed-out client PUTs the bytes to it. A download asks
 * api/File/Download for a URL by key and a signed-out client fetches it. MultiDownload writes a
 * zip of chosen keys under a new key, which is downloaded the same way. One test stores through
 * IFileService inside the server to show the download route finds objects it did not upload. The
 * work request PDF is parsed with PdfPig and searched as plain text.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using PELSATRA.Nucleus.Data;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Services;
using PELSATRA.Nucleus.Services.FileService;

namespace PELSATRA.Nucleus.Tests.Server;

/// <summary>Files through api/File and the storage's URLs, and the work request PDF through api/Pdf, as the client calls them.</summary>
public class FileRouteTests : IClassFixture<NucleusFactory>
{
    /// <summary>
    /// One factory per test class through IClassFixture, so the object store and database are
    /// shared by every test here and each test works with the keys it creates.
    /// </summary>
    private readonly NucleusFactory _factory;

    public FileRouteTests(NucleusFactory factory) => _factory = factory;

    /// <summary>Uploads as the client's FileArea does: asks for a URL, then PUTs the bytes there (signed out, like the browser's plain HttpClient).</summary>
    private async Task<string> Upload(HttpClient client, string name, byte[] bytes)
    {
        var upload = await client.PostAsJsonAsync("api/File/Upload", new FilePresignedUploadRequest { Name = name, Root = "tasking" }).Answer<FilePresignedUploadResponse>();
        // The URL is on the test server's own host, so the PUT below is handled by the server's
        // object route through the factory's in-memory handler.
        Assert.StartsWith("http://localhost/objects/tasking/", upload.URL);
        Assert.EndsWith("/" + name, upload.Key);
        (await _factory.CreateClient().PutAsync(upload.URL, new ByteArrayContent(bytes))).EnsureSuccessStatusCode();
        // The key, not the URL, is returned because Download and MultiDownload address files by
        // key.
        return upload.Key;
    }

    /// <summary>
    /// Answer reads the body whatever the status code, so a refused download fails at the Succeeded
    /// check and shows the server's messages.
    /// </summary>
    private async Task<byte[]> Download(HttpClient client, string key)
    {
        var response = await client.PostAsJsonAsync("api/File/Download", new FileDownloadRequest { Key = key }).Answer<FileDownloadResponse>();
        Assert.True(response.Succeeded, string.Join(" ", response.Messages));
        // Fetched with a fresh cookie-less client, so the returned URL alone must be enough to
        // read the object.
        return await _factory.CreateClient().GetByteArrayAsync(response.URL);
    }

    [Fact]
    public async Task An_uploaded_file_comes_back_byte_for_byte_and_chosen_files_come_back_zipped()
    {
        var client = await _factory.SignedIn(ApplicationDbSeed.RequesterEmail);
        // The drawing holds 0, 255, CR and LF bytes, so any text decoding or line-ending change on
        // the way through would fail the byte-for-byte comparison.
        byte[] drawing = { 0, 1, 2, 255, 10, 13 }, notes = "Deburr all edges"u8.ToArray();
        var drawingKey = await Upload(client, "B-12.dwg", drawing);
        var notesKey = await Upload(client, "notes.txt", notes);

        Assert.Equal(drawing, await Download(client, drawingKey));

        // Each entry is named Name plus Extension, "B-12" and ".dwg" giving "B-12.dwg", and the
        // expected entries follow the request's order.
        var zip = await client.PostAsJsonAsync("api/File/MultiDownload", new FileMultiDownloadRequest
        {
            Root = "tasking/zips",
            Files = new[] { new FileMultiDownloadItem { Id = drawingKey, Name = "B-12", Extension = ".dwg" }, new FileMultiDownloadItem { Id = notesKey, Name = "notes", Extension = ".txt" } }
        }).Answer<FileMultiDownloadResponse>();
        // The zip is stored under the requested Root, so its key begins "tasking/zips/".
        Assert.StartsWith("tasking/zips/", zip.Key);
        using var archive = new ZipArchive(new MemoryStream(await Download(client, zip.Key)));
        Assert.Equal(new[] { "B-12.dwg", "notes.txt" }, archive.Entries.Select(e => e.FullName));
        using var entry = new MemoryStream();
        // Only the text entry's contents are compared; the drawing is checked by name alone.
        await archive.GetEntry("notes.txt")!.Open().CopyToAsync(entry);
        Assert.Equal(notes, entry.ToArray());
    }

    [Fact]
    public async Task A_stream_the_server_stores_is_downloaded_by_its_key()
    {
        var client = await _factory.SignedIn(ApplicationDbSeed.RequesterEmail);
        // A scope is opened so the service is resolved the way a request would get it and disposed
        // once the upload is done.
        using (var scope = _factory.Services.CreateScope())
        {
            var stored = await scope.ServiceProvider.GetRequiredService<IFileService>()
                .Upload(new FileSDKUploadRequest { Key = "reports/summary.csv", Stream = new MemoryStream("a,b"u8.ToArray()) });
            // Unlike the presigned upload, this path keeps the given key as it is, with no root or
            // prefix added.
            Assert.Equal("reports/summary.csv", stored.Key);
        }

        Assert.Equal("a,b"u8.ToArray(), await Download(client, "reports/summary.csv"));
    }

    [Fact]
    public async Task Unknown_keys_and_foreign_paths_are_refused()
    {
        var client = await _factory.SignedIn(ApplicationDbSeed.RequesterEmail);

        var unknown = await client.PostAsJsonAsync("api/File/Download", new FileDownloadRequest { Key = "tasking/none.pdf" });
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
        // Task.FromResult wraps the already awaited response so the Task-based Read extension can
        // be reused on it.
        Assert.Equal("The file tasking/none.pdf does not exist.", (await Task.FromResult(unknown).Read<object>()).Messages.Single());
        // With the store rooted at the factory's "objects" folder, "../nucleus.db" would reach the
        // database file beside it; only Succeeded is checked here, not the status code.
        var outside = await client.PostAsJsonAsync("api/File/Download", new FileDownloadRequest { Key = "../nucleus.db" }).Read<object>();
        Assert.False(outside.Succeeded);
        var zipOfUnknown = await client.PostAsJsonAsync("api/File/MultiDownload", new FileMultiDownloadRequest
        {
            Root = "tasking", Files = new[] { new FileMultiDownloadItem { Id = "tasking/none.pdf", Name = "none", Extension = ".pdf" } }
        }).Read<object>();
        // MultiDownload reports a missing item with the same message as a single download.
        Assert.Equal("The file tasking/none.pdf does not exist.", zipOfUnknown.Messages.Single());
    }

    [Fact]
    public async Task The_pdf_of_a_work_request_shows_its_name_and_fields()
    {
        var client = await _factory.SignedIn(ApplicationDbSeed.LeadEmail);
        // The created work order is read straight into WorkOrderPdfInput because the record
        // fetched below is posted back to the PDF route unchanged apart from two edits.
        var created = await client.PostValue("api/WorkOrder", new
        {
            Name = "Bracket machining", ProjectId = ApplicationDbSeed.ProjectId, WorkOrderTypeId = ApplicationDbSeed.WorkRequestTypeId,
            StatusId = 1, PriorityId = 10, AssigneesIds = new[] { ApplicationDbSeed.EngineerId }, Description = "Machine 40 brackets per drawing B-12.",
            AdditionalData = "{\"Material\":\"6061-T6\"}"
        }).Read<WorkOrderPdfInput>();
        var input = (await client.GetAsync($"api/WorkOrder/{created.Result.Id}").Read<WorkOrderPdfInput>()).Result;
        // The type name is cleared, yet "Department Manufacturing" is still expected, so the PDF
        // route has to find the name from WorkOrderTypeId itself.
        input.WorkOrderTypeName = null;
        // This task lives only in the posted input and is never stored; the expected text pairs
        // its StatusId of 10 with "Open".
        input.Tasks.Add(new() { Name = "Program the CNC", StatusId = 10, EstimatedHours = 4 });

        var response = await client.PostAsync("api/Pdf/CreateWorkOrderPdf", JsonContent.Create(input));
        Assert.Equal("application/pdf", response.Content.Headers.ContentType!.MediaType);
        using var pdf = UglyToad.PdfPig.PdfDocument.Open(await response.Content.ReadAsByteArrayAsync());
        // Words are joined with single spaces across all pages, so a label and its value such as
        // "Status New" match whatever the layout's line breaks.
        var text = string.Join(" ", pdf.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))));
        foreach (var shown in new[] { "Bracket machining", "Department Manufacturing", "Status New", "Priority Low", "Requestor Carter, Lee", "Assignees Erin Walsh", "Machine 40 brackets per drawing B-12.", "Material: 6061-T6", "Program the CNC: Open" })
        {
            Assert.Contains(shown, text);
        }

        // An empty JSON body is refused with 400 rather than producing a PDF.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("api/Pdf/CreateWorkOrderPdf", new StringContent("", System.Text.Encoding.UTF8, "application/json"))).StatusCode);
    }
}

/// <summary>
/// Unlike Read, Answer deserializes the body straight into the file DTO, which holds Succeeded and
/// Messages beside its own members instead of inside an Envelope.
/// </summary>
internal static class FileResponses
{
    /// <summary>A file response, which carries its members beside Succeeded and Messages.</summary>
    public static async Task<T> Answer<T>(this Task<HttpResponseMessage> response) =>
        (await (await response).Content.ReadFromJsonAsync<T>())!;
}
