/*
 * Unit tests for the pure rules the application calls: progress bands, failure text, bundle-source
 * choice and rebinding, container extraction and resolve retries, the WebView2 checks, the
 * package-cache skip and the apply parent window. Each is a static call or a ProgressMapper with
 * no engine. Paths are plain strings, and file checks and short-path lookups are passed in as
 * lambdas.
 */
using System.Runtime.InteropServices;
using Quadenix.Bootstrapper;
using Xunit;

// The rules beneath the jobs Burn and WPF drive: progress (6), failure text (7), bundle source
// (11), WebView2 (1, 9, 10), package cache (12) and the apply window parent (4).
public class RulesTests
{
    [Fact]
    public void Progress_prepare_band_never_reaches_its_end()
    {
        var mapper = new ProgressMapper();

        // MapPrepare takes seconds since the click: 0 at 0 s, 6 at 20 s and only 9 after an hour,
        // below the cache band's start.
        Assert.Equal(0, mapper.MapPrepare(0));
        Assert.Equal(6, mapper.MapPrepare(20));
        Assert.Equal(9, mapper.MapPrepare(3600));
    }

    [Fact]
    public void Progress_cache_and_execute_bands_round_clamp_never_decrease_and_complete_at_100()
    {
        var mapper = new ProgressMapper();

        // The cache band maps 0..100 onto 10..25. Input 50 gives 17.5, rounded to 18. Input 10
        // would give 12, but the mapper never goes down, so it stays 18. Input 250 is clamped to
        // 100 and gives 25.
        Assert.Equal(18, mapper.MapCache(50));
        Assert.Equal(18, mapper.MapCache(10));
        Assert.Equal(25, mapper.MapCache(250));
        // The execute band maps onto 25..99: input 50 gives 25 + 37 = 62, and 100 gives 99; only
        // MapComplete reaches 100.
        Assert.Equal(62, mapper.MapExecute(50));
        Assert.Equal(99, mapper.MapExecute(100));
        Assert.Equal(100, mapper.MapComplete());

        // Reset drops the floor back to 0, so input -5 clamps to 0 and maps to the cache band's
        // start, 10.
        mapper.Reset();
        Assert.Equal(0, mapper.Current);
        Assert.Equal(10, mapper.MapCache(-5));
    }

    [Theory]
    [InlineData(unchecked((int)0x80070002), false, "The installer could not read its own package. Close other copies of this setup and try again.")]
    [InlineData(2, true, "Quadenix could not read the uninstall package from this location.")]
    [InlineData(unchecked((int)0x80070643), false, "Installation failed. Check installer logs for details.")]
    [InlineData(1602, true, "Uninstall failed. Check installer logs for details.")]
    public void Failure_text_names_an_unreadable_package_and_otherwise_points_at_the_logs(int status, bool uninstall, string expected)
    {
        // Only the first two statuses give the unreadable-package text, worded for the mode; every
        // other status, 1602 included, points at the logs.
        Assert.Equal(expected, InstallerFailureText.ForApplyStatus(status, uninstall));
    }

    [Fact]
    public void Bundle_source_is_null_without_an_existing_original()
    {
        // A blank original, a null exists check or a file that doesn't exist each give null.
        Assert.Null(BundleSourcePath.ChooseSource(" ", "/tmp", _ => true));
        Assert.Null(BundleSourcePath.ChooseSource("/setup.exe", "/tmp", null!));
        Assert.Null(BundleSourcePath.ChooseSource("/setup.exe", "/tmp", _ => false));
    }

    [Fact]
    public void Bundle_source_keeps_ascii_then_takes_an_existing_ascii_short_path_then_stages_a_copy()
    {
        var original = Path.Combine("/downloads", "Quadénix", "setup.exe");
        var shortPath = Path.Combine("/downloads", "QUADEN~1", "setup.exe");
        var temp = Path.Combine("/home", "user", "tmp") + Path.DirectorySeparatorChar;
        var staged = Path.Combine("/home", "user", "tmp", BundleSourcePath.StagingFolderName, BundleSourcePath.SafeFileName);

        // An ASCII original is kept without consulting the short-path lookup, which here would
        // throw.
        Assert.Equal("/setup.exe", BundleSourcePath.ChooseSource("/setup.exe", temp, _ => true, _ => throw new InvalidOperationException()));
        // A non-ASCII original takes its short path when that exists. When it doesn't exist, or
        // the lookup returns the original unchanged, the staging file under temp is chosen.
        Assert.Equal(shortPath, BundleSourcePath.ChooseSource(original, temp, _ => true, _ => shortPath));
        Assert.Equal(staged, BundleSourcePath.ChooseSource(original, temp, path => path == original, _ => shortPath));
        Assert.Equal(staged, BundleSourcePath.ChooseSource(original, temp, _ => true, _ => original));
    }

