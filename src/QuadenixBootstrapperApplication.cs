/*
 * Runs the Burn bootstrapper application. Run installs a crash-dump handler and rebinds the bundle
 * source. Unless the display is silent or embedded, it builds the wizard window. It then starts
 * detection and pumps the WPF dispatcher until shutdown, and only after that passes finalStatus to
 * engine.Quit. Engine callbacks chain the run: a good detect plans at once when silent or else
 * enables the install button, a good plan applies, and apply's end or any negative status goes
 * through Conclude. All window and progress work is marshalled through the dispatcher field.
 * Fields such as presentPackages and boundSource carry earlier results into later callbacks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Interop;
using System.Windows.Threading;
using WixToolset.Mba.Core;

[assembly: BootstrapperApplicationFactory(typeof(Quadenix.Bootstrapper.QuadenixBootstrapperApplicationFactory))]

namespace Quadenix.Bootstrapper;

/// <summary>
/// The application Burn runs: it joins the wizard window to the engine and passes the engine's
/// callbacks through the progress, failure, package-cache and bundle-source rules.
/// </summary>
public sealed class QuadenixBootstrapperApplication : BootstrapperApplication
{
    /// <summary>
    /// ERROR_INSTALL_USEREXIT, the exit code of a run the user cancelled before apply.
    /// </summary>
    private const int UserExitCode = 1602;

    private readonly IBootstrapperCommand command;
    private readonly bool uninstallMode;
    /// <summary>
    /// One mapper serves the whole run and is touched only on the dispatcher thread: by
    /// ReportProgress, the prepare timer, Reset on the install click and the success outcome.
    /// </summary>
    private readonly ProgressMapper progress = new ProgressMapper();
    /// <summary>
    /// Ids of packages that detection reported Present, compared ordinally, so OnPlanPackageBegin
    /// can drop the cache for a payload the machine already has.
    /// </summary>
    private readonly HashSet<string> presentPackages = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Retries granted per package or container id; an id not yet present counts as zero.
    /// </summary>
    private readonly Dictionary<string, int> resolveRetries = new Dictionary<string, int>(StringComparer.Ordinal);
    /// <summary>
    /// Assigned at the start of Run, before Detect, so every engine callback that reaches the
    /// window can use it.
    /// </summary>
    private Dispatcher dispatcher;
    /// <summary>
    /// Null for a silent run, which is why the UI paths check Silent or use window?.
    /// </summary>
    private MainWindow? window;
    /// <summary>
    /// Created on the install click; the first real progress report or Conclude stops it.
    /// </summary>
    private DispatcherTimer? prepareTimer;
    /// <summary>
    /// Path last given to SetLocalSource, compared with each newly chosen source before a resolve
    /// is retried.
    /// </summary>
    private string? boundSource;
    /// <summary>
    /// Written only on the dispatcher thread (OnExecutePackageBegin posts the write), so progress
    /// updates read it without a lock.
    /// </summary>
    private string currentPackage = string.Empty;
    /// <summary>
    /// Set once the user asks to install or uninstall; a cancel after that goes to the engine.
    /// </summary>
    private bool applyRequested;
    /// <summary>
    /// Set by the UI thread and read by the engine's progress callbacks, hence volatile.
    /// </summary>
    private volatile bool cancelled;
    private bool succeeded;
    /// <summary>
    /// Exit code for engine.Quit: 0 unless a cancel before apply or Conclude sets it.
    /// </summary>
    private int finalStatus;

    public QuadenixBootstrapperApplication(IEngine engine, IBootstrapperCommand command)
        : base(engine)
    {
        this.command = command;
        uninstallMode = command.Action == LaunchAction.Uninstall;
    }

    /// <summary>
    /// None and Embedded both mean no window, so Run creates none and OnDetectComplete plans
    /// straight away.
    /// </summary>
    private bool Silent => command.Display == Display.None || command.Display == Display.Embedded;

    private string Phase => uninstallMode ? "Uninstalling Quadenix..." : "Installing Quadenix...";

    protected override void Run()
    {
        // Blank when the bundle keeps no log, and Install then does nothing.
        NativeCrashHandler.Install(Path.ChangeExtension(Formatted("WixBundleLog"), ".dmp"), Log);

        dispatcher = Dispatcher.CurrentDispatcher;
        // Only WebView2 failures are marked handled; any other unhandled UI exception keeps the
        // dispatcher's default handling.
        dispatcher.UnhandledException += (_, e) =>
        {
            if (WebView2FailSafe.ShouldSwallowUiException(e.Exception))
            {
                Log($"Quadenix BA UI: WebView2 UI exception ignored. {e.Exception.GetType().Name} - {e.Exception.Message}");
                e.Handled = true;
            }
        };

        // Done before Detect, so any rebound local source is in place before the engine acquires
        // the attached container.
        BindBundleSource();

        if (!Silent)
        {
            var assets = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets");
            window = new MainWindow();
            window.InstallRequested += Window_OnInstallRequested;
            window.CancelRequested += Window_OnCancelRequested;
            window.FinishRequested += Window_OnFinishRequested;
            window.AnimationLog += (_, message) => Log(message);
            // Closing the window ends Dispatcher.Run below, which is what lets Run reach
            // engine.Quit.
            window.Closed += (_, _) => dispatcher.InvokeShutdown();
            window.InitializeContent(Formatted("InstallFolder"), File.ReadAllText(Path.Combine(assets, "license.txt")));
            window.SetUninstallMode(uninstallMode);
            window.Show();
            // The task is discarded so the window is shown while the animation loads in the
            // background.
            _ = window.InitializeAnimationAsync(Path.Combine(assets, "installer-animation"));
        }

        engine.Detect();
        // Blocks until InvokeShutdown, called by the window's Closed handler or by Conclude in a
        // silent run; only then is finalStatus read.
        Dispatcher.Run();
        engine.Quit(finalStatus);
    }

    protected override void OnDetectPackageComplete(DetectPackageCompleteEventArgs args)
    {
        base.OnDetectPackageComplete(args);
        if (args.State == PackageState.Present)
        {
            presentPackages.Add(args.PackageId);
        }
    }

    protected override void OnDetectComplete(DetectCompleteEventArgs args)
    {
        base.OnDetectComplete(args);
        if (args.Status < 0)
        {
            ShowFailure(args.Status);
        }
        else if (Silent)
        {
            engine.Plan(command.Action);
        }
        else
        {
            // window is non-null here, since only a silent run has none.
            dispatcher.Invoke(() => window!.SetInstallEnabled(true));
        }
    }

    protected override void OnPlanPackageBegin(PlanPackageBeginEventArgs args)
    {
        base.OnPlanPackageBegin(args);
        if (PresentPackageCache.SkipCacheWhenPresent(args.PackageId, presentPackages.Contains(args.PackageId)))
        {
            // Keeps nothing in the package cache for a payload the machine already has.
            args.CacheType = BOOTSTRAPPER_CACHE_TYPE.Remove;
        }
    }

    protected override void OnPlanComplete(PlanCompleteEventArgs args)
    {
        base.OnPlanComplete(args);
        if (args.Status < 0)
        {
            ShowFailure(args.Status);
            return;
        }

        // The HWND is read on the UI thread. With no window, Zero is passed and Choose falls back
        // to the desktop window, as it also does for any silent run.
        var handle = window is null ? IntPtr.Zero : dispatcher.Invoke(() => new WindowInteropHelper(window).Handle);
        engine.Apply(ApplyParentHwnd.Choose(Silent, handle, ApplyParentHwnd.GetDesktopWindow()));
    }

    protected override void OnCacheAcquireBegin(CacheAcquireBeginEventArgs args)
    {
        base.OnCacheAcquireBegin(args);
        // Only the exact attached-container id is switched to Extract; every other acquire keeps
        // the engine's action.
        if (AttachedContainerAcquire.ShouldExtractFromHandle(args.PackageOrContainerId))
        {
            args.Action = CacheOperation.Extract;
        }
    }

    protected override void OnCacheAcquireResolving(CacheAcquireResolvingEventArgs args)
    {
        base.OnCacheAcquireResolving(args);
        var id = args.PackageOrContainerId;
        resolveRetries.TryGetValue(id, out var retries);
        // Chosen again on each call, so the current short path or staging file is compared rather
        // than the one from startup.
        var chosen = ChooseBundleSource(Formatted("WixBundleOriginalSource"));
        // Per RulesTests, a retry needs a local miss, fewer than MaxResolveRetries retries, a
        // chosen source and a bound source that differs from it ignoring case; otherwise the
        // engine's action stays as it was.
        if (!AttachedContainerRetry.ShouldRetryResolve(args.FoundLocal, retries, chosen, boundSource))
        {
            return;
        }

        // chosen is non-null here, because ShouldRetryResolve rejects a null source.
        engine.SetLocalSource(id, args.PayloadId, chosen!);
        resolveRetries[id] = retries + 1;
        // Recording the new source means a second miss on the same path is not retried.
        boundSource = chosen;
        args.Action = CacheResolveOperation.Retry;
    }

    protected override void OnCacheAcquireProgress(CacheAcquireProgressEventArgs args)
    {
        base.OnCacheAcquireProgress(args);
        // |= keeps a cancel that is already set; the flag can only add one.
        args.Cancel |= cancelled;
        var percent = args.OverallPercentage;
        ReportProgress(() => progress.MapCache(percent));
    }

    protected override void OnExecutePackageBegin(ExecutePackageBeginEventArgs args)
    {
        base.OnExecutePackageBegin(args);
        var packageId = args.PackageId;
        // Posted, not invoked, so the engine thread doesn't wait; it queues ahead of this
        // package's progress posts.
        dispatcher.BeginInvoke(new Action(() => currentPackage = packageId));
    }

    protected override void OnExecuteProgress(ExecuteProgressEventArgs args)
    {
        base.OnExecuteProgress(args);
        args.Cancel |= cancelled;
        var percent = args.OverallPercentage;
        ReportProgress(() => progress.MapExecute(percent));
    }

    protected override void OnApplyComplete(ApplyCompleteEventArgs args)
    {
        base.OnApplyComplete(args);
        if (args.Status < 0)
        {
            ShowFailure(args.Status);
            return;
        }

        Conclude(args.Status, () =>
        {
            succeeded = true;
            // Conclude runs showOutcome only when a window exists; MapComplete takes the bar to
            // 100.
            window!.SetProgress(progress.MapComplete(), Phase, currentPackage);
            window.ShowSuccess();
        });
    }

    private void Window_OnInstallRequested(object? sender, EventArgs e)
    {
        applyRequested = true;
        if (!uninstallMode)
        {
            // Only an install passes the chosen folder; an uninstall leaves the variable as it is.
            engine.SetVariableString("InstallFolder", window!.SelectedInstallPath, false);
        }

        // Until cache or execute progress arrives, the bar follows the time since the click.
        progress.Reset();
        var clock = Stopwatch.StartNew();
        // Ticks every 250 ms on the dispatcher; per RulesTests, MapPrepare stays under the cache
        // band's start of 10, reaching only 9 after an hour.
        prepareTimer = new DispatcherTimer(DispatcherPriority.Normal, dispatcher) { Interval = TimeSpan.FromMilliseconds(250) };
        prepareTimer.Tick += (_, _) => window!.SetProgress(progress.MapPrepare(clock.Elapsed.TotalSeconds), Phase, currentPackage);
        prepareTimer.Start();

        engine.Plan(uninstallMode ? LaunchAction.Uninstall : LaunchAction.Install);
    }

    private void Window_OnCancelRequested(object? sender, EventArgs e)
    {
        cancelled = true;
        // During apply the progress callbacks cancel the engine, which then reports ApplyComplete.
        if (applyRequested)
        {
            return;
        }

        // Nothing has been planned yet, so the run ends with the user-exit code; closing the
        // window shuts the dispatcher down.
        finalStatus = UserExitCode;
        window!.Close();
    }

    private void Window_OnFinishRequested(object? sender, EventArgs e)
    {
        if (succeeded && window!.LaunchAfterInstall)
        {
            var target = Formatted("LaunchTarget");
            // An unset LaunchTarget formats to blank, so nothing is started.
            if (!string.IsNullOrWhiteSpace(target))
            {
                Process.Start(target);
            }
        }

        window!.Close();
    }

    /// <summary>
    /// Rebinds the attached container to an ASCII-only path: the short path, or a staged copy of
    /// the bundle.
    /// </summary>
    private void BindBundleSource()
    {
        var original = Formatted("WixBundleOriginalSource");
        var chosen = ChooseBundleSource(original);
        // Per RulesTests, this is true only when chosen is the staging file and not the original
        // itself; a short path or null needs no copy.
        if (BundleSourcePath.NeedsCopy(original, chosen))
        {
            // File.Copy does not create folders, so the staging folder is made first.
            Directory.CreateDirectory(Path.GetDirectoryName(chosen)!);
            File.Copy(original, chosen!, overwrite: true);
        }

        // Per RulesTests, a blank choice or one differing from the original only in case is not
        // rebound.
        if (BundleSourcePath.ShouldRebindLocalSource(original, chosen))
        {
            engine.SetLocalSource(BundleSourcePath.AttachedContainerId, null, chosen!);
            boundSource = chosen;
        }
    }

    private static string? ChooseBundleSource(string original)
    {
        // Per RulesTests, the result is: the original if ASCII, else an existing ASCII short path,
        // else the staging file under temp. It is null when the original is blank or missing.
        return BundleSourcePath.ChooseSource(original, Path.GetTempPath(), File.Exists, NativeShortPath.TryGet);
    }

    private void ShowFailure(int status)
    {
        Conclude(status, () => window!.ShowError(InstallerFailureText.ForApplyStatus(status, uninstallMode)));
    }

    /// <summary>
    /// Called on the engine's thread; the status is the run's exit code. A silent run ends here,
    /// otherwise the window shows the outcome.
    /// </summary>
    private void Conclude(int status, Action showOutcome)
    {
        // Set before shutdown so the Quit after Dispatcher.Run sees it.
        finalStatus = status;
        if (Silent)
        {
            dispatcher.InvokeShutdown();
            return;
        }

        dispatcher.Invoke(() =>
        {
            // Stopping the timer first keeps a late prepare tick from overwriting the outcome.
            prepareTimer?.Stop();
            showOutcome();
        });
    }

    /// <summary>
    /// Mapping runs on the UI thread, so the prepare timer and the engine's reports never race.
    /// </summary>
    private void ReportProgress(Func<int> map)
    {
        dispatcher.BeginInvoke(new Action(() =>
        {
            prepareTimer?.Stop();
            window?.SetProgress(map(), Phase, currentPackage);
        }));
    }

    private string Formatted(string variable)
    {
        // The brackets make Burn expand the variable; an unset variable formats to an empty
        // string.
        return engine.FormatString("[" + variable + "]");
    }

    private void Log(string message)
    {
        engine.Log(LogLevel.Standard, message);
    }
}
