/*
 * Runs each job through Form1 as the program does, then reads the form's text controls and the
 * files the job leaves behind. Each test gets its own temporary folder. Built workbooks give every
 * formula cell a cached value, so Cell can show whether a job rewrote it.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Xunit;

// Args and Logger are static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mdde2AceWin.Tests
{
    /// <summary>
    /// Each job as Program starts it: Form1 with its Args, shown.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test starts with a fresh, empty
        /// folder.
        /// </summary>
        readonly string m_Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        static Form1 Run(params string[] args)
        {
            var f = new Form1();
            f.Args = args;
            f.Show();
            Application.DoEvents(); // the Shown handler runs from the message loop
            return f;
        }

        static string Text(Form1 f, string control)
        {
            // Searches nested controls and takes the first match; an unknown name throws.
            return f.Controls.Find(control, true)[0].Text;
        }

        string In(string name)
        {
            return Path.Combine(m_Dir, name);
        }

        /// <summary> The cell's formula, with "|v" when it keeps a cached value. </summary>
        static string Cell(string file, string sheet, string cellRef)
        {
            using (var doc = SpreadsheetDocument.Open(file, false))
            {
                var wb = doc.WorkbookPart;
                var id = wb.Workbook.Sheets.Elements<Sheet>().First(s => s.Name == sheet).Id;
                var cell = ((WorksheetPart)wb.GetPartById(id)).Worksheet.Descendants<Cell>().First(c => c.CellReference == cellRef);
                return cell.CellFormula.Text + (cell.CellValue != null ? "|v" : "");
            }
        }

        [Theory]
        [InlineData("")]
        [InlineData("-?")]
        [InlineData("a.xlsx b.xlsx")]
        public void Usage(string args)
        {
            // Empty arguments, "-?" and two file names all lead to the usage text.
            using (var f = Run(args.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)))
                Assert.Contains(" Usage: [options] src_file_name", Text(f, "m_MainText"));
        }

        [Fact]
        public void CheckFile()
        {
            // One [1]!item formula with the DDE link, plus a VBA part, covers both the DDE report
            // and the macro report.
            var book = Book.Make(In("Book.xlsm"), true, true, "Prices:A1=[1]!'1081124,LAST'");
            using (var f = Run(book))
            {
                string text = Text(f, "m_MainText");
                Assert.Contains("The file contains M2k DDE expersion!", text);
                Assert.Contains("The file contains Macros!", text);
                Assert.Contains("The file does not contains Trade1 RTD expersion!", text);
                // The macro message appears on exactly one line.
                Assert.Single(text.Split('\n'), l => l.Contains("Macros"));
            }
            // A check on its own leaves no log file in the folder.
            Assert.Empty(Directory.GetFiles(m_Dir, "*.log"));
        }

        [Fact]
        public void CheckFile_MissingOrOtherExtension()
        {
            using (var f = Run(In("None.xlsx")))
                Assert.Contains("Bad or missing file", Text(f, "m_MainText"));
            File.WriteAllText(In("Book.csv"), "1,2");
            using (var f = Run(In("Book.csv")))
                Assert.Contains("Invaild file extension", Text(f, "m_MainText"));
        }

        [Fact]
        public void ConvertFile_SheetCellDebug()
        {
            var book = Book.Make(In("Book.xlsx"), true, false, "Prices:A1=[1]!'1081124,LAST'",
                "Prices:B2=M2K|DATA!'1081124,BID'*2", "Other:B2=M2K|DATA!'1081124,BID'");
            // Lower-case "prices" and "b2" show that the filters ignore case; -debug lets the
            // per-cell line reach the log.
            using (var f = Run("-do", "-sheet", "prices", "-cell", "b2", "-debug", book))
                Assert.Contains("Finish successfully", Text(f, "m_TotalText"));

            string outFile = In("Book-ToAce.xlsx");
            Assert.Equal("RTD(\"Ace.Rtd\",,\"DATA\",\"1081124,BID\")*2", Cell(outFile, "Prices", "B2"));
            // Prices!A1 is outside the cell filter and Other!B2 is outside the sheet filter, so
            // both keep their formula and cached value.
            Assert.Equal("[1]!'1081124,LAST'|v", Cell(outFile, "Prices", "A1"));
            Assert.Equal("M2K|DATA!'1081124,BID'|v", Cell(outFile, "Other", "B2"));
            // The log is named after the output file, next to it.
            Assert.Contains("Prices!B2: M2K|DATA!'1081124,BID'*2 -> RTD(\"Ace.Rtd\",,\"DATA\",\"1081124,BID\")*2",
                File.ReadAllText(In("Book-ToAce.log")));

            // An unknown sheet is reported only through the red colour of the total.
            using (var f = Run("-do", "-sheet", "Nope", book))
                Assert.Equal(System.Drawing.Color.Red, f.Controls.Find("m_TotalText", true)[0].ForeColor);
        }

        [Fact]
        public void ConvertDir()
        {
            Book.Make(In("Book.xlsx"), true, false, "Prices:A1=[1]!'1081124,LAST'");
            Book.Make(In("Macro.xlsm"), false, true, "Sheet1:A1=SUM(1,2)");
            // Read from the data folder under the test's working folder. .xls files are checked
            // but never converted.
            File.Copy("data/m2k-dde.xls", In("Old.xls"));
            // Of three files, two are written under ToAce. Macro.xlsm has no DDE but is still
            // written; Old.xls is the failure.
            using (var f = Run("-dir", m_Dir))
                Assert.Equal("Status: 2 Files of 3 converted: 1 Failed", Text(f, "m_TotalText"));

            Assert.Equal("RTD(\"Ace.Rtd\",,\"DATA\",\"1081124,LAST\")", Cell(In("ToAce/Book.xlsx"), "Prices", "A1"));
            Assert.True(File.Exists(In("ToAce/Macro.xlsm")));
            Assert.False(File.Exists(In("ToAce/Old.xls")));
            // The directory job logs to mdde2acewin.log in the folder it scans.
            Assert.Contains("==== Failed to convert file: xls files are only checked", File.ReadAllText(In("mdde2acewin.log")));
        }

        [Fact]
        public void ConvertDir_EmptyOrMissing()
        {
            using (var f = Run("-dir"))
                Assert.Contains("Error Empty dir", Text(f, "m_MainText"));
            using (var f = Run("-dir", In("none")))
                Assert.Contains("not exist dir", Text(f, "m_MainText"));
            // Here m_Dir exists but is still empty.
            using (var f = Run("-dir", m_Dir))
                Assert.Equal("Status: No files", Text(f, "m_TotalText"));
        }
    }
}
