/*
 * Pairs a display string with a code string, both readonly fields set once by the constructor
 * without validation.
 */
namespace IxleTia.ERechnungAssistent
{
    internal sealed class TemplateUnit
    {
        public readonly string Display;

        public readonly string Code;

        public TemplateUnit(string display, string code)
        {
            Display = display;
            Code = code;
        }
    }
}
