/*
 * Prepares networking and the embedded browser, then either runs a headless update check or opens
 * the launcher window. Before either mode it sets the TLS protocols and connection limit used by
 * every web request, and removes leftover files from the executable's folder through
 * Updater.SweepOldFiles. With "--selftest baseUrl dest [log] [threads]" it runs the updater on the
 * main thread, writes what its callbacks reported to a log file and the console, and exits without
 * showing a window.
 */
using System;
using System.IO;
using System.Net;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ObleNo
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            try
            {
                // Asks for TLS 1.2 and 1.3; on a runtime that rejects them, the assignment
                // throws and the catch narrows to TLS 1.2 alone. If that also fails, startup
                // continues with the runtime default.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            }
            catch
            {
                try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }
            }
            // Caps concurrent connections per host, so parallel downloads beyond eight wait for a
            // free connection.
            ServicePointManager.DefaultConnectionLimit = 8;
            // Runs before either mode, so both the self-test and the window start from a swept
            // folder; failures are ignored.
            try { Updater.SweepOldFiles(Path.GetDirectoryName(Application.ExecutablePath)); } catch { }

            // Needs the base URL and destination after the flag; with fewer arguments the normal
            // window opens instead.
            if (args.Length >= 3 && args[0] == "--selftest")
            {
                SelfTest(args);
                return;
            }

            // Set before the window and its news browser are created.
            SetIeEmulation();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }

        /// <summary>
        /// Run is called directly on this thread, so the log holds whatever the callbacks reported
        /// before it returned. Progress callbacks are only counted to keep the log short. An
        /// unparsable thread count leaves the updater's default, and the [threads] line shows the
        /// value actually in effect.
        /// </summary>
        private static void SelfTest(string[] args)
        {
            string baseUrl = args[1];
            string dest = args[2];
            string log = args.Length >= 4 ? args[3] : "selftest.log";
            var sb = new System.Text.StringBuilder();
            int progressCalls = 0;

            var u = new Updater(baseUrl, dest);
            if (args.Length >= 5)
            {
                int t;
                if (int.TryParse(args[4], out t)) u.Threads = t;
            }
            u.Status = m => sb.AppendLine("[status] " + m);
            u.Progress = (p, d) => { progressCalls++; };
            u.Finished = (ok, msg) => sb.AppendLine("[done ok=" + ok + "] " + msg);
            u.Run();
            sb.AppendLine("[progress-callbacks] " + progressCalls);
            sb.AppendLine("[threads] " + u.Threads);
            File.WriteAllText(log, sb.ToString());
            Console.Write(sb.ToString());
        }

        /// <summary>
        /// Writes a per-user browser emulation value keyed by this executable's file name, so the
        /// news WebBrowser uses the rendering mode that value selects. Registry errors are ignored
        /// and the control's default mode remains.
        /// </summary>
        private static void SetIeEmulation()
        {
            try
            {
                string exe = Path.GetFileName(Application.ExecutablePath);
                using (var key = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Internet Explorer\\Main\\FeatureControl\\FEATURE_BROWSER_EMULATION"))
                    if (key != null)
                        key.SetValue(exe, 11001, RegistryValueKind.DWord);
            }
            catch { }
        }
    }
}
