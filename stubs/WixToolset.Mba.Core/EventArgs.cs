// Stand-in for the event-argument types of WiX v4's WixToolset.Mba.Core (see Engine.cs), with the
// properties the Quadenix application reads or sets. Burn fills them on Windows.
using System;

namespace WixToolset.Mba.Core
{
    public abstract class StatusEventArgs : EventArgs
    {
        protected StatusEventArgs(int hrStatus)
        {
            Status = hrStatus;
        }

        public int Status { get; }
    }

    public abstract class CancellableHResultEventArgs : EventArgs
    {
        /// <summary>
        /// Cancel always starts false here; WiX's constructor takes the engine's cancel
        /// recommendation as its initial value.
        /// </summary>
        public bool Cancel { get; set; }
    }

    public abstract class CancellableActionEventArgs<T> : CancellableHResultEventArgs
    {
        protected CancellableActionEventArgs(T action)
        {
            Action = action;
        }

        public T Action { get; set; }
    }

    public sealed class DetectPackageCompleteEventArgs : StatusEventArgs
    {
        public DetectPackageCompleteEventArgs(string packageId, int hrStatus, PackageState state)
            : base(hrStatus)
        {
            PackageId = packageId;
            State = state;
        }

        public string PackageId { get; }

        public PackageState State { get; }
    }

    public sealed class DetectCompleteEventArgs : StatusEventArgs
    {
        public DetectCompleteEventArgs(int hrStatus)
            : base(hrStatus)
        {
        }
    }

    public sealed class PlanPackageBeginEventArgs : CancellableHResultEventArgs
    {
        public PlanPackageBeginEventArgs(string packageId, BOOTSTRAPPER_CACHE_TYPE cacheType)
        {
            PackageId = packageId;
            CacheType = cacheType;
        }

        public string PackageId { get; }

        public BOOTSTRAPPER_CACHE_TYPE CacheType { get; set; }
    }

    public sealed class PlanCompleteEventArgs : StatusEventArgs
    {
        public PlanCompleteEventArgs(int hrStatus)
            : base(hrStatus)
        {
        }
    }

    public sealed class CacheAcquireBeginEventArgs : CancellableActionEventArgs<CacheOperation>
    {
        public CacheAcquireBeginEventArgs(string packageOrContainerId, CacheOperation action)
            : base(action)
        {
            PackageOrContainerId = packageOrContainerId;
        }

        public string PackageOrContainerId { get; }
    }

    public sealed class CacheAcquireResolvingEventArgs : CancellableActionEventArgs<CacheResolveOperation>
    {
        public CacheAcquireResolvingEventArgs(string packageOrContainerId, string payloadId, bool foundLocal, CacheResolveOperation action)
            : base(action)
        {
            PackageOrContainerId = packageOrContainerId;
            PayloadId = payloadId;
            FoundLocal = foundLocal;
        }

        public string PackageOrContainerId { get; }

        public string PayloadId { get; }

        public bool FoundLocal { get; }
    }

    public sealed class CacheAcquireProgressEventArgs : CancellableHResultEventArgs
    {
        public CacheAcquireProgressEventArgs(int overallPercentage)
        {
            OverallPercentage = overallPercentage;
        }

        public int OverallPercentage { get; }
    }

    public sealed class ExecutePackageBeginEventArgs : CancellableHResultEventArgs
    {
        public ExecutePackageBeginEventArgs(string packageId)
        {
            PackageId = packageId;
        }

        public string PackageId { get; }
    }

    /// <summary>
    /// WiX's ExecuteProgressEventArgs also carries the package id and that package's own
    /// percentage; this stub keeps only the overall one.
    /// </summary>
    public sealed class ExecuteProgressEventArgs : CancellableHResultEventArgs
    {
        public ExecuteProgressEventArgs(int overallPercentage)
        {
            OverallPercentage = overallPercentage;
        }

        public int OverallPercentage { get; }
    }

    public sealed class ApplyCompleteEventArgs : StatusEventArgs
    {
        public ApplyCompleteEventArgs(int hrStatus)
            : base(hrStatus)
        {
        }
    }
}
