/*
 * Tests the rules beneath the jobs one at a time: option parsing, choosing a convertor by
 * extension, the formula patterns in Sys, log rotation and levels, and the convertors' error
 * paths. Each test instance works in its own temporary folder. The .xls checks also read
 * data/m2k-dde.xls from the working folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using Aoc;
using NPOI.HSSF.UserModel;
using Solvelin.Ace.Excel;
using Xunit;
namespace Mdde2AceWin.Tests
{
    /// <summary>
    /// The rules that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        readonly string m_Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        [Fact]
        public void Args_ValueMissingAtEnd_StartsAfresh()
        {
            // "-do" takes no value, and "-out" as the last argument gets "".
            Aoc.Args.ProcessOptions(new[] { "-do", "a.xlsx", "-out" }, "-do ; -out :s; -cell :s;");
            Assert.Equal(new[] { "a.xlsx" }, Aoc.Args.List);
            Assert.True(Aoc.Args.bopt("-out"));
            Assert.Equal("", Aoc.Args.Opt["-out"]);

            // The second call must clear the first. "-cell" takes "-do" as its value, so -do is no
            // longer set and List is empty.
            Aoc.Args.ProcessOptions(new[] { "-cell", "-do" }, "-do ; -out :s; -cell :s;");
            Assert.Equal("-do", Aoc.Args.Opt["-cell"]);
            Assert.False(Aoc.Args.bopt("-do"));
            Assert.Empty(Aoc.Args.List);
        }

        [Fact]
        public void Create_ByExtension()
        {
            // The extension matches in any case; .xlsb and a name without an extension give null.
            Assert.IsType<AceXlsXConvertor>(Form1.Create("a.XLSM"));
            Assert.IsType<AceXlsConvertor>(Form1.Create("a.Xls"));
            Assert.Null(Form1.Create("a.xlsb"));
            Assert.Null(Form1.Create("a"));
        }

        [Theory]
        [InlineData("M2K|DATA!'1081124,LAST'*2", "RTD(\"Ace.Rtd\",,\"DATA\",\"1081124,LAST\")*2")]
        [InlineData("m2k|Data!Item_1.a+1", "RTD(\"Ace.Rtd\",,\"Data\",\"Item_1.a\")+1")]
        [InlineData("[1]!'1081124,LAST'+[2]!'x'", "RTD(\"Ace.Rtd\",,\"DATA\",\"1081124,LAST\")+[2]!'x'")]
        [InlineData("XM2K|DATA!LAST+ACE|DATA!LAST", "XM2K|DATA!LAST+ACE|DATA!LAST")]
        public void ToAce_Rules(string formula, string ace)
        {
            Assert.Equal(ace, Sys.ToAce(formula, new Dictionary<int, string> { { 1, "DATA" } }));
        }

        [Fact]
        public void Trade1Rtd_Rule()
        {
            // Case is ignored and spaces are allowed around "RTD" and its parenthesis.
            Assert.True(Sys.IsTrade1Rtd("1+rtd ( \"trade1.Rtd\",,\"1081124\",\"LAST\")"));
            // Trade1 counts only as the server name, not as a later argument.
            Assert.False(Sys.IsTrade1Rtd("RTD(\"Ace.Rtd\",,\"Trade1\",\"LAST\")"));
        }

        [Fact]
        public void Logger_Last10AndLevels()
        {
            // run.log through run.9.log hold 0 through 9.
            for (int i = 0; i <= 9; i++)
                File.WriteAllText(Path.Combine(m_Dir, i == 0 ? "run.log" : $"run.{i}.log"), i.ToString());
            Logger.FileVerbosity = SourceLevels.Information;
            // Without append, run.9.log (9) is deleted, 8 moves to 9 and so on down to run.log
            // (0), which becomes run.1.log; then a new empty run.log starts.
            Logger.Init(Logger.RenameType.Last10, m_Dir, "run", false);
            // At Information level the Verbose debug line is kept out of the file, while the error
            // line is written.
            Logger.WriteDebug("debug line");
            Logger.WriteError("error line");

            Assert.Equal("0", File.ReadAllText(Path.Combine(m_Dir, "run.1.log")));
            Assert.Equal("8", File.ReadAllText(Path.Combine(m_Dir, "run.9.log")));
            Assert.False(File.Exists(Path.Combine(m_Dir, "run.10.log")));
            string log = File.ReadAllText(Logger.LogFileName);
            Assert.Contains("error line", log);
            Assert.DoesNotContain("debug line", log);

            // With append set, the current log and its lines are kept.
            Logger.Init(Logger.RenameType.Last10, m_Dir, "run", true);
            Assert.Contains("error line", File.ReadAllText(Logger.LogFileName));
        }

        [Fact]
        public void Convert_UnknownSheet_WritesNothing()
        {
            var book = Book.Make(Path.Combine(m_Dir, "Book.xlsx"), true, false, "Prices:A1=[1]!'1081124,LAST'");
            string outFile = Path.Combine(m_Dir, "Out.xlsx");
            // The missing sheet returns before outFile is written.
            Assert.Contains("Sheet Nope not found", new AceXlsXConvertor().ConvertToAce(book, outFile, "Nope", null));
            Assert.False(File.Exists(outFile));
        }

        [Fact]
        public void CheckFile_BadFile_ReturnsError()
        {
            // Non-default values show that a failed check still resets info.
            var info = new ExcelFileProps { Type = ExcelFileType.DDE, Macro = true };
            string bad = Path.Combine(m_Dir, "Bad.xlsx");
            File.WriteAllText(bad, "not a workbook");
            Assert.NotNull(new AceXlsXConvertor().CheckFile(bad, ref info));
            Assert.NotNull(new AceXlsConvertor().CheckFile(bad, ref info));
            Assert.Equal(ExcelFileType.Regular, info.Type);
            Assert.False(info.Macro);
        }

        [Fact]
        public void Xls_DdeLinkAndTrade1()
        {
            var info = new ExcelFileProps();
            Assert.Null(new AceXlsConvertor().CheckFile("data/m2k-dde.xls", ref info));
            Assert.Equal(ExcelFileType.DDE, info.Type);

            string rtd = Path.Combine(m_Dir, "Rtd.xls");
            var wb = new HSSFWorkbook();
            // Built with NPOI and holding only a Trade1 RTD formula. info still holds DDE from the
            // first check, so the check must reset it.
            wb.CreateSheet("S").CreateRow(0).CreateCell(0).SetCellFormula("RTD(\"Trade1.Rtd\",,\"1081124\",\"LAST\")");
            using (var fs = File.Create(rtd))
                wb.Write(fs);
            Assert.Null(new AceXlsConvertor().CheckFile(rtd, ref info));
            Assert.Equal(ExcelFileType.Trade1RTD, info.Type);
        }
    }
}
