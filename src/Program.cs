using System;
using System.Windows.Forms;

namespace Mdde2AceWin
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Form1 f1 = new Form1();
            // Args must be set before Run, because the Shown handler reads them.
            f1.Args = args;
            Application.Run(f1);
        }
    }
}
