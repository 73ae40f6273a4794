using System;

namespace Pritatro.FleetManagement.Utils
{
    public static class Utils
    {
        /// <summary>
        /// True for 1970-01-01, the value that a date starts at and that an undecodable date gives.
        /// </summary>
        public static bool IsDateTimeEqualInitialValue(DateTime value)
        {
            return value == new DateTime(1970, 1, 1);
        }
    }
}
