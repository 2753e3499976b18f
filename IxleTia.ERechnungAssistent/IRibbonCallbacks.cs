/*
 * Exposes the ribbon's button handlers to Office through a pure IDispatch interface. Every method
 * receives the clicked ribbon control as an IDispatch object. Office looks ribbon callbacks up by
 * name through IDispatch, so both the method names and the unique DispIds 101 to 116 must stay
 * stable. The interface GUID identifies this dispatch interface to COM and must not be reused
 * elsewhere. A new callback needs a new DispId that no other member uses.
 */
using System.Runtime.InteropServices;

namespace IxleTia.ERechnungAssistent
{
    /// <summary>
    /// ComVisible is required, because Office reaches these methods only through COM late binding.
    /// </summary>
    [ComVisible(true)]
    [Guid("D0A7E2F0-2A66-4B8A-9058-2A3537033F6B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IRibbonCallbacks
    {
        /// <summary>
        /// DispIds run consecutively from 101; a new member should take the next free number,
        /// currently 117.
        /// </summary>
        [DispId(101)]
        void OpenAssistant([MarshalAs(UnmanagedType.IDispatch)] object control);

        [DispId(102)]
        void ValidateActiveWorkbook([MarshalAs(UnmanagedType.IDispatch)] object control);

        [DispId(103)]
        void ShowAbout([MarshalAs(UnmanagedType.IDispatch)] object control);

        [DispId(104)]
        void ShowInvoicePreview([MarshalAs(UnmanagedType.IDispatch)] object control);

        [DispId(105)]
        void PrepareExcelTemplate([MarshalAs(UnmanagedType.IDispatch)] object control);

        [DispId(106)]
        void ResetWindowSizes([MarshalAs(UnmanagedType.IDispatch)] object control);

        [DispId(107)]
        void OpenXRechnungAssistant([MarshalAs(UnmanagedType.IDispatch)] object control);

        [DispId(108)]
        void ConfigureEmail([MarshalAs(UnmanagedType.IDispatch)] object control);

        [DispId(109)]
        void OpenInvoiceJournal([MarshalAs(UnmanagedType.IDispatch)] object control);

        [DispId(110)]
        void CreateNextInvoiceNumber([MarshalAs(UnmanagedType.IDispatch)] object control);

        [DispId(111)]
        void BackupInvoiceData([MarshalAs(UnmanagedType.IDispatch)] object control);

        [DispId(112)]
        void RestoreInvoiceData([MarshalAs(UnmanagedType.IDispatch)] object control);

        [DispId(113)]
        void ConfigureInvoiceManagement([MarshalAs(UnmanagedType.IDispatch)] object control);

        [DispId(114)]
        void CheckForUpdates([MarshalAs(UnmanagedType.IDispatch)] object control);

        [DispId(115)]
        void OpenCustomerManagement([MarshalAs(UnmanagedType.IDispatch)] object control);
        [DispId(116)]
        void InsertCustomerIntoWorkbook([MarshalAs(UnmanagedType.IDispatch)] object control);
    }
}
