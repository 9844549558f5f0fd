/*
 * Entry point with two modes. With the /b argument it runs the rendering benchmark and returns its
 * draw count as the exit code, or -1 if it throws. Otherwise it shows the SystemInfo control in
 * STANDALONE mode, filling a plain form sized to the control, and returns 0.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace SystemInfo {
    static class Program {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static int Main(string[] args) {
            if(args.Contains("/b")) {
                try {
                    var bench = new Mellero.Tool.Benchmark();
                    bench.StartBenchmark();
                    return bench.result;
                } catch (Exception) {
                    return -1;
                }
            } else {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                var form = new Form();
                var ci = new Mellero.Tool.SystemInfo(Mellero.Tool.SystemInfo.Mode.STANDALONE);
                ci.Dock = DockStyle.Fill;
                form.Text = "SystemInfo";
                form.Size = ci.Size;
                form.ShowIcon = false;
                form.Controls.Add(ci);
                Application.Run(form);
                return 0;
            }
        }
    }
}
