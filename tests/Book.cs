/*
 * Builds the zip package entry by entry. Each sheet part is written as soon as it is produced,
 * while its content type, workbook relationship and sheet element are collected in builders. The
 * workbook, its relationships and [Content_Types].xml are written last, once every part is known.
 * Cells are grouped by sheet in the order each sheet is first named, and sheets are numbered from
 * 1.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
namespace Mdde2AceWin.Tests
{
    /// <summary>
    /// Writes a small .xlsx or .xlsm as Excel stores it. Each cell is "Sheet:A1=formula"; dde adds
    /// external reference [1] as a DDE link to M2K topic DATA; vba adds a VBA project part.
    /// </summary>
    static class Book
    {
        const string Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        /// <summary>
        /// Declares both the main namespace and the r prefix that the sheet and externalReference
        /// ids use.
        /// </summary>
        const string Ns = "xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"" + Rel + "\"";
        const string Ct = "application/vnd.openxmlformats-officedocument.spreadsheetml.";

        public static string Make(string file, bool dde, bool vba, params string[] cells)
        {
            var types = new StringBuilder("<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>");
            // A macro-enabled book needs the macroEnabled main content type; otherwise the normal
            // one is used.
            types.Append("<Override PartName=\"/xl/workbook.xml\" ContentType=\"" + (vba ? "application/vnd.ms-excel.sheet.macroEnabled.main+xml" : Ct + "sheet.main+xml") + "\"/>");
            var rels = new StringBuilder();
            var sheets = new StringBuilder();
            string links = "";
            using (var zip = ZipFile.Open(file, ZipArchiveMode.Create))
            {
                // Splits into at most three pieces, so "Prices:B2=M2K|DATA!x*2" gives Prices, B2
                // and the whole formula, and any later ':' or '=' stays inside the formula.
                var bySheet = cells.Select(c => c.Split(new[] { ':', '=' }, 3)).GroupBy(c => c[0]).ToList();
                for (int i = 1; i <= bySheet.Count; i++)
                {
                    // The row key is the cell reference with its capitals removed, so "B2" gives
                    // 2. Rows keep the order in which their cells were given. Every cell gets
                    // cached value 0, so tests can tell whether a conversion dropped it.
                    var rows = bySheet[i - 1].GroupBy(c => Regex.Replace(c[1], "[A-Z]", "")).Select(r => $"<row r=\"{r.Key}\">"
                        + string.Concat(r.Select(c => $"<c r=\"{c[1]}\"><f>{SecurityElement.Escape(c[2])}</f><v>0</v></c>")) + "</row>");
                    Write(zip, $"xl/worksheets/sheet{i}.xml", $"<worksheet {Ns}><sheetData>{string.Concat(rows)}</sheetData></worksheet>");
                    types.Append($"<Override PartName=\"/xl/worksheets/sheet{i}.xml\" ContentType=\"{Ct}worksheet+xml\"/>");
                    rels.Append($"<Relationship Id=\"rId{i}\" Type=\"{Rel}/worksheet\" Target=\"worksheets/sheet{i}.xml\"/>");
                    sheets.Append($"<sheet name=\"{bySheet[i - 1].Key}\" sheetId=\"{i}\" r:id=\"rId{i}\"/>");
                }
                if (dde)
                {
                    // The only external link, so formulas refer to it as [1].
                    Write(zip, "xl/externalLinks/externalLink1.xml", $"<externalLink {Ns}><ddeLink ddeService=\"M2K\" ddeTopic=\"DATA\"/></externalLink>");
                    types.Append($"<Override PartName=\"/xl/externalLinks/externalLink1.xml\" ContentType=\"{Ct}externalLink+xml\"/>");
                    // rId90 stays apart from the sheets' rId1, rId2 and so on.
                    rels.Append($"<Relationship Id=\"rId90\" Type=\"{Rel}/externalLink\" Target=\"externalLinks/externalLink1.xml\"/>");
                    links = "<externalReferences><externalReference r:id=\"rId90\"/></externalReferences>";
                }
                if (vba)
                {
                    // The bytes are arbitrary, since the checks only look for the presence of the
                    // part.
                    Write(zip, "xl/vbaProject.bin", "VBA project");
                    types.Append("<Default Extension=\"bin\" ContentType=\"application/vnd.ms-office.vbaProject\"/>");
                    rels.Append("<Relationship Id=\"rId91\" Type=\"http://schemas.microsoft.com/office/2006/relationships/vbaProject\" Target=\"vbaProject.bin\"/>");
                }
                // externalReferences follows sheets, in the order the schema gives them.
                Write(zip, "xl/workbook.xml", $"<workbook {Ns}><sheets>{sheets}</sheets>{links}</workbook>");
                Write(zip, "xl/_rels/workbook.xml.rels", $"<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">{rels}</Relationships>");
                Write(zip, "_rels/.rels", $"<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"{Rel}/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
                Write(zip, "[Content_Types].xml", $"<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">{types}</Types>");
            }
            return file;
        }

        static void Write(ZipArchive zip, string name, string text)
        {
            using (var w = new StreamWriter(zip.CreateEntry(name).Open()))
                w.Write(text);
        }
    }
}
