/*
 * Builds a fixed dialog with a header, a body and a button footer that offers an update. The
 * install button runs Install, which downloads the setup into a folder under the temp path and
 * compares its hash from InvoiceJournalStore.HashFile with the expected SHA-256, ignoring case.
 * The file is started through the shell only when the two match. The client field is shared with
 * the FormClosing handler and is set only while a download runs, so closing the window then
 * cancels the download. ShowFailure puts the window back into a state where the user can try again
 * or close it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Windows.Forms;

namespace IxleTia.ERechnungAssistent
{
    /// <summary>
    /// Offers a released version, downloads its setup, checks the file against the published
    /// SHA-256 and starts it only when they match. A required update offers no "later".
    /// </summary>
    internal sealed class UpdateAvailableForm : Form
    {
        /// <summary>
        /// Absolute by construction; it supplies both the address shown to the user and the name of
        /// the downloaded file.
        /// </summary>
        private readonly Uri downloadUri;
        private readonly string version;
        /// <summary>
        /// When this is empty, Install deletes every download and never starts it.
        /// </summary>
        private readonly string expectedSha256;
        private readonly Label status;
        private readonly ProgressBar progress;
        private readonly Button install;
        private readonly Button later;
        /// <summary>
        /// Non-null only from the start of a download until it ends or fails, which is the window
        /// in which closing the form has something to cancel.
        /// </summary>
        private WebClient client;

        /// <summary>
        /// A download address that is no absolute URI throws; LicenseService reports that instead
        /// of showing the window.
        /// </summary>
        internal UpdateAvailableForm(string downloadUrl, string updateVersion, string sha256, bool required)
        {
            downloadUri = new Uri((downloadUrl ?? "").Trim(), UriKind.Absolute);
            // Whitespace-only or null gives "", and the header then says "Eine neue Version"
            // instead of a version number.
            version = string.IsNullOrWhiteSpace(updateVersion) ? "" : updateVersion.Trim();
            expectedSha256 = (sha256 ?? "").Trim();

            Text = "Update verfügbar – TabellenFaktura";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            ClientSize = new Size(700, 420);
            BackColor = Color.White;
            ForeColor = Color.FromArgb(19, 43, 69);
            Font = new Font("Segoe UI", 10F);
            BrandResources.Apply(this);

            // Three rows: the header sizes to its content, the body takes all remaining height,
            // and the footer sizes to its buttons.
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Margin = Padding.Empty, Padding = Padding.Empty };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(root);

            Control header = CustomerUi.CreateHeader(
                required ? "Update erforderlich" : "Update verfügbar",
                (version.Length == 0 ? "Eine neue Version" : "Version " + version) + " von TabellenFaktura steht bereit. Installiert ist Version " + LicenseService.CurrentVersion + ".",
                "UpdateTitle",
                "UpdateSubtitle");
            root.Controls.Add(header, 0, 0);

            TableLayoutPanel body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(28, 20, 28, 10), Margin = Padding.Empty };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            for (int i = 0; i < 4; i++) body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            body.Controls.Add(new Label
            {
                Text = required
                    ? "Dieses Update ist erforderlich. Bis es installiert ist, bleiben die Funktionen von TabellenFaktura gesperrt."
                    : "Das Update kann jetzt oder später installiert werden.",
                AutoSize = true,
                Dock = DockStyle.Fill,
                MaximumSize = new Size(640, 0),
                Margin = new Padding(0, 0, 0, 12)
            }, 0, 0);
            body.Controls.Add(new Label
            {
                Name = "UpdateAddress",
                Text = "Download: " + downloadUri.AbsoluteUri,
                AutoSize = true,
                Dock = DockStyle.Fill,
                MaximumSize = new Size(640, 0),
                ForeColor = Color.FromArgb(74, 96, 118),
                Margin = new Padding(0, 0, 0, 12)
            }, 0, 1);
            progress = new ProgressBar { Name = "UpdateProgress", Dock = DockStyle.Fill, Height = 18, Visible = false, Margin = new Padding(0, 0, 0, 8) };
            body.Controls.Add(progress, 0, 2);
            status = new Label { Name = "UpdateStatus", AutoSize = true, Dock = DockStyle.Fill, MaximumSize = new Size(640, 0), Margin = Padding.Empty };
            body.Controls.Add(status, 0, 3);
            root.Controls.Add(body, 0, 1);

            // RightToLeft flow puts the first control added (install) at the right edge and the
            // later button to its left.
            FlowLayoutPanel footer = new FlowLayoutPanel { Name = "UpdateFooter", Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(28, 12, 28, 12), Margin = Padding.Empty, BackColor = Color.FromArgb(245, 248, 251) };
            install = InvoiceManagementSettingsForm.FormButton("UpdateInstall", "Herunterladen und installieren", true, 240);
            install.Click += Install;
            // A required update has nothing to put off: its other button only closes the window,
            // and TabellenFaktura stays locked.
            later = InvoiceManagementSettingsForm.FormButton("UpdateLater", required ? "Schließen" : "Später", false, 130);
            // This DialogResult lets the button close the modal dialog with Cancel without needing
            // its own click handler.
            later.DialogResult = DialogResult.Cancel;
            footer.Controls.Add(install);
            footer.Controls.Add(later);
            root.Controls.Add(footer, 0, 2);
            AcceptButton = install;
            CancelButton = later;
            Shown += delegate { ResponsiveLayout.Apply(this); };
            // If no download is running, client is null and closing does nothing extra.
            FormClosing += delegate { if (client != null) client.CancelAsync(); };
        }

        /// <summary>
        /// async void because it is an event handler; every exception after the try begins is
        /// caught inside, so none escapes to the message loop.
        /// </summary>
        private async void Install(object sender, EventArgs args)
        {
            // Both buttons stay disabled until success or ShowFailure, so a second click cannot
            // start another download while one is running.
            install.Enabled = false;
            later.Enabled = false;
            progress.Value = 0;
            progress.Visible = true;
            status.ForeColor = ForeColor;
            status.Text = "Das Update wird heruntergeladen …";
            // The name is the last path segment of the URI, e.g. ".../TabellenFaktura-Setup.exe".
            // A URI ending in "/" gives an empty name, and that case or any invalid character
            // falls back to the fixed name.
            string fileName = Path.GetFileName(downloadUri.LocalPath);
            if (string.IsNullOrWhiteSpace(fileName) || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                fileName = "TabellenFaktura-Setup.exe";
            string folder = Path.Combine(Path.GetTempPath(), "TabellenFaktura-Update");
            string path = Path.Combine(folder, fileName);
            try
            {
                Directory.CreateDirectory(folder);
                using (client = new WebClient())
                {
                    // The percentage is clamped to 0–100, the ProgressBar's default range, so
                    // Value never receives an out-of-range number.
                    client.DownloadProgressChanged += (s, e) => progress.Value = Math.Max(0, Math.Min(100, e.ProgressPercentage));
                    await client.DownloadFileTaskAsync(downloadUri, path);
                }
                // Cleared once the using block has disposed the client, so a later close does not
                // call CancelAsync on it.
                client = null;
                // The file is refused when no checksum was published or it does not match; it
                // is deleted so it cannot be started by hand either.
                if (expectedSha256.Length == 0 || !string.Equals(InvoiceJournalStore.HashFile(path), expectedSha256, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(path);
                    ShowFailure("Die heruntergeladene Datei stimmt nicht mit der veröffentlichten SHA-256-Prüfsumme überein und wurde gelöscht. Das Update wurde nicht gestartet.");
                    return;
                }
                status.Text = "Die Prüfsumme stimmt. Die Installation wird gestartet …";
                // Shell execution lets the operating system open the downloaded file as it would
                // on a double-click.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                // OK tells the caller that the installer was started. Closing here also disposes
                // nothing the running installer needs, since the file stays on disk.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception exception)
            {
                // This catch also covers a failure to create the folder, to hash or delete the
                // file, or to start the process, not only a failed download.
                client = null;
                // A download cancelled by closing the window needs no message.
                if (IsDisposed || (exception is WebException web && web.Status == WebExceptionStatus.RequestCanceled)) return;
                ShowFailure("Das Update konnte nicht heruntergeladen oder gestartet werden. " + exception.Message);
            }
        }

        /// <summary>
        /// Called only from Install. It hides the progress bar, shows the message in red and
        /// re-enables both buttons, so the user can retry or close.
        /// </summary>
        private void ShowFailure(string message)
        {
            progress.Visible = false;
            status.ForeColor = Color.FromArgb(190, 36, 36);
            status.Text = message;
            install.Enabled = true;
            later.Enabled = true;
        }
    }
}
