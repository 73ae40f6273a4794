/*
 * Holds one decoded battery record as scalars, strings, dates, three ten-slot arrays and many
 * BatteryDataItem fields, and has no decoding logic of its own. Each BatteryDataItem property
 * hands out its one live instance, and its setter copies only the incoming value into that
 * instance, so the instance never changes and the lists read by IsValid and IsSupported keep
 * matching it. Dates start at 1970-01-01, the two field-list strings start empty and the other
 * strings start null.
 */
using System;
using System.Collections.Generic;

namespace Pritatro.FleetManagement.Utils
{
    /// <summary>
    /// The decoded battery values. A field listed in NonValidFieldsItems was read from a corrupt
    /// place, one listed in NonSupportedFieldItems is not held by the battery; both lists hold the
    /// fields' own instances, so IsValid and IsSupported ask for the field itself.
    /// </summary>
    public class BatteryData
    {
        /// <summary>
        /// A public field with no property wrapper, unlike every other value in this class; it
        /// starts at 0.
        /// </summary>
        public float m_SenseResistor;

        /// <summary>
        /// The two age totals in days are separate doubles; nothing in this class derives one from
        /// the other or from the year, month and day counts below.
        /// </summary>
        double m_BatteryAgeTotalDaysETM;
        public double BatteryAgeTotalDaysETM { get => m_BatteryAgeTotalDaysETM; set => m_BatteryAgeTotalDaysETM = value; }

        double m_BatteryAgeTotalDaysPC;
        public double BatteryAgeTotalDaysPC { get => m_BatteryAgeTotalDaysPC; set => m_BatteryAgeTotalDaysPC = value; }

        /// <summary>
        /// Hours, minutes and seconds are three independent unsigned counts; nothing here carries
        /// seconds into minutes or caps any of them, so 90 seconds stays 90.
        /// </summary>
        uint m_ETM_Hours;
        public uint ETM_Hours { get => m_ETM_Hours; set => m_ETM_Hours = value; }

        uint m_ETM_Minutes;
        public uint ETM_Minutes { get => m_ETM_Minutes; set => m_ETM_Minutes = value; }

        uint m_ETM_Seconds;
        public uint ETM_Seconds { get => m_ETM_Seconds; set => m_ETM_Seconds = value; }

        /// <summary>
        /// Years, months and days of age are likewise independent counts rather than one normalized
        /// span, and none is computed from the day totals above.
        /// </summary>
        uint m_BatteryAgeYears;
        public uint BatteryAgeYears { get => m_BatteryAgeYears; set => m_BatteryAgeYears = value; }

        uint m_BatteryAgeMonths;
        public uint BatteryAgeMonths { get => m_BatteryAgeMonths; set => m_BatteryAgeMonths = value; }

        uint m_BatteryAgeDays;
        public uint BatteryAgeDays { get => m_BatteryAgeDays; set => m_BatteryAgeDays = value; }

        /// <summary>
        /// As a uint it cannot go negative, and arithmetic past uint.MaxValue wraps silently unless
        /// done in a checked context.
        /// </summary>
        uint m_TotalLastKnownSec;
        public uint TotalLastKnownSec { get => m_TotalLastKnownSec; set => m_TotalLastKnownSec = value; }

        /// <summary>
        /// Both flags start false and are plain storage; setting one adds nothing to
        /// NonValidFieldsItems or ErrorFieldList.
        /// </summary>
        bool m_IsError;
        public bool IsError { get => m_IsError; set => m_IsError = value; }

        bool m_IsStatusBlockError;
        public bool IsStatusBlockError { get => m_IsStatusBlockError; set => m_IsStatusBlockError = value; }

        /// <summary>
        /// The two list strings start empty rather than null, so until someone assigns null they
        /// can be concatenated or measured without a null check; Program prints them as they are.
        /// </summary>
        string m_ErrorFieldList = string.Empty;
        public string ErrorFieldList { get => m_ErrorFieldList; set => m_ErrorFieldList = value; }

        string m_UnsupportedFieldList = string.Empty;
        public string UnsupportedFieldList { get => m_UnsupportedFieldList; set => m_UnsupportedFieldList = value; }

