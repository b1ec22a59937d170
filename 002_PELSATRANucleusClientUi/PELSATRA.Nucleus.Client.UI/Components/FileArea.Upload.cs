/*
 * Uploads one browser file to storage in three steps. It first asks FileService for a presigned
 * URL under Root. It then reads the file into memory while updating that file's progress entry and
 * re-rendering. Finally it PUTs the bytes to the URL. Only a successful PUT sets the object key
 * and raises FilesChanged; failures are logged and the component is re-rendered in every case.
 */
using Microsoft.AspNetCore.Components.Forms;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Services;

namespace PELSATRA.Nucleus.Client.UI.Components;

public partial class FileArea
{
    /// <summary>
    /// Uploads <paramref name="file"/>: asks the server for an upload URL under <see cref="Root"/>, PUTs the file's bytes
    /// there (progress kept for the file's row) and, once stored, sets the file's object key on <paramref name="hubFile"/>.
    /// </summary>
    private async Task Upload(IBrowserFile file, HubFileInput hubFile)
    {
        // This is the key of the file's progress entry.
        var name = hubFile.Name + hubFile.Extension;
        try
        {
            // When the browser gives no content type, it is inferred from the file name. The same
            // value is sent when requesting the URL and on the PUT.
            var contentType = string.IsNullOrEmpty(file.ContentType) ? MimeTypes.GetMimeType(file.Name) : file.ContentType;
            var presigned = await FileService.Upload(new FilePresignedUploadRequest { Name = file.Name, ContentType = contentType, Root = Root });
            // Without a URL nothing is uploaded and no progress entry is created.
            if (string.IsNullOrEmpty(presigned.URL))
            {
                _logger.Error($"No upload URL for '{name}': {string.Join(", ", presigned.Messages)}");
                return;
            }

            _progresses[name] = 0;
            // A file larger than _maxFileSize makes the read throw, which is handled in the catch
            // below.
            await using var stream = file.OpenReadStream((long)_maxFileSize.Bytes);
            using var memory = new MemoryStream();
            var buffer = new byte[81920];
            int read;
            while ((read = await stream.ReadAsync(buffer)) > 0)
            {
                await memory.WriteAsync(buffer.AsMemory(0, read));
                // For example, 40960 of 163840 bytes gives 25. Max avoids dividing by zero for an
                // empty file.
                _progresses[name] = (int)(memory.Length * 100 / Math.Max(file.Size, 1));
                StateHasChanged();
            }

            // The whole file is buffered and sent as a single PUT body.
            using var content = new ByteArrayContent(memory.ToArray());
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
            using var httpClient = new HttpClient();
            var response = await httpClient.PutAsync(presigned.URL, content);
            if (response.IsSuccessStatusCode)
            {
                // The key is set only after storage accepts the bytes.
                hubFile.ObjectKey = presigned.Key;
                _progresses[name] = 100;
                await FilesChanged.InvokeAsync(Files);
            }
            else
            {
                // On failure the progress stays at its last value and ObjectKey is not set.
                _logger.Error($"Upload of '{name}' failed: {(int)response.StatusCode} {response.ReasonPhrase}");
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, $"Upload of '{name}' failed.");
        }
        finally
        {
            // Re-renders after success, failure or an exception.
            StateHasChanged();
        }
    }
}
