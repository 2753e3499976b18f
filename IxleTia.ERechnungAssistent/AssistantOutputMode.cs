/*
 * Names two output modes, Zugferd and XRechnung, numbered 0 and 1.
 */
namespace IxleTia.ERechnungAssistent
{
    enum AssistantOutputMode
    {
        Zugferd = 0,
        XRechnung = 1
    }
}
