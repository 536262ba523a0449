namespace Quadenix.Bootstrapper
{
    /// <summary>
    /// The wizard's pages; MainWindow.SetStep shows one page and its footer buttons.
    /// </summary>
    public enum InstallerStep { Welcome, License, Transparency, Progress, Success, Error }
}
