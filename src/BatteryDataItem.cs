namespace Pritatro.FleetManagement.Utils
{
    /// <summary>
    /// One numeric field of a BatteryData. Every field keeps an instance of its own, so the
    /// validity lists, which hold the instances, tell fields with equal values apart.
    /// </summary>
    public class BatteryDataItem<T>
    {
        public T value;

        public static implicit operator T(BatteryDataItem<T> item)
        {
            return item.value;
        }

        public static implicit operator BatteryDataItem<T>(T value)
        {
            return new BatteryDataItem<T> { value = value };
        }
    }
}
