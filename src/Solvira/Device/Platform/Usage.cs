namespace Solvira.Device.Platform
{
    /// <summary>
    /// How a project uses a platform. Disabled leaves its manager out; None keeps the manager but no
    /// device; Optionnal gives up the search after a while; Needed searches until found.
    /// </summary>
    public enum Usage
    {
        Disabled,
        None,
        Optionnal,
        Needed
    }
}
