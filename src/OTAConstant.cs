namespace Pritatro.FleetManagement.Utils
{
    /// <summary>
    /// The layout of an over-the-air report: the serial number area, then the static area, the
    /// dynamic (DS2438) area, or both, and a checksum byte on the single-area reports.
    /// </summary>
    public class OTAConstant
    {
        public enum TaskType
        {
            StaticDynamic,
            StaticOnly,
            DynamicOnly
        }

        public enum StaticOffsetEnum
        {
            Static = 10
        }

        /// <summary>
        /// StaticDynamic is the dynamic area behind the static one, Dynamic the one right after
        /// the serial number.
        /// </summary>
        public enum DynamicOffsetEnum
        {
            StaticDynamic = 31,
            Dynamic = 10
        }

        /// <summary>
        /// Area lengths in bytes. They are constants, not an enum, so that they add up.
        /// </summary>
        public class LEN
        {
            public const int SN = 10;
            public const int T47CONSTAAREA = 21;
            public const int DS2438 = 81;
            public const int CHECKSUM = 1;
        }
    }
}
