using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace IxleTia.ERechnungAssistent
{
    /// <summary>
    /// The e-mail window in two modes. As the settings window (ribbon) it edits sending account,
    /// signature, message format and the subject and body templates, previews them with an example
    /// invoice and saves them per storage scope. As the draft window (result windows) it shows the
    /// same choices for the finished invoice and creates the Outlook draft with the invoice file
    /// attached. Errors stay inside the window in the status line.
    /// </summary>
    internal sealed class EmailDraftForm : Form
    {
        private static readonly Color Navy = Color.FromArgb(27, 52, 82);
        private static readonly Color Ink = Color.FromArgb(19, 43, 69);
        private static readonly Color Muted = Color.FromArgb(74, 96, 118);
        private static readonly Color SectionSurface = Color.FromArgb(247, 250, 253);
        private static readonly Color ErrorText = Color.FromArgb(176, 45, 45);
        private static readonly Color SuccessText = Color.FromArgb(31, 111, 78);

        private readonly EmailInvoiceContext context;
        private readonly bool settingsOnly;
        private readonly object workbook;
        private readonly PaddedComboBox storageScope;
        private readonly PaddedComboBox account;
        private readonly PaddedComboBox signatureMode;
        private readonly PaddedComboBox signatureName;
        private readonly PaddedComboBox messageFormat;
        private readonly PaddedTextBox recipient;
        private readonly PaddedTextBox subjectTemplate;
        private readonly TextBox bodyTemplate;
        private readonly PaddedTextBox previewSubject;
        private readonly TextBox previewBody;
        private readonly Label outlookHint;
        private readonly Label status;
        private TextBox placeholderTarget;
        private EmailTemplateSettings loaded = new EmailTemplateSettings();
        private List<OutlookAccountInfo> outlookAccounts = new List<OutlookAccountInfo>();
        private List<OutlookSignatureInfo> outlookSignatures = new List<OutlookSignatureInfo>();
        private bool outlookRead;

        /// <summary>
        /// settingsOnly opens the settings window (ribbon): no recipient, no draft button, and saving
        /// closes the window. Otherwise it is the draft window for the given invoice. isEditing
        /// only decides where the cursor starts: true puts it into the message template, ready to
        /// type; false leaves it on the first field.
        /// </summary>
        internal EmailDraftForm(EmailInvoiceContext context, bool settingsOnly = false, bool isEditing = false, object workbook = null)
        {
            this.context = context ?? new EmailInvoiceContext();
            this.settingsOnly = settingsOnly;
            this.workbook = workbook;
            Text = (settingsOnly ? "E-Mail-Einstellungen" : "E-Mail-Entwurf") + " – TabellenFaktura";
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            ForeColor = Ink;
            Font = new Font("Segoe UI", 10f);
            // Sizes below are logical at 96 DPI and scale with the screen.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            BrandResources.Apply(this);
            WindowSizeStore.Configure(this, WindowLayoutProfiles.EmailDraft, null, null);

            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(root);
            root.Controls.Add(CustomerUi.CreateHeader(
                settingsOnly ? "E-Mail-Einstellungen" : "Rechnung per E-Mail senden",
                settingsOnly ? "Konto, Signatur und Textvorlagen für Rechnungs-E-Mails in Outlook festlegen." : "Outlook-Entwurf mit der Rechnung als Anlage vorbereiten.",
                "EmailTitle",
                "EmailSubtitle"), 0, 0);

            // The sections keep their natural height in a scrolling host, so a larger window adds
            // space below them instead of stretching the text areas.
            Panel scrollHost = new Panel
            {
                Name = "EmailContent",
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Padding = new Padding(28, 20, 28, 8),
                Margin = Padding.Empty
            };
            TableLayoutPanel content = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 3,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            for (int i = 0; i < 3; i++)
                content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            scrollHost.Controls.Add(content);
            root.Controls.Add(scrollHost, 0, 1);

            storageScope = NewComboBox("EmailStorageScope");
            foreach (SettingsStorageOption option in ScopedSettingsStore.Options(workbook))
                storageScope.Items.Add(option);
            // Options lists the central scope first and the workbook second.
            storageScope.SelectedIndex = ScopedSettingsStore.GetSelectedScope("email", SettingsStorageScope.Central) == SettingsStorageScope.Workbook ? 1 : 0;
            account = NewComboBox("EmailAccount");
            signatureMode = NewComboBox("EmailSignatureMode");
            signatureMode.Items.Add(new Choice("automatic", "Automatisch passend zum Konto"));
            signatureMode.Items.Add(new Choice("specific", "Bestimmte Signatur"));
            signatureMode.Items.Add(new Choice("none", "Keine Signatur"));
            signatureName = NewComboBox("EmailSignatureName");
            outlookHint = new Label
            {
                Name = "EmailOutlookHint",
                Text = "Outlook-Konten und Signaturen werden gelesen …",
                AutoSize = true,
                Dock = DockStyle.Fill,
                ForeColor = Muted,
                Margin = new Padding(0, 0, 0, 6)
            };

            TableLayoutPanel sender = Section("Speicherort und Absender");
            AddRow(sender, "Speicherort", storageScope);
            AddRow(sender, "E-Mail-Konto", account);
            AddRow(sender, "Signatur", signatureMode);
            AddRow(sender, "Signaturname", signatureName);
            AddRow(sender, "", outlookHint);
            // A label only wraps when its width is limited; the hint follows the field column.
            sender.SizeChanged += delegate { outlookHint.MaximumSize = new Size(Math.Max(200, sender.GetColumnWidths()[1]), 0); };
            content.Controls.Add(sender, 0, 0);

            messageFormat = NewComboBox("EmailFormat");
            messageFormat.Items.Add(new Choice("outlook", "Wie in Outlook eingestellt"));
            messageFormat.Items.Add(new Choice("html", "HTML"));
            messageFormat.Items.Add(new Choice("text", "Nur Text"));
            recipient = new PaddedTextBox { Name = "EmailRecipient", MinimumSize = new Size(0, 38), Text = this.context.RecipientEmail ?? "" };
            subjectTemplate = new PaddedTextBox { Name = "EmailSubjectTemplate", MinimumSize = new Size(0, 38) };
            bodyTemplate = TextArea("EmailBodyTemplate", 190, false);

            TableLayoutPanel message = Section(settingsOnly ? "Nachrichtenvorlage" : "Nachricht");
            if (!settingsOnly)
            {
                AddRow(message, "Empfänger", recipient);
                string attachment = Path.GetFileName(this.context.AttachmentPath ?? "");
                AddRow(message, "Anlage", new Label
                {
                    Name = "EmailAttachment",
                    Text = string.IsNullOrWhiteSpace(attachment) ? "Keine Rechnungsdatei" : attachment,
                    AutoSize = true,
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft
                });
            }
            AddRow(message, "Format", messageFormat);
            AddRow(message, "Betreff", subjectTemplate);
            AddRow(message, "Platzhalter", Placeholders());
            AddRow(message, "Text", bodyTemplate);
            AddGrip(message, bodyTemplate);
            content.Controls.Add(message, 0, 1);

            previewSubject = new PaddedTextBox { Name = "EmailPreviewSubject", MinimumSize = new Size(0, 38), ReadOnly = true, BackColor = Color.White };
            previewBody = TextArea("EmailPreviewBody", 170, true);
            TableLayoutPanel preview = Section(settingsOnly ? "Vorschau mit einer Beispielrechnung" : "Vorschau");
            AddRow(preview, "Betreff", previewSubject);
            AddRow(preview, "Text", previewBody);
            AddGrip(preview, previewBody);
            content.Controls.Add(preview, 0, 2);

            status = new Label
            {
                Name = "EmailStatus",
                AutoSize = true,
                Dock = DockStyle.Fill,
                Visible = false,
                Font = new Font("Segoe UI Semibold", 10f),
                Padding = new Padding(34, 8, 30, 8),
                Margin = Padding.Empty
            };
            root.Controls.Add(status, 0, 2);
            // A label only wraps when its width is limited.
            root.SizeChanged += delegate { status.MaximumSize = new Size(Math.Max(200, root.ClientSize.Width), 0); };
            root.Controls.Add(Footer(), 0, 3);

            // Subscribed after every field exists; switching scope reloads all fields from the new
            // scope and drops unsaved edits, as in the other settings windows.
            storageScope.SelectedIndexChanged += delegate { LoadSettings(); };
            signatureMode.SelectedIndexChanged += delegate { signatureName.Enabled = SelectedValue(signatureMode) == "specific"; };
            subjectTemplate.TextChanged += delegate { UpdatePreview(); };
            bodyTemplate.TextChanged += delegate { UpdatePreview(); };
            subjectTemplate.Enter += delegate { placeholderTarget = subjectTemplate; };
            bodyTemplate.Enter += delegate { placeholderTarget = bodyTemplate; };
            LoadSettings();
            // Outlook and Word can take seconds to start, so the lists are read after the window
            // is on screen.
            Shown += delegate
            {
                if (isEditing)
                {
                    bodyTemplate.Focus();
                    bodyTemplate.Select(0, 0);
                }
                ReadOutlookLists();
            };
        }

        private SettingsStorageScope SelectedScope
        {
            get
            {
                SettingsStorageOption selected = storageScope.SelectedItem as SettingsStorageOption;
                return selected == null ? SettingsStorageScope.Central : selected.Scope;
            }
        }

        /// <summary>
        /// Without a choice from Outlook's list (always when the list could not be read), the key
        /// loaded from the settings is kept, so saving never drops a stored account.
        /// </summary>
        private string SelectedAccountKey
        {
            get
            {
                OutlookAccountInfo selected = account.SelectedItem as OutlookAccountInfo;
                return selected == null ? loaded.AccountKey ?? "" : selected.Key;
            }
        }

        private string SelectedSignatureName
        {
            get
            {
                OutlookSignatureInfo selected = signatureName.SelectedItem as OutlookSignatureInfo;
                return selected == null ? loaded.SignatureName ?? "" : selected.Name;
            }
        }

        private void LoadSettings()
        {
            loaded = EmailTemplateSettings.Load(workbook, SelectedScope);
            SelectChoice(messageFormat, loaded.MessageFormat);
            SelectChoice(signatureMode, loaded.SignatureMode);
            signatureName.Enabled = SelectedValue(signatureMode) == "specific";
            subjectTemplate.Text = loaded.SubjectTemplate ?? "";
            bodyTemplate.Text = loaded.BodyTemplate ?? "";
            FillOutlookLists();
            UpdatePreview();
        }

        private void UpdatePreview()
        {
            previewSubject.Text = EmailTemplateEngine.Apply(subjectTemplate.Text, context);
            previewBody.Text = EmailTemplateEngine.Apply(bodyTemplate.Text, context);
        }

        private void ReadOutlookLists()
        {
            var reader = new Thread(delegate ()
            {
                List<OutlookAccountInfo> accounts;
                List<OutlookSignatureInfo> signatures;
                // Where Outlook or Word cannot be started (no Office, or a runtime without COM
                // activation) the lists stay empty and the window explains it.
                try { accounts = OutlookDraftService.GetAccounts(); }
                catch { accounts = new List<OutlookAccountInfo>(); }
                try { signatures = OutlookDraftService.GetSignatures(); }
                catch { signatures = new List<OutlookSignatureInfo>(); }
                try
                {
                    if (!IsDisposed) BeginInvoke((MethodInvoker)delegate
                    {
                        outlookAccounts = accounts;
                        outlookSignatures = signatures;
                        outlookRead = true;
                        FillOutlookLists();
                    });
                }
                catch (InvalidOperationException)
                {
                    // The window was closed meanwhile (ObjectDisposedException is one of these).
                }
            });
            reader.IsBackground = true;
            // Office's COM servers expect a single-threaded apartment.
            reader.SetApartmentState(ApartmentState.STA);
            reader.Start();
        }

        /// <summary>
        /// Fills account and signature choices from the lists read from Outlook and selects the
        /// loaded settings. Nothing read means empty lists and a hint.
        /// </summary>
        private void FillOutlookLists()
        {
            account.Items.Clear();
            if (outlookAccounts.Count > 0)
            {
                // An empty key lets Outlook use its default account.
                account.Items.Add(new OutlookAccountInfo { Key = "", Caption = "Standardkonto von Outlook" });
                foreach (OutlookAccountInfo item in outlookAccounts) account.Items.Add(item);
                OutlookAccountInfo match = account.Items.Cast<OutlookAccountInfo>()
                    .FirstOrDefault(item => string.Equals(item.Key, loaded.AccountKey ?? "", StringComparison.OrdinalIgnoreCase));
                if (match == null)
                {
                    match = new OutlookAccountInfo { Key = loaded.AccountKey, Caption = loaded.AccountKey + " (nicht im Outlook-Profil)" };
                    account.Items.Add(match);
                }
                account.SelectedItem = match;
            }
            signatureName.Items.Clear();
            foreach (OutlookSignatureInfo item in outlookSignatures) signatureName.Items.Add(item);
            OutlookSignatureInfo signature = outlookSignatures
                .FirstOrDefault(item => string.Equals(item.Name, loaded.SignatureName ?? "", StringComparison.OrdinalIgnoreCase));
            if (signature != null) signatureName.SelectedItem = signature;

            // Until the reading thread reports back, the hint keeps saying that it is still reading.
            if (!outlookRead) return;
            var hint = new List<string>();
            if (outlookAccounts.Count == 0)
            {
                hint.Add("Die E-Mail-Konten aus Outlook konnten nicht gelesen werden. Der Entwurf verwendet " +
                    (string.IsNullOrWhiteSpace(loaded.AccountKey) ? "das Standardkonto von Outlook." : "das gespeicherte Konto „" + loaded.AccountKey + "“."));
            }
            if (outlookSignatures.Count == 0)
            {
                hint.Add("Outlook-Signaturen konnten nicht gelesen werden" +
                    (string.IsNullOrWhiteSpace(loaded.SignatureName) ? "." : "; die gespeicherte Signatur „" + loaded.SignatureName + "“ bleibt ausgewählt."));
            }
            outlookHint.Text = string.Join(" ", hint.ToArray());
            outlookHint.Visible = hint.Count > 0;
        }

        private void InsertPlaceholder(string placeholder)
        {
            // Goes into the template field that had the cursor last, the message text by default,
            // replacing any selected text there.
            TextBox target = placeholderTarget ?? bodyTemplate;
            target.SelectedText = placeholder;
            target.Focus();
        }

        private void SaveSettings(object sender, EventArgs args)
        {
            var settings = new EmailTemplateSettings
            {
                AccountKey = SelectedAccountKey,
                SubjectTemplate = subjectTemplate.Text,
                BodyTemplate = bodyTemplate.Text,
                MessageFormat = SelectedValue(messageFormat),
                SignatureMode = SelectedValue(signatureMode),
                SignatureName = SelectedSignatureName
            };
            try
            {
                settings.Save(workbook, SelectedScope);
                // The scope is remembered only once the save in it worked.
                ScopedSettingsStore.SetSelectedScope("email", SelectedScope);
            }
            catch (Exception exception)
            {
                ShowStatus("Die E-Mail-Einstellungen konnten nicht gespeichert werden: " + exception.Message, true);
                return;
            }
            loaded = settings;
            if (settingsOnly)
            {
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            ShowStatus("Die Vorlagen wurden gespeichert.", false);
        }

        private void CreateDraft(object sender, EventArgs args)
        {
            string recipients = recipient.Text.Trim();
            // Checked before OutlookDraftService is called, so a wrong address is explained here
            // and Outlook is never started for it.
            if (!EmailTemplateEngine.ValidRecipients(recipients))
            {
                ShowStatus("Die Empfängeradresse ist ungültig. Bitte tragen Sie eine gültige E-Mail-Adresse ein; mehrere Adressen trennen Sie mit „;“.", true);
                recipient.Focus();
                return;
            }
            try
            {
                Cursor = Cursors.WaitCursor;
                OutlookDraftService.OpenDraft(SelectedAccountKey, recipients, previewSubject.Text, previewBody.Text,
                    context.AttachmentPath, SelectedValue(messageFormat), SelectedValue(signatureMode), SelectedSignatureName);
            }
            catch (Exception exception)
            {
                ShowStatus("Der Outlook-Entwurf konnte nicht erstellt werden: " + exception.Message, true);
                return;
            }
            finally
            {
                Cursor = Cursors.Default;
            }
            DialogResult = DialogResult.OK;
            Close();
        }

        private void ShowStatus(string text, bool error)
        {
            status.Text = text;
            status.ForeColor = error ? ErrorText : SuccessText;
            status.Visible = true;
        }

        private Control Footer()
        {
            TableLayoutPanel footer = new TableLayoutPanel
            {
                Name = "EmailFooter",
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 4,
                RowCount = 1,
                Padding = new Padding(34, 14, 30, 14),
                Margin = Padding.Empty,
                BackColor = Color.FromArgb(245, 248, 251)
            };
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            footer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Button save = InvoiceManagementSettingsForm.FormButton("EmailSave", settingsOnly ? "Einstellungen speichern" : "Vorlagen speichern", settingsOnly, 200);
            save.Click += SaveSettings;
            footer.Controls.Add(save, 1, 0);
            if (!settingsOnly)
            {
                Button draft = InvoiceManagementSettingsForm.FormButton("EmailDraft", "Outlook-Entwurf erstellen", true, 230);
                draft.Click += CreateDraft;
                footer.Controls.Add(draft, 2, 0);
            }
            Button cancel = InvoiceManagementSettingsForm.FormButton("EmailCancel", settingsOnly ? "Schließen" : "Abbrechen", false, 145);
            cancel.DialogResult = DialogResult.Cancel;
            cancel.Click += delegate { Close(); };
            footer.Controls.Add(cancel, 3, 0);
            CancelButton = cancel;
            return footer;
        }

        private Control Placeholders()
        {
            FlowLayoutPanel panel = new FlowLayoutPanel
            {
                Name = "EmailPlaceholders",
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true,
                Margin = new Padding(0, 6, 0, 6)
            };
            foreach (string placeholder in EmailTemplateEngine.Placeholders)
            {
                string value = placeholder;
                Button button = new Button
                {
                    Name = "EmailPlaceholder",
                    Text = value,
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    FlatStyle = FlatStyle.Flat,
                    UseVisualStyleBackColor = false,
                    BackColor = Color.White,
                    ForeColor = Ink,
                    Font = new Font("Segoe UI", 9f),
                    Margin = new Padding(0, 0, 6, 6),
                    TabStop = false
                };
                button.FlatAppearance.BorderColor = Color.FromArgb(170, 190, 210);
                button.Click += delegate { InsertPlaceholder(value); };
                panel.Controls.Add(button);
            }
            return panel;
        }

        /// <summary>
        /// A section is a two-column table: the heading in row 0 across both columns, captions in
        /// column 0 and fields in column 1. Heading and captions have no left margin or padding,
        /// so their text starts at the same x.
        /// </summary>
        private static TableLayoutPanel Section(string heading)
        {
            TableLayoutPanel section = new TableLayoutPanel
            {
                Name = "SectionBlock",
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = SectionSurface,
                Padding = new Padding(20, 14, 20, 10),
                Margin = new Padding(0, 0, 0, 16)
            };
            section.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            section.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            section.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Label title = new Label
            {
                Name = "SectionHeading",
                Text = heading,
                AutoSize = true,
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI Semibold", 13f),
                ForeColor = Navy,
                Margin = new Padding(0, 0, 0, 6),
                Padding = Padding.Empty
            };
            section.Controls.Add(title, 0, 0);
            section.SetColumnSpan(title, 2);
            return section;
        }

        /// <summary>
        /// Adds a row with the caption in column 0 and the control in column 1. An empty caption
        /// leaves column 0 free, for the grips and the hint below a field.
        /// </summary>
        private static void AddRow(TableLayoutPanel section, string caption, Control control)
        {
            int row = section.RowCount;
            section.RowCount = row + 1;
            section.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Text areas and the placeholder buttons fill their cell with the caption at the top;
            // one-line fields are centred in the row like their caption, whatever height the
            // platform gives them.
            bool tall = control is FlowLayoutPanel || (control is TextBox && ((TextBox)control).Multiline);
            if (!string.IsNullOrEmpty(caption))
            {
                section.Controls.Add(new Label
                {
                    Text = caption,
                    AutoSize = true,
                    Dock = tall ? DockStyle.Top : DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Font = new Font("Segoe UI Semibold", 10f),
                    Margin = new Padding(0, 8, 18, 8),
                    Padding = Padding.Empty,
                    MinimumSize = new Size(170, 38)
                }, 0, row);
            }
            if (!tall && !(control is Label))
            {
                control.Dock = DockStyle.None;
                control.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            }
            control.Margin = new Padding(0, 8, 0, 8);
            section.Controls.Add(control, 1, row);
        }

        /// <summary>
        /// The grip sits directly under its text area.
        /// </summary>
        private static void AddGrip(TableLayoutPanel section, TextBox area)
        {
            area.Margin = new Padding(0, 8, 0, 0);
            var grip = new TextAreaResizeGrip(area, 90) { Dock = DockStyle.Fill };
            AddRow(section, "", grip);
            grip.Margin = new Padding(0, 0, 0, 8);
        }

        private static PaddedComboBox NewComboBox(string name)
        {
            return new PaddedComboBox
            {
                Name = name,
                DropDownStyle = ComboBoxStyle.DropDownList,
                MinimumSize = new Size(360, 38)
            };
        }

        /// <summary>
        /// A multi-line field whose height only the grip below it changes.
        /// </summary>
        private static TextBox TextArea(string name, int height, bool readOnly)
        {
            return new TextBox
            {
                Name = name,
                Multiline = true,
                AcceptsReturn = true,
                AutoSize = false,
                WordWrap = true,
                ScrollBars = ScrollBars.Vertical,
                ReadOnly = readOnly,
                BackColor = Color.White,
                Dock = DockStyle.Fill,
                Height = height
            };
        }

        private static void SelectChoice(ComboBox box, string value)
        {
            // An unknown stored value selects the first choice, which is the default.
            int index = 0;
            for (int i = 0; i < box.Items.Count; i++)
            {
                if (string.Equals(((Choice)box.Items[i]).Value, value, StringComparison.OrdinalIgnoreCase)) index = i;
            }
            box.SelectedIndex = index;
        }

        private static string SelectedValue(ComboBox box)
        {
            Choice choice = box.SelectedItem as Choice;
            return choice == null ? "" : choice.Value;
        }

        private sealed class Choice
        {
            internal readonly string Value;
            internal readonly string Caption;

            internal Choice(string value, string caption)
            {
                Value = value;
                Caption = caption;
            }

            public override string ToString()
            {
                return Caption;
            }
        }
    }
}
