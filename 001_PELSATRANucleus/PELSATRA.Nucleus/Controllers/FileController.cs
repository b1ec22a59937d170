/*
 * Three authorized POST endpoints, Download, MultiDownload and Upload, that hand the JSON body to
 * IFileService and answer with its service response.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using PELSATRA.Nucleus.Services.FileService;

namespace PELSATRA.Nucleus.Controllers;

/// <summary>Files in the object storage, through <see cref="IFileService"/>: the client POSTs each request as JSON.</summary>
[Authorize]
[Route("api/[controller]")]
public class FileController : ControllerBase
{
    private readonly IFileService _fileService;

    public FileController(IFileService fileService) => _fileService = fileService;

    /// <summary>
    /// The class has no ApiController attribute, so FromBody is what binds each request from the
    /// JSON body.
    /// </summary>
    [HttpPost(nameof(Download))]
    public Task<IActionResult> Download([FromBody] FileDownloadRequest request) =>
        this.Answer(async () => await _fileService.Download(request));

    [HttpPost(nameof(MultiDownload))]
    public Task<IActionResult> MultiDownload([FromBody] FileMultiDownloadRequest request) =>
        this.Answer(async () => await _fileService.MultiDownload(request));

    [HttpPost(nameof(Upload))]
    public Task<IActionResult> Upload([FromBody] FilePresignedUploadRequest request) =>
        this.Answer(async () => await _fileService.Upload(request));
}
