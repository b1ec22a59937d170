/*
 * Single-file download: the request carries the file key, the response the result flag, messages
 * and the URL.
 */
using System.Collections.Generic;

namespace PELSATRA.Nucleus.Services
{
    public class FileDownloadRequest : IServiceRequest
    {
        public string Key { get; set; }
    }


    public class FileDownloadResponse : IServiceResponse
    {
        public bool Succeeded { get; set; }
        /// <summary>
        /// Starts as an empty list, so handlers can add messages without a null check.
        /// </summary>
        public ICollection<string> Messages { get; set; } = new List<string>();
        public string URL { get; set; }
    }
}
