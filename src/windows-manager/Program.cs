/*
 * The entry point: --self-test runs Tests and returns its exit code. Otherwise it opens the
 * manager window, optionally in preview mode.
 */
using System;
using System.Windows.Forms;

namespace SolriRix
{
    static class Program
    {
        internal static bool Preview;
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "--self-test") return Tests.Run();
            Application.EnableVisualStyles();
            var form = new ManagerForm();
            // Preview needs a second argument, so "--preview" alone opens the normal window.
            if (args.Length > 1 && args[0] == "--preview") { Preview = true; form.PreviewDashboard(args[1]); }
            Application.Run(form);
            return 0;
        }
    }
}