        /// <summary>
        /// The serial, kit, charge-status and recommendation strings start null; string
        /// concatenation turns null into an empty string, so Program prints a blank for any that is
        /// left unset.
        /// </summary>
        string m_OriginalSerialNumber;
        public string OriginalSerialNumber { get => m_OriginalSerialNumber; set => m_OriginalSerialNumber = value; }

        string m_KitNumber;
        public string KitNumber { get => m_KitNumber; set => m_KitNumber = value; }

        string m_ChargeStatus;
        public string ChargeStatus { get => m_ChargeStatus; set => m_ChargeStatus = value; }

        string m_RecommendationId;
        public string RecommendationId { get => m_RecommendationId; set => m_RecommendationId = value; }

        /// <summary>
        /// The default is the day that Encrypt.DecryptDate returns for a decrypted word of 0, so an
        /// unset date and a stored zero look the same.
        /// </summary>
        DateTime m_ManufactureDate = new DateTime(1970, 1, 1);
        public DateTime ManufactureDate { get => m_ManufactureDate; set => m_ManufactureDate = value; }

        DateTime m_DateOfFirstUse = new DateTime(1970, 1, 1);
        public DateTime DateOfFirstUse { get => m_DateOfFirstUse; set => m_DateOfFirstUse = value; }

        /// <summary>
        /// A plain int, not a BatteryDataItem, so it has no instance of its own to put on the
        /// validity lists; a boxed int placed there would match any field holding the same number.
        /// </summary>
        int m_EstimatedDaysUntilNextReconditioning;
        public int EstimatedDaysUntilNextReconditioning { get => m_EstimatedDaysUntilNextReconditioning; set => m_EstimatedDaysUntilNextReconditioning = value; }

        /// <summary>
        /// Program casts this to T47Constant.SpecEnum, where 0 is T47Std and 1 is T47NFPA; the
        /// default 0 therefore prints as T47Std, and any value outside 0 to 1 prints as its number.
        /// </summary>
        int m_BatteryTypeID;
        public int BatteryTypeID { get => m_BatteryTypeID; set => m_BatteryTypeID = value; }

        /// <summary>
        /// Each array starts with ten zero slots. The getter hands out the live array, so writing
        /// an element through it changes this record, while the setter swaps in whatever array it
        /// is given, of any length or null.
        /// </summary>
        int[] m_AddedHistogram = new int[10];
        public int[] AddedHistogram { get => m_AddedHistogram; set => m_AddedHistogram = value; }

        int[] m_RemainingHistogram = new int[10];
        public int[] RemainingHistogram { get => m_RemainingHistogram; set => m_RemainingHistogram = value; }

        int[] m_RecondWeights = new int[10];
        public int[] RecondWeights { get => m_RecondWeights; set => m_RecondWeights = value; }

        /// <summary>
        /// The lists are searched with List.Contains, which falls back to reference equality for
        /// BatteryDataItem because that class does not override Equals; an entry therefore names
        /// one field, not a value. Each setter replaces the whole list.
        /// </summary>
        List<object> m_NonValidFieldsItems = new List<object>();
        public List<object> NonValidFieldsItems { get => m_NonValidFieldsItems; set => m_NonValidFieldsItems = value; }

        List<object> m_NonSupportedFieldItems = new List<object>();
        public List<object> NonSupportedFieldItems { get => m_NonSupportedFieldItems; set => m_NonSupportedFieldItems = value; }

        /// <summary>
        /// The getter returns the field's own instance, and the setter writes only value.value into
        /// it, so anything already holding that instance, the two field lists included, sees the
        /// new number. Assigning a plain float goes through the implicit conversion: a temporary
        /// item is built and its value copied, so FirstDayDischargePercentage = 2.5f leaves the
        /// same instance holding 2.5. Assigning a null item throws NullReferenceException.
        /// </summary>
        BatteryDataItem<float> m_FirstDayDischargePercentage = new BatteryDataItem<float>();
        public BatteryDataItem<float> FirstDayDischargePercentage { get => m_FirstDayDischargePercentage; set => m_FirstDayDischargePercentage.value = value.value; }

