/*
 * Maps an apply status, and whether the run is an uninstall, to the failure text shown to the
 * user. A separate short phrase covers the animation phase.
 */
namespace Quadenix.Bootstrapper
{
    public static class InstallerFailureText
    {
        public const int FileNotFound = unchecked((int)0x80070002);

        public static string AnimationPhase(bool uninstall)
        {
            return uninstall ? "Uninstall failed." : "Installation failed.";
        }

        public static string ForApplyStatus(int status, bool uninstall)
        {
            // Matches both the file-not-found HRESULT and the bare Win32 code 2, so a missing or
            // unreadable package gets its own wording whichever form the status arrives in.
            if (status == FileNotFound || status == 2)
            {
                return uninstall
                    ? "Quadenix could not read the uninstall package from this location."
                    : "The installer could not read its own package. Close other copies of this setup and try again.";
            }

            return uninstall
                ? "Uninstall failed. Check installer logs for details."
                : "Installation failed. Check installer logs for details.";
        }
    }
}
