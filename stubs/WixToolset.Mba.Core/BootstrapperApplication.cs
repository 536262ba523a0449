// Stand-in for WiX v4's BootstrapperApplication (see Engine.cs): Burn calls Run and the On...
// methods below on the real class; here they exist so the application's overrides compile.
namespace WixToolset.Mba.Core
{
    public abstract class BootstrapperApplication : IBootstrapperApplication
    {
        protected readonly IEngine engine;

        protected BootstrapperApplication(IEngine engine)
        {
            this.engine = engine;
        }

        protected abstract void Run();

        /// <summary>
        /// These bodies are empty here; WiX's base methods raise the matching event, such as
        /// DetectComplete, so subscribed handlers never run with this stub.
        /// </summary>
        protected virtual void OnDetectPackageComplete(DetectPackageCompleteEventArgs args)
        {
        }

        protected virtual void OnDetectComplete(DetectCompleteEventArgs args)
        {
        }

        protected virtual void OnPlanPackageBegin(PlanPackageBeginEventArgs args)
        {
        }

        protected virtual void OnPlanComplete(PlanCompleteEventArgs args)
        {
        }

        protected virtual void OnCacheAcquireBegin(CacheAcquireBeginEventArgs args)
        {
        }

        protected virtual void OnCacheAcquireResolving(CacheAcquireResolvingEventArgs args)
        {
        }

        protected virtual void OnCacheAcquireProgress(CacheAcquireProgressEventArgs args)
        {
        }

        protected virtual void OnExecutePackageBegin(ExecutePackageBeginEventArgs args)
        {
        }

        protected virtual void OnExecuteProgress(ExecuteProgressEventArgs args)
        {
        }

        protected virtual void OnApplyComplete(ApplyCompleteEventArgs args)
        {
        }
    }
}
