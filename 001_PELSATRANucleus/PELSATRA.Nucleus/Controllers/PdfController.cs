using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using PELSATRA.Nucleus.Services.PdfService;

namespace PELSATRA.Nucleus.Controllers;

/// <summary>PDFs of records: the client's PdfService POSTs the record's PDF input to Create{input name without "Input"} and downloads the answer.</summary>
[Authorize]
[Route("api/[controller]")]
public class PdfController : ControllerBase
{
    private readonly IPdfService _pdfService;

    public PdfController(IPdfService pdfService) => _pdfService = pdfService;

    [HttpPost(nameof(CreateWorkOrderPdf))]
    public async Task<IActionResult> CreateWorkOrderPdf([FromBody] WorkOrderPdfInput? input) =>
        input == null
            ? BadRequest(ServiceResponse<object>.Failure("The work request to print is missing."))
            : File(await _pdfService.CreateWorkOrderPdf(input), "application/pdf", $"{input.Name}.pdf");
}
