/*
 * Wireless BSS types: infrastructure, independent or any, numbered 1 to 3.
 */
namespace WinAPI
{
    public enum DOT11_BSS_TYPE
    {
        dot11_BSS_type_infrastructure = 1,
        dot11_BSS_type_independent = 2,
        dot11_BSS_type_any = 3
    }
}
