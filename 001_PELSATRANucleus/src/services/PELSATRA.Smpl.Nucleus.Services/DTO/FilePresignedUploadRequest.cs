using System.Collections.Generic;

namespace PELSATRA.Nucleus.Services
{
    /// <summary>
    /// Presigned upload: the request names the file under a Root, and the response returns the key
    /// and URL for the upload.
    /// </summary>
    public class FilePresignedUploadRequest : IServiceRequest
    {
        public string Name { get; set; }
        /// <summary>
        /// Used as multipart/form-data unless the caller gives another type.
        /// </summary>
        public string ContentType { get; set; } = "multipart/form-data";
        public string Root { get; set; }
    }

    public class FilePresignedUploadResponse : IServiceResponse
    {
        public string Key { get; set; }
        public bool Succeeded { get; set; }
        public ICollection<string> Messages { get; set; } = new List<string>();
        public string URL { get; set; }
    }
}
