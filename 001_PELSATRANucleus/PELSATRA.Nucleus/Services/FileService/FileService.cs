using ObjectStorage;
using PELSATRA.Nucleus.Utilities;

namespace PELSATRA.Nucleus.Services.FileService;

/// <summary>The object storage as the client uses it: URLs to download and upload files, zips of several, and stored streams.</summary>
public interface IFileService
{
    ValueTask<FileDownloadResponse> Download(FileDownloadRequest request);

    ValueTask<FileMultiDownloadResponse> MultiDownload(FileMultiDownloadRequest request);

    ValueTask<FileSDKUploadResponse> Upload(FileSDKUploadRequest request);

    ValueTask<FilePresignedUploadResponse> Upload(FilePresignedUploadRequest request);
}

/// <summary>
/// Files in the object storage. The URLs it hands out are made absolute on the origin of the request that
/// asked for them, so that the browser fetches (or PUTs) them with a plain HttpClient.
/// </summary>
public class FileService : IFileService
{
    private readonly LocalObjectStorage _storage;
    private readonly IZipper _zipper;
    private readonly IHttpContextAccessor _accessor;

    public FileService(LocalObjectStorage storage, IZipper zipper, IHttpContextAccessor accessor)
    {
        _storage = storage;
        _zipper = zipper;
        _accessor = accessor;
    }

    /// <summary>A URL that downloads the object of the key.</summary>
    public ValueTask<FileDownloadResponse> Download(FileDownloadRequest request)
    {
        if (string.IsNullOrEmpty(request.Key) || !_storage.Exists(request.Key))
        {
            return ValueTask.FromResult(new FileDownloadResponse { Messages = { NotFound(request.Key) } });
        }

        return ValueTask.FromResult(new FileDownloadResponse { Succeeded = true, URL = Absolute(_storage.DownloadUrl(request.Key)) });
    }

    /// <summary>Zips the chosen files (by object key, named Name + Extension) to a new key under the root.</summary>
    public async ValueTask<FileMultiDownloadResponse> MultiDownload(FileMultiDownloadRequest request)
    {
        var files = (request.Files ?? Enumerable.Empty<FileMultiDownloadItem>()).ToList();
        var missing = files.Where(f => string.IsNullOrEmpty(f.Id) || !_storage.Exists(f.Id)).Select(f => NotFound(f.Id)).ToList();
        if (files.Count == 0 || missing.Count > 0)
        {
            return new FileMultiDownloadResponse { Messages = missing.Count > 0 ? missing : new List<string> { "No files were chosen." } };
        }

        var key = KeyUnder(request.Root, $"{Guid.NewGuid():N}.zip");
        await _zipper.ZipToCloudAsync(key, _zipper.MakeFileData(files.Select(f => new ZipFile { Name = f.Name, Extension = f.Extension, ObjectKey = f.Id })));
        return new FileMultiDownloadResponse { Succeeded = true, Key = key };
    }

    /// <summary>Stores the stream under the key.</summary>
    public async ValueTask<FileSDKUploadResponse> Upload(FileSDKUploadRequest request)
    {
        await _storage.Put(request.Key, request.Stream);
        return new FileSDKUploadResponse { Succeeded = true, Key = request.Key };
    }

    /// <summary>A new key under the root for the named file, and the URL to PUT its bytes to.</summary>
    public ValueTask<FilePresignedUploadResponse> Upload(FilePresignedUploadRequest request)
    {
        var key = KeyUnder(request.Root, $"{Guid.NewGuid():N}/{Path.GetFileName(request.Name)}");
        return ValueTask.FromResult(new FilePresignedUploadResponse { Succeeded = true, Key = key, URL = Absolute(_storage.UploadUrl(key)) });
    }

    private static string KeyUnder(string? root, string name) =>
        string.IsNullOrWhiteSpace(root) ? name : $"{root.Trim('/')}/{name}";

    private static string NotFound(string? key) => $"The file {key} does not exist.";

    private string Absolute(string url) =>
        _accessor.HttpContext?.Request is { } request ? $"{request.Scheme}://{request.Host}{request.PathBase}{url}" : url;
}
