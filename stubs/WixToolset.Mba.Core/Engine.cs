// Stand-in for the WixToolset.Mba.Core package (WiX v4), which no registry here serves. It holds
// only the names and signatures the Quadenix bootstrapper application uses, so the project builds
// and its rules can be tested off Windows. The Burn engine itself is not rebuilt: on Windows, Burn
// hands these interfaces in, and a Windows build references the real package instead.
using System;

namespace WixToolset.Mba.Core
{
    /// <summary>The calls a bootstrapper application makes into the Burn engine.</summary>
    public interface IEngine
    {
        void Apply(IntPtr hwndParent);

        void Detect();

        string FormatString(string format);

        void Log(LogLevel level, string message);

        void Plan(LaunchAction action);

        void Quit(int exitCode);

        void SetLocalSource(string packageOrContainerId, string? payloadId, string path);

        void SetVariableString(string name, string value, bool formatted);
    }

    /// <summary>The command line Burn was started with.</summary>
    public interface IBootstrapperCommand
    {
        LaunchAction Action { get; }

        Display Display { get; }
    }

    /// <summary>Marks the application object that Burn drives.</summary>
    public interface IBootstrapperApplication
    {
    }

    /// <summary>Creates the application for Burn; Burn calls it with its engine and command.</summary>
    public abstract class BaseBootstrapperApplicationFactory
    {
        protected abstract IBootstrapperApplication Create(IEngine engine, IBootstrapperCommand bootstrapperCommand);
    }

    /// <summary>Names the factory class Burn loads from the application's assembly.</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
    public sealed class BootstrapperApplicationFactoryAttribute : Attribute
    {
        public BootstrapperApplicationFactoryAttribute(Type bootstrapperApplicationFactoryType)
        {
            BootstrapperApplicationFactoryType = bootstrapperApplicationFactoryType;
        }

        public Type BootstrapperApplicationFactoryType { get; }
    }

    public enum LaunchAction
    {
        Unknown,
        Help,
        Layout,
        UnsafeUninstall,
        Uninstall,
        Cache,
        Install,
        Modify,
        Repair,
        UpdateReplace,
        UpdateReplaceEmbedded,
    }

    public enum Display
    {
        Unknown,
        Embedded,
        None,
        Passive,
        Full,
    }

    public enum LogLevel
    {
        None,
        Standard,
        Verbose,
        Debug,
        Error,
    }

    public enum PackageState
    {
        Unknown,
        Obsolete,
        Absent,
        Present,
        Superseded,
    }

    public enum BOOTSTRAPPER_CACHE_TYPE
    {
        Remove,
        Keep,
        Force,
    }

    public enum CacheOperation
    {
        None,
        Copy,
        Download,
        Extract,
    }

    public enum CacheResolveOperation
    {
        None,
        Local,
        Download,
        Container,
        Retry,
    }
}
