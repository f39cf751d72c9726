using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace JalneVia
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            bool owner;
            // The mutex name includes the user name and the Local\ prefix, so only one updater
            // runs per user in a session; the using keeps the mutex held until Run returns.
            using (new System.Threading.Mutex(true, @"Local\ALVIZO-Software-Updater-" + Environment.UserName, out owner))
            {
                if (!owner) { MessageBox.Show("ALVIZO Updater is already open."); return; }
                // Only exactly two arguments with "--apply" first select apply mode; any other
                // arguments give null and the launcher mode.
                var spec = args.Length == 2 && args[0] == "--apply" ? args[1] : null;
                new Application().Run(new UpdaterWindow(spec));
            }
        }
    }

    public sealed class UpdaterWindow : Window
    {
        readonly TextBlock status;
        bool busy;

        /// <summary>
        /// Turns hex text into bytes, two characters per byte, e.g. "0aff" gives {0x0A, 0xFF}. Odd
        /// length throws, and so does any non-hex character through Convert.ToByte.
        /// </summary>
        static byte[] Unhex(string value)
        {
            if (value.Length % 2 != 0) throw new Exception();
            return Enumerable.Range(0, value.Length / 2).Select(i => Convert.ToByte(value.Substring(i * 2, 2), 16)).ToArray();
        }

        /// <summary>
        /// Checks a password against admin-credential.json in the target folder using
        /// PBKDF2-SHA256. It rejects version other than 1, iterations outside 210000–1000000 and
        /// passwords of length 0 or over 128. Any exception, including a missing file or bad hex,
        /// yields false.
        /// </summary>
        static bool Admin(string target, string password)
        {
            try
            {
                var credential = UpdateCore.Json.Deserialize<Credential>(File.ReadAllText(Path.Combine(target, "admin-credential.json")));
                if (credential.Version != 1 || credential.Iterations < 210000 || credential.Iterations > 1000000 || password.Length == 0 || password.Length > 128) return false;
                using (var derive = new Rfc2898DeriveBytes(password, Unhex(credential.Salt), credential.Iterations, HashAlgorithmName.SHA256))
                {
                    var expected = Unhex(credential.Hash);
                    var actual = derive.GetBytes(32);
                    // This length check must come before the loop, which reads 32 bytes of
                    // expected.
                    if (expected.Length != 32) return false;
                    int diff = 0;
                    // XOR differences are ORed over all 32 bytes, so the loop does not stop at the
                    // first mismatch and its time does not depend on where bytes differ.
                    for (int i = 0; i < 32; i++) diff |= expected[i] ^ actual[i];
                    return diff == 0;
                }
            }
            catch { return false; }
        }

        public UpdaterWindow(string spec)
        {
            Title = "ALVIZO Software Update";
            // Height is capped to the work area minus 16, but never below 400.
            Width = 760; Height = 690; MaxHeight = Math.Max(400, SystemParameters.WorkArea.Height - 16);
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = new SolidColorBrush(Color.FromRgb(245, 250, 249));
            var panel = new StackPanel { Margin = new Thickness(25) };
            Content = new ScrollViewer { Content = panel };
            panel.Children.Add(new TextBlock { Text = "UPDATE ALVIZO", FontSize = 30, FontWeight = FontWeights.Bold, Foreground = Brushes.Teal });
            panel.Children.Add(new TextBlock { Text = "Use your existing licence. People, history, settings, passwords and drawings are retained. The application will restart after updating.", FontSize = 19, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 15, 0, 15) });
            status = new TextBlock { FontSize = 18, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 15, 0, 15) };

            Closing += (sender, e) => { if (busy) e.Cancel = true; };
            // Apply mode shows only the status line and starts after Loaded so status text is
            // visible, returning before the launcher controls are built.
            if (spec != null) { panel.Children.Add(status); Loaded += async (_, __) => await ApplyAsync(spec); return; }

            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Only folders containing ALVIZO.exe are offered, and the Kiosk install is listed
            // first, so it is preselected when both exist.
            var installs = new[] { Path.Combine(local, "ALVIZO", "Kiosk"), Path.Combine(local, "ALVIZO", "DemoPC") }.Where(p => File.Exists(Path.Combine(p, "ALVIZO.exe"))).ToArray();
            var choose = new ComboBox { ItemsSource = installs, SelectedIndex = installs.Length > 0 ? 0 : -1, MinHeight = 42, FontSize = 15 };
            panel.Children.Add(choose);
            panel.Children.Add(status);
            status.Text = "Updates must be started from ALVIZO System settings > Software updates so occupancy, open isolations, doors and alarms can be checked. Unlock settings using the current administrator authority. This launcher does not close the kiosk or bypass its safety checks.";
            // The button is disabled when no install exists, so a click always has a selected
            // path.
            var open = new Button { Content = "OPEN ALVIZO UPDATE WORKFLOW", MinHeight = 55, FontSize = 18, IsEnabled = installs.Length > 0 };
            panel.Children.Add(open);
            open.Click += (_, __) =>
            {
                var target = (string)choose.SelectedItem;
                // A running copy is not started again; the user is sent to the in-app settings
                // instead.
                if (UpdateCore.Running(target)) { MessageBox.Show(this, "ALVIZO is already running. Open System settings, unlock administrator access, then select Software updates.", "Update ALVIZO"); return; }
                Process.Start(new ProcessStartInfo(Path.Combine(target, "ALVIZO.exe")) { WorkingDirectory = target, UseShellExecute = true });
                Close();
            };
        }

        async Task ApplyAsync(string spec)
        {
            busy = true;
            try
            {
                var ready = UpdateCore.Json.Deserialize<Ready>(File.ReadAllText(spec));
                var signed = new Envelope { Payload = ready.Payload, Signature = ready.Signature };
                // Verification runs before any waiting or applying; an exception from it reaches
                // the catch and is shown.
                UpdateCore.Verify(signed);
                status.Text = "Waiting for ALVIZO to close...";
                // A ParentPid of zero or less skips waiting.
                if (ready.ParentPid > 0)
                {
                    try
                    {
                        var process = Process.GetProcessById(ready.ParentPid);
                        try
                        {
                            // Waits up to 45000 ms (45 seconds) on a pool thread so the window
                            // stays responsive; a timeout aborts with this message.
                            if (!await Task.Run(() => process.WaitForExit(45000))) throw new Exception("ALVIZO did not close. Close both dashboards and retry.");
                        }
                        finally { process.Dispose(); }
                    }
                    catch (ArgumentException) { }
                }
                status.Text = "Applying verified update...";
                await Task.Run(() => UpdateCore.Apply(ready));
                // Cleared before Complete, because Complete may call Close and the Closing handler
                // would cancel it while busy.
                busy = false;
                Complete(ready.Target, ready.Restart);
            }
            catch (Exception ex)
            {
                // Cleared so the user can close the window after a failure.
                busy = false;
                status.Text = ex.Message;
                MessageBox.Show(this, ex.Message, "Update not completed", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        void Complete(string target, bool restart)
        {
            status.Text = "Update complete. Your existing records and licence were retained.";
            // With restart set, the executable in the target folder is started and the updater
            // closes; otherwise the result is shown in a dialog.
            if (restart) { Process.Start(new ProcessStartInfo(Path.Combine(target, "ALVIZO.exe")) { WorkingDirectory = target, UseShellExecute = true }); Close(); }
            else MessageBox.Show(this, status.Text, "ALVIZO", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
