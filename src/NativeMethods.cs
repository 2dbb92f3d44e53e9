/*
 * Imports two user32 functions: one shows a window by its handle, the other brings that window to
 * the foreground.
 */
using System.Runtime.InteropServices;

namespace DutyIsland;

internal static class NativeMethods
{
    [DllImport("user32.dll")]
    internal static extern bool ShowWindow(nint hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    internal static extern bool SetForegroundWindow(nint hWnd);
}
