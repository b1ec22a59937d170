/*
 * Calls the server's file endpoints for downloads, multi-file downloads and presigned uploads,
 * sending each request as JSON. Every implemented method uses one private helper, which never
 * returns null and never throws. Transport errors and unreadable bodies both produce a new, empty
 * response object.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NLog;
using PELSATRA.Nucleus.Services;

namespace PELSATRA.Nucleus.Client.UI.Services
{
    public class FileService : Services.IFileService
    {
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();
        protected readonly System.Net.Http.HttpClient _client;

        public FileService(System.Net.Http.HttpClient client)
        {
            _client = client;
        }

        public async ValueTask<FileDownloadResponse> Download(FileDownloadRequest request)
        {
            return await Put<FileDownloadResponse, FileDownloadRequest>("api/File/Download", request);
        }

        public async ValueTask<FileMultiDownloadResponse> MultiDownload(FileMultiDownloadRequest request)
        {
            return await Put<FileMultiDownloadResponse, FileMultiDownloadRequest>("api/File/MultiDownload", request);
        }

        public ValueTask<FileSDKUploadResponse> Upload(FileSDKUploadRequest request)
        {
            throw new System.NotImplementedException();
        }

        public async ValueTask<FilePresignedUploadResponse> Upload(FilePresignedUploadRequest request)
        {
            return await Put<FilePresignedUploadResponse, FilePresignedUploadRequest>("api/File/Upload", request);
        }

        private async ValueTask<TResponse> Put<TResponse, TRequest>(string uri, TRequest request) where TResponse : new()
        {
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
            
                // Sent as a POST. The status code is not checked, so an error body is read as
                // TResponse just like a success body, and a body that does not parse ends in the
                // catch.
                var response = await _client.PostAsync(uri, content);
                TResponse respObj = await response.Content.ReadFromJsonAsync<TResponse>();
                // A null result, such as a JSON null body, becomes new TResponse(), which the
                // new() constraint allows.
                return respObj ?? new();
            }
            catch (System.Exception ex)
            {
                _logger.Error(ex);
                return new ();
            }
        }
    }
}
