/*
 * Connects a COM add-in to Excel, builds its own ribbon tab and turns each ribbon button into a
 * license-gated action that opens a window or runs a dialog-driven task. OnConnection stores the
 * Excel application object, every callback passes it on to the forms or readers it creates, and
 * OnBeginShutdown or OnDisconnection closes all windows and drops that reference again. Each
 * window kind is kept as a single instance in a field: a button press creates it or reloads and
 * re-shows the existing one, and its FormClosed handler clears the field. Errors from any callback
 * are logged to a local file and shown to the user instead of reaching Excel.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Extensibility;

namespace IxleTia.ERechnungAssistent
{
    /// <summary>
    /// The fixed Guid and ProgId are the identity Excel uses to find and load the add-in, so
    /// changing them makes Excel treat it as a new add-in. ClassInterfaceType.None with
    /// IRibbonCallbacks as default interface means COM clients see only the declared interfaces,
    /// and the ribbon resolves onAction names against the public callback methods exposed through
    /// them.
    /// </summary>
    [ComVisible(true)]
    [Guid("2F174F3C-9D73-4A63-8543-77EC756E39A1")]
    [ProgId("IxleTia.ERechnungAssistent")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IRibbonCallbacks))]
    public sealed class IxleTiaAddIn : IDTExtensibility2, IRibbonExtensibility, IRibbonCallbacks
    {
        /// <summary>
        /// Late-bound Excel Application object received in OnConnection. It is null before
        /// connection and after CloseWindowsAndReleaseExcel, which is why EnsureApplication guards
        /// every callback that needs Excel.
        /// </summary>
        private object excelApplication;
        /// <summary>
        /// Each form field holds at most one live window of its kind. The field is set when the
        /// window is created and cleared by its FormClosed handler, and callers also check
        /// IsDisposed in case a window was disposed without the handler having cleared the field.
        /// </summary>
        private AssistantForm assistantForm;
        /// <summary>
        /// A second AssistantForm instance created in XRechnung output mode, kept apart from
        /// assistantForm so both assistants can be open at the same time.
        /// </summary>
        private AssistantForm xrechnungForm;
        private InvoicePreviewForm previewForm;
        private TemplatePreparationForm templateForm;
        private EmailDraftForm emailSettingsForm;
        private InvoiceJournalForm invoiceJournalForm;
        private InvoiceManagementSettingsForm invoiceManagementSettingsForm;
        private CustomerManagementForm customerManagementForm;

        /// <summary>
        /// Called by Excel when the add-in loads. It only stores the application object and logs
        /// the connect mode plus the assembly version and location, which helps tell which build
        /// Excel actually loaded.
        /// </summary>
        public void OnConnection(object application, ext_ConnectMode connectMode, object addInInstance, ref Array custom)
        {
            excelApplication = application;
            Log("Add-in verbunden, Modus " + connectMode + ", Version " + typeof(IxleTiaAddIn).Assembly.GetName().Version + ", Datei " + typeof(IxleTiaAddIn).Assembly.Location);
        }

        /// <summary>
        /// Excel may call both OnBeginShutdown and OnDisconnection, so the cleanup runs twice; the
        /// second run is harmless because the fields are already null.
        /// </summary>
        public void OnDisconnection(ext_DisconnectMode removeMode, ref Array custom)
        {
            CloseWindowsAndReleaseExcel();
            Log("Add-in getrennt, Modus " + removeMode);
        }

        private void CloseWindowsAndReleaseExcel()
        {
            // Excel sendet beim Beenden Disconnection/OnBeginShutdown.
            // Alle TabellenFaktura-Fenster müssen dann beendet werden,
            // andernfalls kann Excel.exe im Hintergrund offen bleiben.
            try
            {
                // Close raises FormClosed, whose handler already nulls the matching field; the
                // explicit nulling below still covers forms that were already disposed or whose
                // Close threw.
                if (assistantForm != null && !assistantForm.IsDisposed) assistantForm.Close();
                if (xrechnungForm != null && !xrechnungForm.IsDisposed) xrechnungForm.Close();
                if (previewForm != null && !previewForm.IsDisposed) previewForm.Close();
                if (templateForm != null && !templateForm.IsDisposed) templateForm.Close();
                if (emailSettingsForm != null && !emailSettingsForm.IsDisposed) emailSettingsForm.Close();
                if (invoiceJournalForm != null && !invoiceJournalForm.IsDisposed) invoiceJournalForm.Close();
                if (invoiceManagementSettingsForm != null && !invoiceManagementSettingsForm.IsDisposed) invoiceManagementSettingsForm.Close();
                if (customerManagementForm != null && !customerManagementForm.IsDisposed) customerManagementForm.Close();
            }
            catch { }

            // All fields are cleared even if a Close call threw, so no reference to a window
            // outlives the connection.
            assistantForm = null;
            xrechnungForm = null;
            previewForm = null;
            templateForm = null;
            emailSettingsForm = null;
            invoiceJournalForm = null;
            invoiceManagementSettingsForm = null;
            customerManagementForm = null;

            // Die COM-Referenz auf Excel loslassen, ohne Excel zu beenden.
            excelApplication = null;
        }


        /// <summary>
        /// Required by IDTExtensibility2 but not needed here; left empty.
        /// </summary>
        public void OnAddInsUpdate(ref Array custom) { }

        public void OnStartupComplete(ref Array custom)
        {
            // When this environment variable is exactly "1" (ordinal comparison, so "1 " or "true"
            // do not count), the startup license check is skipped entirely.
            if (string.Equals(Environment.GetEnvironmentVariable("TABELLENFAKTURA_SHOWCASE"), "1", StringComparison.Ordinal))
            {
                return;
            }

            // The boolean result is ignored here; only an exception from the check is logged and
            // shown. Each ribbon callback checks the license again before acting.
            try { LicenseService.EnsureAuthorized(); }
            catch (Exception ex) { HandleException(ex); }
        }
        public void OnBeginShutdown(ref Array custom)
        {
            CloseWindowsAndReleaseExcel();
        }

        /// <summary>
        /// The ribbonId is not inspected, so the same XML is returned for every ribbon Excel asks
        /// for.
        /// </summary>
        public string GetCustomUI(string ribbonId)
        {
            // Every onAction value must match a public method of this class that takes a single
            // object parameter, because Office resolves the callback by name at click time;
            // renaming a method without updating this string stops that button from working. The
            // imageMso values are built-in Office icons, and buttons without size="large" render
            // as small buttons.
            return
"<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
"<customUI xmlns=\"http://schemas.microsoft.com/office/2009/07/customui\">" +
"<ribbon><tabs><tab id=\"azEInvoiceTab\" label=\"E-Rechnung\">" +
"<group id=\"azEInvoiceGroup\" label=\"TabellenFaktura\">" +
"<button id=\"azOpenAssistant\" label=\"ZUGFeRD-Rechnung erstellen\" size=\"large\" imageMso=\"FileSaveAsPdfOrXps\" onAction=\"OpenAssistant\" screentip=\"ZUGFeRD-Rechnung erstellen\" supertip=\"Führt Schritt für Schritt durch alle Rechnungsangaben und erstellt eine validierte ZUGFeRD-PDF/A-3.\"/>" +
"<button id=\"azOpenXRechnungAssistant\" label=\"XRechnung erstellen\" size=\"large\" imageMso=\"FileSaveAs\" onAction=\"OpenXRechnungAssistant\" screentip=\"XRechnung für Behörden erstellen\" supertip=\"Erstellt eine reine XRechnung-XML und prüft sie mit der offiziellen KoSIT-Konfiguration.\"/>" +
"<button id=\"azValidateInvoice\" label=\"E-Rechnung validieren\" size=\"large\" imageMso=\"ReviewProtectWorkbook\" onAction=\"ValidateActiveWorkbook\" screentip=\"Aktuelle Rechnung prüfen\" supertip=\"Prüft die Rechnungsdaten und erklärt fehlende Angaben in verständlicher Sprache.\"/>" +
"<button id=\"azShowInvoice\" label=\"E-Rechnung anzeigen\" size=\"large\" imageMso=\"PrintPreviewAndPrint\" onAction=\"ShowInvoicePreview\" screentip=\"E-Rechnungsdaten anzeigen\" supertip=\"Zeigt übersichtlich, welche Daten aus der aktiven Excel-Rechnung in die E-Rechnung übernommen werden.\"/>" +
"</group>" +
"<group id=\"azInvoiceManagementGroup\" label=\"Rechnungsverwaltung\">" +
"<button id=\"azNextInvoiceNumber\" label=\"Neue Nummer\" size=\"large\" imageMso=\"Numbering\" onAction=\"CreateNextInvoiceNumber\" screentip=\"Nächste Rechnungsnummer einsetzen\" supertip=\"Reserviert die nächste eindeutige Nummer im lokalen Nummernkreis und schreibt sie in die zugeordnete Excel-Zelle.\"/>" +
"<button id=\"azInvoiceJournal\" label=\"Journal öffnen\" size=\"large\" imageMso=\"FileOpenDatabase\" onAction=\"OpenInvoiceJournal\" screentip=\"Lokales Rechnungsjournal öffnen\" supertip=\"Zeigt reservierte und endgültig erstellte Rechnungen aus allen Excel-Arbeitsmappen.\"/>" +
"<button id=\"azBackupInvoiceData\" label=\"Daten sichern\" imageMso=\"FileSaveAs\" onAction=\"BackupInvoiceData\"/>" +
"<button id=\"azRestoreInvoiceData\" label=\"Sicherung wiederherstellen\" imageMso=\"FileOpen\" onAction=\"RestoreInvoiceData\"/>" +
"<button id=\"azConfigureInvoiceManagement\" label=\"Einstellungen\" imageMso=\"FileProperties\" onAction=\"ConfigureInvoiceManagement\"/>" +
"</group>" +
"<group id=\"azCustomerGroup\" label=\"Kunden\">" +
"<button id=\"azCustomerManagement\" label=\"Kunden verwalten\" size=\"large\" imageMso=\"AddressBook\" onAction=\"OpenCustomerManagement\" screentip=\"Zentrale Kundenverwaltung öffnen\" supertip=\"Speichert Kundendaten zentral, erkennt Dubletten und verwaltet archivierte Kunden.\"/>" +
"<button id=\"azInsertCustomer\" label=\"Kunde einfügen\" size=\"large\" imageMso=\"TableInsertRowsAbove\" onAction=\"InsertCustomerIntoWorkbook\" screentip=\"Kundendaten in Excel übernehmen\" supertip=\"Wählt einen gespeicherten Kunden und schreibt Anschrift, Leitweg-ID und Zahlungsziel in die aktive Rechnung.\"/>" +
"</group>" +
"<group id=\"azTemplateGroup\" label=\"Eigene Excel-Vorlage\">" +
"<button id=\"azPrepareTemplate\" label=\"Excel-Vorlage vorbereiten\" size=\"large\" imageMso=\"TableInsertExcel\" onAction=\"PrepareExcelTemplate\" screentip=\"Eigene Rechnungsvorlage vorbereiten\" supertip=\"Ordnet die Rechnungsfelder einmalig zu, prüft die Mindestangaben und richtet verständliche Auswahllisten ein.\"/>" +
"</group>" +
"<group id=\"azEmailGroup\" label=\"E-Mail\">" +
"<button id=\"azConfigureEmail\" label=\"E-Mail-Einstellungen\" size=\"large\" imageMso=\"FileSendAsAttachment\" onAction=\"ConfigureEmail\" screentip=\"E-Mail-Konto und Nachrichtenvorlage festlegen\" supertip=\"Speichert das gewünschte Outlook-E-Mail-Konto sowie Betreff- und Textvorlage mit Rechnungsplatzhaltern dauerhaft.\"/>" +
"</group>" +
"<group id=\"azHelpGroup\" label=\"Hilfe\">" +
"<button id=\"azAbout\" label=\"Info\" imageMso=\"Info\" onAction=\"ShowAbout\"/>" +
"<button id=\"azResetWindowSizes\" label=\"Fenstergrößen zurücksetzen\" imageMso=\"RefreshAll\" onAction=\"ResetWindowSizes\" screentip=\"Gespeicherte Fenstergrößen zurücksetzen\" supertip=\"Stellt für alle Fenster wieder die empfohlenen Standardgrößen her.\"/>" +
"<button id=\"azCheckUpdates\" label=\"Nach Updates suchen\" imageMso=\"Refresh\" onAction=\"CheckForUpdates\" screentip=\"TabellenFaktura aktualisieren\" supertip=\"Prüft den TabellenFaktura-Server auf eine neuere freigegebene Version.\"/>" +
"</group>" +
"</tab></tabs></ribbon></customUI>";
        }

        /// <summary>
        /// Opens the ZUGFeRD assistant or brings the existing one back. A new window is shown and
        /// activated; an existing one is first reloaded so it reflects the workbook that is active
        /// now, not the one it was opened for.
        /// </summary>
        public void OpenAssistant(object control)
        {
            try
            {
                if (!LicenseService.EnsureAuthorized()) return;
                EnsureApplication();

                if (assistantForm == null || assistantForm.IsDisposed)
                {
                    assistantForm = new AssistantForm(excelApplication);
                    assistantForm.FormClosed += delegate { assistantForm = null; };

                    assistantForm.Show();
                    assistantForm.Activate();
                }
                else
                {
                    // Always refresh from the currently active workbook when pressing the button.
                    assistantForm.Reload();

                    // Re-show hidden/lost windows and bring the existing window to front.
                    if (!assistantForm.Visible) assistantForm.Show();
                    // Show alone does not restore a minimized window, so the state is reset to
                    // Normal before Activate.
                    if (assistantForm.WindowState == FormWindowState.Minimized)
                        assistantForm.WindowState = FormWindowState.Normal;
                    assistantForm.Activate();
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        /// <summary>
        /// The license is checked here and again inside OpenAssistant. OpenAssistant catches its
        /// own exceptions and may return early, so assistantForm can still be null afterwards,
        /// which is why the validation call is guarded.
        /// </summary>
        public void ValidateActiveWorkbook(object control)
        {
            try
            {
                if (!LicenseService.EnsureAuthorized()) return;
                OpenAssistant(control);
                if (assistantForm != null) { assistantForm.RunValidationFromRibbon(); assistantForm.Activate(); }
            }
            catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// Same create-or-reload pattern as OpenAssistant, but for the XRechnung output mode and
        /// its own field.
        /// </summary>
        public void OpenXRechnungAssistant(object control)
        {
            try
            {
                if (!LicenseService.EnsureAuthorized()) return;
                EnsureApplication();
                if (xrechnungForm == null || xrechnungForm.IsDisposed)
                {
                    xrechnungForm = new AssistantForm(excelApplication, AssistantOutputMode.XRechnung);
                    xrechnungForm.FormClosed += delegate { xrechnungForm = null; };
                    xrechnungForm.Show();
                    xrechnungForm.Activate();
                }
                else
                {
                    xrechnungForm.Reload();
                    if (!xrechnungForm.Visible) xrechnungForm.Show();
                    if (xrechnungForm.WindowState == FormWindowState.Minimized) xrechnungForm.WindowState = FormWindowState.Normal;
                    xrechnungForm.Activate();
                }
            }
            catch (Exception ex) { HandleException(ex); }
        }


        /// <summary>
        /// Unlike the assistants, a newly created preview window is shown without an explicit
        /// Activate; only the reuse path restores and activates it.
        /// </summary>
        public void ShowInvoicePreview(object control)
        {
            try
            {
                if (!LicenseService.EnsureAuthorized()) return;
                EnsureApplication();
                if (previewForm == null || previewForm.IsDisposed)
                {
                    previewForm = new InvoicePreviewForm(excelApplication);
                    previewForm.FormClosed += delegate { previewForm = null; };
                    previewForm.Show();
                }
                else
                {
                    previewForm.Reload();
                    if (!previewForm.Visible) previewForm.Show();
                    if (previewForm.WindowState == FormWindowState.Minimized)
                        previewForm.WindowState = FormWindowState.Normal;
                    previewForm.Activate();
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        /// <summary>
        /// The About dialog is modal and disposed by the using block. This callback has no license
        /// check and no try/catch, so an exception here is not routed through HandleException.
        /// </summary>
        public void ShowAbout(object control)
        {
            using (AboutForm about = new AboutForm())
            {
                about.ShowDialog();
            }
        }

        /// <summary>
        /// An existing template window is only re-shown and activated; it is neither reloaded nor
        /// restored from the minimized state.
        /// </summary>
        public void PrepareExcelTemplate(object control)
        {
            try
            {
                if (!LicenseService.EnsureAuthorized()) return;
                EnsureApplication();

                if (templateForm == null || templateForm.IsDisposed)
                {
                    templateForm = new TemplatePreparationForm(excelApplication);
                    templateForm.FormClosed += delegate { templateForm = null; };
                    templateForm.Show();
                }
                else
                {
                    if (!templateForm.Visible) templateForm.Show();
                    templateForm.Activate();
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        /// <summary>
        /// EnsureApplication is checked only when a new window is created. The form receives the
        /// sample context from EmailInvoiceContext.Example() and the workbook that is active at
        /// creation time.
        /// </summary>
        public void ConfigureEmail(object control)
        {
            try
            {
                if (!LicenseService.EnsureAuthorized()) return;
                if (emailSettingsForm == null || emailSettingsForm.IsDisposed)
                {
                    EnsureApplication();
                    emailSettingsForm = new EmailDraftForm(EmailInvoiceContext.Example(), true, false, new ExcelInvoiceReader(excelApplication).ActiveWorkbook);
                    emailSettingsForm.FormClosed += delegate { emailSettingsForm = null; };
                    emailSettingsForm.Show();
                }
                else
                {
                    if (!emailSettingsForm.Visible) emailSettingsForm.Show();
                    if (emailSettingsForm.WindowState == FormWindowState.Minimized)
                        emailSettingsForm.WindowState = FormWindowState.Normal;
                    emailSettingsForm.Activate();
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        /// <summary>
        /// The journal window does not call EnsureApplication and receives no Excel object, so it
        /// can open even when the Excel reference is gone.
        /// </summary>
        public void OpenInvoiceJournal(object control)
        {
            try
            {
                if (!LicenseService.EnsureAuthorized()) return;
                if (invoiceJournalForm == null || invoiceJournalForm.IsDisposed)
                {
                    invoiceJournalForm = new InvoiceJournalForm();
                    invoiceJournalForm.FormClosed += delegate { invoiceJournalForm = null; };
                    invoiceJournalForm.Show();
                }
                else
                {
                    invoiceJournalForm.Reload();
                    if (!invoiceJournalForm.Visible) invoiceJournalForm.Show();
                    invoiceJournalForm.Activate();
                }
            }
            catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// Reads the active invoice, computes a proposed next number, asks for confirmation and
        /// only then reserves it and writes it into the mapped cell.
        /// </summary>
        public void CreateNextInvoiceNumber(object control)
        {
            try
            {
                if (!LicenseService.EnsureAuthorized()) return;
                EnsureApplication();
                var reader = new ExcelInvoiceReader(excelApplication);
                // LoadOrDetectConfig supplies the cell mapping that both ReadInvoice and
                // WriteMappedValue rely on, so the same settings object must be used for reading
                // and writing.
                var settings = reader.LoadOrDetectConfig();
                var invoiceData = reader.ReadInvoice(settings);
                dynamic workbook = reader.ActiveWorkbook;
                // Numbering settings are looked up with the active workbook, with the defaults
                // shown here used when nothing is stored: 4 digits and a start value of 1.
                string prefix = InvoiceManagementPreferences.Get("number.prefix", "RE-{JJJJ}-", workbook);
                // Stored values are parsed with the invariant culture; a non-numeric value throws
                // a FormatException, which ends up in HandleException and aborts before anything
                // is reserved.
                int digits = int.Parse(InvoiceManagementPreferences.Get("number.digits", "4", workbook), CultureInfo.InvariantCulture);
                int start = int.Parse(InvoiceManagementPreferences.Get("number.start", "1", workbook), CultureInfo.InvariantCulture);
                string preview = InvoiceJournalStore.PreviewNextNumber(invoiceData, prefix, digits, start);
                // Empty when the mapped cell is blank, so the warning about overwriting an
                // existing number only appears when there is something to replace.
                var existingLine = string.IsNullOrWhiteSpace(invoiceData.InvoiceNumber) ? "" :
                    "\r\nDie bisherige Zellangabe „" + invoiceData.InvoiceNumber + "“ wird dabei ersetzt.\r\n";
                // DateTime.MinValue is treated as "no invoice date entered", and a blank buyer
                // name gets the same placeholder text.
                var answer = MessageBox.Show("Als nächste Rechnungsnummer ist vorgesehen:\r\n\r\n    " + preview + "\r\n" + existingLine +
                    "\r\nEmpfänger: " + (string.IsNullOrWhiteSpace(invoiceData.Buyer.Name) ? "Noch nicht angegeben" : invoiceData.Buyer.Name) +
                    "\r\nRechnungsdatum: " + (invoiceData.InvoiceDate == DateTime.MinValue ? "Noch nicht angegeben" : invoiceData.InvoiceDate.ToString("dd.MM.yyyy", CultureInfo.CurrentCulture)) +
                    "\r\n\r\nSoll diese Nummer jetzt verbindlich reserviert und in Excel eingesetzt werden? Eine später abgebrochene Reservierung bleibt aus Nachvollziehbarkeitsgründen als Lücke dokumentiert und wird nicht erneut vergeben.",
                    "Rechnungsnummer vor Reservierung prüfen", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                // No and closing the dialog both return here, so only an explicit Yes reaches the
                // reservation.
                if (answer != DialogResult.Yes) return;

                // The preview is passed along, but the value written to Excel is the InvoiceNumber
                // returned by the reservation, not the preview string.
                var reservation = InvoiceJournalStore.ReserveNextNumber(invoiceData, prefix, digits, start, preview);
                reader.WriteMappedValue(settings, "InvoiceNumber", reservation.InvoiceNumber);
                // Persists the settings object used for the write, so the mapping used for this
                // number is stored along with it.
                reader.SaveConfig(settings);
                MessageBox.Show("Die Rechnungsnummer „" + reservation.InvoiceNumber + "“ wurde reserviert und in die zugeordnete Excel-Zelle geschrieben.",
                    "Rechnungsnummer eingesetzt", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// Creates a backup file after asking whether invoice files should be included and where to
        /// save it.
        /// </summary>
        public void BackupInvoiceData(object control)
        {
            try
            {
                if (!LicenseService.EnsureAuthorized()) return;
                // Ja bezieht die Rechnungsdateien ein. Nein erstellt eine
                // kompaktere Sicherung nur mit Journal, Nummernkreisen und Einstellungen.
                var includeOutputs = MessageBox.Show("Soll die Sicherung neben Journal, Nummernkreisen und Einstellungen auch alle noch auffindbaren endgültigen PDF-/XML-Rechnungen enthalten?",
                    "Vollständige Datensicherung", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                // Yes includes the PDF/XML outputs, No makes the smaller backup, and Cancel aborts
                // before any file dialog appears.
                if (includeOutputs == DialogResult.Cancel) return;
                using (var dialog = new SaveFileDialog())
                {
                    dialog.Filter = "TabellenFaktura-Sicherung (*.tfbackup)|*.tfbackup";
                    dialog.DefaultExt = "tfbackup";
                    dialog.AddExtension = true;
                    // The suggested file name embeds the current local time in an invariant
                    // format, so it does not change with the user's regional settings.
                    dialog.FileName = "TabellenFaktura-Sicherung_" + DateTime.Now.ToString("yyyy-MM-dd_HHmm", CultureInfo.InvariantCulture) + ".tfbackup";
                    if (dialog.ShowDialog() != DialogResult.OK) return;
                    var result = InvoiceBackupService.Create(dialog.FileName, includeOutputs == DialogResult.Yes);
                    var message = "Die Sicherung wurde vollständig erstellt.\r\n\r\nJournaleinträge: " + result.InvoiceCount.ToString(CultureInfo.CurrentCulture) +
                        "\r\nEnthaltene Rechnungsdateien: " + result.IncludedFileCount.ToString(CultureInfo.CurrentCulture);
                    // The line about missing files is added only when the count is above zero.
                    if (result.MissingFileCount > 0) message += "\r\nNicht mehr auffindbare Rechnungsdateien: " + result.MissingFileCount.ToString(CultureInfo.CurrentCulture);
                    // This sentence is appended unconditionally after every successful Create
                    // call.
                    message += "\r\n\r\nZusätzlich wurde eine SHA-256-Prüfsummendatei gespeichert.";
                    MessageBox.Show(message, "Datensicherung erfolgreich", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// Restores from a backup file in three steps: Verify first, then a confirmation showing
        /// the verified counts, then Restore. Declining the confirmation leaves everything
        /// untouched.
        /// </summary>
        public void RestoreInvoiceData(object control)
        {
            try
            {
                if (!LicenseService.EnsureAuthorized()) return;
                using (var dialog = new OpenFileDialog { Filter = "TabellenFaktura-Sicherung (*.tfbackup)|*.tfbackup", CheckFileExists = true })
                {
                    if (dialog.ShowDialog() != DialogResult.OK) return;
                    var metadata = InvoiceBackupService.Verify(dialog.FileName);
                    var answer = MessageBox.Show("Die Sicherung ist lesbar und enthält " + metadata.InvoiceCount.ToString(CultureInfo.CurrentCulture) +
                        " Journaleinträge sowie " + metadata.IncludedFileCount.ToString(CultureInfo.CurrentCulture) +
                        " Rechnungsdateien.\r\n\r\nDie aktuelle Datenbank wird zuvor als Sicherheitskopie aufbewahrt. Soll die Wiederherstellung jetzt durchgeführt werden?",
                        "Sicherung wiederherstellen", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    if (answer != DialogResult.Yes) return;

                    // Does not require Excel: without an Excel reference the workbook is null and
                    // the archive root comes from the stored or default value instead of
                    // workbook-specific settings.
                    var workbook = excelApplication == null ? null : new ExcelInvoiceReader(excelApplication).ActiveWorkbook;
                    string archiveRoot = InvoiceManagementPreferences.Get("archive.root", InvoiceJournalStore.DefaultArchiveDirectory, workbook);
                    var result = InvoiceBackupService.Restore(dialog.FileName, archiveRoot);
                    // An open journal window is reloaded so it shows the restored data rather than
                    // the previous contents.
                    if (invoiceJournalForm != null && !invoiceJournalForm.IsDisposed) invoiceJournalForm.Reload();
                    MessageBox.Show("Die TabellenFaktura-Daten wurden erfolgreich wiederhergestellt.\r\n\r\nJournaleinträge: " + result.InvoiceCount.ToString(CultureInfo.CurrentCulture) +
                        "\r\nWiederhergestellte Rechnungsdateien: " + result.IncludedFileCount.ToString(CultureInfo.CurrentCulture),
                        "Wiederherstellung abgeschlossen", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// The settings window is bound to the workbook that is active when it is first opened; a
        /// second press only activates the existing window and does not re-show it if hidden.
        /// </summary>
        public void ConfigureInvoiceManagement(object control)
        {
            try
            {
                if (!LicenseService.EnsureAuthorized()) return;
                if (invoiceManagementSettingsForm == null || invoiceManagementSettingsForm.IsDisposed)
                {
                    EnsureApplication();
                    var reader = new ExcelInvoiceReader(excelApplication);
                    invoiceManagementSettingsForm = new InvoiceManagementSettingsForm(reader.ActiveWorkbook);
                    invoiceManagementSettingsForm.FormClosed += delegate { invoiceManagementSettingsForm = null; };
                    invoiceManagementSettingsForm.Show();
                }
                else invoiceManagementSettingsForm.Activate();
            }
            catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// The only Excel-related callback besides ShowAbout that runs without the license gate, so
        /// updates can be checked even when authorization fails.
        /// </summary>
        public void CheckForUpdates(object control)
        {
            try
            {
                LicenseService.CheckForUpdates(true);
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        /// <summary>
        /// Both branches end at the shared Activate call below, so a newly created window is
        /// brought to the front as well as a reused one.
        /// </summary>
        public void OpenCustomerManagement(object control)
        {
            try
            {
                if (!LicenseService.EnsureAuthorized()) return;
                EnsureApplication();
                if (customerManagementForm == null || customerManagementForm.IsDisposed)
                {
                    customerManagementForm = new CustomerManagementForm(excelApplication);
                    customerManagementForm.FormClosed += delegate { customerManagementForm = null; };
                    customerManagementForm.Show();
                }
                else
                {
                    customerManagementForm.Reload();
                    if (!customerManagementForm.Visible) customerManagementForm.Show();
                    if (customerManagementForm.WindowState == FormWindowState.Minimized) customerManagementForm.WindowState = FormWindowState.Normal;
                }
                customerManagementForm.Activate();
            }
            catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// The picker is modal and disposed when it closes; all writing into the workbook happens
        /// inside the picker itself.
        /// </summary>
        public void InsertCustomerIntoWorkbook(object control)
        {
            try
            {
                if (!LicenseService.EnsureAuthorized()) return;
                EnsureApplication();
                using (var picker = new CustomerPickerForm(excelApplication)) picker.ShowDialog();
            }
            catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// Clears every stored size first, then resizes the open windows passed below to their
        /// profile defaults. The journal and invoice-management settings windows are not among the
        /// forms passed here.
        /// </summary>
        public void ResetWindowSizes(object control)
        {
            try
            {
                if (!LicenseService.EnsureAuthorized()) return;
                WindowSizeStore.ResetAll();
                WindowSizeStore.ApplyDefaultSize(assistantForm, WindowLayoutProfiles.Assistant.PreferredLogicalSize, WindowLayoutProfiles.Assistant.MinimumLogicalSize);
                WindowSizeStore.ApplyDefaultSize(xrechnungForm, WindowLayoutProfiles.XRechnungAssistant.PreferredLogicalSize, WindowLayoutProfiles.XRechnungAssistant.MinimumLogicalSize);
                WindowSizeStore.ApplyDefaultSize(previewForm, WindowLayoutProfiles.InvoicePreview.PreferredLogicalSize, WindowLayoutProfiles.InvoicePreview.MinimumLogicalSize);
                WindowSizeStore.ApplyDefaultSize(templateForm, WindowLayoutProfiles.TemplatePreparation.PreferredLogicalSize, WindowLayoutProfiles.TemplatePreparation.MinimumLogicalSize);
                WindowSizeStore.ApplyDefaultSize(emailSettingsForm, WindowLayoutProfiles.EmailDraft.PreferredLogicalSize, WindowLayoutProfiles.EmailDraft.MinimumLogicalSize);
                WindowSizeStore.ApplyDefaultSize(customerManagementForm, WindowLayoutProfiles.CustomerManagement.PreferredLogicalSize, WindowLayoutProfiles.CustomerManagement.MinimumLogicalSize);
                MessageBox.Show("Die gespeicherten Fenstergrößen wurden zurückgesetzt. Bereits geöffnete Fenster wurden auf die empfohlenen Standardgrößen angepasst.",
                    "Fenstergrößen zurückgesetzt", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        /// <summary>
        /// Throws instead of returning a flag; every caller runs it inside a try block, so the
        /// message reaches the user through HandleException.
        /// </summary>
        private void EnsureApplication()
        {
            if (excelApplication == null)
                throw new InvalidOperationException("Die Verbindung zu Excel ist nicht verfügbar. Bitte starten Sie Excel neu.");
        }

        /// <summary>
        /// The full exception text including the stack trace goes to the log file, while the user
        /// sees only the Message in an error box.
        /// </summary>
        private static void HandleException(Exception exception)
        {
            Log(exception.ToString());
            MessageBox.Show(exception.Message, "TabellenFaktura", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Appends one timestamped UTF-8 line to addin.log under the local application data folder,
        /// creating the folder if needed. Any failure is swallowed so logging can never cause a
        /// callback or the shutdown path to fail.
        /// </summary>
        private static void Log(string message)
        {
            try
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "IxleTia GmbH", "TabellenFaktura", "logs");
                Directory.CreateDirectory(folder);
                string path = Path.Combine(folder, "addin.log");
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + message + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }
    }
}
