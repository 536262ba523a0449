namespace Quadenix.Bootstrapper
{
    public static class InstallerAnimationPolicy
    {
        /// <summary>WebView2 install transition animation — always on for install and uninstall.</summary>
        public static bool UseWebView2Animation
        {
            get { return true; }
        }

        /// <summary>
        /// The WebView is created only when the runtime and animation assets are both present.
        /// </summary>
        public static bool ShouldCreateWebView(bool runtimePresent, bool assetsPresent)
        {
            return UseWebView2Animation && runtimePresent && assetsPresent;
        }
    }
}
