using PELSATRA.Nucleus.Services;

namespace PELSATRA.Nucleus.Client.UI.Components;

public partial class FileArea
{
    /// <summary>Downloads the uploaded files together: the server zips them under <see cref="Root"/>, then the zip downloads as one file.</summary>
    private async Task DownloadAll()
    {
        var zip = await FileService.MultiDownload(new FileMultiDownloadRequest
        {
            Root = Root,
            Files = Files.Where(IsUploaded).Select(f => new FileMultiDownloadItem { Id = f.ObjectKey, Name = f.Name, Extension = f.Extension }).ToList()
        });
        if (string.IsNullOrEmpty(zip.Key))
        {
            _logger.Error($"No zip of the files: {string.Join(", ", zip.Messages)}");
            return;
        }

        Download(zip.Key, "Files.zip");
    }
}
