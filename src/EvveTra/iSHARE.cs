/*
 * Turns a collection of temperature-logger missions into file bytes and passes them to a Share or
 * Email hook that a subclass implements. The public Share and Email methods store the missions in
 * a shared field, read the "ShareFormat" preference, and build either a plain-text report or an
 * Excel workbook. The workbook builder puts each mission on its own sheet, with a summary block
 * above a When/Temperature table. The text builder writes the same summary and table as lines.
 * Both compute minimum, maximum, start and end from the first reading of each recording entry, and
 * the PDF and HTML builders reuse the workbook builder.
 */
namespace EvveTra
{
    using FlexCel.Core;
    using FlexCel.Render;
    using FlexCel.XlsAdapter;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Xml.Linq;
    using EvveTra.Helpers;
    using Xamarin.Essentials;
    using Xamarin.Forms;
    using static EvveTra.Helpers.Helpers;

    /// <summary>
    /// Subclasses supply the delivery side through the two abstract byte-array overloads; this base
    /// only decides the format and builds the content.
    /// </summary>
    public abstract class iSHARE
    {
        /// <summary>
        /// Holds the last ShareFormat value read; 1 selects text, and any other value selects
        /// Excel.
        /// </summary>
        protected int mode;
        /// <summary>
        /// Each public entry point sets this before building, and the private builders read it
        /// instead of taking the data as a parameter.
        /// </summary>
        protected ObservableCollection<TEMPBLE> missionData;

        /// <summary>
        /// This is a verbatim string, so the doubled quote stands for a single double-quote
        /// character in the set.
        /// </summary>
        private const string ReservedChars = @"|%\?*<"":>+[]/'";

        protected abstract void Share(byte[] data);

        protected abstract void Email(byte[] data, string to);

        private void Init()
        {
            missionData = null;
        }

        public iSHARE()
        {
            Init();
        }

        /// <summary>
        /// Replaces every reserved character with an underscore, one character at a time; for
        /// example "a/b:c" becomes "a_b_c".
        /// </summary>
        protected string FixFileName(string fileName)
        {
            string result = fileName;
            foreach (char ch in ReservedChars.ToCharArray()) { result = result.Replace(ch, '_'); }
            return result;
        }

        public void Share(ObservableCollection<TEMPBLE> missionData)
        {
            // The field is assigned before the null check, so a null call also drops any missions
            // kept from an earlier call.
            this.missionData = missionData;
            if (missionData == null) { return; }

            // Falls back to 0 when the preference was never stored, which lands in the Excel
            // branch.
            mode = Preferences.Get("ShareFormat", 0);
            switch (mode)
            {
                case 1:
                {
                    Share(Txt());
                    break;
                }

                default:
                {
                    Share(Excel());
                    break;
                }
            }
        }

        public void Email(ObservableCollection<TEMPBLE> missionData, string to)
        {
            // Same flow as Share, with the recipient passed through to the subclass hook.
            this.missionData = missionData;
            if (missionData == null) { return; }

            mode = Preferences.Get("ShareFormat", 0);
            switch (mode)
            {
                case 1:
                {
                    Email(Txt(), to);
                    break;
                }

                default:
                {
                    Email(Excel(), to);
                    break;
                }
            }
        }

        /// <summary>
        /// With useTextFormat set, the date is stored as a text string in the current culture's
        /// format; otherwise it is stored as an OLE date number using the workbook's 1900/1904
        /// setting, and format is applied to the cell.
        /// </summary>
        private void SetCellValue(XlsFile xls, int row, int col, DateTime value, int format, bool useTextFormat)
        {
            if (useTextFormat)
            {
                xls.SetCellValue(row, col, value.ToString());
            }
            else
            {
                xls.SetCellValue(row, col, FlxDateTime.ToOADate(value, xls.OptionsDates1904));
                xls.SetCellFormat(row, col, format);
            }
        }

        /// <summary>
        /// With useTextFormat set, the number is written as text using the format string of
        /// format, so it looks the same but no longer counts as a number; otherwise it is stored as
        /// a number and format is applied.
        /// </summary>
        private void SetCellValue(XlsFile xls, int row, int col, double value, int format, bool useTextFormat)
        {
            if (useTextFormat)
            {
                // The cell format's pattern is used as a .NET format string; with "#0.0", 21.46 is
                // stored as the text "21.5".
                xls.SetCellValue(row, col, value.ToString(xls.GetFormat(format).Format));
            }
            else
            {
                xls.SetCellValue(row, col, value);
                xls.SetCellFormat(row, col, format);
            }
        }

