/*
 * Builds a zip in memory from objects held in the local object storage and writes it back to that
 * storage under a key. MakeFileData turns the files to be zipped into storage keys plus entry
 * names. Zip reads those keys and puts the result.
 */
using System.IO.Compression;
using ObjectStorage;

namespace PELSATRA.Nucleus.Utilities;

/// <summary>Keeps zips of a record's attachments in the object storage.</summary>
public class Zipper : IZipper
{
    private readonly LocalObjectStorage _storage;

    public Zipper(LocalObjectStorage storage) => _storage = storage;

    public void DeleteZip(string zipKey) => _storage.Delete(zipKey);

    /// <summary>
    /// An extension is added only if the name lacks it. "report" with ".pdf" becomes "report.pdf",
    /// while "report.pdf" with "pdf" stays unchanged.
    /// </summary>
    public IEnumerable<IFileData> MakeFileData(IEnumerable<IZipFile> files) =>
        files.Select(f => new FileData
        {
            Key = f.ObjectKey,
            DesiredFilenameAndPath = string.IsNullOrEmpty(f.Extension) || f.Name.EndsWith("." + f.Extension.TrimStart('.'))
                ? f.Name
                : $"{f.Name}.{f.Extension.TrimStart('.')}"
        }).ToList();

    /// <summary>Writes the zip of <paramref name="fileData"/> (the stored objects under their desired names) to <paramref name="zipKey"/>.</summary>
    public void Zip(string zipKey, IEnumerable<IFileData> fileData)
    {
        using var buffer = new MemoryStream();
        // leaveOpen keeps the buffer usable after the archive is disposed. Disposing the archive
        // first is what completes the zip before it is stored.
        using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, true))
        {
            // Keys missing from storage are skipped without error, so the zip may hold fewer
            // entries than requested.
            foreach (var file in fileData.Where(f => _storage.Exists(f.Key)))
            {
                using var entry = archive.CreateEntry(file.DesiredFilenameAndPath).Open();
                using var content = _storage.Open(file.Key);
                content.CopyTo(entry);
            }
        }

        // The buffer is rewound so that Put reads from the start.
        buffer.Position = 0;
        // Blocks until the store completes.
        _storage.Put(zipKey, buffer).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Runs the synchronous Zip on the thread pool.
    /// </summary>
    public Task ZipToCloudAsync(string zipKey, IEnumerable<IFileData> fileData) => Task.Run(() => Zip(zipKey, fileData));

    public void ZipToCloud(string zipKey, IEnumerable<IFileData> fileData) => Zip(zipKey, fileData);
}