    [Fact]
    public void First_ascii_root_prefers_temp_then_its_short_form_then_fallbacks_then_the_fixed_path()
    {
        var temp = Path.Combine("/home", "usér", "tmp");
        var sep = Path.DirectorySeparatorChar.ToString();

        Assert.Equal("/tmp", BundleSourcePath.FirstAsciiRoot("/tmp" + sep));
        // With a non-ASCII temp, its short form comes next, then the first non-blank ASCII
        // fallback (" " and "/fallbäck" are skipped), and last the fixed Windows temp path.
        Assert.Equal("/short", BundleSourcePath.FirstAsciiRoot(temp, ["/fallback"], _ => "/short" + sep));
        Assert.Equal("/fallback", BundleSourcePath.FirstAsciiRoot(temp, [" ", "/fallbäck", "/fallback" + sep], _ => null));
        Assert.Equal(@"C:\Windows\Temp", BundleSourcePath.FirstAsciiRoot(temp, [], _ => temp));
    }

    [Fact]
    public void Bundle_source_copies_only_into_staging_and_rebinds_any_other_path()
    {
        var staged = Path.Combine("/tmp", BundleSourcePath.StagingFolderName, BundleSourcePath.SafeFileName);

        // Only a staging target is copied. The case-insensitive match means an original that
        // already is the staging file is not copied onto itself.
        Assert.True(BundleSourcePath.NeedsCopy("/Quadénix.exe", staged));
        Assert.False(BundleSourcePath.NeedsCopy("/Quadénix.exe", "/QUADEN~1.EXE"));
        Assert.False(BundleSourcePath.NeedsCopy(staged.ToUpperInvariant(), staged));
        Assert.False(BundleSourcePath.NeedsCopy("/Quadénix.exe", null));

        // Any other non-blank path is rebound; a case-only difference or a blank choice counts as
        // no change.
        Assert.True(BundleSourcePath.ShouldRebindLocalSource("/Quadénix.exe", "/QUADEN~1.EXE"));
        Assert.False(BundleSourcePath.ShouldRebindLocalSource("/Setup.exe", "/SETUP.EXE"));
        Assert.False(BundleSourcePath.ShouldRebindLocalSource("/Setup.exe", " "));
    }

    [Fact]
    public void Attached_container_is_extracted_by_exact_id_and_resolved_again_once_for_a_new_source()
    {
        // Matched case-sensitively, and null gives false rather than an exception.
        Assert.True(AttachedContainerAcquire.ShouldExtractFromHandle("WixAttachedContainer"));
        Assert.False(AttachedContainerAcquire.ShouldExtractFromHandle("wixattachedcontainer"));
        Assert.False(AttachedContainerAcquire.ShouldExtractFromHandle(null!));

        // A retry needs a local miss, retries below MaxResolveRetries and a chosen source that
        // differs from the bound one ignoring case; with no bound source passed, there is no
        // retry.
        Assert.True(AttachedContainerRetry.ShouldRetryResolve(false, 0, "/new.exe", "/old.exe"));
        Assert.False(AttachedContainerRetry.ShouldRetryResolve(true, 0, "/new.exe", "/old.exe"));
        Assert.False(AttachedContainerRetry.ShouldRetryResolve(false, AttachedContainerRetry.MaxResolveRetries, "/new.exe", "/old.exe"));
        Assert.False(AttachedContainerRetry.ShouldRetryResolve(false, 0, "/new.exe"));
        Assert.False(AttachedContainerRetry.ShouldRetryResolve(false, 0, "/OLD.exe", "/old.exe"));
    }

