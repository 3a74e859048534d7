namespace Solvelin.Ace.Excel
{
    public enum ExcelFileType
    {
        Regular,
        /// <summary> A formula holds an M2K DDE expression. </summary>
        DDE,
        /// <summary> No M2K DDE expression, but a formula holds a Trade1 RTD expression. </summary>
        Trade1RTD
    }

    /// <summary>
    /// What CheckFile found in a workbook.
    /// </summary>
    public class ExcelFileProps
    {
        public ExcelFileType Type { get; set; }
        public bool Macro { get; set; }
    }
}
