/*
 * Install stores a dump path and a logger in static fields and registers OnUnhandledException as
 * the process-wide top-level exception filter. When an exception reaches that filter, WriteDump
 * creates the target directory and file and calls MiniDumpWriteDump with the exception pointers
 * and current thread. It logs either success or the Win32 error code. Only the first successful
 * Install takes effect. The filter catches its own failures so nothing propagates back into native
 * code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Quadenix.Bootstrapper;

/// <summary>
/// Installs a Windows unhandled-exception filter so that even an uncaught native
/// crash (an access violation inside WebView2's unmanaged Edge runtime, say) still
/// writes a full minidump before the process dies.
/// </summary>
internal static class NativeCrashHandler
{
    /// <summary>
    /// Only Install takes this lock. The filter reads dumpPath and logger without it.
    /// </summary>
    private static readonly object SyncRoot = new object();
    private static string dumpPath = string.Empty;
    /// <summary>
    /// The delegate is kept in a static field because native code holds only a function pointer to
    /// it. A delegate held only in a local could be collected while Windows still calls it.
    /// </summary>
    private static UnhandledExceptionFilter filter;
    private static Action<string> logger;

    internal static void Install(string dumpFilePath, Action<string> logAction)
    {
        // A blank path returns before taking the lock and leaves nothing installed, so a later
        // call with a real path can still install.
        if (string.IsNullOrWhiteSpace(dumpFilePath))
            return;

        lock (SyncRoot)
        {
            if (filter != null)
                return; // Already installed.

            dumpPath = dumpFilePath;
            logger = logAction;
            filter = OnUnhandledException;
            // The previously registered filter returned by this call is discarded and never
            // invoked.
            SetUnhandledExceptionFilter(filter);
            logger?.Invoke($"Quadenix BA UI: Native crash handler installed ({dumpPath}).");
        }
    }

    private static int OnUnhandledException(IntPtr exceptionPointers)
    {
        try
        {
            WriteDump(exceptionPointers);
        }
        catch (Exception ex)
        {
            logger?.Invoke($"Quadenix BA UI: Failed to write native dump. {ex.GetType().Name} - {ex.Message}");
        }

        // EXCEPTION_EXECUTE_HANDLER: the dump has already been written at this point.
        return 1;
    }

    private static void WriteDump(IntPtr exceptionPointers)
    {
        if (string.IsNullOrWhiteSpace(dumpPath))
            return;

        var directory = Path.GetDirectoryName(dumpPath);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        // FileMode.Create overwrites any dump already at this path, so each crash replaces the
        // last one.
        using var stream = new FileStream(dumpPath, FileMode.Create, FileAccess.Write, FileShare.None);
        var process = Process.GetCurrentProcess();
        // The filter runs on the faulting thread, so the current thread ID identifies it.
        // ClientPointers 0 tells dbghelp that the pointers are in this process's own address
        // space.
        var exceptionParam = new MinidumpExceptionInformation
        {
            ThreadId = GetCurrentThreadId(),
            ExceptionPointers = exceptionPointers,
            ClientPointers = 0
        };

        // Full memory makes the dump roughly as large as the process's committed memory.
        var dumpType = MinidumpType.MiniDumpWithFullMemory
                       | MinidumpType.MiniDumpWithHandleData
                       | MinidumpType.MiniDumpWithThreadInfo;

        var ok = MiniDumpWriteDump(
            process.Handle,
            (uint)process.Id,
            stream.SafeFileHandle,
            dumpType,
            ref exceptionParam,
            IntPtr.Zero,
            IntPtr.Zero);

        if (!ok)
        {
            // This returns the dbghelp error only because the import declares SetLastError = true.
            var error = Marshal.GetLastWin32Error();
            logger?.Invoke($"Quadenix BA UI: MiniDumpWriteDump failed with {error}.");
        }
        else
        {
            logger?.Invoke($"Quadenix BA UI: Native dump written to {dumpPath}.");
        }
    }

    #region Win32 interop

    /// <summary>
    /// Field order, types and dbghelp's 4-byte packing must match MINIDUMP_EXCEPTION_INFORMATION,
    /// since the struct is passed by ref to native code.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct MinidumpExceptionInformation
    {
        public uint ThreadId;
        public IntPtr ExceptionPointers;
        public int ClientPointers;
    }

    [Flags]
    private enum MinidumpType : uint
    {
        MiniDumpWithFullMemory = 0x00000002,
        MiniDumpWithHandleData = 0x00000004,
        MiniDumpWithThreadInfo = 0x00001000
    }

    private delegate int UnhandledExceptionFilter(IntPtr exceptionPointers);

    [DllImport("kernel32.dll")]
    private static extern IntPtr SetUnhandledExceptionFilter(UnhandledExceptionFilter filter);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("dbghelp.dll", SetLastError = true)]
    private static extern bool MiniDumpWriteDump(
        IntPtr hProcess,
        uint processId,
        SafeFileHandle hFile,
        MinidumpType dumpType,
        ref MinidumpExceptionInformation exceptionParam,
        IntPtr userStreamParam,
        IntPtr callbackParam);

    #endregion
}
