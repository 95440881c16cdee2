// Stand-in for FlexCel, which NuGet does not serve: the members iSHARE calls, handing the workbook
// on to ClosedXML. It has no PDF renderer.
using System;
using System.Collections.Generic;
using System.IO;
using ClosedXML.Excel;
using FlexCel.Core;
using FlexCel.XlsAdapter;

namespace FlexCel.Core
{
    public enum TExcelFileFormat
    {
        v2019
    }

    public enum THFlxAlignment
    {
        general,
        left
    }

    public class TFlxFormat
    {
        public string Format = "";
        public THFlxAlignment HAlignment = THFlxAlignment.general;

        public TFlxFormat Clone() => (TFlxFormat)MemberwiseClone();
    }

    public static class FlxDateTime
    {
        // The 1904 date system counts from 1904-01-01, 1462 days after the 1900 system's origin.
        public static double ToOADate(DateTime value, bool dates1904) => value.ToOADate() - (dates1904 ? 1462 : 0);
    }
}

namespace FlexCel.Pdf
{
    public enum TFontMapping
    {
        ReplaceAllFonts
    }
}

namespace FlexCel.XlsAdapter
{
    public class XlsFile
    {
        internal readonly XLWorkbook Workbook = new XLWorkbook();
        readonly List<TFlxFormat> formats = new List<TFlxFormat> { new TFlxFormat() };

        public XlsFile(int sheetCount, TExcelFileFormat fileFormat, bool throwOnErrors)
        {
            for (int i = 1; i <= sheetCount; i++) Workbook.AddWorksheet("Sheet" + i);
        }

        public int ActiveSheet { get; set; } = 1;

        internal IXLWorksheet Sheet => Workbook.Worksheet(ActiveSheet);

        public string SheetName { get => Sheet.Name; set => Sheet.Name = value; }

        /// <summary>
        /// This stub always gives false and cannot be set, whereas FlexCel lets the workbook's date
        /// system be read and changed.
        /// </summary>
        public bool OptionsDates1904 => false;

        public TFlxFormat GetDefaultFormat => formats[0].Clone();

        public int AddFormat(TFlxFormat format)
        {
            formats.Add(format.Clone());
            return formats.Count - 1;
        }

        public TFlxFormat GetFormat(int index) => formats[index].Clone();

        public void SetCellValue(int row, int col, object value)
        {
            IXLCell cell = Sheet.Cell(row, col);
            if (value is double d) cell.Value = d;
            else cell.Value = Convert.ToString(value);
        }

        /// <summary>
        /// This stub applies only the number format and a left alignment, whereas FlexCel applies
        /// the whole format, including font, borders and fill.
        /// </summary>
        public void SetCellFormat(int row, int col, int index)
        {
            IXLStyle style = Sheet.Cell(row, col).Style;
            style.NumberFormat.Format = formats[index].Format;
            if (formats[index].HAlignment == THFlxAlignment.left) style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
        }

        public void AutofitCol(int col1, int col2, bool ignoreStrings)
        {
            Sheet.Columns(col1, col2).AdjustToContents();
        }

        public void Save(Stream stream)
        {
            Workbook.SaveAs(stream);
        }
    }
}

namespace FlexCel.Render
{
    public class FlexCelPdfExport : IDisposable
    {
        public FlexCelPdfExport(XlsFile workbook, bool allowOverwritingFiles) { }

        static NotSupportedException NoRenderer() => new NotSupportedException("This replacement of FlexCel has no PDF renderer.");

        public FlexCel.Pdf.TFontMapping FontMapping { get => throw NoRenderer(); set => throw NoRenderer(); }

        public void BeginExport(Stream stream) => throw NoRenderer();

        public void ExportAllVisibleSheets(bool resetPageNumberOnEachSheet) => throw NoRenderer();

        public void EndExport() => throw NoRenderer();

        public void Dispose() { }
    }

    public class FlexCelHtmlExport : IDisposable
    {
        readonly XlsFile workbook;

        public FlexCelHtmlExport(XlsFile workbook, bool allowOverwritingFiles) { this.workbook = workbook; }

        // Each visible sheet becomes a table, after the separator with <#SheetName> filled in.
        public void ExportAllVisibleSheetsAsOneHtmlFile(TextWriter html, string htmlFileName, string relativeImagePath, string imagesFolder, string sheetSeparator)
        {
            // This stub writes a plain table per sheet with no styling or images, whereas
            // FlexCel's export keeps cell formatting and writes images.
            html.WriteLine("<html><body>");
            foreach (IXLWorksheet sheet in workbook.Workbook.Worksheets)
            {
                if (sheet.Visibility != XLWorksheetVisibility.Visible) continue;
                html.WriteLine((sheetSeparator ?? "").Replace("<#SheetName>", System.Net.WebUtility.HtmlEncode(sheet.Name)));
                html.WriteLine("<table>");
                foreach (IXLRow row in sheet.RowsUsed())
                {
                    html.Write("<tr>");
                    foreach (IXLCell cell in row.Cells(1, sheet.LastColumnUsed().ColumnNumber()))
                        html.Write("<td>" + System.Net.WebUtility.HtmlEncode(cell.GetFormattedString()) + "</td>");
                    html.WriteLine("</tr>");
                }
                html.WriteLine("</table>");
            }
            html.WriteLine("</body></html>");
        }

        public void Dispose() { }
    }
}