        BatteryDataItem<float> m_DischargePercentagePerDay = new BatteryDataItem<float>();
        public BatteryDataItem<float> DischargePercentagePerDay { get => m_DischargePercentagePerDay; set => m_DischargePercentagePerDay.value = value.value; }

        BatteryDataItem<float> m_ChargerLowTemperature = new BatteryDataItem<float>();
        public BatteryDataItem<float> ChargerLowTemperature { get => m_ChargerLowTemperature; set => m_ChargerLowTemperature.value = value.value; }

        BatteryDataItem<float> m_ChargerHighTemperature = new BatteryDataItem<float>();
        public BatteryDataItem<float> ChargerHighTemperature { get => m_ChargerHighTemperature; set => m_ChargerHighTemperature.value = value.value; }

        BatteryDataItem<float> m_SoftwareVersion = new BatteryDataItem<float>();
        public BatteryDataItem<float> SoftwareVersion { get => m_SoftwareVersion; set => m_SoftwareVersion.value = value.value; }

        BatteryDataItem<float> m_Voltage = new BatteryDataItem<float>();
        public BatteryDataItem<float> Voltage { get => m_Voltage; set => m_Voltage.value = value.value; }

        BatteryDataItem<float> m_Temperature = new BatteryDataItem<float>();
        public BatteryDataItem<float> Temperature { get => m_Temperature; set => m_Temperature.value = value.value; }

        BatteryDataItem<float> m_Current = new BatteryDataItem<float>();
        public BatteryDataItem<float> Current { get => m_Current; set => m_Current.value = value.value; }

        BatteryDataItem<float> m_Offset = new BatteryDataItem<float>();
        public BatteryDataItem<float> Offset { get => m_Offset; set => m_Offset.value = value.value; }

        BatteryDataItem<float> m_CCA = new BatteryDataItem<float>();
        public BatteryDataItem<float> CCA { get => m_CCA; set => m_CCA.value = value.value; }

        BatteryDataItem<float> m_DCA = new BatteryDataItem<float>();
        public BatteryDataItem<float> DCA { get => m_DCA; set => m_DCA.value = value.value; }

        BatteryDataItem<float> m_AutoRecondVolt = new BatteryDataItem<float>();
        public BatteryDataItem<float> AutoRecondVolt { get => m_AutoRecondVolt; set => m_AutoRecondVolt.value = value.value; }

        BatteryDataItem<float> m_RecondEndVolt = new BatteryDataItem<float>();
        public BatteryDataItem<float> RecondEndVolt { get => m_RecondEndVolt; set => m_RecondEndVolt.value = value.value; }

        BatteryDataItem<float> m_ChargeEfficiencyOffset = new BatteryDataItem<float>();
        public BatteryDataItem<float> ChargeEfficiencyOffset { get => m_ChargeEfficiencyOffset; set => m_ChargeEfficiencyOffset.value = value.value; }

        BatteryDataItem<float> m_NonIMPRESCCA = new BatteryDataItem<float>();
        public BatteryDataItem<float> NonIMPRESCCA { get => m_NonIMPRESCCA; set => m_NonIMPRESCCA.value = value.value; }

        BatteryDataItem<float> m_LastKnownCCA = new BatteryDataItem<float>();
        public BatteryDataItem<float> LastKnownCCA { get => m_LastKnownCCA; set => m_LastKnownCCA.value = value.value; }

        BatteryDataItem<float> m_LastKnownDCA = new BatteryDataItem<float>();
        public BatteryDataItem<float> LastKnownDCA { get => m_LastKnownDCA; set => m_LastKnownDCA.value = value.value; }

        BatteryDataItem<float> m_MinEOSLPercentage = new BatteryDataItem<float>();
        public BatteryDataItem<float> MinEOSLPercentage { get => m_MinEOSLPercentage; set => m_MinEOSLPercentage.value = value.value; }

