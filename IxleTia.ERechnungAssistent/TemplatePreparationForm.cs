/*
 * Walks the user through preparing an Excel invoice template: choosing where settings are stored,
 * checking the field mapping in a separate assistant, picking the unit-column cells in Excel,
 * ticking the wanted units and then applying a selection list to those cells through the reader.
 * The constructor builds the cards and keeps the window transparent until the callback passed to
 * WindowSizeStore.Configure has refreshed the mapping status and loaded the stored template
 * settings. The checked list items map by position onto AvailableUnits, and the current range
 * lives in the selection field. Loading, saving and applying all read the same storage scope from
 * the combo box, and the loadingSettings flag keeps scope-change events from firing during a load.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace IxleTia.ERechnungAssistent
{
    internal sealed class TemplatePreparationForm : Form
    {
        private static readonly Color Navy = Color.FromArgb(28, 45, 68);
        private static readonly Color Blue = Color.FromArgb(32, 111, 173);
        /// <summary>
        /// Green marks finished steps; pending states use the orange-brown literal and errors the
        /// red literal that appear further down.
        /// </summary>
        private static readonly Color Green = Color.FromArgb(31, 111, 78);
        private static readonly Color PaleBlue = Color.FromArgb(235, 244, 251);

        /// <summary>
        /// Each entry pairs a visible German name with its e-invoice unit code. The order matters:
        /// list item i is AvailableUnits[i], so checked indices are resolved straight into this
        /// array. The first five entries are also the ones checked by default and named in the
        /// default units string used when loading.
        /// </summary>
        internal static readonly TemplateUnit[] AvailableUnits = new[]
        {
            new TemplateUnit("Stück", "C62"),
            new TemplateUnit("Stunde", "HUR"),
            new TemplateUnit("Tag", "DAY"),
            new TemplateUnit("Monat", "MON"),
            new TemplateUnit("Pauschale", "LS"),
            new TemplateUnit("Kilogramm", "KGM"),
            new TemplateUnit("Gramm", "GRM"),
            new TemplateUnit("Meter", "MTR"),
            new TemplateUnit("Quadratmeter", "MTK"),
            new TemplateUnit("Kubikmeter", "MTQ"),
            new TemplateUnit("Kilometer", "KMT"),
            new TemplateUnit("Liter", "LTR"),
            new TemplateUnit("Minute", "MIN"),
            new TemplateUnit("Satz / Set", "SET"),
            new TemplateUnit("Paar", "PR"),
            new TemplateUnit("Tonne", "TNE")
        };

        /// <summary>
        /// Kept only to open the mapping assistant; all other Excel work goes through the reader
        /// built from the same object.
        /// </summary>
        private readonly object excelApplication;
        private readonly ExcelInvoiceReader reader;
        private readonly CheckedListBox units;
        private readonly Label selectionLabel;
        private readonly Label resultLabel;
        private readonly Label mappingStatus;
        private readonly PaddedComboBox storageScope;
        /// <summary>
        /// Null until the user picks cells or a complete range is restored from the stored
        /// settings; ApplyList passes it on as it stands.
        /// </summary>
        private ExcelRangeSelection selection;
        /// <summary>
        /// True only while LoadTemplateSettings runs, so StorageScopeChanged ignores events fired
        /// during a load.
        /// </summary>
        private bool loadingSettings;

        public TemplatePreparationForm(object excelApplication)
        {
            this.excelApplication = excelApplication;
            reader = new ExcelInvoiceReader(excelApplication);

            Text = "Excel-Vorlage vorbereiten – TabellenFaktura";
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            MinimumSize = WindowLayoutProfiles.TemplatePreparation.MinimumLogicalSize;
            Size = WindowLayoutProfiles.TemplatePreparation.PreferredLogicalSize;
            WindowState = FormWindowState.Normal;
            Font = new Font("Segoe UI", 10F, FontStyle.Regular, GraphicsUnit.Point);
            BackColor = Color.White;
            BrandResources.Apply(this);
            DoubleBuffered = true;
            // The window stays invisible until the deferred load below has filled the status and
            // checkboxes, so the user never sees the placeholder state flash.
            Opacity = 0;

            // Four rows: header, intro and footer size to their content, and only the scroll row
            // takes the remaining height, so the footer buttons stay visible however long the
            // cards grow.
            var shell = new TableLayoutPanel();
            shell.Dock = DockStyle.Fill;
            shell.Margin = Padding.Empty;
            shell.ColumnCount = 1;
            shell.RowCount = 4;
            shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            shell.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            shell.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            shell.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(shell);

            var header = new TableLayoutPanel();
            header.Dock = DockStyle.Top;
            header.AutoSize = true;
            header.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            header.ColumnCount = 1;
            header.RowCount = 2;
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            header.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            header.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            header.Padding = new Padding(28, 12, 28, 12);
            header.BackColor = Navy;

            var title = new Label();
            title.Name = "DialogTitle";
            title.Text = "Excel-Vorlage vorbereiten";
            title.ForeColor = Color.White;
            title.Font = new Font("Segoe UI Semibold", 21F, FontStyle.Bold);
            title.AutoSize = true;
            title.Dock = DockStyle.Top;
            title.Margin = new Padding(-8, 0, 0, 4);

            var subtitle = new Label();
            subtitle.Text = "Verständliche Auswahllisten einrichten – E-Rechnungs-Codes werden automatisch eingesetzt";
            subtitle.ForeColor = Color.FromArgb(200, 220, 237);
            subtitle.AutoSize = true;
            subtitle.Dock = DockStyle.Top;
            subtitle.MaximumSize = new Size(940, 0);
            subtitle.Margin = new Padding(4, 0, 0, 0);

            header.Controls.Add(title, 0, 0);
            header.Controls.Add(subtitle, 0, 1);
            shell.Controls.Add(header, 0, 0);

            var intro = new Label();
            intro.Dock = DockStyle.Top;
            intro.AutoSize = true;
            intro.MaximumSize = new Size(1000, 0);
            intro.Padding = new Padding(32, 14, 28, 10);
            intro.ForeColor = Navy;
            intro.Text = "Bereiten Sie Ihre eigene Rechnungsvorlage in vier einfachen Schritten vor: " +
                         "Rechnungsfelder zuordnen, Mindestangaben prüfen, Einheitenspalte auswählen " +
                         "und die gewünschten Einheiten aktivieren. In Excel bleiben Begriffe wie " +
                         "„Stück“ oder „Stunde“ sichtbar; die vorgeschriebenen Codes setzt der " +
                         "Assistent automatisch ein.";
            shell.Controls.Add(intro, 0, 1);

            var scroll = new Panel();
            scroll.Dock = DockStyle.Fill;
            scroll.AutoScroll = true;
            scroll.Padding = new Padding(28, 8, 28, 24);
            shell.Controls.Add(scroll, 0, 2);

            // Docked to the top and auto-sized inside an AutoScroll panel, so the panel shows
            // scrollbars once the cards are taller than the visible area.
            var content = new TableLayoutPanel();
            content.Dock = DockStyle.Top;
            content.AutoSize = true;
            content.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            content.ColumnCount = 1;
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            scroll.Controls.Add(content);

            var storageCard = Card("Speicherort der Vorlagen-Einstellungen");
            AddCardRow(storageCard, BodyLabel("Wählen Sie, ob Zuordnungen, Einheiten und der vorbereitete Zellbereich zentral für alle Excel-Dateien oder nur in der aktuell geöffneten Excel-Datei gespeichert werden."));
            storageScope = new PaddedComboBox();
            storageScope.Name = "TemplateStorageScope";
            storageScope.DropDownStyle = ComboBoxStyle.DropDownList;
            storageScope.Dock = DockStyle.Top;
            storageScope.MinimumSize = new Size(420, 38);
            // The options depend on the active workbook, and their order matters because the index
            // chosen below assumes a fixed position for the workbook option.
            foreach (SettingsStorageOption option in ScopedSettingsStore.Options(reader.ActiveWorkbook))
                storageScope.Items.Add(option);
            // The starting scope is read from the "mapping" key only, with Workbook as the
            // fallback. StorageScopeChanged writes the same scope under both keys, so they
            // normally agree.
            var preferredScope = ScopedSettingsStore.GetSelectedScope("mapping", SettingsStorageScope.Workbook);
            // Index 1 is taken to be the workbook option and 0 the other one. This is set before
            // the handler is attached, so it writes nothing and does not trigger a reload during
            // construction.
            storageScope.SelectedIndex = preferredScope == SettingsStorageScope.Workbook ? 1 : 0;
            storageScope.SelectedIndexChanged += StorageScopeChanged;
            AddFieldRow(storageCard, storageScope);
            AddContent(content, storageCard);

            var mappingCard = Card("1  Rechnungsfelder einmalig zuordnen");
            AddCardRow(mappingCard, BodyLabel("Der Zuordnungs-Assistent erkennt bekannte Vorlagen automatisch. Prüfen Sie dort Verkäufer, Empfänger, Rechnungsdaten, Positionen, Steuer, Summen und Zahlung. Gespeichert wird am oben gewählten Speicherort."));
            mappingStatus = BodyLabel("Zuordnungen noch nicht geprüft.");
            mappingStatus.Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold);
            mappingStatus.ForeColor = Color.FromArgb(160, 70, 25);
            AddCardRow(mappingCard, mappingStatus);
            var openMapping = SecondaryButton("Felder zuordnen und Mindestangaben prüfen");
            openMapping.Click += OpenMappingAssistant;
            AddCardRow(mappingCard, openMapping);
            AddContent(content, mappingCard);

            var selectionCard = Card("2  Zellen der Einheitenspalte auswählen");
            var selectionInstruction = BodyLabel("Markieren Sie die Zellen, in denen später die Einheit ausgewählt werden soll – zum Beispiel AC27 bis AC48.");
            selectionLabel = BodyLabel("Noch keine Excel-Zellen ausgewählt");
            selectionLabel.Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold);
            selectionLabel.ForeColor = Color.FromArgb(160, 70, 25);
            var select = SecondaryButton("Zellen in Excel auswählen");
            select.Click += SelectCells;
            AddCardRow(selectionCard, selectionInstruction);
            AddCardRow(selectionCard, selectionLabel);
            AddCardRow(selectionCard, select);
            AddContent(content, selectionCard);

            var unitCard = Card("3  Gewünschte Einheiten aktivieren");
            AddCardRow(unitCard, BodyLabel("Haken Sie nur die Einheiten an, die in Ihrer Vorlage tatsächlich benötigt werden. Die fünf häufigsten Einheiten sind bereits aktiviert."));
            units = new CheckedListBox();
            units.CheckOnClick = true;
            units.BorderStyle = BorderStyle.None;
            units.BackColor = Color.FromArgb(247, 251, 254);
            units.Font = new Font("Segoe UI", 10F);
            // The host panel below is 292 high: 268 for the list plus 12 padding at top and
            // bottom.
            units.Height = 268;
            units.Dock = DockStyle.Fill;
            for (var i = 0; i < AvailableUnits.Length; i++)
            {
                var unit = AvailableUnits[i];
                // i < 5 checks Stück, Stunde, Tag, Monat and Pauschale, the same names as the
                // default units string in LoadTemplateSettings. The stored settings can override
                // these checks once loading runs.
                units.Items.Add(unit.Display + "   –   E-Rechnungs-Code " + unit.Code, i < 5);
            }
            var unitHost = new Panel();
            unitHost.Name = "UnitSelectionHost";
            unitHost.Dock = DockStyle.Top;
            unitHost.Height = 292;
            unitHost.Padding = new Padding(12);
            unitHost.BorderStyle = BorderStyle.FixedSingle;
            unitHost.BackColor = units.BackColor;
            unitHost.Controls.Add(units);
            AddCardRow(unitCard, unitHost);
            AddContent(content, unitCard);

            var actionCard = Card("4  Auswahlliste in Excel einrichten");
            AddCardRow(actionCard, BodyLabel("Bestehende Zellinhalte werden nicht verändert. Excel erhält lediglich eine komfortable Auswahlliste für künftige Eingaben."));
            resultLabel = BodyLabel("Bereit zur Einrichtung.");
            resultLabel.Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold);
            AddCardRow(actionCard, resultLabel);
            AddContent(content, actionCard);

            var footer = new TableLayoutPanel();
            footer.Dock = DockStyle.Top;
            footer.AutoSize = true;
            footer.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            footer.Padding = new Padding(28, 12, 28, 12);
            footer.BackColor = Color.FromArgb(247, 249, 251);
            // Column 0 takes all spare width and column 1 auto-sizes, which pushes the button
            // group to the right edge.
            footer.ColumnCount = 2;
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var apply = PrimaryButton("Auswahlliste einrichten");
            apply.Click += ApplyList;
            var close = SecondaryButton("Schließen");
            close.Click += delegate { Close(); };
            var buttons = new FlowLayoutPanel();
            buttons.AutoSize = true;
            buttons.WrapContents = false;
            buttons.Controls.Add(apply);
            buttons.Controls.Add(close);
            footer.Controls.Add(buttons, 1, 0);
            shell.Controls.Add(footer, 0, 3);

            SizeChanged += delegate
            {
                // Wraps the long labels to the current window width, with a floor of 360. For
                // example, a header client width of 1000 minus 56 horizontal padding gives 944; a
                // width of 300 gives 244, so 360 is used instead.
                subtitle.MaximumSize = new Size(Math.Max(360, header.ClientSize.Width - header.Padding.Horizontal), 0);
                intro.MaximumSize = new Size(Math.Max(360, shell.ClientSize.Width - intro.Padding.Horizontal), 0);
            };

            // Placeholder text shown until the deferred callback replaces it.
            mappingStatus.Text = "Zuordnungsstand wird geladen …";
            WindowSizeStore.Configure(this, WindowLayoutProfiles.TemplatePreparation, delegate
            {
                // BeginInvoke queues the loading on the form's message loop, so it runs after the
                // configuring call returns instead of inside it. Opacity is raised only after both
                // status and settings are loaded.
                BeginInvoke(new MethodInvoker(delegate
                {
                    RefreshMappingStatus();
                    LoadTemplateSettings();
                    Opacity = 1;
                    Activate();
                }));
            }, null);
        }

        private SettingsStorageScope SelectedStorageScope
        {
            get
            {
                // Falls back to Workbook when nothing is selected or the item is not a storage
                // option, so the loading and saving code always get a scope.
                var option = storageScope.SelectedItem as SettingsStorageOption;
                return option == null ? SettingsStorageScope.Workbook : option.Scope;
            }
        }

        private void StorageScopeChanged(object sender, EventArgs args)
        {
            // Ignores scope changes made while a load is in progress.
            if (loadingSettings) return;
            // Both the mapping and the template keys get the same scope, so field mappings and
            // unit settings are stored together. The form then reloads from the newly chosen
            // location.
            ScopedSettingsStore.SetSelectedScope("mapping", SelectedStorageScope);
            ScopedSettingsStore.SetSelectedScope("template", SelectedStorageScope);
            LoadTemplateSettings();
            RefreshMappingStatus();
        }

        private void LoadTemplateSettings()
        {
            // Reset in the finally block so that a failing settings read cannot leave scope
            // changes permanently ignored.
            loadingSettings = true;
            try
            {
                var workbook = reader.ActiveWorkbook;
                var scope = SelectedStorageScope;
                // Names are '|'-separated and matched case-insensitively against the display
                // names. Unknown names are skipped, and an empty stored value leaves every unit
                // unchecked.
                string saved = ScopedSettingsStore.Get("template", "units", "Stück|Stunde|Tag|Monat|Pauschale", workbook, scope);
                // A null result from the store is treated as an empty string, which leaves every
                // unit unchecked.
                var names = new HashSet<string>((saved ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.CurrentCultureIgnoreCase);
                for (var i = 0; i < AvailableUnits.Length; i++) units.SetItemChecked(i, names.Contains(AvailableUnits[i].Display));

                string address = ScopedSettingsStore.Get("template", "unitRange.address", "", workbook, scope);
                string sheet = ScopedSettingsStore.Get("template", "unitRange.sheet", "", workbook, scope);
                int first, last;
                var savedFirst = ScopedSettingsStore.Get("template", "unitRange.firstRow", "0", workbook, scope);
                // A failed parse leaves the value at 0, and 0 then fails the row check below.
                int.TryParse(savedFirst, NumberStyles.Integer, CultureInfo.InvariantCulture, out first);
                var savedLast = ScopedSettingsStore.Get("template", "unitRange.lastRow", "0", workbook, scope);
                int.TryParse(savedLast, NumberStyles.Integer, CultureInfo.InvariantCulture, out last);
                // A range is restored only when all four parts are usable. For example, rows "27"
                // and "48" with a non-blank address and sheet are accepted. A first row of "x"
                // parses to 0, and 48 to 27 reversed fails last >= first; in either case the
                // selection is cleared.
                if (!string.IsNullOrWhiteSpace(address) && !string.IsNullOrWhiteSpace(sheet) && first > 0 && last >= first)
                {
                    selection = new ExcelRangeSelection { QualifiedAddress = address, SheetName = sheet, FirstRow = first, LastRow = last };
                    selectionLabel.Text = "Gespeichert: " + address;
                    selectionLabel.ForeColor = Green;
                }
                else
                {
                    // Switching to a scope with no complete stored range drops the previous
                    // selection, so a range from the other location is not applied here.
                    selection = null;
                    selectionLabel.Text = "Noch keine Excel-Zellen ausgewählt";
                    selectionLabel.ForeColor = Color.FromArgb(160, 70, 25);
                }
            }
            finally { loadingSettings = false; }
        }

        /// <summary>
        /// Writes the checked units every time, but writes the range keys only when a selection
        /// exists. A range already stored in that scope is therefore kept when nothing is currently
        /// selected.
        /// </summary>
        private void SaveTemplateSettings()
        {
            var workbook = reader.ActiveWorkbook;
            var scope = SelectedStorageScope;
            var saved = new List<string>();
            // CheckedIndices are item positions, which match AvailableUnits because the list was
            // filled in array order.
            foreach (int index in units.CheckedIndices) saved.Add(AvailableUnits[index].Display);
            ScopedSettingsStore.Set("template", "units", string.Join("|", saved.ToArray()), workbook, scope);
            if (selection != null)
            {
                ScopedSettingsStore.Set("template", "unitRange.address", selection.QualifiedAddress ?? "", workbook, scope);
                ScopedSettingsStore.Set("template", "unitRange.sheet", selection.SheetName ?? "", workbook, scope);
                ScopedSettingsStore.Set("template", "unitRange.firstRow", selection.FirstRow.ToString(CultureInfo.InvariantCulture), workbook, scope);
                ScopedSettingsStore.Set("template", "unitRange.lastRow", selection.LastRow.ToString(CultureInfo.InvariantCulture), workbook, scope);
            }
        }

        private void OpenMappingAssistant(object sender, EventArgs args)
        {
            // The assistant is modal and disposed after closing. The status is re-read afterwards
            // whatever the assistant's result, since mappings may have been saved there.
            using (var assistant = new AssistantForm(excelApplication, true)) assistant.ShowDialog(this);
            RefreshMappingStatus();
        }

        private void RefreshMappingStatus()
        {
            try
            {
                // Counts the fields in Fields.All that have a value in the config. The positions
                // flag requires all four line columns (description, quantity, unit, unit price) to
                // look like column letters.
                var config = reader.LoadOrDetectConfig();
                var mapped = 0;
                foreach (var field in Fields.All)
                {
                    if (config.Get(field.Key).HasValue) mapped++;
                }
                var positions = IsColumn(config.LineDescriptionColumn) && IsColumn(config.LineQuantityColumn) && IsColumn(config.LineUnitColumn) && IsColumn(config.LineUnitPriceColumn);
                mappingStatus.Text = mapped.ToString(CultureInfo.CurrentCulture) + " von " + Fields.All.Length.ToString(CultureInfo.CurrentCulture) + " Rechnungsfeldern erkannt oder zugeordnet" + (positions ? "; die vier Pflichtspalten für Positionen sind festgelegt." : "; Positionsspalten bitte noch prüfen.");
                mappingStatus.ForeColor = positions ? Green : Color.FromArgb(160, 70, 25);
            }
            catch (Exception ex)
            {
                mappingStatus.Text = "Zuordnungsstand konnte noch nicht gelesen werden: " + ex.Message;
                mappingStatus.ForeColor = Color.FromArgb(174, 37, 37);
            }
        }

        /// <summary>
        /// Accepts one to three letters only. For example "AC" passes, while "AC1", "ABCD", blank
        /// or null fail.
        /// </summary>
        private static bool IsColumn(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > 3) return false;
            foreach (var ch in value)
            {
                if (!char.IsLetter(ch)) return false;
            }
            return true;
        }

        private void SelectCells(object sender, EventArgs args)
        {
            try
            {
                // Hides the form while the user selects cells in Excel. The finally block shows
                // and activates it again on success, cancel or error.
                Hide();
                // Only a non-null result replaces the current selection and is saved, so a
                // cancelled pick leaves the chosen and the stored range untouched.
                var picked = reader.SelectRange("Markieren Sie alle Zellen der Einheitenspalte, die eine Auswahlliste erhalten sollen, und bestätigen Sie mit OK.");
                if (picked != null)
                {
                    selection = picked;
                    selectionLabel.Text = "Ausgewählt: " + selection.QualifiedAddress;
                    selectionLabel.ForeColor = Green;
                    resultLabel.Text = "Excel-Zellen ausgewählt. Jetzt die gewünschten Einheiten anhaken und die Auswahlliste einrichten.";
                    SaveTemplateSettings();
                }
            }
            catch (Exception ex)
            {
                // A failed pick leaves the previous selection and the stored settings as they
                // were.
                MessageBox.Show(ex.Message, "Excel-Auswahl", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                Show();
                Activate();
            }
        }

        /// <summary>
        /// Reads the checked units in list order and hands them to the reader together with the
        /// current selection. Settings are saved only after the reader call has returned without an
        /// exception.
        /// </summary>
        private void ApplyList(object sender, EventArgs args)
        {
            try
            {
                var values = new List<string>();
                foreach (int index in units.CheckedIndices) values.Add(AvailableUnits[index].Display);
                reader.ApplyUnitSelectionList(selection, values);
                SaveTemplateSettings();
                // The count is the number of checked units; for example, five ticked units produce
                // "5 Einheiten…".
                resultLabel.Text = values.Count.ToString(CultureInfo.CurrentCulture) + " Einheiten wurden als Excel-Auswahlliste eingerichtet. Die Vorlage ist vorbereitet.";
                resultLabel.ForeColor = Green;
                MessageBox.Show(this,
                    "Die Einheiten-Auswahlliste wurde erfolgreich in Excel eingerichtet.\r\n\r\nDie sichtbaren Bezeichnungen werden beim Erstellen automatisch in gültige E-Rechnungs-Codes übersetzt.",
                    "Excel-Vorlage vorbereitet", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                resultLabel.Text = ex.Message;
                resultLabel.ForeColor = Color.FromArgb(174, 37, 37);
                MessageBox.Show(this, ex.Message, "Vorlage konnte nicht vorbereitet werden", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Builds a single-column, bordered section whose first row is the coloured heading. Later
        /// rows are appended with AddCardRow or AddFieldRow.
        /// </summary>
        private static TableLayoutPanel Card(string heading)
        {
            var card = new TableLayoutPanel();
            card.Dock = DockStyle.Top;
            card.AutoSize = true;
            card.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            card.ColumnCount = 1;
            card.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            card.CellBorderStyle = TableLayoutPanelCellBorderStyle.Single;
            card.Margin = new Padding(0, 0, 0, 18);

            var label = new Label();
            label.Name = "SectionHeading";
            label.Text = heading;
            label.Dock = DockStyle.Fill;
            label.AutoSize = true;
            label.MinimumSize = new Size(0, 46);
            label.Margin = Padding.Empty;
            label.Padding = new Padding(20, 10, 20, 10);
            label.BackColor = PaleBlue;
            label.ForeColor = Navy;
            label.TextAlign = ContentAlignment.MiddleLeft;
            label.Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold);
            AddCardRow(card, label);
            return card;
        }

        private static void AddCardRow(TableLayoutPanel card, Control control)
        {
            // The new row's index is the count before incrementing. On a fresh card the heading
            // lands in row 0, and the first body control goes to row 1.
            var row = card.RowCount; card.RowCount++;
            card.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Only the heading label at row 0 gets no margin, so its background fills the top of
            // the card; every other row is inset by 20 horizontally and 14 vertically.
            control.Margin = control is Label && row == 0 ? Padding.Empty : new Padding(20, 14, 20, 14);
            control.Dock = DockStyle.Top;
            card.Controls.Add(control, 0, row);
        }

        /// <summary>
        /// Wraps the control in a padded host and clears the control's own margin. Used for the
        /// scope combo so it gets an even 20-pixel inset instead of the 20/14 row margin.
        /// </summary>
        private static void AddFieldRow(TableLayoutPanel card, Control control)
        {
            var row = card.RowCount; card.RowCount++;
            card.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var host = new TableLayoutPanel();
            host.Name = "UniformFieldHost";
            host.Dock = DockStyle.Top;
            host.AutoSize = true;
            host.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            host.ColumnCount = 1;
            host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            host.Padding = new Padding(20);
            host.Margin = Padding.Empty;
            control.Dock = DockStyle.Top;
            control.Margin = Padding.Empty;
            host.Controls.Add(control, 0, 0);
            card.Controls.Add(host, 0, row);
        }

        private static void AddContent(TableLayoutPanel content, Control control)
        {
            // Same append pattern as the card rows: the row index is the old RowCount, and each
            // section gets its own auto-sized row.
            var row = content.RowCount; content.RowCount++;
            content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            content.Controls.Add(control, 0, row);
        }

        private static Label BodyLabel(string text)
        {
            // The 900 maximum width lets long texts wrap instead of widening the card.
            return new Label { Text = text, AutoSize = true, MaximumSize = new Size(900, 0), ForeColor = Navy };
        }

        /// <summary>
        /// Starts from the secondary style and overrides the colours. PrimaryButtonStyle.Configure
        /// is applied last, after the colour overrides.
        /// </summary>
        private static Button PrimaryButton(string text)
        {
            var button = SecondaryButton(text);
            button.BackColor = Green;
            button.ForeColor = Color.White;
            button.FlatAppearance.BorderColor = Green;
            PrimaryButtonStyle.Configure(button);
            return button;
        }

        /// <summary>
        /// Shared base for all buttons; auto-sizing grows each button beyond the 170×42 minimum as
        /// its text requires.
        /// </summary>
        private static Button SecondaryButton(string text)
        {
            var button = new Button();
            button.Text = text;
            button.AutoSize = true;
            button.MinimumSize = new Size(170, 42);
            button.Padding = new Padding(12, 0, 12, 1);
            button.Font = new Font("Segoe UI Semibold", 9.5F, FontStyle.Bold);
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = Blue;
            button.BackColor = Color.White;
            button.ForeColor = Navy;
            button.TextAlign = ContentAlignment.MiddleCenter;
            return button;
        }
    }
}
