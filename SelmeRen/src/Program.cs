using System;
using System.Windows.Forms;

namespace SelmeRen
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Run blocks until the main SelmeRen form closes.
            Application.Run(new SelmeRen());
        }
    }
}
