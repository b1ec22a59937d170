/*
 * Asks the server to render a PDF for a view model and passes the returned bytes to the file
 * download service under the given file name. Failures are logged and swallowed, so callers get no
 * result or exception either way.
 */
using NLog;
using PELSATRA.Nucleus.Data.Models;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace PELSATRA.Nucleus.Client.UI.Services
{
    public class PdfService
    {
        protected readonly HttpClient _client;
        private readonly FileDownloadService _fileDownloadService;
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();
        public PdfService(HttpClient client, FileDownloadService fileDownloadService)
        {
            _client = client;
            _fileDownloadService = fileDownloadService;
        }

        public async ValueTask CreateAndDownloadPdf<ModelInput>(ModelInput input, string fileName)
            where ModelInput : IViewModel
        {
            try
            {
                // This uses the runtime type, not ModelInput, and removes every "Input" in the
                // name. For example, InvoiceInput posts to "api/Pdf/CreateInvoice".
                var controllerName = input.GetType().Name.Replace("Input", "");
                var uri = $"api/Pdf/Create{controllerName}";

                var response = await _client.PostAsync(uri, JsonContent.Create(input));
                // A non-success status skips the download silently, with nothing logged.
                if (response.IsSuccessStatusCode)
                {
                    var stream = await response.Content.ReadAsStreamAsync();
                    using var memStream = new MemoryStream();

                    await stream.CopyToAsync(memStream);
                    // The position is rewound after the copy so the download reads from the first
                    // byte.
                    memStream.Position = 0;

                    await _fileDownloadService.DownloadFileFromStream(fileName, memStream, "");
                }
            }
            catch (Exception e)
            {
                // Only the message is logged and the stack trace is lost.
                _logger.Error(e.Message);
            }
        }
    }

}
