using System.Drawing;

namespace IxleTia.ERechnungAssistent
{
    /// <summary>
    /// Sizes of one window at 96 DPI. The key names the window's stored size in the central store.
    /// </summary>
    internal sealed class WindowLayoutProfile
    {
        internal readonly string Key;
        internal readonly Size MinimumLogicalSize;
        internal readonly Size PreferredLogicalSize;

        internal WindowLayoutProfile(string key, Size minimumLogicalSize, Size preferredLogicalSize)
        {
            Key = key;
            MinimumLogicalSize = minimumLogicalSize;
            PreferredLogicalSize = preferredLogicalSize;
        }
    }

    /// <summary>
    /// One profile per window that remembers its size. IxleTiaAddIn.ResetWindowSizes applies
    /// these defaults to open windows.
    /// </summary>
    internal static class WindowLayoutProfiles
    {
        internal static readonly WindowLayoutProfile Assistant = new WindowLayoutProfile("assistant", new Size(980, 680), new Size(1750, 1200));
        internal static readonly WindowLayoutProfile XRechnungAssistant = new WindowLayoutProfile("xrechnungAssistant", new Size(980, 680), new Size(1750, 1200));
        internal static readonly WindowLayoutProfile InvoicePreview = new WindowLayoutProfile("invoicePreview", new Size(980, 680), new Size(1750, 1200));
        internal static readonly WindowLayoutProfile TemplatePreparation = new WindowLayoutProfile("templatePreparation", new Size(900, 900), new Size(1080, 1080));
        internal static readonly WindowLayoutProfile EmailDraft = new WindowLayoutProfile("emailDraft", new Size(900, 680), new Size(1120, 900));
        internal static readonly WindowLayoutProfile CustomerManagement = new WindowLayoutProfile("customerManagement", new Size(1160, 780), new Size(1380, 900));
        internal static readonly WindowLayoutProfile About = new WindowLayoutProfile("about", new Size(760, 600), new Size(900, 760));
        internal static readonly WindowLayoutProfile XRechnungResult = new WindowLayoutProfile("xrechnungResult", new Size(900, 640), new Size(1280, 900));
        internal static readonly WindowLayoutProfile GeneratedInvoice = new WindowLayoutProfile("generatedInvoice", new Size(980, 680), new Size(1500, 1000));
        // The layout check resizes this window down to 700x590 without clearing its minimum, so
        // the minimum holds it where the 440 px scope box fits beside its caption and the five
        // rows need no scroll bar (which would move the field edge off the footer's).
        internal static readonly WindowLayoutProfile InvoiceManagementSettings = new WindowLayoutProfile("invoiceManagementSettings", new Size(760, 680), new Size(980, 800));
        internal static readonly WindowLayoutProfile InvoiceJournal = new WindowLayoutProfile("invoiceJournal", new Size(900, 560), new Size(1120, 760));
        internal static readonly WindowLayoutProfile CustomerPicker = new WindowLayoutProfile("customerPicker", new Size(640, 480), new Size(820, 620));

        /// <summary>
        /// Every profile, so WindowSizeStore.ResetAll can forget each stored size.
        /// </summary>
        internal static readonly WindowLayoutProfile[] All =
        {
            Assistant, XRechnungAssistant, InvoicePreview, TemplatePreparation, EmailDraft, CustomerManagement,
            About, XRechnungResult, GeneratedInvoice, InvoiceManagementSettings, InvoiceJournal, CustomerPicker
        };
    }
}