        /// <summary>
        /// The int items follow the same rule as the float ones: the instance stays and only its
        /// value is replaced, and reading one as an int goes through the implicit conversion to its
        /// value.
        /// </summary>
        BatteryDataItem<int> m_CCAError = new BatteryDataItem<int>();
        public BatteryDataItem<int> CCAError { get => m_CCAError; set => m_CCAError.value = value.value; }

        BatteryDataItem<int> m_CONF = new BatteryDataItem<int>();
        public BatteryDataItem<int> CONF { get => m_CONF; set => m_CONF.value = value.value; }

        BatteryDataItem<int> m_CTS = new BatteryDataItem<int>();
        public BatteryDataItem<int> CTS { get => m_CTS; set => m_CTS.value = value.value; }

        BatteryDataItem<int> m_CalAttemptCounter = new BatteryDataItem<int>();
        public BatteryDataItem<int> CalAttemptCounter { get => m_CalAttemptCounter; set => m_CalAttemptCounter.value = value.value; }

        BatteryDataItem<int> m_CalibrationCycles = new BatteryDataItem<int>();
        public BatteryDataItem<int> CalibrationCycles { get => m_CalibrationCycles; set => m_CalibrationCycles.value = value.value; }

        BatteryDataItem<int> m_CapacityAtFirstUsage = new BatteryDataItem<int>();
        public BatteryDataItem<int> CapacityAtFirstUsage { get => m_CapacityAtFirstUsage; set => m_CapacityAtFirstUsage.value = value.value; }

        /// <summary>
        /// CapacityMAH and RatedCapacity are independent items; nothing in this class compares them
        /// or derives one from the other.
        /// </summary>
        BatteryDataItem<int> m_CapacityMAH = new BatteryDataItem<int>();
        public BatteryDataItem<int> CapacityMAH { get => m_CapacityMAH; set => m_CapacityMAH.value = value.value; }

        BatteryDataItem<int> m_ChargerLEDStatus = new BatteryDataItem<int>();
        public BatteryDataItem<int> ChargerLEDStatus { get => m_ChargerLEDStatus; set => m_ChargerLEDStatus.value = value.value; }

        /// <summary>
        /// Program reads this as T47Constant.ChemistryEnum, where 1 is NiMH and 2 is LiIon; the
        /// default 0 has no member there and prints as 0.
        /// </summary>
        BatteryDataItem<int> m_Chemistry = new BatteryDataItem<int>();
        public BatteryDataItem<int> Chemistry { get => m_Chemistry; set => m_Chemistry.value = value.value; }

        BatteryDataItem<int> m_CurrentThreshold = new BatteryDataItem<int>();
        public BatteryDataItem<int> CurrentThreshold { get => m_CurrentThreshold; set => m_CurrentThreshold.value = value.value; }

        BatteryDataItem<int> m_DCAError = new BatteryDataItem<int>();
        public BatteryDataItem<int> DCAError { get => m_DCAError; set => m_DCAError.value = value.value; }

        BatteryDataItem<int> m_DayOfEndOfService = new BatteryDataItem<int>();
        public BatteryDataItem<int> DayOfEndOfService { get => m_DayOfEndOfService; set => m_DayOfEndOfService.value = value.value; }

        BatteryDataItem<int> m_DayOfInitialCharge = new BatteryDataItem<int>();
        public BatteryDataItem<int> DayOfInitialCharge { get => m_DayOfInitialCharge; set => m_DayOfInitialCharge.value = value.value; }

        BatteryDataItem<int> m_DayOfInitialUse = new BatteryDataItem<int>();
        public BatteryDataItem<int> DayOfInitialUse { get => m_DayOfInitialUse; set => m_DayOfInitialUse.value = value.value; }

        BatteryDataItem<int> m_DayOfLastCharge = new BatteryDataItem<int>();
        public BatteryDataItem<int> DayOfLastCharge { get => m_DayOfLastCharge; set => m_DayOfLastCharge.value = value.value; }

        BatteryDataItem<int> m_DayOfLastReconditioning = new BatteryDataItem<int>();
        public BatteryDataItem<int> DayOfLastReconditioning { get => m_DayOfLastReconditioning; set => m_DayOfLastReconditioning.value = value.value; }

