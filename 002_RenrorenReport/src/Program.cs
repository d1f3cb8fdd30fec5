/*
 * Starts the report window. It first stops with a message when the language table is empty, then
 * sets up Windows Forms rendering and builds RenrorenReport, running it only if its constructor
 * did not already dispose it. An exception from building or running the window is shown in a
 * message box and written to the console.
 */
using System;
using System.Windows.Forms;

namespace Renroren_Report
{
    static class Program
    {
        static public RENSALIN.Language lng = new RENSALIN.Language();

        [STAThread]
        static void Main()
        {
            if ((lng == null) || (lng.Count == 0))
            {
                MessageBox.Show("Language-File not found", "Error");
                return;
            }
            // Both calls must come before the first window is created, so they run before
            // RenrorenReport is built.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            try
            {
                RenrorenReport report = new RenrorenReport();
                // Without configuration or with the database switched off the window has already
                // closed itself in its constructor.
                if (!report.IsDisposed)
                    Application.Run(report);
            }
            catch (Exception e)
            {
                MessageBox.Show("Error:\n" + e.ToString());
                Console.WriteLine("Error:{0}\n", e);
            };
        }
    }
}
