/*
 * Names two XML profiles, ZUGFeRD EN 16931 and XRechnung, numbered 0 and 1.
 */
namespace IxleTia.ERechnungAssistent
{
    enum InvoiceXmlProfile
    {
        ZugferdEn16931 = 0,
        XRechnung = 1
    }
}
