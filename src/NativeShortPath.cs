/*
 * Asks Windows for the 8.3 short form of a path. It returns null for blank input, a failed call,
 * an empty result, or a result that does not fit the buffer.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Quadenix.Bootstrapper;

public static class NativeShortPath
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetShortPathName(string lpszLongPath, StringBuilder lpszShortPath, uint cchBuffer);

    public static string? TryGet(string longPath)
    {
        if (string.IsNullOrWhiteSpace(longPath))
            return null;

        var buffer = new StringBuilder(520);
        var length = GetShortPathName(longPath, buffer, (uint)buffer.Capacity);
        // GetShortPathName returns 0 on failure. When the buffer is too small it returns the
        // required size including the terminator, so a length at or above capacity means the
        // output is incomplete.
        if (length == 0 || length >= (uint)buffer.Capacity)
            return null;

        var shortPath = buffer.ToString();
        return string.IsNullOrWhiteSpace(shortPath) ? null : shortPath;
    }
}
