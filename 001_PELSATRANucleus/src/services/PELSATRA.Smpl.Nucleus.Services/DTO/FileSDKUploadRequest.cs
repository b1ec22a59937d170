/*
 * Upload through the SDK: the request pairs a storage key with a content stream, and the response
 * echoes the key with status and messages.
 */
using System.Collections.Generic;
using System.IO;

namespace PELSATRA.Nucleus.Services
{
    public class FileSDKUploadRequest : IServiceRequest
    {
        public string Key { get; set; }
        public Stream Stream { get; set; }
    }


    public class FileSDKUploadResponse : IServiceResponse
    {
        public string Key { get; set; }
        public bool Succeeded { get; set; }
        public ICollection<string> Messages { get; set; } = new List<string>();
    }
}
