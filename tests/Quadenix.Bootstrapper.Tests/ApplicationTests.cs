/*
 * Checks, without Burn, that the assembly attribute leads to a factory that builds
 * QuadenixBootstrapperApplication. The tests drive the application's protected callbacks by
 * reflection, using event args built by hand. Recorder, a DispatchProxy, plays both IEngine and
 * IBootstrapperCommand: the command answers Install with full display, and engine calls return
 * blank strings or null. Run is never called, so no window or dispatcher is involved. The last
 * test checks the marshalled layout of a nested interop struct.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using Quadenix.Bootstrapper;
using WixToolset.Mba.Core;
using Xunit;

// Burn's side of jobs 1, 11 and 12: the factory found through the assembly attribute, and the
// engine callbacks that run no window.
public class ApplicationTests
{
    /// <summary>
    /// Getter names Recorder answers from its answers array, by matching index: get_Action takes
    /// the first answer, get_Display the second.
    /// </summary>
    private static readonly string[] Actions = ["get_Action", "get_Display"];

    [Fact]
    public void Burn_finds_the_factory_through_the_assembly_attribute_and_it_creates_the_application()
    {
        // The constructor only stores the engine and command, so a Recorder engine is enough.
        var application = CreateThroughAttribute(Recorder.Engine());

        Assert.IsType<QuadenixBootstrapperApplication>(application);
    }

    [Fact]
    public void Present_WebView2_runtime_requests_no_package_cache_work_and_other_packages_keep_theirs()
    {
        var application = CreateThroughAttribute(Recorder.Engine());
        // Both packages are detected Present, but only the WebView2 id should lose its cache.
        Callback(application, "OnDetectPackageComplete", new DetectPackageCompleteEventArgs(PresentPackageCache.WebView2PackageId, 0, PackageState.Present));
        Callback(application, "OnDetectPackageComplete", new DetectPackageCompleteEventArgs("QuadenixApp", 0, PackageState.Present));

        var webView = new PlanPackageBeginEventArgs(PresentPackageCache.WebView2PackageId, BOOTSTRAPPER_CACHE_TYPE.Keep);
        var app = new PlanPackageBeginEventArgs("QuadenixApp", BOOTSTRAPPER_CACHE_TYPE.Keep);
        Callback(application, "OnPlanPackageBegin", webView);
        Callback(application, "OnPlanPackageBegin", app);

        Assert.Equal(BOOTSTRAPPER_CACHE_TYPE.Remove, webView.CacheType);
        Assert.Equal(BOOTSTRAPPER_CACHE_TYPE.Keep, app.CacheType);
    }

    [Fact]
    public void Absent_WebView2_runtime_keeps_its_package_cache_work()
    {
        var application = CreateThroughAttribute(Recorder.Engine());
        Callback(application, "OnDetectPackageComplete", new DetectPackageCompleteEventArgs(PresentPackageCache.WebView2PackageId, 0, PackageState.Absent));

        var webView = new PlanPackageBeginEventArgs(PresentPackageCache.WebView2PackageId, BOOTSTRAPPER_CACHE_TYPE.Keep);
        Callback(application, "OnPlanPackageBegin", webView);

        Assert.Equal(BOOTSTRAPPER_CACHE_TYPE.Keep, webView.CacheType);
    }

    [Fact]
    public void Attached_container_is_acquired_by_extracting_it_from_the_bundle()
    {
        var application = CreateThroughAttribute(Recorder.Engine());
        var container = new CacheAcquireBeginEventArgs(BundleSourcePath.AttachedContainerId, CacheOperation.Copy);
        var payload = new CacheAcquireBeginEventArgs("QuadenixApp", CacheOperation.Copy);

        Callback(application, "OnCacheAcquireBegin", container);
        Callback(application, "OnCacheAcquireBegin", payload);

        Assert.Equal(CacheOperation.Extract, container.Action);
        Assert.Equal(CacheOperation.Copy, payload.Action);
    }

    [Fact]
    public void Crash_dump_exception_information_keeps_dbghelp_packing_so_the_pointer_sits_after_the_thread_id()
    {
        var layout = typeof(QuadenixBootstrapperApplication).Assembly.GetType("Quadenix.Bootstrapper.NativeCrashHandler+MinidumpExceptionInformation")!;

        // Offset 4 puts the pointer right after the 4-byte thread id with no padding, even on
        // 64-bit. The size is 8 + IntPtr.Size, so 16 on 64-bit.
        Assert.Equal(4, (int)Marshal.OffsetOf(layout, "ExceptionPointers"));
        Assert.Equal(8 + IntPtr.Size, Marshal.SizeOf(layout));
    }

    private static object CreateThroughAttribute(IEngine engine)
    {
        var attribute = typeof(QuadenixBootstrapperApplication).Assembly.GetCustomAttribute<BootstrapperApplicationFactoryAttribute>();
        // Activator.CreateInstance needs the factory type to have a parameterless constructor.
        var factory = Activator.CreateInstance(attribute!.BootstrapperApplicationFactoryType)!;
        var create = factory.GetType().GetMethod("Create", BindingFlags.Instance | BindingFlags.NonPublic, [typeof(IEngine), typeof(IBootstrapperCommand)])!;
        // Display.Full makes Silent false, but that only matters in Run, which is not called here.
        return create.Invoke(factory, [engine, Recorder.Command(LaunchAction.Install, Display.Full)])!;
    }

    private static void Callback(object application, string name, EventArgs args)
    {
        // The callbacks are protected, hence NonPublic; an exception thrown inside one arrives
        // wrapped in TargetInvocationException.
        application.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(application, [args]);
    }

    /// <summary>
    /// Plays Burn's engine and command line: formats every variable as blank and answers the
    /// command's action and display.
    /// </summary>
    public class Recorder : DispatchProxy
    {
        /// <summary>
        /// Stays empty for Engine(); only Command fills it.
        /// </summary>
        private object[] answers = [];

        public static IEngine Engine() => Create<IEngine, Recorder>();

        public static IBootstrapperCommand Command(LaunchAction action, Display display)
        {
            var command = Create<IBootstrapperCommand, Recorder>();
            ((Recorder)(object)command).answers = [action, display];
            return command;
        }

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            // Any method named like an entry in Actions answers from the array, whichever
            // interface it belongs to.
            var answer = Array.IndexOf(Actions, targetMethod!.Name);
            if (answer >= 0)
            {
                return answers[answer];
            }

            // Methods returning a string get an empty one, so FormatString gives blank; other
            // calls get null.
            return targetMethod.ReturnType == typeof(string) ? string.Empty : null;
        }
    }
}