        /// <summary>
        /// Builds one sheet per mission, so the workbook is created with as many sheets as there
        /// are missions, and sheet index m+1 holds mission m.
        /// </summary>
        private XlsFile excel(bool useTextFormat)
        {
            XlsFile xls = new XlsFile(missionData.Count, TExcelFileFormat.v2019, true);

            TFlxFormat defaultFormat = xls.GetDefaultFormat;
            defaultFormat.HAlignment = THFlxAlignment.left;
            defaultFormat.Format = "DD.MM.YYYY hh:mm:ss.000";
            // AddFormat returns the index that SetCellValue and SetCellFormat later use to apply
            // this format to cells.
            int fDateTime = xls.AddFormat(defaultFormat);
            defaultFormat = xls.GetDefaultFormat;
            defaultFormat.Format = "#0.0";
            int fTemperature = xls.AddFormat(defaultFormat);
            defaultFormat = xls.GetDefaultFormat;
            defaultFormat.Format = "#0.0";
            int fTemperatureX = xls.AddFormat(defaultFormat);
            defaultFormat = xls.GetDefaultFormat;
            defaultFormat.Format = "#0.0";
            int fTemperatureY = xls.AddFormat(defaultFormat);

            int activeSheet = 1;
            int currentRow = 1;
            int currentCol = 1;
            for (int m = 0; m < missionData.Count; m++)
            {
                // The sheet is selected before any cell is written, because every SetCellValue
                // call below targets the active sheet.
                xls.ActiveSheet = activeSheet;
                xls.SheetName = missionData[m].ToString();
                currentRow = 1;
                currentCol = 1;
                xls.SetCellValue(currentRow, currentCol++, "Datalogger name");
                xls.SetCellValue(currentRow++, currentCol++, missionData[m].ToString());

                // The calibration row is written only when the year is not 1966; without it, the
                // summary starts one row higher.
                if (missionData[m].Calibrated.Year != 1966)
                {
                    currentCol = 1;
                    xls.SetCellValue(currentRow, currentCol++, "Datalogger calibration");
                    SetCellValue(xls, currentRow++, currentCol++, missionData[m].Calibrated, fDateTime, useTextFormat);
                }

                // Leaves one empty row between the header block and the summary.
                currentRow++;

                // Sentinels start at the opposite extremes, so the first reading replaces both; if
                // they are unchanged after the loop, the matching summary row is skipped.
                double minTemp = double.MaxValue;
                double maxTemp = double.MinValue;

                DateTime startedOn = DateTime.MaxValue;
                DateTime endedOn = DateTime.MinValue;

                // Only the first READ in each entry's array counts toward the summary, and an
                // empty Recordings leaves every sentinel in place.
                foreach (KeyValuePair<DateTime, TEMPBLE.READ[]> s in missionData[m].Recordings)
                {
                    if (s.Value[0].Value.Value < minTemp) { minTemp = s.Value[0].Value.Value; }
                    if (s.Value[0].Value.Value > maxTemp) { maxTemp = s.Value[0].Value.Value; }

                    if (s.Value[0].Value.When < startedOn) { startedOn = s.Value[0].Value.When; }
                    if (s.Value[0].Value.When > endedOn) { endedOn = s.Value[0].Value.When; }
                }

                if (!minTemp.Equals(double.MaxValue))
                {
                    currentCol = 1;
                    xls.SetCellValue(currentRow, currentCol++, "Min temperature");
                    // The raw minimum goes through TemperatureValue before it is written, so the
                    // cell holds the converted value rather than the stored one.
                    SetCellValue(xls, currentRow, currentCol++, TemperatureValue(minTemp), fTemperature, useTextFormat);
                    // The unit label goes in the third column, with the helper chosen by the
                    // text-mode flag.
                    xls.SetCellValue(currentRow++, currentCol, useTextFormat ? TemperatureUnitName() : TemperatureUnit());
                }

                if (!maxTemp.Equals(double.MinValue))
                {
                    currentCol = 1;
                    xls.SetCellValue(currentRow, currentCol++, "Max temperature");
                    SetCellValue(xls, currentRow, currentCol++, TemperatureValue(maxTemp), fTemperature, useTextFormat);
                    xls.SetCellValue(currentRow++, currentCol, useTextFormat ? TemperatureUnitName() : TemperatureUnit());
                }

                if (!startedOn.Equals(DateTime.MaxValue))
                {
                    currentCol = 1;
                    xls.SetCellValue(currentRow, currentCol++, "Started on");
                    SetCellValue(xls, currentRow++, currentCol++, startedOn, fDateTime, useTextFormat);
                }

                if (!endedOn.Equals(DateTime.MinValue))
                {
                    currentCol = 1;
                    xls.SetCellValue(currentRow, currentCol++, "Ended on");
                    SetCellValue(xls, currentRow++, currentCol++, endedOn, fDateTime, useTextFormat);
                }

                // Run length needs both ends; for example, 3000.5 minutes truncates to 3000, which
                // gives days 2, hours (3000-2880)/60 = 2 and minutes 3000%60 = 0, written as "2
                // 02:00".
                if (!startedOn.Equals(DateTime.MaxValue) && !endedOn.Equals(DateTime.MinValue))
                {
                    currentCol = 1;
                    xls.SetCellValue(currentRow, currentCol++, "Run length");
                    TimeSpan span = endedOn - startedOn;
                    double totalTime = span.TotalMinutes;
                    // The cast to uint drops the fractional minute before the division.
                    uint days = ((uint)totalTime) / 1440;
                    uint hours = (((uint)totalTime) - days * 1440) / 60;
                    uint minutes = ((uint)totalTime) % 60;
                    xls.SetCellValue(currentRow, currentCol++, days.ToString() + " " + hours.ToString("00") + ":" + minutes.ToString("00"));
                }

                currentCol = 1;
                // The run-length row does not advance currentRow, so when it is written, this
                // increment puts the table header directly below it; otherwise the increment
                // leaves one blank row.
                currentRow++;
                xls.SetCellValue(currentRow, currentCol++, "When");
                xls.SetCellValue(currentRow, currentCol++, "Temperature (" + (useTextFormat ? TemperatureUnitName() : TemperatureUnit()) + ")");
                // Writes one data row per recording entry in enumeration order, again using only
                // the first reading of each entry.
                foreach (KeyValuePair<DateTime, TEMPBLE.READ[]> s in missionData[m].Recordings)
                {
                    currentRow++;
                    currentCol = 1;
                    SetCellValue(xls, currentRow, currentCol++, s.Value[0].Value.When, fDateTime, useTextFormat);
                    SetCellValue(xls, currentRow, currentCol++, TemperatureValue(s.Value[0].Value.Value), fTemperature, useTextFormat);
                }

                // Sizes the When and Temperature columns to their content once all rows on this
                // sheet are written.
                xls.AutofitCol(1, 2, !useTextFormat);
                activeSheet++;
            }

            // Re-selects the first sheet so that the first mission's sheet is the active one in
            // the returned workbook.
            xls.ActiveSheet = 1;

            return xls;
        }

