/*
 * Builds an Excel workbook from view models and sends it to the browser as an .xlsx download. Row
 * 1 holds a heading for each field, and each view model fills one row below it, with one column
 * per field in the same order. The workbook is saved to a memory stream and passed to
 * FileDownloadService, then disposed even if a step throws.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.JSInterop;
using PELSATRA.Blazor.UI.Generic;
using PELSATRA;
using ClosedXML.Excel;
using Humanizer;
using PELSATRA.Nucleus.Data.ViewModels;
using System.IO;

namespace PELSATRA.Nucleus.Client.UI.Services
{
    public class ExcelService
    {
        private readonly FileDownloadService _jsInteropService;

        public ExcelService(FileDownloadService jsInteropService)
        {
            _jsInteropService = jsInteropService;
        }

        public async ValueTask DownloadExcel<TViewModel>(string fileName, ICollection<IGenericField<TViewModel>> fields, IEnumerable<TViewModel> viewModels) where TViewModel : class, IViewModel
        {
            var wb = new XLWorkbook();

            try
            {
                wb.Properties.Title = fileName;
                var ws = wb.AddWorksheet();
                var col = 1;

                //Render Headings
                foreach (var field in fields)
                {
                    // A null field still takes a column with an empty heading, so the headings
                    // stay lined up with the value columns.
                    ws.Cell(1, col++).Value = field?.DisplayName?.Humanize().Titleize() ?? "";
                }

                var row = 2;
                col = 1;

                //Render Row Values
                foreach (var viewModel in viewModels)
                {
                    foreach (var field in fields)
                    {
                        if (field != null)
                        {
                            // Only multi-field implementations write a value, and other fields
                            // leave the cell blank but still move to the next column.
                            if (field is IMultiGenericField<TViewModel> genField)
                            {
                                ws.Cell(row, col).Value = genField.GetStringValue(viewModel) ?? "";
                            }
                        }
                        col++;
                    }

                    row++;
                    col = 1;
                }

                using var stream = new MemoryStream();
                wb.SaveAs(stream);

                await _jsInteropService.DownloadFileFromStream(fileName + ".xlsx", stream);

            }
            finally
            {
                wb?.Dispose();
            }

        }
    }
}
