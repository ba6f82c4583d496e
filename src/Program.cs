/*
 * Entry point that tunes HTTP connection settings, loads the embedded fonts, sets up Windows Forms
 * rendering and runs the loader form with the command-line arguments.
 */
using System;
using System.Net;
using System.Windows.Forms;

namespace RustPluginUpdaterNet48
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // Allows up to 16 concurrent connections per host.
            ServicePointManager.DefaultConnectionLimit = 16;
            ServicePointManager.Expect100Continue = false;
            EmbeddedFonts.Initialize();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new LoaderForm(args));
        }
    }
}
