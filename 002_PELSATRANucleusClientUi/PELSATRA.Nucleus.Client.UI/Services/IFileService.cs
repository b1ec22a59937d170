using PELSATRA.Nucleus.Services;

namespace PELSATRA.Nucleus.Client.UI.Services;

/// <summary>The server's file store: URLs to download a file (or a zip of several) and to upload one.</summary>
public interface IFileService
{
    ValueTask<FileDownloadResponse> Download(FileDownloadRequest request);

    ValueTask<FileMultiDownloadResponse> MultiDownload(FileMultiDownloadRequest request);

    ValueTask<FileSDKUploadResponse> Upload(FileSDKUploadRequest request);

    ValueTask<FilePresignedUploadResponse> Upload(FilePresignedUploadRequest request);
}