    [Fact]
    public void WebView2_runtime_version_zero_or_blank_means_absent()
    {
        // Null, blank and a trimmed "0" mean no runtime; any other text, even "0.0", counts as
        // present.
        Assert.False(WebView2FailSafe.HasRuntimeVersion(null!));
        Assert.False(WebView2FailSafe.HasRuntimeVersion(" 0 "));
        Assert.True(WebView2FailSafe.HasRuntimeVersion("0.0"));
    }

    [Fact]
    public void WebView2_user_data_folder_falls_back_to_temp_host_and_pid_zero()
    {
        // Root and label are trimmed into root/QuadenixInstaller/WebView2/label-pid; a blank root
        // falls back to temp, a null label to "host" and a negative pid to 0.
        Assert.Equal(Path.Combine("/local", "QuadenixInstaller", "WebView2", "anim-4120"), WebView2FailSafe.UserDataFolder("/local", " anim ", 4120));
        Assert.Equal(Path.Combine(Path.GetTempPath(), "QuadenixInstaller", "WebView2", "host-0"), WebView2FailSafe.UserDataFolder(" ", null!, -7));
    }

    [Fact]
    public void WebView2_com_failures_are_swallowed_however_they_are_wrapped()
    {
        // A COMException or InvalidComObjectException is found through InnerException and through
        // each inner exception of an AggregateException; null or non-COM chains are not swallowed.
        Assert.True(WebView2FailSafe.ShouldSwallowUiException(new COMException()));
        Assert.True(WebView2FailSafe.ShouldSwallowUiException(new InvalidOperationException("outer", new InvalidComObjectException())));
        Assert.True(WebView2FailSafe.ShouldSwallowUiException(new AggregateException(new TimeoutException(), new COMException())));
        Assert.False(WebView2FailSafe.ShouldSwallowUiException(new AggregateException(new TimeoutException())));
        Assert.False(WebView2FailSafe.ShouldSwallowUiException(null!));
    }

    [Fact]
    public void WebView2_release_disposes_after_a_failed_detach_and_logs_both_failures()
    {
        var log = new List<string>();
        var disposed = false;

        // A throwing detach does not skip dispose, and each failure is logged as type name and
        // message instead of being rethrown.
        WebView2FailSafe.Release(
            () => throw new InvalidOperationException("detach"),
            () => { disposed = true; throw new ObjectDisposedException("view"); },
            new object(),
            log.Add);

        Assert.True(disposed);
        Assert.Equal("WebView2 detach failed: InvalidOperationException - detach", log[0]);
        Assert.StartsWith("WebView2 dispose failed: ObjectDisposedException", log[1]);
    }

    [Fact]
    public void Animation_webview_needs_both_runtime_and_assets()
    {
        Assert.True(InstallerAnimationPolicy.ShouldCreateWebView(true, true));
        Assert.False(InstallerAnimationPolicy.ShouldCreateWebView(false, true));
        Assert.False(InstallerAnimationPolicy.ShouldCreateWebView(true, false));
    }

    [Fact]
    public void Package_cache_is_skipped_only_for_the_present_WebView2_runtime()
    {
        // Only the exact id, and only when detected present, skips caching; the match is
        // case-sensitive.
        Assert.True(PresentPackageCache.SkipCacheWhenPresent("WebView2Runtime", true));
        Assert.False(PresentPackageCache.SkipCacheWhenPresent("WebView2Runtime", false));
        Assert.False(PresentPackageCache.SkipCacheWhenPresent("webview2runtime", true));
    }

    [Fact]
    public void Apply_parent_is_the_window_unless_silent_or_missing_then_the_fallback()
    {
        // The window handle wins only when not silent and non-zero; otherwise the fallback is
        // returned, even when that is zero too.
        Assert.Equal(11, ApplyParentHwnd.Choose(false, 11, 22));
        Assert.Equal(22, ApplyParentHwnd.Choose(true, 11, 22));
        Assert.Equal(22, ApplyParentHwnd.Choose(false, IntPtr.Zero, 22));
        Assert.Equal(IntPtr.Zero, ApplyParentHwnd.Choose(true, IntPtr.Zero, IntPtr.Zero));
    }
}
