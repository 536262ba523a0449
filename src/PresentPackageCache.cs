namespace Quadenix.Bootstrapper;

/// <summary>
/// Decides whether a package may skip package-cache work.
/// </summary>
public static class PresentPackageCache
{
    public const string WebView2PackageId = "WebView2Runtime";

    /// <summary>
    /// Returns true when the package should not request package-cache I/O because
    /// its payload is already present. Only the WebView2 runtime qualifies.
    /// </summary>
    public static bool SkipCacheWhenPresent(string packageId, bool alreadyPresent)
    {
        // Ordinal comparison, so package id casing must match exactly.
        return alreadyPresent
               && string.Equals(packageId, WebView2PackageId, System.StringComparison.Ordinal);
    }
}
