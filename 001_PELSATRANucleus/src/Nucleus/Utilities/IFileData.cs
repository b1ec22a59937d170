/*
 * Plain property holders: a file's key with its wanted path and name, and a zip file's name,
 * extension and object key.
 */
namespace PELSATRA.Nucleus.Utilities
{
    public class FileData : IFileData
    {
        public string DesiredFilenameAndPath { get; set; }
        public string Key { get; set; }
    }

    public class ZipFile : IZipFile
    {
        public string Extension { get; set; }
        public string Name { get; set; }
        public string ObjectKey { get; set; }
    }
}
