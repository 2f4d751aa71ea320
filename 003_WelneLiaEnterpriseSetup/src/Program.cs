/*
 * A Windows Forms setup dialog lets the user pick a target folder, defaulting to a folder under
 * Program Files, and unpacks a zip payload found near the executable into it. Main starts the
 * form, and the Install button runs RunInstallAsync. That method asks FindPayload for the first
 * existing zip among three fixed locations, creates the target folder and extracts off the UI
 * thread with overwrite. It then reports success and closes, or shows the exception message.
 * Install stays disabled while this runs.
 */
using System.IO.Compression;
using System.Windows.Forms;

namespace WelneLia.Enterprise.Setup;

internal static class Program
{
    private const string Title = "WelneLia Enterprise Setup";
    private const string Lead = "Installiert Fleet-Server, Agent und Console (on-premises).";
    private const string Browse = "Durchsuchen…";
    private const string Install = "Installieren";
    private const string Cancel = "Abbrechen";
    private const string Done = "Installation abgeschlossen.";
    private const string MissingPayload =
        "Paket nicht gefunden (enterprise-payload.zip neben dem Setup).";
    private const string Fail = "Installation fehlgeschlagen: ";

    /// <summary>
    /// Windows Forms and the COM-based folder browser dialog need a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }

    private sealed class MainForm : Form
    {
        private readonly TextBox _path;
        private readonly Button _install;

        public MainForm()
        {
            Text = Title;
            Width = 520;
            Height = 220;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            var lead = new Label { Left = 16, Top = 16, Width = 470, Height = 40, Text = Lead };
            _path = new TextBox
            {
                Left = 16,
                Top = 70,
                Width = 360,
                Text = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    "WelneLia Enterprise")
            };
            var browse = new Button { Left = 386, Top = 68, Width = 100, Text = Browse };
            browse.Click += (_, _) =>
            {
                // The dialog opens at whatever path is typed in the box, and the using declaration
                // disposes it after each click.
                using var dialog = new FolderBrowserDialog { SelectedPath = _path.Text };
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    _path.Text = dialog.SelectedPath;
                }
            };
            _install = new Button { Left = 286, Top = 120, Width = 100, Text = Install };
            var cancel = new Button { Left = 396, Top = 120, Width = 90, Text = Cancel };
            cancel.Click += (_, _) => Close();
            _install.Click += async (_, _) => await RunInstallAsync();
            Controls.Add(lead);
            Controls.Add(_path);
            Controls.Add(browse);
            Controls.Add(_install);
            Controls.Add(cancel);
        }

        private async Task RunInstallAsync()
        {
            _install.Enabled = false;
            try
            {
                var payload = FindPayload();
                if (payload is null)
                {
                    MessageBox.Show(this, MissingPayload, Title,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // If trimming leaves an empty string, CreateDirectory throws, and the catch block
                // shows the error instead of installing.
                var target = _path.Text.Trim();
                Directory.CreateDirectory(target);
                // Extraction runs on a worker thread so the form keeps repainting. Archive files
                // replace existing ones, but files absent from the archive stay in the target
                // folder.
                await Task.Run(() => ZipFile.ExtractToDirectory(payload, target, overwriteFiles: true));
                MessageBox.Show(this, Done + Environment.NewLine + target, Title,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                // The form closes only on success. After a failure it stays open so the user can
                // change the path and retry.
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, Fail + ex.Message, Title,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // This also runs after the early return for a missing payload, so Install works
                // again once the zip is in place.
                _install.Enabled = true;
            }
        }

        /// <summary>
        /// Candidates are tried in order and null is returned if none exists. GetFullPath resolves
        /// "..": with base C:\Setup\bin\, the third candidate becomes
        /// C:\Setup\payload\enterprise-payload.zip.
        /// </summary>
        private static string? FindPayload()
        {
            var root = AppContext.BaseDirectory;
            var candidates = new[]
            {
                Path.Combine(root, "enterprise-payload.zip"),
                Path.Combine(root, "payload", "enterprise-payload.zip"),
                Path.Combine(root, "..", "payload", "enterprise-payload.zip"),
            };

            return candidates
                .Select(Path.GetFullPath)
                .FirstOrDefault(File.Exists);
        }
    }
}
