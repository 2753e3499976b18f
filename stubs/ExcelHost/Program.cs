// Stand-in for Microsoft Excel as the host of the TabellenFaktura add-in, used to run the add-in
// on Linux/Mono; not Excel itself. It does Excel's part for the add-in and no more: it opens the
// workbook named on its command line in the Excel stand-in (stubs/ExcelStandIn, plain text
// workbook files), creates IxleTiaAddIn and calls OnConnection, GetCustomUI and
// OnStartupComplete, shows the buttons of the ribbon groups and calls a button's onAction
// callback by its name as Office does through IDispatch, shows the active sheet's cells and lets
// the user pick the active cell, answers Application.InputBox with an address prompt, saves the
// workbook, and calls OnBeginShutdown and OnDisconnection when it closes.
//
//   mono ExcelHost.exe WORKBOOK

using System;
using System.IO;
using System.Windows.Forms;

namespace ExcelHost
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Aufruf: ExcelHost.exe ARBEITSMAPPE");
                return 2;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            var excel = new ExcelStandIn.Application();
            // Like Excel, the host connects its add-ins before it opens the file it was started with.
            using (var host = new HostForm(excel))
            {
                try
                {
                    excel.Workbooks.Open(Path.GetFullPath(args[0]));
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Die Arbeitsmappe „" + args[0] + "“ konnte nicht geöffnet werden:\n" + ex.Message, "Excel-Host",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                Application.Run(host);
            }
            return 0;
        }
    }
}
