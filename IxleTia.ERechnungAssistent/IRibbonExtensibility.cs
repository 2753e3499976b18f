/*
 * Redeclares Office's ribbon interface under its fixed IID, so Office can request custom ribbon
 * XML through GetCustomUI.
 */
using System.Runtime.InteropServices;

namespace IxleTia.ERechnungAssistent
{
    [ComVisible(true)]
    [Guid("000C0396-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IRibbonExtensibility
    {
        [DispId(1)]
        string GetCustomUI(string ribbonId);
    }
}
