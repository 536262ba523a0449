using System;
using System.IO;

namespace Quadenix.Bootstrapper
{
    /// <summary>
    /// Pure-logic helpers for WebView2 host lifecycle policy. Kept free of any WebView2
    /// runtime type dependency.
    /// </summary>
    public static class WebView2FailSafe
    {
        /// <summary>
        /// True when a WebView2 runtime version string denotes an installed runtime.
        /// A missing or blank version, or a trimmed "0", means absent.
        /// </summary>
        public static bool HasRuntimeVersion(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
            {
                return false;
            }

            // Surrounding whitespace is ignored, so " 0 " also counts as absent; any other
            // non-blank string, even "0.0", counts as installed.
            return version.Trim() != "0";
        }

        /// <summary>
        /// WebView2 per-process user-data folder. The environment dependency
        /// (LOCALAPPDATA or the temp directory) and the process id are passed in so the
        /// host resolves the runtime values while tests stay deterministic.
        /// </summary>
        public static string UserDataFolder(string localAppData, string purpose, int processId)
        {
            // A blank LOCALAPPDATA falls back to the temp directory, so the folder path is never
            // rooted at an empty string.
            string root = string.IsNullOrWhiteSpace(localAppData) ? Path.GetTempPath() : localAppData;
            string safePurpose = string.IsNullOrWhiteSpace(purpose) ? "host" : purpose.Trim();
            // A negative id is clamped to 0, so the suffix never carries a minus sign; e.g.
            // purpose "setup", pid 4120 gives "setup-4120".
            int pid = processId < 0 ? 0 : processId;
            return Path.Combine(root, "QuadenixInstaller", "WebView2", safePurpose + "-" + pid.ToString());
        }

        /// <summary>
        /// True when the exception, or any exception wrapped in it (inner exceptions and
        /// AggregateException members), is an InvalidComObjectException or a COMException,
        /// so WebView2 UI failures can reduce to a plain browser fallback instead of an
        /// installer abort.
        /// </summary>
        public static bool ShouldSwallowUiException(Exception ex)
        {
            if (ex == null)
            {
                return false;
            }

            // Matching on the simple type name lets any exception type with one of these names
            // count, whatever its namespace.
            string typeName = ex.GetType().Name;
            if (typeName == "InvalidComObjectException" || typeName == "COMException")
            {
                return true;
            }

            AggregateException agg = ex as AggregateException;
            if (agg != null)
            {
                // One swallowable member is enough for the whole aggregate to be swallowed.
                foreach (Exception inner in agg.InnerExceptions)
                {
                    if (ShouldSwallowUiException(inner))
                    {
                        return true;
                    }
                }
            }

            // Recursion ends at a null inner exception, which returns false.
            return ShouldSwallowUiException(ex.InnerException);
        }

        /// <summary>
        /// Releases a WebView2 host without converting its own cleanup faults into installer failures.
        /// </summary>
        public static void Release(Action detach, Action dispose, object instance, Action<string> log)
        {
            try
            {
                if (detach != null)
                {
                    detach();
                }
            }
            catch (Exception ex)
            {
                if (log != null) log("WebView2 detach failed: " + ex.GetType().Name + " - " + ex.Message);
            }
            // Dispose is tried even when detach threw, so one failure never skips the other step.
            try
            {
                if (dispose != null)
                {
                    dispose();
                }
            }
            catch (Exception ex)
            {
                if (log != null) log("WebView2 dispose failed: " + ex.GetType().Name + " - " + ex.Message);
            }
            if (instance == null)
            {
                return;
            }
            try
            {
                // Any failure here is ignored with no log line, so release never throws for this
                // step.
                GC.SuppressFinalize(instance);
            }
            catch
            {
            }
        }
    }
}
