using System;
using System.Diagnostics;
using System.IO;
namespace Aoc
{
    /// <summary>
    /// Writes timed lines to the console and, after Init, to a log file. Each level is written
    /// where it passes the verbosity of that target.
    /// </summary>
    public static class Logger
    {
        public enum RenameType
        {
            /// <summary> name.log becomes name.1.log, .1 becomes .2 and so on; .9 is dropped. </summary>
            Last10
        }

        public static SourceLevels ScreenVerbosity { get; set; } = SourceLevels.Information;
        public static SourceLevels FileVerbosity { get; set; } = SourceLevels.Information;

        /// <summary>
        /// The log file that Init opened, or null before Init.
        /// </summary>
        public static string LogFileName { get; private set; }

        /// <summary>
        /// Opens dir\name.log, creating the folder when missing ("" is the current folder). Unless
        /// append is set, an existing log is renamed away first and a new log starts.
        /// </summary>
        public static void Init(RenameType rename, string dir, string name, bool append)
        {
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, name + ".log");
            if (!append && File.Exists(file))
            {
                File.Delete(Path.Combine(dir, $"{name}.9.log"));
                for (int i = 8; i >= 0; i--)
                {
                    string older = Path.Combine(dir, i == 0 ? $"{name}.log" : $"{name}.{i}.log");
                    if (File.Exists(older))
                        File.Move(older, Path.Combine(dir, $"{name}.{i + 1}.log"));
                }
            }
            File.AppendAllText(file, "");
            LogFileName = file;
        }

        public static void WriteError(string s)
        {
            Write(TraceEventType.Error, s);
        }

        public static void WriteInfo(string s)
        {
            Write(TraceEventType.Information, s);
        }

        public static void WriteDebug(string s)
        {
            Write(TraceEventType.Verbose, s);
        }

        static void Write(TraceEventType level, string s)
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level}: {s}";
            if ((ScreenVerbosity & (SourceLevels)level) != 0)
                Console.WriteLine(line);
            if (LogFileName != null && (FileVerbosity & (SourceLevels)level) != 0)
                File.AppendAllText(LogFileName, line + Environment.NewLine);
        }
    }
}
