/*
 * Gates use of the program behind a license code that is checked against an online activation
 * endpoint and cached for ten minutes. EnsureAuthorized loads the code from a DPAPI-encrypted
 * per-user registry value, prompts through LicenseActivationForm when it is absent or rejected,
 * and posts it with a hashed machine identity via ValidateOnline. On success it persists the code
 * and a timestamp, and that timestamp later allows a three-day offline grace when the server
 * cannot be reached. The same reply carries update information, which EnsureAuthorized and
 * CheckForUpdates pass to an update dialog. LicenseActivationForm is the modal prompt, sizing
 * itself to DPI and the screen's working area once shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace IxleTia.ERechnungAssistent
{
    internal static class LicenseService
    {
        internal const string CurrentVersion = "1.6.0";
        private const string ApiUrl = "https://licensing.example/api/v1/activate";
        private const string RegistryPath = @"Software\IxleTia GmbH\TabellenFaktur\License";
        private const string LicenseEntropy = "TabellenFaktur";
        /// <summary>
        /// Time of the last successful authorization in this process; MinValue means none yet, so
        /// the ten-minute shortcut in EnsureAuthorized cannot apply before a first success.
        /// </summary>
        private static DateTime validatedThisSessionUtc = DateTime.MinValue;
        private static string lastStatus = "Noch nicht geprüft";
        /// <summary>
        /// Update version most recently offered, so an optional update is shown once per version
        /// per process rather than on every check.
        /// </summary>
        private static string lastOfferedUpdateVersion = "";

        /// <summary>
        /// WebClient whose only change is a 12-second timeout (milliseconds) on each request it
        /// creates, so a stalled server ends as a WebException instead of waiting for the default
        /// timeout.
        /// </summary>
        private sealed class TimeoutWebClient : WebClient
        {
            protected override WebRequest GetWebRequest(Uri address)
            {
                var request = base.GetWebRequest(address);
                request.Timeout = 12000;
                return request;
            }
        }

        internal static string StatusText { get { return lastStatus; } }

        /// <summary>
        /// True only when a stored code exists and decrypts; LoadLicenseCode returns null on any
        /// read or decrypt failure, so a corrupt value counts as no code.
        /// </summary>
        internal static bool HasStoredLicenseCode
        {
            get { return !String.IsNullOrWhiteSpace(LoadLicenseCode()); }
        }

        /// <summary>
        /// Compares the entered text with the last four characters of the stored code, ignoring
        /// case and surrounding whitespace; a stored "ABCD-12EF" accepts " 12ef ". Gives false with
        /// no stored code or when the trimmed input is not exactly four characters.
        /// </summary>
        internal static bool VerifyCurrentLicenseSuffix(string enteredSuffix)
        {
            string fullCode = LoadLicenseCode();
            string suffix = (enteredSuffix ?? "").Trim();
            if (String.IsNullOrWhiteSpace(fullCode) || suffix.Length != 4) return false;
            string trimmed = fullCode.Trim();
            if (trimmed.Length < 4) return false;
            return String.Equals(trimmed.Substring(trimmed.Length - 4), suffix, StringComparison.OrdinalIgnoreCase);
        }

        internal static bool EnsureAuthorized()
        {
            // A success within the last ten minutes skips the server round trip;
            // validatedThisSessionUtc is set only on the success paths below.
            if (DateTime.UtcNow - validatedThisSessionUtc < TimeSpan.FromMinutes(10)) return true;

            string code = LoadLicenseCode();
            // With no stored code the user is prompted; cancelling or submitting blank ends with
            // false.
            if (String.IsNullOrWhiteSpace(code))
            {
                code = AskForCode(null);
                if (String.IsNullOrWhiteSpace(code)) return false;
            }

            LicenseCheckResult result = ValidateOnline(code);
            // Offline grace applies only when the request failed below the HTTP level and a prior
            // online success is at most three days old; this path does not refresh the stored
            // timestamp, so grace ends three days after the last online success.
            if (!result.Success && result.NetworkFailure && HasOfflineGrace())
            {
                lastStatus = "Lizenz gültig · Offline-Modus";
                validatedThisSessionUtc = DateTime.UtcNow;
                return true;
            }

            // A rejection, or a network failure without grace, gives one retry: the dialog shows
            // the server's message, and a second failure is reported in a message box and denies
            // access.
            if (!result.Success)
            {
                string newCode = AskForCode(result.Message);
                if (String.IsNullOrWhiteSpace(newCode)) return false;
                result = ValidateOnline(newCode);
                if (!result.Success)
                {
                    MessageBox.Show(result.Message, "TabellenFaktura – Freischaltung", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                code = newCode;
            }

            // The success timestamp saved next is what HasOfflineGrace measures against.
            SaveLicenseCode(code);
            SaveLastSuccess();
            // A non-empty ExpiresAt marks a time-limited license; ValidateOnline has already
            // reordered it into day.month.year form.
            lastStatus = String.IsNullOrEmpty(result.ExpiresAt) ? "Lizenz aktiv · 1 PC" : "Testlizenz aktiv bis " + result.ExpiresAt;
            if (result.UpdateAvailable)
            {
                // An optional update is offered once per version per process; a required one is
                // offered on every check and then denies access, leaving the session cache unset
                // so the next call contacts the server again.
                bool isNewVersion = !String.Equals(lastOfferedUpdateVersion, result.UpdateVersion, StringComparison.OrdinalIgnoreCase);
                if (result.UpdateRequired || isNewVersion)
                {
                    lastOfferedUpdateVersion = result.UpdateVersion ?? "";
                    OfferUpdate(result);
                }
                if (result.UpdateRequired) return false;
            }
            validatedThisSessionUtc = DateTime.UtcNow;
            return true;
        }

        /// <summary>
        /// Posts the code, machine hash, machine name and app version as JSON and maps the reply to
        /// a LicenseCheckResult. Failures come back as a result rather than an exception, with
        /// NetworkFailure telling EnsureAuthorized whether offline grace may apply.
        /// </summary>
        private static LicenseCheckResult ValidateOnline(string code)
        {
            try
            {
                // OR-ing adds TLS 1.2 to the enabled protocols without removing others; the
                // setting is process-wide.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var payload = new Dictionary<string, object>();
                payload["license_code"] = code.Trim();
                payload["machine_hash"] = MachineHash();
                payload["machine_name"] = Environment.MachineName;
                payload["app_version"] = CurrentVersion;
                payload["download_mode"] = "public";

                var serializer = new JavaScriptSerializer();
                string json = serializer.Serialize(payload);
                using (var client = new TimeoutWebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                    string response = client.UploadString(ApiUrl, "POST", json);
                    var root = serializer.Deserialize<Dictionary<string, object>>(response);
                    // A reply without a true "ok" is a rejection, not a network failure, so no
                    // offline grace follows; the server's "error" text is shown if present.
                    if (!ReadBool(root, "ok"))
                        return LicenseCheckResult.Fail(ReadString(root, "error", "Der Freischaltcode konnte nicht bestätigt werden."), false);

                    var result = new LicenseCheckResult { Success = true };
                    var license = ReadObject(root, "license");
                    result.ExpiresAt = ReadString(license, "expires_at", String.Empty);
                    // Reorders an ISO-style "YYYY-MM-DD..." value to "DD.MM.YYYY" using the fixed
                    // offsets 8, 5 and 0.
                    if (!String.IsNullOrEmpty(result.ExpiresAt) && result.ExpiresAt.Length >= 10)
                        result.ExpiresAt = result.ExpiresAt.Substring(8, 2) + "." + result.ExpiresAt.Substring(5, 2) + "." + result.ExpiresAt.Substring(0, 4);

                    // A missing "update" or "license" object becomes an empty dictionary through
                    // ReadObject, so the flags read as false and the strings as empty.
                    var update = ReadObject(root, "update");
                    result.UpdateAvailable = ReadBool(update, "available");
                    result.UpdateRequired = ReadBool(update, "required");
                    result.UpdateVersion = ReadString(update, "version", String.Empty);
                    result.DownloadUrl = ReadString(update, "download_url", String.Empty);
                    result.UpdateSha256 = ReadString(update, "sha256", String.Empty);
                    result.UpdateNotes = ReadString(update, "notes", String.Empty);
                    return result;
                }
            }
            catch (WebException ex)
            {
                string serverMessage = TryReadServerError(ex);
                // ProtocolError means the server answered with an HTTP error status, which is
                // treated as a rejection; timeouts, name resolution and connection failures count
                // as network failures eligible for offline grace.
                bool network = ex.Status != WebExceptionStatus.ProtocolError;
                return LicenseCheckResult.Fail(String.IsNullOrWhiteSpace(serverMessage) ? "Der Lizenzserver ist gerade nicht erreichbar. Bitte prüfen Sie Ihre Internetverbindung." : serverMessage, network);
            }
            catch (Exception ex)
            {
                // Any other exception, including an unparsable reply, is classed as a network
                // failure and can therefore fall back to offline grace.
                return LicenseCheckResult.Fail("Die Lizenzprüfung ist fehlgeschlagen. " + ex.Message, true);
            }
        }

        /// <summary>
        /// Shows the activation dialog prefilled with the stored code and the given error text;
        /// returns the trimmed code on OK and null on cancel.
        /// </summary>
        private static string AskForCode(string error)
        {
            using (var dialog = new LicenseActivationForm(LoadLicenseCode(), error))
            {
                return dialog.ShowDialog() == DialogResult.OK ? dialog.LicenseCode : null;
            }
        }

        /// <summary>
        /// Runs the same online validation as EnsureAuthorized but uses only its update part; it
        /// saves neither the code nor the session time. Message boxes appear only when
        /// userInitiated is true, so background checks stay silent.
        /// </summary>
        internal static void CheckForUpdates(bool userInitiated)
        {
            string code = LoadLicenseCode();
            if (String.IsNullOrWhiteSpace(code))
            {
                if (userInitiated) MessageBox.Show("Bitte schalte TabellenFaktura zuerst mit deinem persönlichen Freischaltcode frei.", "Nach Updates suchen", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            LicenseCheckResult result = ValidateOnline(code);
            if (!result.Success)
            {
                if (userInitiated) MessageBox.Show(result.Message, "Updateprüfung nicht möglich", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (!result.UpdateAvailable)
            {
                if (userInitiated) MessageBox.Show("Du verwendest bereits die aktuelle Version " + CurrentVersion + ".", "TabellenFaktura ist aktuell", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Recording the version here stops EnsureAuthorized from offering the same optional
            // update again in this process.
            lastOfferedUpdateVersion = result.UpdateVersion ?? "";
            OfferUpdate(result);
        }

        /// <summary>
        /// Any exception from building or showing the update dialog is reported in a message box
        /// instead of propagating into the license check.
        /// </summary>
        private static void OfferUpdate(LicenseCheckResult result)
        {
            try
            {
                using (var update = new UpdateAvailableForm(result.DownloadUrl, result.UpdateVersion, result.UpdateSha256, result.UpdateRequired))
                    update.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Die Downloadadresse konnte nicht angezeigt werden. " + ex.Message, "Update nicht verfügbar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Derives a device identifier: SHA-256 over the Windows MachineGuid, the machine name and
        /// a fixed suffix, rendered as 64 lowercase hex characters. If the registry read fails, the
        /// GUID part is empty and the hash then rests on the machine name alone.
        /// </summary>
        private static string MachineHash()
        {
            string machineGuid = String.Empty;
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    machineGuid = Convert.ToString(key == null ? null : key.GetValue("MachineGuid"));
            }
            catch { }
            string value = machineGuid + "|" + Environment.MachineName + "|TabellenFaktur";
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(value));
                var sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Encrypts the trimmed code with DPAPI for the current Windows user plus fixed entropy and
        /// stores it as Base64; another user account cannot decrypt it, and LoadLicenseCode then
        /// reports no code.
        /// </summary>
        private static void SaveLicenseCode(string code)
        {
            byte[] plain = Encoding.UTF8.GetBytes(code.Trim());
            byte[] encrypted = ProtectedData.Protect(plain, Encoding.UTF8.GetBytes(LicenseEntropy), DataProtectionScope.CurrentUser);
            using (RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryPath))
                key.SetValue("Code", Convert.ToBase64String(encrypted), RegistryValueKind.String);
        }

        /// <summary>
        /// Reverses SaveLicenseCode; a missing key, empty value, bad Base64 or failed decryption
        /// all yield null.
        /// </summary>
        private static string LoadLicenseCode()
        {
            try
            {
                using (RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryPath))
                {
                    string encoded = Convert.ToString(key == null ? null : key.GetValue("Code"));
                    if (String.IsNullOrWhiteSpace(encoded)) return null;
                    byte[] encrypted = Convert.FromBase64String(encoded);
                    byte[] plain = ProtectedData.Unprotect(encrypted, Encoding.UTF8.GetBytes(LicenseEntropy), DataProtectionScope.CurrentUser);
                    return Encoding.UTF8.GetString(plain);
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Stores the current UTC time in round-trip "O" format so HasOfflineGrace can parse it
        /// back exactly.
        /// </summary>
        private static void SaveLastSuccess()
        {
            using (RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryPath))
                key.SetValue("LastSuccessUtc", DateTime.UtcNow.ToString("O"), RegistryValueKind.String);
        }

        /// <summary>
        /// True when the stored timestamp parses and is at most three days old; a missing or
        /// unparsable value or a registry error gives false. TryParse reads the "O" string's Z
        /// suffix into local time, so ToUniversalTime converts it back before it is compared with
        /// UtcNow.
        /// </summary>
        private static bool HasOfflineGrace()
        {
            try
            {
                using (RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryPath))
                {
                    DateTime last;
                    return DateTime.TryParse(Convert.ToString(key == null ? null : key.GetValue("LastSuccessUtc")), out last) && DateTime.UtcNow - last.ToUniversalTime() <= TimeSpan.FromDays(3);
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Reads the JSON body of an HTTP error reply and returns its "error" field; any failure
        /// yields null so the caller uses its generic unreachable-server message.
        /// </summary>
        private static string TryReadServerError(WebException exception)
        {
            try
            {
                if (exception.Response == null) return null;
                using (var stream = exception.Response.GetResponseStream())
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    var serializer = new JavaScriptSerializer();
                    var root = serializer.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                    return ReadString(root, "error", null);
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the nested object, or an empty dictionary when the key is absent or its value is
        /// null or not an object, so callers can chain reads without null checks.
        /// </summary>
        private static Dictionary<string, object> ReadObject(Dictionary<string, object> value, string key)
        {
            if (value != null && value.ContainsKey(key)) return value[key] as Dictionary<string, object> ?? new Dictionary<string, object>();
            return new Dictionary<string, object>();
        }

        /// <summary>
        /// The fallback covers missing and null keys; any other value goes through
        /// Convert.ToString, so numbers and booleans come back as text.
        /// </summary>
        private static string ReadString(Dictionary<string, object> value, string key, string fallback)
        {
            if (value == null || !value.ContainsKey(key) || value[key] == null) return fallback;
            return Convert.ToString(value[key]);
        }

        /// <summary>
        /// Missing, null or unconvertible values read as false; Convert.ToBoolean accepts real
        /// booleans and "true"/"false" strings.
        /// </summary>
        private static bool ReadBool(Dictionary<string, object> value, string key)
        {
            if (value == null || !value.ContainsKey(key) || value[key] == null) return false;
            try { return Convert.ToBoolean(value[key]); } catch { return false; }
        }

        /// <summary>
        /// Outcome of one online check. Fail sets only Success, Message and NetworkFailure; the
        /// license and update fields are filled only on success.
        /// </summary>
        private sealed class LicenseCheckResult
        {
            internal bool Success;
            internal bool NetworkFailure;
            internal string Message;
            internal string ExpiresAt;
            internal bool UpdateAvailable;
            internal bool UpdateRequired;
            internal string UpdateVersion;
            internal string DownloadUrl;
            internal string UpdateSha256;
            internal string UpdateNotes;
            internal static LicenseCheckResult Fail(string message, bool networkFailure) { return new LicenseCheckResult { Success = false, Message = message, NetworkFailure = networkFailure }; }
        }
    }

    /// <summary>
    /// Modal prompt for the license code; it closes with OK only when the box is not blank, and
    /// LicenseCode then returns the trimmed text.
    /// </summary>
    internal sealed class LicenseActivationForm : Form
    {
        private readonly PaddedTextBox codeBox;
        private bool hasError;
        private readonly Panel scrollHost;
        private readonly TableLayoutPanel content;
        private readonly FlowLayoutPanel footer;
        private readonly Panel codeFrame;
        private readonly Label title, intro, privacy, errorLabel;
        internal string LicenseCode { get { return codeBox.Text.Trim(); } }
        internal LicenseActivationForm(string currentCode, string error)
        {
            // hasError sets the starting height and the error label's visibility, and raises the
            // base height used in FitForScale.
            this.hasError = !String.IsNullOrWhiteSpace(error);
            Text = "TabellenFaktura freischalten";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            ClientSize = new Size(820, hasError ? 610 : 540);
            BackColor = Color.White;
            ForeColor = Color.FromArgb(19, 43, 69);
            Font = new Font("Segoe UI", 10F);
            BrandResources.Apply(this);

            var root = new TableLayoutPanel { Dock = DockStyle.Fill, Margin = new Padding(0), Padding = new Padding(0), ColumnCount = 1 };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowCount = 2;
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            scrollHost = new Panel { Name = "LicenseScrollHost", Dock = DockStyle.Fill, AutoScroll = false, BackColor = Color.White, Margin = new Padding(0), Padding = new Padding(30, 20, 30, 10) };
            // Content docks to the top and auto-sizes so FitForScale can measure its preferred
            // height; scrolling is switched on there only when that height exceeds the screen
            // limit.
            content = new TableLayoutPanel { Name="LicenseContent", Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0), Padding = new Padding(0), ColumnCount = 1, RowCount = 6 };
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            for (int i = 0; i < content.RowCount; i++) content.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            title = new Label { Name="LicenseTitle", Text="TabellenFaktura freischalten", Font = new Font("Segoe UI Semibold", 20F), AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 14) };
            intro = new Label { Text="Geben Sie den persönlichen Freischaltcode aus Ihrer E-Mail ein. Die Lizenz wird mit diesem PC verbunden.", AutoSize = true, Dock = DockStyle.Fill, ForeColor = Color.FromArgb(74, 96, 118), Margin = new Padding(2, 0, 2, 14) };
            var labelCode = new Label { Text="Freischaltcode", AutoSize = true, Dock = DockStyle.Fill, Font = new Font("Segoe UI Semibold", 10F), Margin = new Padding(2, 0, 2, 5) };
            // Typed characters are converted to upper case; the box has no border of its own
            // because codeFrame supplies one.
            codeBox = new PaddedTextBox { Name="LicenseCode", Text = currentCode ?? String.Empty, CharacterCasing = CharacterCasing.Upper, Dock = DockStyle.Fill, MinimumSize = new Size(0, 44), Font = new Font("Consolas", 13F), BorderStyle = BorderStyle.None, BackColor = Color.White, Margin = new Padding(0) };
            // The fixed 52-pixel frame with 2-pixel padding lets its blue background show as a
            // border around the borderless text box.
            codeFrame = new Panel { Name="LicenseCodeFrame", Dock = DockStyle.Fill, MinimumSize = new Size(0, 52), MaximumSize = new Size(0, 52), BackColor = Color.FromArgb(38, 126, 188), Padding = new Padding(2), Margin = new Padding(2, 0, 2, 14) };
            codeFrame.Controls.Add(codeBox);
            privacy = new Label { Text="Übertragen werden ausschließlich Freischaltcode, Gerätekennung und Programmversion. Rechnungsinhalte werden nicht übertragen.", AutoSize = true, Dock = DockStyle.Fill, ForeColor = Color.FromArgb(74, 96, 118), Font = new Font("Segoe UI", 9F), Margin = new Padding(2, 0, 2, 6) };
            content.Controls.Add(title, 0, 0); content.Controls.Add(intro, 0, 1); content.Controls.Add(labelCode, 0, 2); content.Controls.Add(codeFrame, 0, 3); content.Controls.Add(privacy, 0, 4);
            errorLabel = new Label { Name="LicenseValidationError", Text = error ?? String.Empty, AutoSize = true, Dock = DockStyle.Fill, ForeColor = Color.FromArgb(194, 65, 58), BackColor = Color.FromArgb(255, 242, 242), Padding = new Padding(8, 6, 8, 6), Margin = new Padding(2, 0, 2, 6), Visible = hasError };
            content.Controls.Add(errorLabel, 0, 5);

            // RightToLeft flow puts the first-added OK button at the right edge with Cancel to its
            // left.
            footer = new FlowLayoutPanel { Name="LicenseFooter", AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Margin = new Padding(0), Padding = new Padding(30, 12, 2, 12), BackColor = Color.FromArgb(247, 249, 251) };
            var ok = new Button { Name="LicenseActivate", Text="Freischalten", AutoSize = false, Size = new Size(132, 42), MinimumSize = new Size(132, 42), BackColor = Color.FromArgb(18, 153, 106), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Margin = new Padding(8, 0, 0, 0) };
            var cancel = new Button { Name="LicenseCancel", Text="Abbrechen", DialogResult = System.Windows.Forms.DialogResult.Cancel, AutoSize = false, Size = new Size(132, 42), MinimumSize = new Size(132, 42), FlatStyle = FlatStyle.Flat, Margin = new Padding(0) };
            ok.FlatAppearance.BorderSize = 0;
            PrimaryButtonStyle.Configure(ok);
            // Blank input keeps the dialog open with an inline error instead of returning OK.
            ok.Click += (sender, args) =>
            {
                if (String.IsNullOrWhiteSpace(codeBox.Text)) { ShowValidationError("Bitte gib deinen persönlichen Freischaltcode ein."); return; }
                DialogResult = System.Windows.Forms.DialogResult.OK; Close();
            };
            footer.Controls.Add(ok); footer.Controls.Add(cancel);
            scrollHost.Controls.Add(content);
            root.Controls.Add(scrollHost, 0, 0);
            root.Controls.Add(footer, 0, 1);
            Controls.Add(root);
            AcceptButton = ok; CancelButton = cancel;
            // Label wrap widths follow the scroll host's width so text rewraps whenever the dialog
            // is resized.
            scrollHost.ClientSizeChanged += (sender, args) => UpdateTextWidths();
            // Deferred with BeginInvoke so fitting runs after the form is shown and its DPI is
            // known; the scale never drops below 1, and DPI changes rerun the same fitting on the
            // form's current screen.
            Shown += (sender, args) => BeginInvoke(new Action(() => { ResponsiveLayout.Apply(this); FitForScale(Math.Max(1f, ResponsiveLayout.DeviceDpi(this) / 96f), Screen.FromPoint(Cursor.Position).WorkingArea); codeBox.Focus(); codeBox.SelectAll(); }));
            ResponsiveLayout.OnDpiChanged(this, (sender, args) => BeginInvoke(new Action(() => { ResponsiveLayout.Apply(this); FitForScale(Math.Max(1f, ResponsiveLayout.DeviceDpi(this) / 96f), Screen.FromControl(this).WorkingArea); })));
        }

        /// <summary>
        /// Sizes and centers the dialog. Width starts at 680 scaled pixels or the title's measured
        /// width plus padding, capped at 80% of the working area but not below 680 nor above the
        /// area itself. At scale 1.5 on a 1920-wide area the natural width is 1020 and the cap
        /// 1536, so 1020 is used unless the title is wider.
        /// </summary>
        internal void FitForScale(float scale, Rectangle workingArea)
        {
            scale = Math.Max(1f, scale);
            int frameWidth = Math.Max(0, Width - ClientSize.Width);
            int frameHeight = Math.Max(0, Height - ClientSize.Height);
            int maxWidth = Math.Min(workingArea.Width, Math.Max(680, (int)Math.Round(workingArea.Width * 0.8f)));
            int maxHeight = Math.Min(workingArea.Height, Math.Max(540, (int)Math.Round(workingArea.Height * 0.94f)));
            var titleEstimate = TextRenderer.MeasureText(title.Text, title.Font);
            int titleNaturalWidth = titleEstimate.Width;
            int naturalWidth = Math.Max((int)Math.Round(680f * scale), titleNaturalWidth + scrollHost.Padding.Horizontal + frameWidth + 32);
            int width = Math.Min(naturalWidth, maxWidth);
            MinimumSize = Size.Empty;
            Size = new Size(width, Math.Min(Height, maxHeight));
            UpdateTextWidths();
            content.PerformLayout(); footer.PerformLayout();
            int contentHeight = content.GetPreferredSize(new Size(Math.Max(320, content.Width), 0)).Height;
            int footerHeight = footer.GetPreferredSize(new Size(Math.Max(320, ClientSize.Width), 0)).Height;
            // Window height needed: content, the scroll host's vertical padding, footer, window
            // chrome and 8 pixels of slack.
            int required = contentHeight + scrollHost.Padding.Vertical + footerHeight + frameHeight + 8;
            // When the content is too tall for the height cap, widening to the maximum reduces
            // wrapping, and the height is measured again.
            if (required > maxHeight && width < maxWidth)
            {
                width = maxWidth;
                Size = new Size(width, Math.Min(Height, maxHeight));
                UpdateTextWidths();
                content.PerformLayout();
                contentHeight = content.GetPreferredSize(new Size(Math.Max(320, content.Width), 0)).Height;
                footerHeight = footer.GetPreferredSize(new Size(Math.Max(320, ClientSize.Width), 0)).Height;
                required = contentHeight + scrollHost.Padding.Vertical + footerHeight + frameHeight + 8;
            }
            // Height floor grows with scale only up to 1.35×: 410 × 1.35 rounds to 554 without an
            // error, 470 × 1.35 to 635 with one.
            int desiredHeight = (int)Math.Round((hasError ? 470f : 410f) * Math.Min(scale, 1.35f));
            int height = Math.Min(maxHeight, Math.Max(desiredHeight, required));
            Size = new Size(width, height);
            UpdateTextWidths();
            // Deferred so the footer and input frame have their final widths before the padding is
            // compared.
            BeginInvoke(new Action(AlignFooterToInput));
            // Scrolling is enabled only when the content cannot fit within the height cap.
            scrollHost.AutoScroll = required > maxHeight;
            SetDesktopLocation(workingArea.Left + Math.Max(0, (workingArea.Width - width) / 2), workingArea.Top + Math.Max(0, (workingArea.Height - height) / 2));
        }

        /// <summary>
        /// Wrap width is the scroll host's client width minus its 60 pixels of horizontal padding
        /// and 4 more, never below 320.
        /// </summary>
        private void UpdateTextWidths()
        {
            int width = Math.Max(320, scrollHost.ClientSize.Width - scrollHost.Padding.Horizontal - 4);
            content.Width = width;
            title.MaximumSize = new Size(width, 0);
            intro.MaximumSize = new Size(width, 0);
            privacy.MaximumSize = new Size(width, 0);
            if (errorLabel != null) errorLabel.MaximumSize = new Size(width, 0);
        }

        private void AlignFooterToInput()
        {
            if (IsDisposed || codeFrame == null || footer == null || codeFrame.Width <= 0 || footer.Width <= 0) return;
            // The footer's right padding is set to the scroll host's right padding plus the input
            // frame's right margin so the buttons end flush with the input.
            int rightBoundary = Math.Max(0, scrollHost.Padding.Right + codeFrame.Margin.Right);
            var padding = footer.Padding;
            if (padding.Right != rightBoundary) footer.Padding = new Padding(padding.Left, padding.Top, rightBoundary, padding.Bottom);
        }

        /// <summary>
        /// Showing the error grows the content, so the dialog is refitted for the current DPI and
        /// screen.
        /// </summary>
        private void ShowValidationError(string message)
        {
            hasError = true;
            errorLabel.Text = message;
            errorLabel.Visible = true;
            codeBox.Focus();
            codeBox.SelectAll();
            ResponsiveLayout.Apply(this);
            FitForScale(Math.Max(1f, ResponsiveLayout.DeviceDpi(this) / 96f), Screen.FromControl(this).WorkingArea);
        }
    }
}
