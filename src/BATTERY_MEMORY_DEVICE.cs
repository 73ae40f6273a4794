namespace Pritatro.FleetManagement.Utils
{
    /// <summary>
    /// The two memory chips of the battery: the 512-byte DS2433 and the DS2438 page.
    /// </summary>
    public enum BATTERY_MEMORY_DEVICE
    {
        DS2433,
        DS2438
    }
}
