using System;
using System.Windows.Forms;
using IBU4.Properties;

namespace IBU4
{
    static class Program
    {
        /// <summary>
        /// Starts the main window; an argument, if given, is the element list to use
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length > 0)
                Settings.Default.ElementsUrl = args[0];
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
