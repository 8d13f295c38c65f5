using System;
using System.Windows.Forms;

namespace SIDEXIS_iX_Server
{
    static class Program
    {
        /// <summary>
        /// The server's window; the SIDEXIS proxies hand the foreground over through it.
        /// </summary>
        public static MainForm theMainForm;

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            theMainForm = new MainForm();
            Application.Run(theMainForm);
        }
    }
}