        private byte[] Excel()
        {
            byte[] ret = null;
            if (missionData == null) { return ret; }

            // Passing false keeps dates and temperatures as real numeric cells with formats,
            // rather than text.
            XlsFile xls = excel(false);

            using (MemoryStream stream = new MemoryStream())
            {
                // Writes the workbook into memory; ToArray then copies the bytes out before the
                // stream is disposed.
                xls.Save(stream);
                stream.Flush();
                ret = stream.ToArray();
            }

            return ret;
        }

        /// <summary>
        /// Renders every visible sheet of the same workbook into one PDF held in memory.
        /// </summary>
        private byte[] Pdf()
        {
            byte[] ret = null;
            if (missionData == null) { return ret; }

            XlsFile xls = excel(false);

            using (MemoryStream pdfStream = new MemoryStream())
            {
                using (FlexCelPdfExport pdf = new FlexCelPdfExport(xls, true))
                {
                    pdf.BeginExport(pdfStream);
                    // Font mapping is set on the exporter before any sheet is exported.
                    pdf.FontMapping = FlexCel.Pdf.TFontMapping.ReplaceAllFonts;
                    pdf.ExportAllVisibleSheets(false);
                    pdf.EndExport();
                }

                pdfStream.Flush();
                ret = pdfStream.ToArray();
            }

            return ret;
        }

