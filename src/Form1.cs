/*
 * Runs a command-line-driven check and conversion of Excel workbooks from the window's Shown
 * event. Progress lines go to the upper text box and a one-line status to the lower one.
 * Form1_Shown parses the options, then prints usage, converts every matching file in a folder, or
 * checks and optionally converts one file. Both paths pick a convertor by extension through
 * Create, call CheckFile to fill an ExcelFileProps, then call ConvertToAce, where a null return
 * means success and a string is the error text. Args must be assigned before the form is shown,
 * because Form1_Shown reads it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Diagnostics;
using Aoc;
using Solvelin.Ace.Excel;
namespace Mdde2AceWin
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Holds every line logged so far. Each AddToLog copies the whole list back into the text
        /// box, so the screen always shows the full history.
        /// </summary>
        List<string> m_LogStatus = new List<string>();
        public Form1()
        {
            InitializeComponent();
        }

        public string[] Args { get; set; }

        /// <summary>
        /// Pass onlyScreen true to keep a line out of the Logger output. Usage text does this, and
        /// so do messages written before Logger.Init runs in either conversion path.
        /// </summary>
        void AddToLog(string s , bool onlyScreen = false)
        {
            m_LogStatus.Add(s);
            m_MainText.Lines = m_LogStatus.ToArray(); 
            // Forces an immediate repaint, because all work runs on the UI thread inside the Shown
            // handler and the window would otherwise not redraw until it finished.
            m_MainText.Update();
            if(!onlyScreen)
                Logger.WriteInfo(s);
        }



        void AddUsage()
        {
            AddToLog(" Usage: [options] src_file_name (xlsx,xlsm)", true);
            AddToLog(" Check and convert Excel file with old Megama dde and formulas to Ace formulas", true);
            AddToLog(" If no options specified, perform a simple check for old megama dde and formulas", true);
            AddToLog(" Options:",true);
            AddToLog(" -do : run the converting process.",true);
            AddToLog(" -out [FileNam]: output file name . if not specified use src_file_name with '-ToAce' postfix",true);
            AddToLog(" -sheet [Name]: do only the given sheet name.", true);
            AddToLog(" -cell [cell reference]: do only the given cell reference eg B3.", true);
            AddToLog(" -debug: show debug logs messages", true);
            AddToLog(" -dir: input dir, all other options ignored. output dir 'ToAce'", true);
        }

        /// <summary>
        /// Replaces the designer's RoyalBlue with red for errors and black otherwise.
        /// </summary>
        void SetStatus(string s , bool isError = false)
        {
            if (isError)
                m_TotalText.ForeColor = Color.Red;
            else
                m_TotalText.ForeColor = Color.Black;

            m_TotalText.Text = $"Status: {s}";
            m_TotalText.Update();
        }

        private void Form1_Shown(object sender, EventArgs e)
        {
            // Options followed by ":s" are the ones the usage text describes as taking a value
            // (-out, -sheet, -cell, -dir).
            Aoc.Args.ProcessOptions(Args, "-?; -do ; -out :s; -debug; -sheet :s ; -cell :s; -dir :s;");

            if (Aoc.Args.bopt("-?"))
            {
                AddUsage();
                return;
            }

            // -dir is checked before any file argument, so it overrides the single-file path and
            // its options.
            if(Aoc.Args.bopt("-dir"))
            {
                StartDirConvert(Aoc.Args.Opt["-dir"]);
                return;
            }

            if (Aoc.Args.List.Count == 0)
            {
                AddUsage();
                return;
            }

            StartFileConvers(Aoc.Args.List[0]);
        }

        void StartDirConvert(string dir)
        {
            // One instance is reused for every file in the loop, and CheckFile receives it by ref
            // on each pass.
            ExcelFileProps info = new ExcelFileProps();
            if (string.IsNullOrEmpty(dir))
            {
                AddToLog("Error Empty dir" , true);
                return;
            }
            if(!Directory.Exists(dir))
            {
                AddToLog($"not exist dir {dir}" , true);
                return;
            }

            // The output folder sits inside the input folder. Directory.GetFiles searches only the
            // top level by default, so converted files are not picked up again.
            var outdir = Path.Combine(dir, "ToAce");
            if (!Directory.Exists(outdir))
                Directory.CreateDirectory(outdir);

            AddToLog($"Start Convert files on {dir}", true);
            Logger.Init(Logger.RenameType.Last10, dir, "mdde2acewin",false);


            var files = new List<string>();
            try
            {
                // The pattern also matches other extensions that begin with .xls. Create rejects
                // those, and the loop skips them.
                files.AddRange(Directory.GetFiles(dir, "*.xls*"));
            }
            catch(Exception err)
            {
                AddToLog("Fail to read Excel files: " + err.Message);
                return;
            }
            if(files.Count == 0)
            {
                AddToLog("No files found " + dir);
                SetStatus("No files", true);
                return;
            }

            AddToLog($"{files.Count} files found");

            int ok = 0, failed = 0;
            for (int i = 0; i < files.Count; i++)
            {
                var file = files[i];
                var outfile = Path.Combine(outdir, Path.GetFileName(file));
                SetStatus($"Convert {i+1} of {files.Count} : {file}");

                AddToLog("");
                AddToLog($"==== Start Convert {file} file - output file {outfile}");

                // A stale output file is deleted first. If the delete throws, the file is skipped
                // and counted neither as ok nor as failed.
                if(File.Exists(outfile))
                {
                    try
                    {
                        File.Delete(outfile);
                        AddToLog($"delete old out file {outfile} - ok");
                    }
                    catch(Exception)
                    {
                        AddToLog($"delete old out file {outfile} - faild");
                        continue;
                    }
                }

                // An unsupported extension skips the file without changing either counter.
                IAceExcelConvertor exlConvertor = Create(file);
                if (exlConvertor == null)
                {
                    AddToLog($"Invaild file extension: must be xlsx, xlsm or xls(-check only) : {file}");
                    continue;
                }

                // The string returned by CheckFile is not checked on this path. err is reassigned
                // by ConvertToAce, so only the conversion result decides success.
                string err = exlConvertor.CheckFile(file, ref info);
                AddToLog($"The file {(info.Type == ExcelFileType.DDE ? "" : "does not ")}contains M2k DDE expresion!");
                AddToLog($"The file {(info.Macro ? "" : "does not ")}contains Macros!");
                try
                {
                    err = exlConvertor.ConvertToAce(file, outfile, null, null);
                    string s = "";
                    bool isError = (err != null);
                    if (isError)
                    {
                        failed++;
                        s = $"==== Failed to convert file: {err}";
                    }
                    else
                    {
                        ok++;
                        s = $"==== Finish successfully. output file {outfile}";
                    }
                    AddToLog(s);
                    SetStatus(s, isError);
                }
                catch (Exception r)
                {
                    // An exception counts the file as failed.
                    failed++;
                    AddToLog($"failed to convert file {file}: {r.Message}");
                }
            }

            // ok plus failed can be less than the file count when files were skipped. For example,
            // with 5 files, one bad extension and one failure, the status reads "3 Files of 5
            // converted: 1 Failed" in red.
            SetStatus($"{ok} Files of {files.Count} converted: {failed} Failed" , (failed> 0));
        }

        void StartFileConvers(string srcFile)
        {
            // Exactly one positional argument is required. Two file names, for example, print the
            // usage text instead.
            if (Aoc.Args.List.Count != 1)
            {
                AddUsage();
                return;
            }

            if(!File.Exists(srcFile))
            {
                AddToLog($"Bad or missing file: [{srcFile}]" , true);
                return;
            }

            // Without -do, the file is only inspected and the results are reported.
            bool isCheckOnly = !Aoc.Args.bopt("-do");
            if (isCheckOnly)
            {
                AddToLog($"Start check excel file {srcFile} for M2k experssions." ,true);
            }


            IAceExcelConvertor exlConvertor = Create(srcFile);
            if (exlConvertor == null)
            {
                AddToLog($"Invaild file extension: must be xlsx, xlsm or xls(-check only) : {srcFile}", true);
                return;
            }
            ExcelFileProps info = new ExcelFileProps();
            string err = exlConvertor.CheckFile(srcFile, ref info);
            AddToLog($"The file {(info.Type == ExcelFileType.DDE ? "" : "does not ")}contains M2k DDE expersion!", true);
            AddToLog($"The file {(info.Macro ? "" : "does not ")}contains Macros!", true);
            AddToLog($"The file {(info.Type == ExcelFileType.Trade1RTD ? "" : "does not ")}contains Trade1 RTD expersion!", true);

            // Check-only mode returns before the Logger is configured, so it writes no log file of
            // its own.
            if (isCheckOnly)
                return; // only chek file

            string outfile = null;
            // An -out value is used as given. Otherwise the name comes from the source name with a
            // "-ToAce" suffix.
            if(Aoc.Args.Opt.ContainsKey("-out")) //with -do arg
            {
                outfile = Aoc.Args.Opt["-out"];
            }
            else
            {
                // set new file name with -ToAce postfix
                outfile = Solvelin.Ace.Excel.Sys.GetNewFileName(srcFile, "-ToAce");
            }

            // setup log file details
            SourceLevels logLevel = SourceLevels.Information;
            // -debug raises both screen and file verbosity from Information to Verbose.
            if (Aoc.Args.bopt("-debug"))
                logLevel = SourceLevels.Verbose;

            Logger.ScreenVerbosity = Logger.FileVerbosity = logLevel;

            // The log is placed beside the output file and named after it. For example,
            // out\book-ToAce.xlsx gives directory out and base name book-ToAce.
            string logDir = Path.GetDirectoryName(outfile);
            string logFileName = Path.GetFileNameWithoutExtension(outfile);
            Logger.Init(Logger.RenameType.Last10, logDir, logFileName, false);


            SetStatus($"convert file {srcFile} to {outfile}");
            AddToLog($"Start to convert {srcFile}. out put file {outfile}.Log file: {Logger.LogFileName} ");

            // A CheckFile error ends the run here, after Logger.Init, so the error is written to
            // the new log file.
            if (err != null)
            {
                Logger.WriteError(err);
                return;
            }

            // Sheet and cell stay null unless given. The directory path always passes null for
            // both.
            string sheet = null;
            if (Aoc.Args.bopt("-sheet"))
                sheet = Aoc.Args.Opt["-sheet"];

            string cellRef = null;
            if (Aoc.Args.bopt("-cell"))
                cellRef = Aoc.Args.Opt["-cell"];

            err = exlConvertor.ConvertToAce(srcFile, outfile, sheet, cellRef);
            string s = "";
            if (err != null)
            {
                s = $"Failed to convert file: {err}";
            }
            else
            {
                s = $"Finish successfully. output file {outfile}.";
            }
            AddToLog(s);
            SetStatus(s, err != null);
        }

        /// <summary>
        /// Matches extensions case-insensitively. ".xls" gets AceXlsConvertor, ".xlsx" or ".XLSM"
        /// gets AceXlsXConvertor, and anything else logs an error and returns null, which both
        /// callers treat as a skip.
        /// </summary>
        public static IAceExcelConvertor Create(string fileName)
        {
            string ext = Path.GetExtension(fileName);

            IAceExcelConvertor exlConvertor = null;
            if (String.Compare( ext , ".xls" , true ) == 0)
                exlConvertor = new AceXlsConvertor();
            else if (Regex.IsMatch(ext, @"\.xls[xm]$", RegexOptions.IgnoreCase))
                exlConvertor = new AceXlsXConvertor();
            else
            {
                Logger.WriteError("file extenstion not supported");
                return null;
            }
            return exlConvertor;
        }
    }
}
