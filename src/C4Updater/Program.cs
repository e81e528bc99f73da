using System;
using System.Linq;
using System.Windows.Forms;

namespace C4Updater
{
    static class Program
    {
        /// <summary>
        /// --professional shows the search-for-updates and update-from-file buttons,
        /// --development allows several devices at once.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(args.Contains("--professional"), args.Contains("--development")));
        }
    }
}