        BatteryDataItem<int> m_DaysInService = new BatteryDataItem<int>();
        public BatteryDataItem<int> DaysInService { get => m_DaysInService; set => m_DaysInService.value = value.value; }

        /// <summary>
        /// Program prints this item under the days-since-reconditioning label;
        /// DayOfLastReconditioning above is a separate item and is not used to fill it here.
        /// </summary>
        BatteryDataItem<int> m_DaysSinceLastCalibration = new BatteryDataItem<int>();
        public BatteryDataItem<int> DaysSinceLastCalibration { get => m_DaysSinceLastCalibration; set => m_DaysSinceLastCalibration.value = value.value; }

        BatteryDataItem<int> m_DaysSinceLastCharge = new BatteryDataItem<int>();
        public BatteryDataItem<int> DaysSinceLastCharge { get => m_DaysSinceLastCharge; set => m_DaysSinceLastCharge.value = value.value; }

        BatteryDataItem<int> m_DaysSinceRemoval = new BatteryDataItem<int>();
        public BatteryDataItem<int> DaysSinceRemoval { get => m_DaysSinceRemoval; set => m_DaysSinceRemoval.value = value.value; }

        BatteryDataItem<int> m_EOSApproxCycles = new BatteryDataItem<int>();
        public BatteryDataItem<int> EOSApproxCycles { get => m_EOSApproxCycles; set => m_EOSApproxCycles.value = value.value; }

        BatteryDataItem<int> m_EOSChargeCycles = new BatteryDataItem<int>();
        public BatteryDataItem<int> EOSChargeCycles { get => m_EOSChargeCycles; set => m_EOSChargeCycles.value = value.value; }

        BatteryDataItem<int> m_EOSNumInsertions = new BatteryDataItem<int>();
        public BatteryDataItem<int> EOSNumInsertions { get => m_EOSNumInsertions; set => m_EOSNumInsertions.value = value.value; }

        BatteryDataItem<int> m_EOSNumReconds = new BatteryDataItem<int>();
        public BatteryDataItem<int> EOSNumReconds { get => m_EOSNumReconds; set => m_EOSNumReconds.value = value.value; }

        BatteryDataItem<int> m_EOSNumTrickleCycles = new BatteryDataItem<int>();
        public BatteryDataItem<int> EOSNumTrickleCycles { get => m_EOSNumTrickleCycles; set => m_EOSNumTrickleCycles.value = value.value; }

        BatteryDataItem<int> m_EOSPercentage = new BatteryDataItem<int>();
        public BatteryDataItem<int> EOSPercentage { get => m_EOSPercentage; set => m_EOSPercentage.value = value.value; }

        /// <summary>
        /// A single int item kept apart from the ETM_Hours, ETM_Minutes and ETM_Seconds counts
        /// above; nothing here splits one into the others.
        /// </summary>
        BatteryDataItem<int> m_ETM = new BatteryDataItem<int>();
        public BatteryDataItem<int> ETM { get => m_ETM; set => m_ETM.value = value.value; }

        BatteryDataItem<int> m_ETMError = new BatteryDataItem<int>();
        public BatteryDataItem<int> ETMError { get => m_ETMError; set => m_ETMError.value = value.value; }

        BatteryDataItem<int> m_HighTempHysteresis = new BatteryDataItem<int>();
        public BatteryDataItem<int> HighTempHysteresis { get => m_HighTempHysteresis; set => m_HighTempHysteresis.value = value.value; }

        BatteryDataItem<int> m_HostID = new BatteryDataItem<int>();
        public BatteryDataItem<int> HostID { get => m_HostID; set => m_HostID.value = value.value; }

        BatteryDataItem<int> m_ICA = new BatteryDataItem<int>();
        public BatteryDataItem<int> ICA { get => m_ICA; set => m_ICA.value = value.value; }

        BatteryDataItem<int> m_ICA_MAH = new BatteryDataItem<int>();
        public BatteryDataItem<int> ICA_MAH { get => m_ICA_MAH; set => m_ICA_MAH.value = value.value; }

