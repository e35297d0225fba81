namespace Microsoft.Shell
{
    /// <summary>
    /// Window message numbers (WM_*) this program listens for.
    /// </summary>
    internal enum WM
    {
        HOTKEY = 0x0312,
    }
}
