/*
 * Reads .xlsx and .xlsm packages with the Open XML SDK, either to classify them or to rewrite
 * their M2K DDE formulas as Ace RTD calls. Both public methods first build the DDE topic map from
 * the workbook's external references, so that formulas in the [n]!item form can be recognised and
 * rewritten. Sys holds the matching and rewriting rules. Any exception is caught and returned as
 * the error text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Aoc;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
namespace Solvelin.Ace.Excel
{
    /// <summary>
    /// Checks and converts .xlsx and .xlsm files.
    /// </summary>
    public class AceXlsXConvertor : IAceExcelConvertor
    {
        public string CheckFile(string file, ref ExcelFileProps info)
        {
            // Reset before the try, so a file that fails to open still leaves Regular and no macro
            // in info.
            info.Type = ExcelFileType.Regular;
            info.Macro = false;
            try
            {
                using (var doc = SpreadsheetDocument.Open(file, false))
                {
                    var wb = doc.WorkbookPart;
                    // Built before the formulas are tested, because Sys.IsM2kDde needs it to
                    // recognise [n]!item references.
                    var topics = DdeTopics(wb);
                    var formulas = wb.WorksheetParts.SelectMany(p => p.Worksheet.Descendants<CellFormula>())
                        .Select(f => f.Text).ToList();
                    info.Macro = (wb.VbaProjectPart != null);
                    // DDE is tested first, so a book that has both kinds of expression is reported
                    // as DDE.
                    if (formulas.Any(f => Sys.IsM2kDde(f, topics)))
                        info.Type = ExcelFileType.DDE;
                    else if (formulas.Any(Sys.IsTrade1Rtd))
                        info.Type = ExcelFileType.Trade1RTD;
                }
                return null;
            }
            catch (Exception err)
            {
                return $"Fail to read {file}: {err.Message}";
            }
        }

        public string ConvertToAce(string srcFile, string outFile, string sheet, string cellRef)
        {
            try
            {
                // The source is changed in memory only, and outFile is written when all went well.
                var mem = new MemoryStream();
                using (var src = File.OpenRead(srcFile))
                    src.CopyTo(mem);

                int count = 0;
                using (var doc = SpreadsheetDocument.Open(mem, true))
                {
                    var wb = doc.WorkbookPart;
                    var topics = DdeTopics(wb);
                    // Sheet names match in any case, so "prices" selects Prices. A null sheet
                    // keeps every sheet.
                    var sheets = wb.Workbook.Sheets.Elements<Sheet>()
                        .Where(s => sheet == null || string.Equals(s.Name, sheet, StringComparison.OrdinalIgnoreCase)).ToList();
                    if (sheets.Count == 0)
                        return $"Sheet {sheet} not found in {srcFile}";

                    foreach (var s in sheets)
                    {
                        var part = wb.GetPartById(s.Id) as WorksheetPart;
                        if (part == null)
                            continue; // a chart sheet

                        foreach (var cell in part.Worksheet.Descendants<Cell>())
                        {
                            if (cell.CellFormula == null)
                                continue;
                            // Also case-insensitive, so "b2" matches B2. The same cell filter
                            // applies in every selected sheet.
                            if (cellRef != null && !string.Equals(cell.CellReference, cellRef, StringComparison.OrdinalIgnoreCase))
                                continue;

                            string old = cell.CellFormula.Text;
                            string ace = Sys.ToAce(old, topics);
                            // Unchanged formulas are skipped, so they keep their cached values and
                            // the count holds only rewritten cells.
                            if (ace == old)
                                continue;

                            cell.CellFormula.Text = ace;
                            // without a cached value Excel calculates the cell when it opens the file
                            cell.CellValue?.Remove();
                            Logger.WriteDebug($"{s.Name}!{cell.CellReference}: {old} -> {ace}");
                            count++;
                        }
                    }
                }
                // Runs after the using block because disposing doc saves the edited package into
                // mem. The early return for a missing sheet leaves outFile unwritten.
                File.WriteAllBytes(outFile, mem.ToArray());
                Logger.WriteInfo($"{count} M2K DDE expressions converted");
                return null;
            }
            catch (Exception err)
            {
                return $"Fail to convert {srcFile}: {err.Message}";
            }
        }

        /// <summary>
        /// The topic of each external reference that is a DDE link to M2K, by its number n in the
        /// [n]!item form of the formulas.
        /// </summary>
        static Dictionary<int, string> DdeTopics(WorkbookPart wb)
        {
            var topics = new Dictionary<int, string>();
            // A workbook without externalReferences gives an empty map.
            var refs = wb.Workbook.ExternalReferences?.Elements<ExternalReference>().ToList() ?? new List<ExternalReference>();
            for (int i = 0; i < refs.Count; i++)
            {
                // n is the 1-based position among externalReferences, so the first one is [1]. A
                // reference whose part is not an external workbook part, or that has no ddeLink,
                // gives null and is skipped.
                var dde = (wb.GetPartById(refs[i].Id) as ExternalWorkbookPart)?.ExternalLink?.GetFirstChild<DdeLink>();
                // Only links whose service is M2K are mapped. A missing topic becomes "", so the
                // reference is still rewritten.
                if (dde != null && Sys.IsM2k(dde.DdeService?.Value))
                    topics[i + 1] = dde.DdeTopic?.Value ?? "";
            }
            return topics;
        }
    }
}