        BatteryDataItem<int> m_InitalUseNonIMPRESCycles = new BatteryDataItem<int>();
        public BatteryDataItem<int> InitalUseNonIMPRESCycles { get => m_InitalUseNonIMPRESCycles; set => m_InitalUseNonIMPRESCycles.value = value.value; }

        BatteryDataItem<int> m_LastKnownCapacityAdded = new BatteryDataItem<int>();
        public BatteryDataItem<int> LastKnownCapacityAdded { get => m_LastKnownCapacityAdded; set => m_LastKnownCapacityAdded.value = value.value; }

        BatteryDataItem<int> m_LastKnownCapacityRemoved = new BatteryDataItem<int>();
        public BatteryDataItem<int> LastKnownCapacityRemoved { get => m_LastKnownCapacityRemoved; set => m_LastKnownCapacityRemoved.value = value.value; }

        BatteryDataItem<int> m_LastKnownDay = new BatteryDataItem<int>();
        public BatteryDataItem<int> LastKnownDay { get => m_LastKnownDay; set => m_LastKnownDay.value = value.value; }

        BatteryDataItem<int> m_LastKnownHour = new BatteryDataItem<int>();
        public BatteryDataItem<int> LastKnownHour { get => m_LastKnownHour; set => m_LastKnownHour.value = value.value; }

        BatteryDataItem<int> m_LastKnownMin = new BatteryDataItem<int>();
        public BatteryDataItem<int> LastKnownMin { get => m_LastKnownMin; set => m_LastKnownMin.value = value.value; }

        BatteryDataItem<int> m_LowTempHysteresis = new BatteryDataItem<int>();
        public BatteryDataItem<int> LowTempHysteresis { get => m_LowTempHysteresis; set => m_LowTempHysteresis.value = value.value; }

        /// <summary>
        /// The NFPA flags are int items rather than bools, so any number can be stored; nothing
        /// here limits them to 0 or 1.
        /// </summary>
        BatteryDataItem<int> m_NfpaContinuousOverTempFlag = new BatteryDataItem<int>();
        public BatteryDataItem<int> NfpaContinuousOverTempFlag { get => m_NfpaContinuousOverTempFlag; set => m_NfpaContinuousOverTempFlag.value = value.value; }

        BatteryDataItem<int> m_NfpaCumulativeOverTempFlag = new BatteryDataItem<int>();
        public BatteryDataItem<int> NfpaCumulativeOverTempFlag { get => m_NfpaCumulativeOverTempFlag; set => m_NfpaCumulativeOverTempFlag.value = value.value; }

        BatteryDataItem<int> m_NfpaOverTempCounter = new BatteryDataItem<int>();
        public BatteryDataItem<int> NfpaOverTempCounter { get => m_NfpaOverTempCounter; set => m_NfpaOverTempCounter.value = value.value; }

        BatteryDataItem<int> m_NonIMPRESCycles = new BatteryDataItem<int>();
        public BatteryDataItem<int> NonIMPRESCycles { get => m_NonIMPRESCycles; set => m_NonIMPRESCycles.value = value.value; }

        BatteryDataItem<int> m_NonIMPRESCyclesPrior = new BatteryDataItem<int>();
        public BatteryDataItem<int> NonIMPRESCyclesPrior { get => m_NonIMPRESCyclesPrior; set => m_NonIMPRESCyclesPrior.value = value.value; }

        BatteryDataItem<int> m_NonIMPRESPerThresh = new BatteryDataItem<int>();
        public BatteryDataItem<int> NonIMPRESPerThresh { get => m_NonIMPRESPerThresh; set => m_NonIMPRESPerThresh.value = value.value; }

        BatteryDataItem<int> m_Page0Error = new BatteryDataItem<int>();
        public BatteryDataItem<int> Page0Error { get => m_Page0Error; set => m_Page0Error.value = value.value; }

        BatteryDataItem<int> m_PotentialCapacity = new BatteryDataItem<int>();
        public BatteryDataItem<int> PotentialCapacity { get => m_PotentialCapacity; set => m_PotentialCapacity.value = value.value; }

