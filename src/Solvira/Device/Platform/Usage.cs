namespace Solvira.Device.Platform
{
    /// <summary>
    /// How a project uses a platform. Disabled and None are one value: the platform is not used, its
    /// device stays idle and its panel block hidden (its manager is left out unless another platform
    /// is used); Optionnal gives up the search after a while; Needed searches until found.
    /// </summary>
    public enum Usage
    {
        Disabled = 0,
        None = 0,
        Optionnal = 1,
        Needed = 2
    }
}
