namespace Quadenix.Bootstrapper
{
    /// <summary>
    /// The member order follows the wizard's flow; code that compares or casts these values depends
    /// on it.
    /// </summary>
    public enum InstallerStep { Welcome, License, Transparency, Progress, Success, Error }
}
