// Stand-in for the organisation's object storage (presigned URLs and object keys, S3-style), which is not
// rebuilt: objects are files in a folder on disk, and the "presigned" URLs are routes of this server
// (GET to download, PUT to upload) signed with a key so that only URLs the server handed out work.
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.StaticFiles;

namespace ObjectStorage;

public class ObjectStorageSettings
{
    /// <summary>The folder that holds the objects.</summary>
    public string Root { get; set; } = "data/objects";

    /// <summary>The path under which the server answers the storage's URLs.</summary>
    public string RoutePrefix { get; set; } = "/objects";
}

public class LocalObjectStorage
{
    private readonly ObjectStorageSettings _settings;
    private readonly byte[] _signingKey = RandomNumberGenerator.GetBytes(32);

    public LocalObjectStorage(ObjectStorageSettings settings)
    {
        _settings = settings;
        Directory.CreateDirectory(RootPath);
    }

    private string RootPath => Path.GetFullPath(_settings.Root);

    public bool Exists(string key) => File.Exists(PathOf(key));

    public async Task Put(string key, Stream content, CancellationToken cancellationToken = default)
    {
        var path = PathOf(key);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await using var file = File.Create(path);
        await content.CopyToAsync(file, cancellationToken);
    }

    public Stream Open(string key) => File.OpenRead(PathOf(key));

    public void Delete(string key)
    {
        var path = PathOf(key);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    /// <summary>A URL (relative to the server) that downloads the object until it expires.</summary>
    public string DownloadUrl(string key) => SignedUrl("GET", key);

    /// <summary>A URL (relative to the server) to PUT the object's bytes to until it expires.</summary>
    public string UploadUrl(string key) => SignedUrl("PUT", key);

    /// <summary>Answers the URLs handed out by <see cref="DownloadUrl"/> and <see cref="UploadUrl"/>.</summary>
    public void MapEndpoints(IEndpointRouteBuilder endpoints)
    {
        var route = _settings.RoutePrefix.TrimEnd('/') + "/{**key}";
        endpoints.MapGet(route, (string key, long expires, string signature) =>
        {
            if (!IsValid("GET", key, expires, signature) || !Exists(key))
            {
                return Results.NotFound();
            }

            new FileExtensionContentTypeProvider().TryGetContentType(key, out var contentType);
            return Results.File(PathOf(key), contentType ?? "application/octet-stream", Path.GetFileName(key));
        });
        endpoints.MapPut(route, async (string key, long expires, string signature, HttpRequest request) =>
        {
            if (!IsValid("PUT", key, expires, signature))
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }

            await Put(key, request.Body, request.HttpContext.RequestAborted);
            return Results.Ok();
        });
    }

    private string SignedUrl(string verb, string key)
    {
        // A URL the storage hands out stays valid for an hour.
        var expires = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();
        var encodedKey = string.Join('/', key.Split('/').Select(Uri.EscapeDataString));
        return $"{_settings.RoutePrefix.TrimEnd('/')}/{encodedKey}?expires={expires}&signature={Sign(verb, key, expires)}";
    }

    private bool IsValid(string verb, string key, long expires, string signature) =>
        expires >= DateTimeOffset.UtcNow.ToUnixTimeSeconds()
        && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Sign(verb, key, expires)), Encoding.ASCII.GetBytes(signature ?? ""));

    private string Sign(string verb, string key, long expires) =>
        Convert.ToHexString(HMACSHA256.HashData(_signingKey, Encoding.UTF8.GetBytes($"{verb}\n{key}\n{expires}")));

    private string PathOf(string key)
    {
        var path = Path.GetFullPath(Path.Combine(RootPath, key));
        if (!path.StartsWith(RootPath + Path.DirectorySeparatorChar))
        {
            throw new ArgumentException($"{key} is not a key of the storage.", nameof(key));
        }

        return path;
    }
}
