namespace Solvelin.Ace.Excel
{
    /// <summary>
    /// Checks and converts one kind of Excel file. Both methods return null on success, else the
    /// error text; neither throws on a bad or unreadable file.
    /// </summary>
    public interface IAceExcelConvertor
    {
        string CheckFile(string file, ref ExcelFileProps info);

        /// <summary>
        /// Writes srcFile to outFile with each M2K DDE expression replaced by its Ace formula. A
        /// null sheet or cellRef means every sheet or every cell.
        /// </summary>
        string ConvertToAce(string srcFile, string outFile, string sheet, string cellRef);
    }
}