        private byte[] Txt()
        {
            // "HH" is the 24-hour clock, so morning and evening times print apart in the text
            // export.
            string date_format = "dd/MM/yyyy HH:mm:ss";

            var sb = new StringBuilder();
            // No null check here; both public entry points return early on null before calling
            // this builder.
            foreach(TEMPBLE t in missionData)
            {
                sb.AppendLine("Mission of datalogger:" + t.Name);
                sb.AppendLine("--------------------------------");
                sb.AppendLine();

                double minTemp = double.MaxValue;
                double maxTemp = double.MinValue;

                DateTime startedOn = DateTime.MaxValue;
                DateTime endedOn = DateTime.MinValue;

                foreach (KeyValuePair<DateTime, TEMPBLE.READ[]> s in t.Recordings)
                {
                    if (s.Value[0].Value.Value < minTemp) { minTemp = s.Value[0].Value.Value; }
                    if (s.Value[0].Value.Value > maxTemp) { maxTemp = s.Value[0].Value.Value; }

                    if (s.Value[0].Value.When < startedOn) { startedOn = s.Value[0].Value.When; }
                    if (s.Value[0].Value.When > endedOn) { endedOn = s.Value[0].Value.When; }
                }

                // Each summary line is skipped when its sentinel was never replaced, which happens
                // when a mission has no recordings.
                if (!minTemp.Equals(double.MaxValue)) { sb.AppendLine("Min temperature:" + TemperatureString(minTemp) + TemperatureUnit()); }
                if (!maxTemp.Equals(double.MinValue)) { sb.AppendLine("Max temperature:" + TemperatureString(maxTemp) + TemperatureUnit()); }
                if (!startedOn.Equals(DateTime.MaxValue)) { sb.AppendLine("Started on:" + startedOn.ToString(date_format)); }
                if (!endedOn.Equals(DateTime.MinValue)) { sb.AppendLine("Ended on:" + endedOn.ToString(date_format)); }

                // Same run-length arithmetic as the workbook, with the layout spelled out in the
                // label.
                if (!startedOn.Equals(DateTime.MaxValue) && !endedOn.Equals(DateTime.MinValue))
                {
                    TimeSpan span = endedOn - startedOn;
                    double totalTime = span.TotalMinutes;
                    uint days = ((uint)totalTime) / 1440;
                    uint hours = (((uint)totalTime) - days * 1440) / 60;
                    uint minutes = ((uint)totalTime) % 60;
                    sb.AppendLine("Run length (days hours:minutes):" + days.ToString() + " " + hours.ToString("00") + ":" + minutes.ToString("00"));
                }

                sb.AppendLine();
                sb.AppendLine("Data");
                sb.AppendLine("--------------------------------");
                sb.AppendLine();

                // Columns are separated by a tab, and the data lines below use the same separator.
                sb.AppendLine("When (" + date_format + ") \tTemperature (" + TemperatureUnitName() + ")");
                foreach (KeyValuePair<DateTime, TEMPBLE.READ[]> s in t.Recordings)
                {
                    sb.AppendLine(s.Value[0].When.ToString(date_format) + "\t" + TemperatureString(s.Value[0].Value.Value));
                }

                sb.AppendLine();
            }

            // Encoding.ASCII replaces any character outside ASCII with '?', which also applies to
            // names and unit labels.
            return Encoding.ASCII.GetBytes(sb.ToString());
        }

        private byte[] Xml()
        {
            try
            {
                XDocument xdoc = new XDocument();
                XElement root = new XElement("TalroMex");
                XElement mission = new XElement("Mission");
                root.Add(mission);
                xdoc.Add(root);
                return Encoding.ASCII.GetBytes(xdoc.ToString());
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return null;
            }
        }

        /// <summary>
        /// Builds the workbook in text mode, so each cell already carries its display string before
        /// the sheets are written out as a single HTML document.
        /// </summary>
        private byte[] Html()
        {
            byte[] ret = null;
            if (missionData == null) { return ret; }

            XlsFile xls = excel(true);

            using (MemoryStream stream = new MemoryStream())
            {
                // Disposing the writer also closes the MemoryStream, but ToArray still returns the
                // contents of a closed MemoryStream.
                using (TextWriter writer = new StreamWriter(stream))
                {
                    using (FlexCelHtmlExport html = new FlexCelHtmlExport(xls, true))
                    {
                        html.ExportAllVisibleSheetsAsOneHtmlFile(writer, null, null, null, "<#SheetName>");
                    }

                    // Flushes buffered characters into the stream before it is read.
                    writer.Flush();
                }

                stream.Flush();
                ret = stream.ToArray();
            }

            return ret;
        }

    }
}
