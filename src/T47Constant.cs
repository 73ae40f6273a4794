namespace Pritatro.FleetManagement.Utils
{
    public class T47Constant
    {
        public enum SpecEnum
        {
            T47Std,
            T47NFPA
        }

        public enum ChemistryEnum
        {
            NiMH = 1,
            LiIon = 2
        }

        /// <summary>
        /// The charger LED patterns that a status byte may hold.
        /// </summary>
        public enum LEDPattern : byte
        {
            Backup,
            BusyChargeTrickle,
            Lockout,
            NimhFastChargeSlowBlink,
            NimhFastChargeFastBlink,
            DataXference,
            NoBattery,
            NotUsed
        }

        /// <summary>
        /// The charge status byte: the result of the last charge in the low nibble and the
        /// thresholds that were met in the high nibble.
        /// </summary>
        public enum TSBitmask
        {
            ChargeStatus = 0x0F,
            ChargingThresholdsMet = 0xF0,

            Success = 0x00,
            Unsuccess = 0x01,
            OverTemp = 0x02,
            UnderTemp = 0x03,
            Fault = 0x04,
            LiIonUnsuccess = 0x05,
            LiIonOverTemp = 0x06,
            LiIonUnderTemp = 0x07,

            None = 0x00,
            VoltCrnt = 0x10,
            CurrVolt = 0x20,
            VoltCrntThm = 0x30,
            CurrVoltThm = 0x40,
            CurrVoltCrntThmThm = 0x50
        }

        public class MEMORY_MAP
        {
            /// <summary>
            /// The reserved area starts at the end of the 512-byte DS2433 area, relative to it.
            /// </summary>
            public enum RESERVED_TI
            {
                STARTADDR = 0x200
            }
        }
    }
}
