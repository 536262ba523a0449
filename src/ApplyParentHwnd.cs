/*
 * Picks the installer UI's parent window handle: the main window in non-silent mode when it is
 * nonzero, otherwise a nonzero fallback, otherwise the main handle.
 */
namespace Quadenix.Bootstrapper;

using System;
using System.Runtime.InteropServices;

/// <summary>
/// Chooses the window handle that parents the installer UI.
/// </summary>
public static class ApplyParentHwnd
{
    [DllImport("user32.dll")]
    public static extern IntPtr GetDesktopWindow();

    public static IntPtr Choose(bool silent, IntPtr mainWindowHandle, IntPtr fallbackHwnd)
    {
        if (!silent && mainWindowHandle != IntPtr.Zero)
        {
            return mainWindowHandle;
        }

        if (fallbackHwnd != IntPtr.Zero)
        {
            return fallbackHwnd;
        }

        // Both earlier checks failed, so this handle may be zero.
        return mainWindowHandle;
    }
}
