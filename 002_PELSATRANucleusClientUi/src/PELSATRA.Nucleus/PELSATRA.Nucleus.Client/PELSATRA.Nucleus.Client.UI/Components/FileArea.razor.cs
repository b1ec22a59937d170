/*
 * Blazor component that lets a signed-in user pick, list, download and remove files, two-way bound
 * to its parent through Files/FilesChanged and PendingUploads/PendingUploadsChanged. The four
 * Accept* parameters switch entries on or off in one shared file-type table, and OnParametersSet
 * turns that table into the user-facing text and the accept string for the file input. Picking
 * files adds new HubFileInput entries, tells the parent, and starts an Upload task for each one,
 * with PendingUploads held true until all of them finish. Downloads ask FileService for a URL,
 * fetch the bytes with HttpClient and pass them to FileDownloadService.
 */
using Humanizer.Bytes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Forms;
using MudBlazor.Utilities;
using MudBlazor;
using PELSATRA.Nucleus.Client.UI.Services;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Services;

using NLog;

namespace PELSATRA.Nucleus.Client.UI.Components
{
    [Authorize]
    public partial class FileArea : ComponentBase
    {
        private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Humanizer's ByteSize formats itself, so MaxSizeText reads "Max file size is 10 MB."
        /// </summary>
        private readonly ByteSize _maxFileSize = ByteSize.FromMegabytes(10);

        /// <summary>
        /// The keys serve as the Accept* lookup keys and, humanized, as the names shown to the
        /// user; each Abbreviations value is a comma-separated list of extensions and MIME types
        /// for the input's accept string.
        /// </summary>
        private readonly Dictionary<string, FileType> _fileTypes = new Dictionary<string, FileType>
        {
            {
                "excel", new FileType
                {
                    Name = "Excel",
                    Abbreviations = ".csv, application/vnd.openxmlformats-officedocument.spreadsheetml.sheet, application/vnd.ms-excel"
                }
            },
            {
                "image", new FileType
                {
                    Name = "Image",
                    Abbreviations = "image/*"
                }
            },
            {
                "pdf", new FileType
                {
                    Name = "PDF",
                    Abbreviations = ".pdf"
                }
            },
            {
                "word", new FileType
                {
                    Name = "Word",
                    Abbreviations = ".doc, .docx, application/msword, application/vnd.openxmlformats-officedocument.wordprocessingml.document"
                }
            }
        };

        /// <summary>
        /// Keyed by name plus extension, the same form used by the duplicate check and by
        /// GetProgress.
        /// </summary>
        private Dictionary<string, int> _progresses = new Dictionary<string, int>();

        private ErrorBoundary _errorBoundary;

        private MudMessageBox _clearMessage;

        private string AcceptedFileTypeText { get; set; } = "";
        private string AcceptedFileTypes { get; set; } = "";

        [Parameter]
        public bool AcceptExcel
        {
            // The setter only changes the shared table entry; the displayed text and the accept
            // string are rebuilt in OnParametersSet.
            get => this._fileTypes["excel"].Accepted;
            set
            {
                if (this._fileTypes["excel"].Accepted != value)
                {
                    this._fileTypes["excel"].Accepted = value;
                }
            }
        }

        [Parameter]
        public bool AcceptImages
        {
            get => this._fileTypes["image"].Accepted;
            set
            {
                if (this._fileTypes["image"].Accepted != value)
                {
                    this._fileTypes["image"].Accepted = value;
                }
            }
        }

        [Parameter]
        public bool AcceptPDF
        {
            get => this._fileTypes["pdf"].Accepted;
            set
            {
                if (this._fileTypes["pdf"].Accepted != value)
                {
                    this._fileTypes["pdf"].Accepted = value;
                }
            }
        }

        [Parameter]
        public bool AcceptWord
        {
            get => this._fileTypes["word"].Accepted;
            set
            {
                if (this._fileTypes["word"].Accepted != value)
                {
                    this._fileTypes["word"].Accepted = value;
                }
            }
        }

        [Parameter]
        public List<HubFileInput> Files { get; set; }

        [Parameter]
        public EventCallback<List<HubFileInput>> FilesChanged { get; set; }

        [Parameter]
        public bool PendingUploads { get; set; }

        [Parameter]
        public EventCallback<bool> PendingUploadsChanged { get; set; }

        [Parameter]
        public string Root { get; set; }

        [Inject]
        private IFileService FileService { get; set; }

        [Inject]
        private FileDownloadService FileDownloadService { get; set; }

        private string MaxSizeText
        {
            get
            {
                return $"Max file size is {this._maxFileSize}.";
            }
        }

