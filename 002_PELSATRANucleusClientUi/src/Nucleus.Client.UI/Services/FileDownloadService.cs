/*
 * Starts browser file downloads through a JavaScript module, either from bytes held in memory or
 * from a URL. Both entry points import the module on first use through WaitForReference. Both log
 * any exception instead of rethrowing it, so a failed download gives the caller no error.
 */
using System;
using System.Threading.Tasks;
using Microsoft.JSInterop;
using NLog;

namespace PELSATRA.Nucleus.Client.UI.Services
{
    public class FileDownloadService : IAsyncDisposable
    {
        private readonly IJSRuntime _jsRuntime;
        readonly ILogger _logger = LogManager.GetCurrentClassLogger();
        private Lazy<IJSObjectReference> _accessorJsRef = new();
        
        public FileDownloadService(IJSRuntime jsRuntime)
        {
            _jsRuntime = jsRuntime;
        }

        public async ValueTask DisposeAsync()
        {
            if (_accessorJsRef.IsValueCreated)
            {
                await _accessorJsRef.Value.DisposeAsync();
            }
        }
        
        public async ValueTask DownloadFileFromStream(string fileName, System.IO.MemoryStream stream, string contentType = "")
        {
            try
            {
                // ToArray copies the whole buffer whatever the stream's Position is, so the caller
                // does not need to rewind the stream.
                var byteArray = stream.ToArray();
                
                if (string.IsNullOrEmpty(contentType))
                {
                    // When no content type is given, it is looked up from the file name through
                    // MimeTypes.
                    contentType = MimeTypes.GetMimeType(fileName);
                }

                await WaitForReference();

                // The bytes cross the interop boundary as a Base64 string, which is about a third
                // larger than the raw data; for example, 3 bytes become 4 characters.
                await _accessorJsRef.Value.InvokeVoidAsync("downloadByteArray", contentType, fileName, System.Convert.ToBase64String(byteArray));
        
            }
            catch(Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }
            
        }

        public async ValueTask DownloadFomUrl(string url, string fileName = "download.zip")
        {
            try
            {
                await WaitForReference();
                
                // The anonymous object reaches JavaScript as a single argument with url and
                // fileName properties.
                await _accessorJsRef.Value.InvokeVoidAsync("downloadUrl", new {url, fileName});
        
            }
            catch(Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }            
        }
        
        private async Task WaitForReference()
        {
            if (!_accessorJsRef.IsValueCreated)
            {
                var module = await _jsRuntime.InvokeAsync<IJSObjectReference>("import", "./_content/PELSATRA.Nucleus.Client.UI/js/download.js");

                _accessorJsRef = new(module);
            }
        }
    }
}
