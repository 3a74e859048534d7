using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NPOI.HSSF.Record;
using NPOI.HSSF.UserModel;
using NPOI.POIFS.FileSystem;
using NPOI.SS.UserModel;
using NPOI.Util;
namespace Solvelin.Ace.Excel
{
    /// <summary>
    /// Checks .xls files. They are not converted.
    /// </summary>
    public class AceXlsConvertor : IAceExcelConvertor
    {
        public string CheckFile(string file, ref ExcelFileProps info)
        {
            info.Type = ExcelFileType.Regular;
            info.Macro = false;
            try
            {
                using (var stream = File.OpenRead(file))
                {
                    var fs = new POIFSFileSystem(stream);
                    info.Macro = fs.Root.HasEntry("_VBA_PROJECT_CUR");
                    if (HasM2kDdeLink(fs))
                        info.Type = ExcelFileType.DDE;
                    else if (Formulas(new HSSFWorkbook(fs)).Any(Sys.IsTrade1Rtd))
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
            return $"xls files are only checked, save {srcFile} as xlsx or xlsm to convert it";
        }

        /// <summary>
        /// True when a SUPBOOK record links to M2K by DDE. NPOI's SupBookRecord.URL throws for DDE
        /// links, so the record is read from its bytes: the sheet count, the path length, then the
        /// path, which is M2K, char 3 and the topic.
        /// </summary>
        static bool HasM2kDdeLink(POIFSFileSystem fs)
        {
            var records = new RecordInputStream(fs.CreateDocumentInputStream("Workbook"));
            while (records.HasNextRecord)
            {
                records.NextRecord();
                if (records.Sid == SupBookRecord.sid && records.Remaining > 4)
                {
                    records.ReadUShort();
                    string path = StringUtil.ReadUnicodeString(records, records.ReadUShort());
                    if (path.StartsWith("M2K\u0003", StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                records.ReadRemainder();
            }
            return false;
        }

        static IEnumerable<string> Formulas(HSSFWorkbook wb)
        {
            for (int i = 0; i < wb.NumberOfSheets; i++)
                foreach (IRow row in wb.GetSheetAt(i))
                    foreach (var cell in row.Cells.Where(c => c.CellType == CellType.Formula))
                        yield return cell.CellFormula;
        }
    }
}