        protected override void OnParametersSet()
        {
            base.OnParametersSet();
            if (this._errorBoundary?.ErrorContent != null)
            {
                this._logger.Error(this._errorBoundary.ErrorContent);
            }

            // Example: with only pdf and word accepted, Humanize joins the keys as "pdf and word",
            // giving "Accepting pdf and word files."
            this.AcceptedFileTypeText = "Accepting " + this._fileTypes.Where(f => f.Value.Accepted).Select(f => f.Key).Humanize() + " files.";
            this.AcceptedFileTypes = string.Join(", ", this._fileTypes.Values.Where(f => f.Accepted).Select(f => f.Abbreviations));
        }

        /// <summary>
        /// Nothing happens until the message box reference is captured, and the list is cleared
        /// only when the user confirms. The parent's list is emptied in place, and then the parent
        /// is notified.
        /// </summary>
        private async void Clear()
        {
            if (this._clearMessage is object)
            {
                if (await this._clearMessage.ShowAsync() is true)
                {
                    this.Files.Clear();
                    await this.FilesChanged.InvokeAsync(this.Files);
                    this.StateHasChanged();
                }
            }
        }

        private void Download(HubFileInput file)
        {
            // Name and Extension together rebuild the full file name, e.g. "report" + ".pdf" gives
            // "report.pdf".
            this.Download(file.ObjectKey, file.Name + file.Extension);
        }

        private async void Download(string key, string fileName)
        {
            var response = await this.FileService.Download(new FileDownloadRequest { Key = key });
            // The content type comes from the file name's extension, not from the HTTP response.
            var contentType = MimeTypes.GetMimeType(fileName);
            this._logger.Trace($"Downloading '{fileName}' from {response.URL}");
            using (var httpClient = new HttpClient())
            {
                var request = new HttpRequestMessage(HttpMethod.Get, response.URL);
                var httpResponse = await httpClient.SendAsync(request);
                var stream = new MemoryStream();
                // With no content the stream stays empty, but it is still handed to the download
                // service.
                if (httpResponse.Content is object)
                {
                    await httpResponse.Content.CopyToAsync(stream);
                }

                await this.FileDownloadService.DownloadFileFromStream(fileName, stream, contentType);
            }
        }

        private int GetProgress(HubFileInput file)
        {
            if (this._progresses.TryGetValue(file.Name + file.Extension, out var progress))
            {
                return progress;
            }

            return 0;
        }

        private async void OnInputFileChanged(InputFileChangeEventArgs e)
        {
            try
            {
                // GetMultipleFiles throws when more than 10 files are selected. The catch then
                // logs the error, and the finally block still clears PendingUploads.
                var files = e.GetMultipleFiles(10);
                this.PendingUploads = true;
                await this.PendingUploadsChanged.InvokeAsync(this.PendingUploads);
                var tasks = new List<Task>();
                foreach (var file in files)
                {
                    // The check compares the stored Name+Extension with the browser's file name. A
                    // file already in the list is skipped, so it is neither added again nor
                    // uploaded again.
                    if (!this.Files.Any(f => f.Name + f.Extension == file.Name))
                    {
                        var newHubFile = new HubFileInput
                        {
                            Name = Path.GetFileNameWithoutExtension(file.Name), Extension = Path.GetExtension(file.Name), ObjectKey = ""
                        };
                        this.Files.Add(newHubFile);
                        await this.FilesChanged.InvokeAsync(this.Files);

                        // Uploads run at the same time, and all of them are awaited together
                        // further down.
                        tasks.Add(this.Upload(file, newHubFile));
                    }
                }

                // Rendering before the await shows the new entries while their uploads are still
                // running.
                this.StateHasChanged();
                await Task.WhenAll(tasks);
            }
            catch (Exception ex)
            {
                this._logger.Error(ex);
            }
            finally
            {
                // Running this in finally means the parent is always told that uploads have ended,
                // even after an exception.
                this.PendingUploads = false;
                await this.PendingUploadsChanged.InvokeAsync(this.PendingUploads);
                this.StateHasChanged();
            }
        }

        private async void RemoveFile(HubFileInput file)
        {
            this.Files.Remove(file);
            await this.FilesChanged.InvokeAsync(this.Files);
            this.StateHasChanged();
        }

        /// <summary>
        /// A file counts as uploaded once it has a non-empty ObjectKey.
        /// </summary>
        private bool IsUploaded(HubFileInput file) => !string.IsNullOrEmpty(file.ObjectKey);

        /// <summary>
        /// FileType holds one entry of the table: a display name, a flag that defaults to accepted,
        /// and the accept-string fragment for that type.
        /// </summary>
        private class FileType
        {
            public string Name { get; set; } = "";

            public bool Accepted { get; set; } = true;

            public string Abbreviations { get; set; } = "";
        }
    }
}
