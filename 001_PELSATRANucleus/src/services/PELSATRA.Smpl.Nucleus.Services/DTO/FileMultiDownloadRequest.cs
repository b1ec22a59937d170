/*
 * Multi-file download: the request lists the files under a Root by extension, id and name, and the
 * response returns one Key for the whole set.
 */
using System.Collections.Generic;

namespace PELSATRA.Nucleus.Services
{
    public class FileMultiDownloadRequest : IServiceRequest
    {
        /// <summary>
        /// Left null unless the caller sets it.
        /// </summary>
        public IEnumerable<FileMultiDownloadItem> Files { get; set; }
        public string Root { get; set; }
    }

    public class FileMultiDownloadItem
    {
        public string Extension { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class FileMultiDownloadResponse : IServiceResponse
    {
        public string Key { get; set; }
        public bool Succeeded { get; set; }
        public ICollection<string> Messages { get; set; } = new List<string>();
    }
}
