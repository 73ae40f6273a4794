/*
 * Holds one stored battery record, with three dates kept as text and three day counts as ints. It
 * does no parsing, checking or computing, so the counts are not derived from the dates.
 */
namespace Pritatro.FleetManagement.Utils
{
    /// <summary>
    /// A battery record as stored, with its dates as text.
    /// </summary>
    public class BatteryRow
    {
        string m_DateOfRead;
        public string DateOfRead { get => m_DateOfRead; set => m_DateOfRead = value; }

        string m_DateOfManufacture;
        public string DateOfManufacture { get => m_DateOfManufacture; set => m_DateOfManufacture = value; }

        string m_DateOfInitialUse;
        public string DateOfInitialUse { get => m_DateOfInitialUse; set => m_DateOfInitialUse = value; }

        /// <summary>
        /// The counts start at 0 and the date strings start null until they are set.
        /// </summary>
        int m_AgeInDays;
        public int AgeInDays { get => m_AgeInDays; set => m_AgeInDays = value; }

        int m_DaysSinceLastRead;
        public int DaysSinceLastRead { get => m_DaysSinceLastRead; set => m_DaysSinceLastRead = value; }

        int m_DaysSinceInitialUse;
        public int DaysSinceInitialUse { get => m_DaysSinceInitialUse; set => m_DaysSinceInitialUse = value; }
    }
}
