/*
 * Log severity levels, numbered 0 (Info) through 3 (Exception).
 */
namespace WinAPI
{
    public enum DebugLevel
    {
        Info,
        Debug,
        Error,
        Exception
    }
}
