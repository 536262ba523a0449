/*
 * Runs an installer and uninstaller wizard whose steps (Welcome, Transparency, License, Progress,
 * Success, Error) are shown by switching panel visibility in SetStep. A host drives the window
 * through the public methods and listens to InstallRequested, CancelRequested, FinishRequested and
 * AnimationLog. A WebView2 animation page is loaded from a local folder mapped to a virtual host
 * name, and a mascot image stays visible until navigation succeeds. A generation counter lets each
 * awaited step notice that a newer start has begun and abandon its work. Progress and mode reach
 * the page by script only once it is ready, and the last progress is cached so a page that becomes
 * ready later is caught up. The Closing handler blocks closing except at the end steps or while
 * allowClose is set, and the Transparency step parses a bundled summary file into a searchable
 * tree with a modal detail view.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using WinForms = System.Windows.Forms;

namespace Quadenix.Bootstrapper
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// The step last passed to SetStep; read by the footer hint, by the Welcome header in
        /// ApplyModeContent and by the close rules in MainWindow_OnClosing.
        /// </summary>
        private InstallerStep currentStep;
        /// <summary>
        /// When true, the Closing handler lets the window close. Set by success and error, and by
        /// cancel only while the host handles the request.
        /// </summary>
        private bool allowClose;
        /// <summary>
        /// True only after the animation page navigated successfully for the current generation;
        /// the script helpers do nothing while it is false, and ReleaseAnimationWebView clears it.
        /// </summary>
        private bool webViewReady;
        /// <summary>
        /// Permission granted by the host through SetInstallEnabled; the Install button also needs
        /// the license box checked.
        /// </summary>
        private bool canInstall;
        private bool isUninstallMode;
        /// <summary>
        /// The last progress values are cached so that InitializeWebView2CoreAsync can push them to
        /// a page that becomes ready after SetProgress was called.
        /// </summary>
        private string lastAnimationPhase = "Installing Quadenix...";
        private int lastAnimationPercent;
        /// <summary>
        /// Incremented once per animation start; code captures it before awaiting and compares
        /// afterward, returning early when it has changed.
        /// </summary>
        private int animationInitGeneration;
        private const string AnimationVirtualHostName = "quadenix-installer.local";
        /// <summary>
        /// Null when no view exists; non-null but not ready while a view is still starting, which
        /// InitializeAnimationAsync uses to refuse a second start.
        /// </summary>
        private WebView2 animationView;
        private TransparencyViewModel transparencyViewModel;
        /// <summary>
        /// Text of the summary file, or empty when the file is missing; passed to the raw summary
        /// dialog.
        /// </summary>
        private string rawDataSummary = string.Empty;
        /// <summary>
        /// Incremented by each StartStepWatchdog call; a running watchdog stops once the value it
        /// captured is no longer current.
        /// </summary>
        private int stepWatchdogToken;

        public MainWindow()
        {
            InitializeComponent();
            // AnimationLog can have no subscribers before the constructor returns, so the log
            // lines from this first SetStep go nowhere.
            SetStep(InstallerStep.Welcome);
            // Both buttons stay disabled until the host calls SetInstallEnabled(true).
            InstallButton.IsEnabled = false;
            TransparencyNextButton.IsEnabled = false;

            // Checked and Unchecked share one handler so the Install button is recomputed on every
            // toggle.
            LicenseAcceptCheckBox.Checked += LicenseAcceptCheckBox_OnChanged;
            LicenseAcceptCheckBox.Unchecked += LicenseAcceptCheckBox_OnChanged;
            // Closing enforces the close rules; Closed releases the animation view.
            Closing += MainWindow_OnClosing;
            Closed += MainWindow_OnClosed;
            // These four handlers only write diagnostic lines to AnimationLog.
            IsVisibleChanged += MainWindow_OnIsVisibleChanged;
            StateChanged += MainWindow_OnStateChanged;
            Activated += MainWindow_OnActivated;
            Deactivated += MainWindow_OnDeactivated;
        }

        /// <summary>
        /// Raised by Install_OnClick after the window has already switched to the Progress step.
        /// </summary>
        public event EventHandler? InstallRequested;

        /// <summary>
        /// Raised by the Cancel button and also when the user tries to close the window during the
        /// Progress step.
        /// </summary>
        public event EventHandler? CancelRequested;

        public event EventHandler? FinishRequested;

        /// <summary>
        /// Carries every diagnostic line from the window, not only animation messages.
        /// </summary>
        public event EventHandler<string>? AnimationLog;

        /// <summary>
        /// Whitespace is trimmed on read, so a path made only of spaces yields an empty string.
        /// </summary>
        public string SelectedInstallPath => InstallPathTextBox.Text.Trim();

        /// <summary>
        /// IsChecked is nullable and only true counts; ApplyModeContent forces it to false in
        /// uninstall mode.
        /// </summary>
        public bool LaunchAfterInstall => LaunchQuadenixCheckBox.IsChecked == true;

        /// <summary>
        /// Fills the text fields, loads images and the transparency data, then applies mode text
        /// last so titles match the current mode; a transparency failure moves the window to the
        /// Error step.
        /// </summary>
        public void InitializeContent(string installDir, string licenseText)
        {
            InstallPathTextBox.Text = installDir;
            LicenseTextBox.Text = licenseText;
            LoadWindowIcon();
            LoadFallbackMascotImage();
            InitializeTransparencyContent();
            ApplyModeContent();
        }

        /// <summary>
        /// Reapplies mode text and footer and pushes the mode to the page; the returned task is
        /// discarded because the script helper logs its own failures and does nothing while the
        /// page is not ready.
        /// </summary>
        public void SetUninstallMode(bool enabled)
        {
            isUninstallMode = enabled;
            ApplyModeContent();
            UpdateFooterHint();
            _ = UpdateAnimationModeAsync();
        }

        /// <summary>
        /// Exactly one content panel and one button row end up visible for a known step. Any
        /// exception is logged and routed to ShowError, which calls SetStep again with the Error
        /// step.
        /// </summary>
        public void SetStep(InstallerStep step)
        {
            try
            {
                AnimationLog?.Invoke(this, $"Quadenix BA UI: SetStep start -> {step}");
                currentStep = step;
                WelcomePanel.Visibility = step == InstallerStep.Welcome ? Visibility.Visible : Visibility.Collapsed;
                LicensePanel.Visibility = step == InstallerStep.License ? Visibility.Visible : Visibility.Collapsed;
                TransparencyPanel.Visibility = step == InstallerStep.Transparency ? Visibility.Visible : Visibility.Collapsed;
                ProgressPanel.Visibility = step == InstallerStep.Progress ? Visibility.Visible : Visibility.Collapsed;
                FinishPanel.Visibility = step == InstallerStep.Success ? Visibility.Visible : Visibility.Collapsed;
                ErrorPanel.Visibility = step == InstallerStep.Error ? Visibility.Visible : Visibility.Collapsed;
                WelcomeButtons.Visibility = step == InstallerStep.Welcome ? Visibility.Visible : Visibility.Collapsed;
                LicenseButtons.Visibility = step == InstallerStep.License ? Visibility.Visible : Visibility.Collapsed;
                TransparencyButtons.Visibility = step == InstallerStep.Transparency ? Visibility.Visible : Visibility.Collapsed;
                ProgressButtons.Visibility = step == InstallerStep.Progress ? Visibility.Visible : Visibility.Collapsed;
                FinishButtons.Visibility = step == InstallerStep.Success ? Visibility.Visible : Visibility.Collapsed;
                ErrorButtons.Visibility = step == InstallerStep.Error ? Visibility.Visible : Visibility.Collapsed;
                // Rerun here because the Welcome header text depends on currentStep as well as the
                // mode.
                ApplyModeContent();
                UpdateFooterHint();
                AnimationLog?.Invoke(this, $"Quadenix BA UI: SetStep done -> {step}");
                // The watchdog starts last so its samples describe the window after the step is
                // shown.
                StartStepWatchdog(step);
            }
            catch (Exception ex)
            {
                AnimationLog?.Invoke(this, $"Quadenix BA UI: SetStep failed for {step}. {ex.GetType().Name} - {ex.Message}");
                ShowError("Installer UI encountered an error. Check logs for details.");
            }
        }

        /// <summary>
        /// Updates the bar, texts and header, e.g. SetProgress(45, "Copying files", d) shows "45% -
        /// Copying files" in the header. The values are cached before the script call so a page
        /// that is not ready yet still receives them later.
        /// </summary>
        public void SetProgress(int percent, string phase, string detail)
        {
            lastAnimationPercent = percent;
            lastAnimationPhase = phase;
            InstallProgressBar.Value = percent;
            PhaseTextBlock.Text = phase;
            ProgressDetailText.Text = detail;
            HeaderStatusText.Text = $"{percent}% - {phase}";

            // The mascot status mirrors the phase only while the fallback is visible; a blank
            // phase leaves the previous status text.
            if (AnimationFallback.Visibility == Visibility.Visible && !string.IsNullOrWhiteSpace(phase))
            {
                AnimationStatusText.Text = phase;
            }

            // Fire and forget: returns at once until the page is ready, and script faults are
            // logged inside the helper.
            _ = UpdateAnimationProgressAsync(percent, phase);
        }

        /// <summary>
        /// Sets allowClose before switching steps so the window can be closed from the Error step;
        /// the animation status comes from InstallerFailureText for the current mode.
        /// </summary>
        public void ShowError(string message)
        {
            ErrorTextBlock.Text = message;
            HeaderStatusText.Text = isUninstallMode ? "Uninstall failed." : "Installation failed.";
            SetAnimationStatus(InstallerFailureText.AnimationPhase(isUninstallMode));
            allowClose = true;
            SetStep(InstallerStep.Error);
        }

        /// <summary>
        /// Uses the default header for the current mode and allows closing before showing the
        /// Success step.
        /// </summary>
        public void ShowSuccess()
        {
            HeaderStatusText.Text = isUninstallMode ? "Quadenix has been removed." : "Quadenix is installed.";
            allowClose = true;
            SetStep(InstallerStep.Success);
        }

        /// <summary>
        /// A null or blank headerText falls back to the same default header as the parameterless
        /// overload.
        /// </summary>
        public void ShowSuccess(string headerText)
        {
            if (!string.IsNullOrWhiteSpace(headerText))
            {
                HeaderStatusText.Text = headerText;
            }
            else
            {
                HeaderStatusText.Text = isUninstallMode ? "Quadenix has been removed." : "Quadenix is installed.";
            }

            allowClose = true;
            SetStep(InstallerStep.Success);
        }

        /// <summary>
        /// Transparency Next depends only on canInstall, while Install also needs the license
        /// accepted; e.g. enabled true with the box unchecked leaves Next enabled and Install
        /// disabled.
        /// </summary>
        public void SetInstallEnabled(bool enabled)
        {
            canInstall = enabled;
            TransparencyNextButton.IsEnabled = canInstall;
            InstallButton.IsEnabled = canInstall && LicenseAcceptCheckBox.IsChecked == true;
        }

        private void UpdateFooterHint()
        {
            // Returns without changes when the footer control is absent.
            if (FooterHintText is null)
            {
                return;
            }

            // Uninstall mode changes the wording for Welcome, Progress and Success; any step not
            // listed gets a single space.
            FooterHintText.Text = currentStep switch
            {
                InstallerStep.Welcome => isUninstallMode ? "Ready to remove Quadenix." : "Welcome to Quadenix.",
                InstallerStep.Transparency => "Review the data collection details.",
                InstallerStep.License => "Review the license terms to continue.",
                InstallerStep.Progress => isUninstallMode ? "Uninstalling Quadenix..." : "Installing Quadenix...",
                InstallerStep.Success => isUninstallMode ? "Uninstall complete." : "Setup complete.",
                InstallerStep.Error => "Setup encountered an error.",
                _ => " ",
            };
        }

        /// <summary>
        /// Returns at once if the page is ready, and also when a view exists that is not ready yet,
        /// since a start is still running. Otherwise it bumps the generation, shows the mascot,
        /// checks for index.html and the runtime, and lets InstallerAnimationPolicy decide whether
        /// to create a view. The view is then added, the dispatcher is allowed to go idle, and
        /// TryInitializeWebView2Async loads the page within its time limits.
        /// </summary>
        public async Task InitializeAnimationAsync(string animationRoot)
        {
            if (webViewReady)
            {
                return;
            }

            if (animationView is not null)
            {
                LogAnimation("WebView2 still starting. Skip overlapping init.");
                return;
            }

            var generation = Interlocked.Increment(ref animationInitGeneration);

            ShowAnimationFallback(releaseWebView: true);
            // A null root is treated as empty, which yields a relative "index.html" path.
            var indexPath = Path.Combine(animationRoot ?? string.Empty, "index.html");
            var hasAssets = File.Exists(indexPath);
            var hasRuntime = ProbeWebView2Runtime();

            // The messages are chosen by which input is missing; the last branch covers the policy
            // refusing even though assets and runtime are both present.
            if (!InstallerAnimationPolicy.ShouldCreateWebView(hasRuntime, hasAssets))
            {
                if (!hasAssets)
                {
                    SetAnimationStatus("Animation assets missing.");
                    LogAnimation($"Animation assets missing at {indexPath}");
                }
                else if (!hasRuntime)
                {
                    SetAnimationStatus(isUninstallMode ? "Welcome to Quadenix." : "WebView2 will install with Quadenix.");
                    LogAnimation("WebView2 runtime not present yet. Using mascot until it is installed.");
                }
                else
                {
                    LogAnimation("Welcome UI uses the mascot fallback.");
                }

                return;
            }

            try
            {
                SetAnimationStatus("Starting animation...");
                animationView = new WebView2
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch,
                };

                Panel.SetZIndex(animationView, 0);
                AnimationHost.Children.Add(animationView);

                // Awaiting an empty idle-priority operation lets layout and rendering run after
                // the view is added; the generation check then drops this attempt if a newer one
                // started meanwhile.
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
                if (generation != animationInitGeneration)
                {
                    return;
                }

                var initSucceeded = await TryInitializeWebView2Async(indexPath, generation);
                // False with a null view means the failure path released it; false with a view
                // still present means it is starting in the background after the timeout.
                if (!initSucceeded && animationView is null)
                {
                    SetAnimationStatus("Welcome to Quadenix.");
                }
            }
            catch (WebView2RuntimeNotFoundException)
            {
                webViewReady = false;
                SetAnimationStatus(isUninstallMode ? "Welcome to Quadenix." : "WebView2 will install with Quadenix.");
                LogAnimation("WebView2 runtime not found. Using mascot.");
                ShowAnimationFallback(releaseWebView: true);
            }
            catch (Exception ex)
            {
                webViewReady = false;
                LogAnimation($"Animation init failed: {ex.GetType().Name} - {ex.Message}");
                SetAnimationStatus("Welcome to Quadenix.");
                ShowAnimationFallback(releaseWebView: true);
            }
        }

        /// <summary>
        /// GetAvailableBrowserVersionString throws when no runtime is installed, and any exception
        /// here counts as no runtime; how the version string is judged is left to
        /// WebView2FailSafe.HasRuntimeVersion.
        /// </summary>
        private static bool ProbeWebView2Runtime()
        {
            try
            {
                var version = CoreWebView2Environment.GetAvailableBrowserVersionString();
                return WebView2FailSafe.HasRuntimeVersion(version);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void ShowAnimationFallback(bool releaseWebView)
        {
            // With releaseWebView true any existing view is removed and disposed first, so the
            // mascot is the only thing shown.
            if (releaseWebView)
            {
                ReleaseAnimationWebView();
            }

            AnimationFallback.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Takes the animation view out of the host and disposes it; cleanup faults are only
        /// logged. Nothing to do when there is no view.
        /// </summary>
        private void ReleaseAnimationWebView()
        {
            // The field is copied and cleared before removal so a second call made while releasing
            // finds null and returns.
            var view = animationView;
            if (view is null)
            {
                return;
            }

            animationView = null;
            webViewReady = false;
            // WebView2FailSafe.Release receives the removal step, the dispose step, the view and
            // the logger.
            WebView2FailSafe.Release(() => AnimationHost.Children.Remove(view), view.Dispose, view, LogAnimation);
        }

        public void SetAnimationStatus(string message)
        {
            // Tolerates a missing status control.
            if (AnimationStatusText is not null)
            {
                AnimationStatusText.Text = message;
            }
        }

        private void LogAnimation(string message)
        {
            AnimationLog?.Invoke(this, message);
        }

        /// <summary>
        /// Creates an environment with the installed runtime (null browser folder) and a
        /// per-process user data folder, then races page loading against 20 seconds. Returns true
        /// only when the page loaded in time; on timeout it returns false but leaves the view
        /// starting.
        /// </summary>
        private async Task<bool> TryInitializeWebView2Async(string indexPath, int generation)
        {
            try
            {
                var userDataFolder = GetWebView2UserDataFolder();

                var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
                if (generation != animationInitGeneration)
                {
                    return false;
                }

                var initTask = InitializeWebView2CoreAsync(environment, indexPath, generation);
                // If loading finishes after the timeout with success, InitializeWebView2CoreAsync
                // has already marked the page ready and hidden the mascot, so the continuation
                // only has to deal with failures.
                var completed = await Task.WhenAny(initTask, Task.Delay(TimeSpan.FromSeconds(20)));
                if (completed != initTask)
                {
                    LogAnimation("WebView2 is still starting. Mascot stays until it is ready.");
                    _ = initTask.ContinueWith(
                        task =>
                        {
                            // The continuation runs on the thread pool and posts back to the
                            // dispatcher, where the UI and fields can be touched.
                            Dispatcher.BeginInvoke(
                                new Action(() =>
                                {
                                    // A stale generation or a page that became ready anyway needs
                                    // no action.
                                    if (generation != animationInitGeneration || webViewReady)
                                    {
                                        return;
                                    }

                                    // A fault logs the base exception type and a false result
                                    // drops back to the mascot; a cancelled task is ignored.
                                    if (task.IsFaulted)
                                    {
                                        LogAnimation($"WebView2 init failed after wait: {task.Exception?.GetBaseException().GetType().Name}");
                                        ShowAnimationFallback(releaseWebView: true);
                                    }
                                    else if (task.Status == TaskStatus.RanToCompletion && !task.Result)
                                    {
                                        ShowAnimationFallback(releaseWebView: true);
                                    }
                                }));
                        },
                        TaskScheduler.Default);
                    return false;
                }

                // Awaiting rethrows any fault from loading, which the catch below turns into the
                // mascot fallback.
                if (!await initTask)
                {
                    ShowAnimationFallback(releaseWebView: true);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                webViewReady = false;
                LogAnimation($"WebView2 init failed: {ex.GetType().Name} - {ex.Message}");
                ShowAnimationFallback(releaseWebView: true);
                return false;
            }
        }

        /// <summary>
        /// Requires the asset folder to exist and a view to be present. After
        /// EnsureCoreWebView2Async the generation is checked again and the view may have been
        /// released meanwhile, so both are rechecked before use.
        /// </summary>
        private async Task<bool> InitializeWebView2CoreAsync(CoreWebView2Environment environment, string indexPath, int generation)
        {
            var animationRoot = Path.GetDirectoryName(indexPath);
            if (string.IsNullOrWhiteSpace(animationRoot) || !Directory.Exists(animationRoot))
            {
                LogAnimation($"Animation folder missing for {indexPath}");
                return false;
            }

            if (animationView is null)
            {
                return false;
            }

            await animationView.EnsureCoreWebView2Async(environment);
            if (generation != animationInitGeneration || animationView?.CoreWebView2 is null)
            {
                return false;
            }

            // Context menus and developer tools are turned off for the animation page.
            animationView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            animationView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            // Maps the folder to the virtual host with Allow access, so index.html and its
            // relative assets load over https from that folder.
            animationView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                AnimationVirtualHostName,
                animationRoot,
                CoreWebView2HostResourceAccessKind.Allow);

            // Completed by the first NavigationCompleted event; TrySetResult makes any later
            // completion harmless.
            var navigationReady = new TaskCompletionSource<bool>();
            // Declared as null first so the lambda can refer to itself when it unsubscribes.
            EventHandler<CoreWebView2NavigationCompletedEventArgs>? navigationHandler = null;
            navigationHandler = (_, args) =>
            {
                if (animationView?.CoreWebView2 is not null && navigationHandler is not null)
                {
                    animationView.CoreWebView2.NavigationCompleted -= navigationHandler;
                }

                if (!args.IsSuccess)
                {
                    LogAnimation($"Animation navigation failed: {args.WebErrorStatus}");
                }

                navigationReady.TrySetResult(args.IsSuccess);
            };
            animationView.CoreWebView2.NavigationCompleted += navigationHandler;

            animationView.CoreWebView2.Navigate($"https://{AnimationVirtualHostName}/index.html");

            // Navigation gets 8 seconds inside the outer 20-second limit; on timeout the handler
            // is removed so a late completion no longer fires it.
            var completed = await Task.WhenAny(navigationReady.Task, Task.Delay(TimeSpan.FromSeconds(8)));
            if (completed != navigationReady.Task)
            {
                if (animationView?.CoreWebView2 is not null && navigationHandler is not null)
                {
                    animationView.CoreWebView2.NavigationCompleted -= navigationHandler;
                }

                LogAnimation("Animation navigation timed out.");
                return false;
            }

            // A failed navigation or a newer generation leaves the mascot in place.
            if (!await navigationReady.Task || generation != animationInitGeneration)
            {
                return false;
            }

            // The ready flag must be set before the two updates, since both return at once while
            // it is false; the mode is pushed first, then the cached progress.
            webViewReady = true;
            AnimationFallback.Visibility = Visibility.Collapsed;
            SetAnimationStatus("Animation ready.");
            await UpdateAnimationModeAsync();
            await UpdateAnimationProgressAsync(lastAnimationPercent, lastAnimationPhase);
            return true;
        }

        /// <summary>
        /// WebView2FailSafe.UserDataFolder builds the path from LocalApplicationData, "anim" and
        /// the process id, giving each process its own folder; CreateDirectory does nothing if the
        /// folder exists.
        /// </summary>
        private static string GetWebView2UserDataFolder()
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var pid = Process.GetCurrentProcess().Id;
            var folder = WebView2FailSafe.UserDataFolder(localAppData, "anim", pid);

            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// OnLoad reads the file fully during EndInit so it is not kept open, and Freeze makes the
        /// image immutable; a missing or unreadable file keeps the default icon.
        /// </summary>
        private void LoadWindowIcon()
        {
            var iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "icon.ico");
            if (!File.Exists(iconPath))
            {
                return;
            }

            try
            {
                var icon = new BitmapImage();
                icon.BeginInit();
                icon.CacheOption = BitmapCacheOption.OnLoad;
                icon.UriSource = new Uri(iconPath);
                icon.EndInit();
                icon.Freeze();
                Icon = icon;
            }
            catch (Exception)
            {
                // Keep the default icon if the asset cannot be loaded.
            }
        }

        /// <summary>
        /// Success shows the image and hides the mascot text, failure does the reverse, and a
        /// missing file leaves the controls as the markup set them.
        /// </summary>
        private void LoadFallbackMascotImage()
        {
            var imagePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "installer-animation", "quadenix-happy.png");
            if (!File.Exists(imagePath))
            {
                return;
            }

            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(imagePath, UriKind.Absolute);
                image.EndInit();
                image.Freeze();

                FallbackMascotImage.Source = image;
                FallbackMascotImage.Visibility = Visibility.Visible;
                FallbackMascotText.Visibility = Visibility.Collapsed;
            }
            catch (Exception)
            {
                FallbackMascotImage.Visibility = Visibility.Collapsed;
                FallbackMascotText.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// E.g. percent 45 and phase Copy "a" produce the call setProgress(45, "Copy \"a\"").
        /// </summary>
        private Task UpdateAnimationProgressAsync(int percent, string phase)
        {
            if (!webViewReady || animationView?.CoreWebView2 is null)
            {
                return Task.CompletedTask;
            }

            var safePhase = EscapeForJavaScript(phase);
            // The guard on window.quadenixInstaller turns the call into a no-op if the page has
            // not defined its bridge object.
            var script = $@"window.quadenixInstaller && window.quadenixInstaller.setProgress({percent}, ""{safePhase}"");";
            return ExecuteAnimationScriptAsync(script);
        }

        private Task UpdateAnimationModeAsync()
        {
            if (!webViewReady || animationView?.CoreWebView2 is null)
            {
                return Task.CompletedTask;
            }

            // The page receives either "install" or "uninstall".
            var mode = isUninstallMode ? "uninstall" : "install";
            var script = "window.quadenixInstaller && window.quadenixInstaller.setMode(\"" + mode + "\");";
            return ExecuteAnimationScriptAsync(script);
        }

        /// <summary>
        /// The returned task is the continuation, which logs a faulted script instead of
        /// rethrowing, and a synchronous throw is caught too. That continuation runs on the thread
        /// pool, so AnimationLog handlers can be called off the dispatcher thread for that message.
        /// </summary>
        private Task ExecuteAnimationScriptAsync(string script)
        {
            try
            {
                if (animationView?.CoreWebView2 is null)
                {
                    return Task.CompletedTask;
                }

                return animationView.ExecuteScriptAsync(script).ContinueWith(
                    task =>
                    {
                        if (task.IsFaulted)
                        {
                            LogAnimation($"Animation script failed: {task.Exception?.GetBaseException().GetType().Name}");
                        }
                    },
                    TaskScheduler.Default);
            }
            catch (Exception ex)
            {
                LogAnimation($"Animation script failed: {ex.GetType().Name}");
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Holds all text that depends on the mode. In uninstall mode the launch box is hidden and
        /// unchecked so LaunchAfterInstall reads false; switching back to install mode shows it
        /// again but leaves it unchecked.
        /// </summary>
        private void ApplyModeContent()
        {
            Title = isUninstallMode ? "Quadenix Uninstaller" : "Quadenix Installer";
            AnimationBrandText.Text = isUninstallMode ? "Quadenix Uninstaller" : "Quadenix Installer";
            HeaderTitleText.Text = isUninstallMode ? "Uninstall Quadenix" : "Install Quadenix";
            WelcomeTitleText.Text = isUninstallMode ? "Ready to remove Quadenix" : "Welcome";
            WelcomeBodyText.Text = isUninstallMode
                ? "This uninstaller will remove Quadenix from your system."
                : "This installer will guide you through setting up Quadenix on your system.";
            WelcomeDetailText.Text = isUninstallMode
                ? "Your apps and Windows settings will remain in place."
                : "You can review the license terms and choose the installation location.";
            ProgressTitleText.Text = isUninstallMode ? "Uninstalling" : "Installing";
            FinishTitleText.Text = isUninstallMode ? "Quadenix removed" : "All set";
            FinishBodyText.Text = isUninstallMode
                ? "Quadenix has been removed from this computer."
                : "Quadenix has been installed successfully.";
            FinishDetailText.Text = isUninstallMode
                ? "Thanks for trying Quadenix. Your system is back to its previous setup."
                : "Enjoy a faster, cleaner, happier system.";
            LaunchQuadenixCheckBox.Visibility = isUninstallMode ? Visibility.Collapsed : Visibility.Visible;
            if (isUninstallMode)
            {
                LaunchQuadenixCheckBox.IsChecked = false;
            }
            ErrorTitleText.Text = isUninstallMode ? "Uninstall failed" : "Installation failed";

            // The header is set only on the Welcome step so progress, success and error headers
            // are not overwritten.
            if (currentStep == InstallerStep.Welcome)
            {
                HeaderStatusText.Text = isUninstallMode ? "Ready to remove Quadenix." : "Ready to install Quadenix.";
            }
        }

        private static string EscapeForJavaScript(string value)
        {
            // Backslashes are doubled first so the backslashes added for quotes are not doubled
            // again; e.g. C:\x "y" becomes C:\\x \"y\".
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        private void LicenseAcceptCheckBox_OnChanged(object sender, RoutedEventArgs e)
        {
            InstallButton.IsEnabled = canInstall && LicenseAcceptCheckBox.IsChecked == true;
        }

        /// <summary>
        /// Errors while leaving Welcome are logged and move the window to the Error step.
        /// </summary>
        private void WelcomeNext_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                AnimationLog?.Invoke(this, "Quadenix BA UI: Welcome Next clicked.");
                SetStep(InstallerStep.Transparency);
            }
            catch (Exception ex)
            {
                AnimationLog?.Invoke(this, $"Quadenix BA UI: Welcome Next failed. {ex.GetType().Name} - {ex.Message}");
                ShowError("Installer UI encountered an error. Check logs for details.");
            }
        }

        /// <summary>
        /// Forward order is Welcome, Transparency, License; the two Back handlers reverse it.
        /// </summary>
        private void TransparencyNext_OnClick(object sender, RoutedEventArgs e)
        {
            AnimationLog?.Invoke(this, "Quadenix BA UI: Transparency Next clicked.");
            SetStep(InstallerStep.License);
        }

        private void LicenseBack_OnClick(object sender, RoutedEventArgs e)
        {
            SetStep(InstallerStep.Transparency);
        }

        private void TransparencyBack_OnClick(object sender, RoutedEventArgs e)
        {
            SetStep(InstallerStep.Welcome);
        }

        private void Install_OnClick(object sender, RoutedEventArgs e)
        {
            // The checkbox is checked again even though the button is only enabled when it is
            // checked.
            if (LicenseAcceptCheckBox.IsChecked != true)
            {
                return;
            }

            // The button is disabled and the Progress step shown before the host is told, so the
            // host's handler runs with the window already on Progress.
            InstallButton.IsEnabled = false;
            SetStep(InstallerStep.Progress);
            InstallRequested?.Invoke(this, EventArgs.Empty);
        }

        private void Cancel_OnClick(object sender, RoutedEventArgs e)
        {
            // The host decides whether to close. The window closes only if the host closes it, and
            // allowClose lets that pass the Closing check only while the request runs.
            allowClose = true;
            CancelRequested?.Invoke(this, EventArgs.Empty);
            allowClose = false;
        }

        private void Finish_OnClick(object sender, RoutedEventArgs e)
        {
            // Only raises the event; closing is left to the host, and the Closing handler lets it
            // pass at Success.
            FinishRequested?.Invoke(this, EventArgs.Empty);
        }

        private void BrowseButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The WinForms dialog starts at the current path text and is disposed by the using
            // declaration; only OK changes the text.
            using var dialog = new WinForms.FolderBrowserDialog
            {
                Description = "Choose the Quadenix installation folder",
                SelectedPath = InstallPathTextBox.Text,
            };

            if (dialog.ShowDialog() == WinForms.DialogResult.OK)
            {
                InstallPathTextBox.Text = dialog.SelectedPath;
            }
        }

        private void MainWindow_OnClosed(object? sender, EventArgs e)
        {
            // Releases the view when the window has closed.
            ReleaseAnimationWebView();
        }

        private void MainWindow_OnClosing(object? sender, CancelEventArgs e)
        {
            // Closing is allowed when allowClose is set or at the Success and Error steps.
            if (allowClose || currentStep == InstallerStep.Success || currentStep == InstallerStep.Error)
            {
                return;
            }

            // During Progress the close is cancelled and turned into a cancel request, leaving the
            // decision to the host.
            if (currentStep == InstallerStep.Progress)
            {
                e.Cancel = true;
                CancelRequested?.Invoke(this, EventArgs.Empty);
                return;
            }

            // At the other steps the close is cancelled and the window is shown again if hidden
            // and activated; failures there are only logged.
            e.Cancel = true;
            AnimationLog?.Invoke(this, $"Quadenix BA UI: Close prevented at step {currentStep}.");

            try
            {
                if (!IsVisible)
                {
                    Show();
                }

                Activate();
            }
            catch (Exception ex)
            {
                AnimationLog?.Invoke(this, $"Quadenix BA UI: Reactivate failed. {ex.GetType().Name} - {ex.Message}");
            }
        }

        private void MainWindow_OnActivated(object sender, EventArgs e)
        {
            AnimationLog?.Invoke(this, "Quadenix BA UI: Activated");
        }

        private void MainWindow_OnDeactivated(object sender, EventArgs e)
        {
            AnimationLog?.Invoke(this, "Quadenix BA UI: Deactivated");
        }

        private void MainWindow_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            AnimationLog?.Invoke(this, $"Quadenix BA UI: IsVisibleChanged -> {IsVisible}");
        }

        private void MainWindow_OnStateChanged(object? sender, EventArgs e)
        {
            AnimationLog?.Invoke(this, $"Quadenix BA UI: StateChanged -> {WindowState}");
        }

        /// <summary>
        /// Samples window state on the dispatcher at 0.5 and 2.0 seconds (500 ms plus 1500 ms)
        /// after a step change. A newer call increments the token, so e.g. SetStep(License)
        /// followed by SetStep(Progress) 300 ms later leaves the License run logging nothing.
        /// </summary>
        private void StartStepWatchdog(InstallerStep step)
        {
            var token = Interlocked.Increment(ref stepWatchdogToken);
            _ = Dispatcher.InvokeAsync(async () =>
            {
                await Task.Delay(500);
                if (token != stepWatchdogToken)
                {
                    return;
                }

                LogStepWatchdog(step, "t+0.5s");
                await Task.Delay(1500);
                if (token != stepWatchdogToken)
                {
                    return;
                }

                LogStepWatchdog(step, "t+2.0s");
            });
        }

        private void LogStepWatchdog(InstallerStep step, string label)
        {
            // Logs visibility, loaded, active and window state together with the step and time
            // label.
            AnimationLog?.Invoke(
                this,
                $"Quadenix BA UI: Step watchdog {step} {label} vis={IsVisible} loaded={IsLoaded} active={IsActive} state={WindowState}");
        }

        /// <summary>
        /// Reads and parses the bundled summary file into the view model bound to the Transparency
        /// panel. When the file is missing, an empty summary with a single "Data Collection" root
        /// node is used and rawDataSummary stays empty. Any exception moves the window to the Error
        /// step.
        /// </summary>
        private void InitializeTransparencyContent()
        {
            try
            {
                AnimationLog?.Invoke(this, "Quadenix BA UI: Transparency init started.");
                var summaryPath = Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "Assets",
                    "data",
                    "DATA_COLLECTION_SUMMARY.md");

                if (!File.Exists(summaryPath))
                {
                    AnimationLog?.Invoke(this, $"Quadenix BA UI: Missing data summary at {summaryPath}");
                    var fallback = new DataCollectionSummary(
                        Array.Empty<PlainLanguageItem>(),
                        Array.Empty<string>(),
                        new DataCollectionTreeNode("Data Collection"),
                        string.Empty);
                    transparencyViewModel = new TransparencyViewModel(fallback);
                    TransparencyPanel.DataContext = transparencyViewModel;
                    AnimationLog?.Invoke(this, "Quadenix BA UI: Transparency init completed (missing file fallback).");
                    return;
                }

                rawDataSummary = File.ReadAllText(summaryPath);

                var summary = DataCollectionSummaryParser.Parse(rawDataSummary);
                transparencyViewModel = new TransparencyViewModel(summary);
                TransparencyPanel.DataContext = transparencyViewModel;

                // The first tree node is selected so the screen starts with a selection when the
                // tree is not empty.
                if (transparencyViewModel.TreeNodes.Count > 0)
                {
                    transparencyViewModel.SelectNode(transparencyViewModel.TreeNodes[0]);
                }
                AnimationLog?.Invoke(this, "Quadenix BA UI: Transparency init completed.");
            }
            catch (Exception ex)
            {
                AnimationLog?.Invoke(this, $"Quadenix BA UI: Transparency init failed. {ex.GetType().Name} - {ex.Message}");
                ShowError("Transparency screen failed to load. Check installer logs for details.");
            }
        }

        private void TransparencySearch_OnChanged(object sender, TextChangedEventArgs e)
        {
            // Runs the search on every text change.
            transparencyViewModel?.ApplySearch(TransparencySearchBox.Text);
        }

        private void TransparencySearchClear_OnClick(object sender, RoutedEventArgs e)
        {
            TransparencySearchBox.Text = string.Empty;
            // If the box was already empty, setting Text raises no change event, so the explicit
            // call is what applies the empty search.
            transparencyViewModel?.ApplySearch(string.Empty);
            TransparencySearchBox.Focus();
        }

        private void TransparencySearchBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                TransparencySearchBox.Text = string.Empty;
                transparencyViewModel?.ApplySearch(string.Empty);
                e.Handled = true;
            }
        }

        private void TransparencyChip_OnClick(object sender, RoutedEventArgs e)
        {
            // A chip whose content is a string puts that string in the search box and searches for
            // it.
            if (sender is Button button && button.Content is string label)
            {
                TransparencySearchBox.Text = label;
                transparencyViewModel?.ApplySearch(label);
            }
        }

        private void TransparencyTree_OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (e.NewValue is TransparencyTreeNodeViewModel node)
            {
                transparencyViewModel?.SelectNode(node);
            }
        }

        private void TransparencyTreeItem_OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Clicks on the expander toggle are ignored so expanding a node does not open the
            // modal.
            if (e.OriginalSource is ToggleButton)
            {
                return;
            }

            // Any other click selects the node under the item and opens the modal.
            if (sender is TreeViewItem item && item.DataContext is TransparencyTreeNodeViewModel node)
            {
                transparencyViewModel?.SelectNode(node);
                ShowDataMapModal();
            }
        }

        private void DataMapModalClose_OnClick(object sender, RoutedEventArgs e)
        {
            HideDataMapModal();
        }

        private void DataMapModalOverlay_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only a mouse down on the overlay itself closes the modal, not one on its children.
            if (e.OriginalSource == DataMapModalOverlay)
            {
                HideDataMapModal();
            }
        }

        private void DataMapModalCard_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marked handled so mouse downs inside the card stop before reaching the overlay.
            e.Handled = true;
        }

        private void DataMapModalOverlay_OnKeyDown(object sender, KeyEventArgs e)
        {
            // Escape closes the modal; the overlay receives focus in ShowDataMapModal so this key
            // reaches it.
            if (e.Key == Key.Escape)
            {
                HideDataMapModal();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Escape clears the search, Enter toggles expansion of the selected node, and Up and Down
        /// move the selection by -1 or +1 through the view model. Each key is marked handled so the
        /// tree's own handling of it is skipped.
        /// </summary>
        private void TransparencyTree_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (transparencyViewModel is null)
            {
                return;
            }

            if (e.Key == Key.Escape)
            {
                TransparencySearchBox.Text = string.Empty;
                transparencyViewModel.ApplySearch(string.Empty);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                transparencyViewModel.ToggleSelectedExpansion();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                var direction = e.Key == Key.Up ? -1 : 1;
                transparencyViewModel.MoveSelection(direction);
                e.Handled = true;
            }
        }

        private void TransparencyRawSummary_OnClick(object sender, RoutedEventArgs e)
        {
            // Shows the raw summary text, empty when the file was missing, as a modal dialog owned
            // by this window.
            var window = new TransparencyRawSummaryWindow(rawDataSummary)
            {
                Owner = this,
            };
            window.ShowDialog();
        }

        private void ShowDataMapModal()
        {
            // Returns when already open so focus is not moved again.
            if (DataMapModalOverlay.Visibility == Visibility.Visible)
            {
                return;
            }

            DataMapModalOverlay.Visibility = Visibility.Visible;
            // Focus goes to the overlay so Escape reaches its key handler.
            DataMapModalOverlay.Focus();
        }

        private void HideDataMapModal()
        {
            // Only hides the overlay; the selected node stays as it was.
            DataMapModalOverlay.Visibility = Visibility.Collapsed;
        }
    }
}