        BatteryDataItem<int> m_RatedCapacity = new BatteryDataItem<int>();
        public BatteryDataItem<int> RatedCapacity { get => m_RatedCapacity; set => m_RatedCapacity.value = value.value; }

        BatteryDataItem<int> m_RecondBaseHigh = new BatteryDataItem<int>();
        public BatteryDataItem<int> RecondBaseHigh { get => m_RecondBaseHigh; set => m_RecondBaseHigh.value = value.value; }

        BatteryDataItem<int> m_RecondRestTime = new BatteryDataItem<int>();
        public BatteryDataItem<int> RecondRestTime { get => m_RecondRestTime; set => m_RecondRestTime.value = value.value; }

        BatteryDataItem<int> m_RecondTrigger = new BatteryDataItem<int>();
        public BatteryDataItem<int> RecondTrigger { get => m_RecondTrigger; set => m_RecondTrigger.value = value.value; }

        BatteryDataItem<int> m_RemainingCapacityRatio = new BatteryDataItem<int>();
        public BatteryDataItem<int> RemainingCapacityRatio { get => m_RemainingCapacityRatio; set => m_RemainingCapacityRatio.value = value.value; }

        BatteryDataItem<int> m_TopOffCapacity = new BatteryDataItem<int>();
        public BatteryDataItem<int> TopOffCapacity { get => m_TopOffCapacity; set => m_TopOffCapacity.value = value.value; }

        BatteryDataItem<int> m_TopOffTime = new BatteryDataItem<int>();
        public BatteryDataItem<int> TopOffTime { get => m_TopOffTime; set => m_TopOffTime.value = value.value; }

        BatteryDataItem<int> m_TotalCapacityAdded = new BatteryDataItem<int>();
        public BatteryDataItem<int> TotalCapacityAdded { get => m_TotalCapacityAdded; set => m_TotalCapacityAdded.value = value.value; }

        BatteryDataItem<int> m_TotalCapacityRemoved = new BatteryDataItem<int>();
        public BatteryDataItem<int> TotalCapacityRemoved { get => m_TotalCapacityRemoved; set => m_TotalCapacityRemoved.value = value.value; }

        /// <summary>
        /// Like every item here it starts at 0, so a record whose decoding never set it reads as
        /// zero cycles rather than as missing; the field lists are where a value gets marked as
        /// unreliable.
        /// </summary>
        BatteryDataItem<int> m_TotalChargeCycles = new BatteryDataItem<int>();
        public BatteryDataItem<int> TotalChargeCycles { get => m_TotalChargeCycles; set => m_TotalChargeCycles.value = value.value; }

        BatteryDataItem<int> m_TotalReverts = new BatteryDataItem<int>();
        public BatteryDataItem<int> TotalReverts { get => m_TotalReverts; set => m_TotalReverts.value = value.value; }

        BatteryDataItem<int> m_TotalTopOffCycles = new BatteryDataItem<int>();
        public BatteryDataItem<int> TotalTopOffCycles { get => m_TotalTopOffCycles; set => m_TotalTopOffCycles.value = value.value; }

        BatteryDataItem<int> m_XTVAError = new BatteryDataItem<int>();
        public BatteryDataItem<int> XTVAError { get => m_XTVAError; set => m_XTVAError.value = value.value; }

        /// <summary>
        /// Returns true for any field that is not on NonValidFieldsItems. Pass the item itself:
        /// IsValid(data.CapacityMAH) matches by reference, because the parameter is object and no
        /// conversion runs. IsValid((int)data.CapacityMAH) passes a boxed int that never equals an
        /// item and so returns true. A null argument returns true unless null was added to the
        /// list.
        /// </summary>
        public bool IsValid(object field)
        {
            return !this.NonValidFieldsItems.Contains(field);
        }

        /// <summary>
        /// The same lookup against NonSupportedFieldItems; a field can sit on both lists, and the
        /// two answers are independent.
        /// </summary>
        public bool IsSupported(object field)
        {
            return !this.NonSupportedFieldItems.Contains(field);
        }
    }
}
