/*
 * Turns a 584-byte battery memory image, or a shorter over-the-air report frame, into a
 * BatteryData object, and lets callers write encrypted values and checksums back into the image.
 * The image has an 8-byte ID at 0, an area from 8 that holds page 0, a table of 2-byte block
 * vectors and the blocks, and an area from 520. For each block, getBlockAddress turns its vector
 * into a buffer index, and BlockValid checks the size and checksum before an Analyse method reads
 * the fields. A serial number must be parsed first, because GetSerialNumber and GetSerialNumberOTA
 * store the six key bytes that every Encrypt call in the class uses. BatteryData is kept between
 * calls and filled in place, so the Analyse calls depend on their order where later steps use the
 * sense resistor, ETM, chemistry or age set by earlier ones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Pritatro.FleetManagement.Utils
{
    /// <summary>
    /// Each instance keeps one working image, a second builder filled at construction, one
    /// BatteryData and the key bytes of the last serial it parsed. Parsing another battery on the
    /// same instance carries that state over unless BatteryData is replaced first.
    /// </summary>
    public class T47
    {
        /// <summary>
        /// Index of the 8-byte ID at the front of the image. GetSerialNumber prints bytes 0 to 7
        /// from here and takes bytes 1 to 6 as the key.
        /// </summary>
        private int _batteryIdStartPos = 0;
        /// <summary>
        /// Start of the area that holds page 0, the vector table and the blocks. Vectors are
        /// offsets from this point, so getBlockAddress adds 8 to make a buffer index, and
        /// BlockValid subtracts it again for its range check.
        /// </summary>
        private int _ds2433StartPos = 8;
        /// <summary>
        /// Start of the area read by AnalyseDs2438Block; 584 minus 520 leaves 64 bytes for it,
        /// which is why every memory-image path asks for at least 584 bytes.
        /// </summary>
        private int _ds2438StartPos = 520;
        /// <summary>
        /// Key bytes passed to each Encrypt call. Only GetSerialNumber and GetSerialNumberOTA set
        /// them, so decrypting and SetEncryptedValue use whatever serial was parsed last; before
        /// any parse the field is null.
        /// </summary>
        private byte[] _serialNumber_Bytes;

        /// <summary>
        /// Result filled in place by the parse methods. It is created on first use and then reused,
        /// so values, the appended field lists and the error strings from an earlier call stay
        /// unless overwritten; each parse resets only IsError.
        /// </summary>
        private BatteryData m_BatteryData;
        /// <summary>
        /// Assigning a fresh BatteryData before a parse is how to start from empty lists, because
        /// the parsers create one only when this is null and otherwise only add to it.
        /// </summary>
        public BatteryData BatteryData { get => m_BatteryData; set => m_BatteryData = value; }

        /// <summary>
        /// Working image that every parser reads and that SetEncryptedValue and UpdateChecksum
        /// write into.
        /// </summary>
        BytesBuilder _BatteryBytes = new BytesBuilder();
        public BytesBuilder BatteryBytes { get => _BatteryBytes; set => _BatteryBytes = value; }

        /// <summary>
        /// A separate builder from BatteryBytes, filled by the byte-array and builder constructors;
        /// the default constructor leaves it empty.
        /// </summary>
        BytesBuilder m_OriginalBatteryBytes;
        public BytesBuilder OriginalBatteryBytes { get => m_OriginalBatteryBytes; set => m_OriginalBatteryBytes = value; }

        /// <summary>
        /// Pending write descriptions gathered by AddT47EventArgs, one per entry that
        /// T47EventArgs.Equals treats as distinct.
        /// </summary>
        List<T47EventArgs> m_WrittingDataEventArgsCollection;

        public List<T47EventArgs> WrittingDataEventArgsCollection { get => m_WrittingDataEventArgsCollection; set => m_WrittingDataEventArgsCollection = value; }

        /// <summary>
        /// BatteryBytes starts as the empty builder from its field initializer and BatteryData
        /// stays null; bytes have to be added before a parse, or the length check flags an error.
        /// </summary>
        public T47()
        {
            OriginalBatteryBytes = new BytesBuilder();
            WrittingDataEventArgsCollection = new List<T47EventArgs>();
        }

        /// <summary>
        /// BatteryBytes is the caller's own builder, so writes through this object show up in it,
        /// while OriginalBatteryBytes is set from bytes.Clone().
        /// </summary>
        public T47(BytesBuilder bytes)
        {
            _BatteryBytes = bytes;
            OriginalBatteryBytes = bytes.Clone();
            WrittingDataEventArgsCollection = new List<T47EventArgs>();
        }

        /// <summary>
        /// The first 584 bytes go into both builders through two separate Add calls, so the working
        /// and original images are two distinct builders.
        /// </summary>
        public T47(byte[] bytes)
        {
            _BatteryBytes.Add(bytes,0,584);
            if (OriginalBatteryBytes == null) OriginalBatteryBytes = new BytesBuilder();
            OriginalBatteryBytes.Add(bytes,0,584);
            WrittingDataEventArgsCollection = new List<T47EventArgs>();
        }

        /// <summary>
        /// Light parse that reads the serial and the area at 520 without walking the block table,
        /// giving current, voltage, temperature, ETM and last-known time. It uses the same 584-byte
        /// check as the full parse.
        /// </summary>
        public void AnalyseSNand2438()
        {
            // Creates the result on first use; IsError is reset here, but lists and error strings
            // from earlier parses are not.
            if (this.BatteryData == null) this.BatteryData = new BatteryData();
            this.BatteryData.IsError = false;

            if (this.BatteryBytes == null || this.BatteryBytes.Length < 584)
            {
                this.BatteryData.IsError = true;
                return;
            } 
            // Reading the serial also stores the key bytes used by later decrypt calls on this
            // instance.
            this.BatteryData.OriginalSerialNumber = this.GetSerialNumber(this.BatteryBytes);
            this.AnalyseDs2438Block(BatteryBytes); 
        }

        /// <summary>
        /// Full parse of the working image. The overload below reads a report frame instead, whose
        /// layout depends on the task type.
        /// </summary>
        public BatteryData ToBatteryData()
        {
            return TranslateBytesToBatteryData(this.BatteryBytes);
        }

        /// <summary>
        /// BatteryBytes must hold exactly one frame of the given type here, not the 584-byte image.
        /// </summary>
        public BatteryData ToBatteryData(OTAConstant.TaskType DataType)
        {
            return TranslateBytesToBatteryData(this.BatteryBytes, DataType);
        }

        /// <summary>
        /// Walks the whole image: reads the serial, resolves every block vector up front, runs one
        /// parser per block, then derives current charge, days since removal and the capacity ratio
        /// from their results. It returns the shared BatteryData even on error, with IsError and
        /// the field lists telling the caller which values to trust.
        /// </summary>
        BatteryData TranslateBytesToBatteryData(BytesBuilder bytes)
        {
            if (this.BatteryData == null) this.BatteryData = new BatteryData();
            this.BatteryData.IsError = false;

            // A null or short buffer returns at once with IsError set, leaving any values from an
            // earlier parse in the object.
            if (bytes == null || bytes.Length < 584)
            {
                this.BatteryData.IsError = true;
                return this.BatteryData;
            }

            // Runs first because it stores the key bytes that the date, cycle and reconditioning
            // parsers decrypt with.
            this.BatteryData.OriginalSerialNumber = GetSerialNumber(bytes);

            // Each number is the vector's offset inside the area at 8. getBlockAddress gives
            // ushort.MaxValue when the table does not reach that vector or its pointer is out of
            // range, and each parser treats that value as not supported.
            int chargeAddedHistogramBlockStartPos = getBlockAddress(84, bytes);
            int chargeRemainingHistogramBlockStartPos = getBlockAddress(86, bytes);
            int initialDateBlockStartPos = getBlockAddress(70, bytes);
            int additionalBatteryChargeBlockStartPos = getBlockAddress(72, bytes);
            int batteryStatusBlockStartPos = getBlockAddress(74, bytes);
            int hostIdBlockStartPos = getBlockAddress(76, bytes);
            int chargeCycleBlockStartPos = getBlockAddress(78, bytes);
            int reconditioningBlockStartPos = getBlockAddress(80, bytes);
            int reconditioningWeightingBlockStartPos = getBlockAddress(82, bytes);
            int endOfServiceLifeBlockStartPos = getBlockAddress(88, bytes);
            int nonSmartCyclesBlockStartPos = getBlockAddress(90, bytes);
            int errorTrackingBlockStartPos = getBlockAddress(92, bytes);
            int dischargeCharacterizationBlockStartPos = getBlockAddress(94, bytes);
            int kitNumberBlockStartPos = getBlockAddress(96, bytes);
            int calibrationBlockStartPos = getBlockAddress(100, bytes);
            int nfpaInformationBlockStartPos = getBlockAddress(114, bytes);
            int chargeRetentionBlockStartPos = getBlockAddress(98, bytes);
            int chargeRecoveryBlockStartPos = getBlockAddress(102, bytes);

            // The order of these calls matters: the Ds2438 block sets the sense resistor and ETM
            // days used by the addition, reconditioning and non-smart parsers; the date block sets
            // the PC age the cycle and reconditioning blocks fall back on; the addition block sets
            // the chemistry used by the status and retention blocks; and the charge-added block
            // runs after the cycle block, so its histogram total replaces the cycle count when
            // both are valid.
            AnalyseDs2438Block(bytes);
            AnalysePage0(bytes);
            AnalyseDateInfoBlock(initialDateBlockStartPos, bytes);
            AnalyseAdditionInfoBlock(additionalBatteryChargeBlockStartPos, bytes);
            AnalyseStatusBlock(batteryStatusBlockStartPos, bytes);
            AnalyseHostIDBlock(hostIdBlockStartPos, bytes);
            AnalyseCycleInfoBlock(chargeCycleBlockStartPos, bytes);
            AnalyseRecondBlock(reconditioningBlockStartPos, bytes);
            AnalyseRecondWeightBlock(reconditioningWeightingBlockStartPos, bytes);
            AnalyseChargeAddedBlock(chargeAddedHistogramBlockStartPos, bytes);
            AnalyseChargeRemainingBlock(chargeRemainingHistogramBlockStartPos, bytes);
            AnalyseEndofServiceBlock(endOfServiceLifeBlockStartPos, bytes);
            AnalyseNonSmartCyclesBlock(nonSmartCyclesBlockStartPos, bytes);
            AnalyseErrorTrackingBlock(errorTrackingBlockStartPos, bytes);
            AnalyseDischargeCharBlock(dischargeCharacterizationBlockStartPos, bytes);
            AnalyzeKitNumberCharBlock(kitNumberBlockStartPos, bytes);
            AnalyseNfpaInformationBlock(nfpaInformationBlockStartPos, bytes);
            AnalyseChargeRetentionCharBlock(chargeRetentionBlockStartPos, bytes);
            AnalyseCalibrationCharBlock(calibrationBlockStartPos, bytes);
            AnalyseChargeRecoveryCharBlock(chargeRecoveryBlockStartPos, bytes);

            // A missing kit number vector selects the standard type; with one present the NFPA
            // type is chosen and the current charge is reduced by self-discharge.
            bool isT47A = false;

            if (kitNumberBlockStartPos == ushort.MaxValue)
            {
                isT47A = true;
            }

            if (isT47A)
            {
                this.BatteryData.BatteryTypeID = (int)T47Constant.SpecEnum.T47Std;
            }
            else
            {
                this.BatteryData.BatteryTypeID = (int)T47Constant.SpecEnum.T47NFPA;

                // The adjustment needs both retention percentages and the last-charge day; if any
                // of them is not valid the charge is listed invalid instead.
                if (this.BatteryData.IsValid(this.BatteryData.FirstDayDischargePercentage) &&
                    this.BatteryData.IsValid(this.BatteryData.DischargePercentagePerDay) &&
                    this.BatteryData.IsValid(this.BatteryData.DayOfLastCharge))
                {
                    // Two bytes at offset 40 of the area at 520 are hex-printed without dashes.
                    // Bytes 0x11 0x11 give "1111", which sets the charge to ICA_MAH with no
                    // self-discharge taken off.
                    byte[] byTemByte = bytes.GetBytes(this._ds2438StartPos + 40, 2);
                    string strStatus = BitConverter.ToString(byTemByte).Replace("-", string.Empty);
                    if (strStatus != "1111")
                    {
                        // The charge is floored at zero rather than allowed to go negative; for
                        // example 2441 mAh less a 112 mAh self-discharge leaves 2329.
                        int tempSelfDischarge = calculateSelfDischarge();

                        if ((int)this.BatteryData.CapacityMAH > tempSelfDischarge)
                        {
                            this.BatteryData.CapacityMAH -= tempSelfDischarge;
                        }
                        else
                        {
                            this.BatteryData.CapacityMAH = 0;
                        }
                    }
                    else
                    {
                        this.BatteryData.CapacityMAH = this.BatteryData.ICA_MAH;
                    }
                }
                else
                {
                    this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.CapacityMAH);
                    this.BatteryData.IsError = true;
                    this.BatteryData.ErrorFieldList += "CurrentCharge#";
                }
            }

            // Days since removal use ETM days minus LastKnownDay when the ETM clock has reached
            // that day, else the PC age minus it. For example, 120.5 ETM days and LastKnownDay 100
            // give 20. If neither clock has passed the day, the value stays 0.
            this.BatteryData.DaysSinceRemoval = 0;
            if (this.BatteryData.LastKnownDay == 0)
            {
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.DaysSinceRemoval);
            }
            else if (this.BatteryData.BatteryAgeTotalDaysETM >= (int)this.BatteryData.LastKnownDay)
            {
                this.BatteryData.DaysSinceRemoval = (int)(this.BatteryData.BatteryAgeTotalDaysETM - (int)this.BatteryData.LastKnownDay);
            }
            else if (this.BatteryData.BatteryAgeTotalDaysPC > (int)this.BatteryData.LastKnownDay)
            {
                this.BatteryData.DaysSinceRemoval = (int)(this.BatteryData.BatteryAgeTotalDaysPC - (int)this.BatteryData.LastKnownDay);
            }

            // Runs after the charge and DaysSinceRemoval are computed, so for the hosts it matches
            // its zeroing of both values wins.
            CheckChargerVersion();

            // Charge as a percentage of rated capacity, truncated and capped at 100; 1500 mAh of
            // 2000 gives 75. With a rated capacity of 0 the ratio from any earlier parse is left
            // unchanged.
            if ((int)this.BatteryData.RatedCapacity > 0)
            {
                this.BatteryData.RemainingCapacityRatio = (int)((float)(int)this.BatteryData.CapacityMAH / (float)(int)this.BatteryData.RatedCapacity * 100);
                if ((int)this.BatteryData.RemainingCapacityRatio > 100) this.BatteryData.RemainingCapacityRatio = 100;
            }

            return this.BatteryData;
        }

        /// <summary>
        /// Parses a report frame. Each frame type has an exact required length; the 6-byte serial
        /// sits at index 4, the static area at offset and the dynamic area at offsetDy, both taken
        /// from OTAConstant. The block parsers are not run, so values they would derive are worked
        /// out again here from fixed positions.
        /// </summary>
        BatteryData TranslateBytesToBatteryData(BytesBuilder bytes, OTAConstant.TaskType DataType)
        {
            if (this.BatteryData == null) this.BatteryData = new BatteryData();
            this.BatteryData.IsError = false;

            int offset = 0;
            int offsetDy = 0;
            // For a task type other than these three, no length is checked, both offsets stay 0
            // and neither area is parsed; only the serial is read.
            if (DataType == OTAConstant.TaskType.StaticDynamic)
            {
                if (bytes == null || bytes.Length != 112)
                {
                    this.BatteryData.IsError = true;
                    return this.BatteryData;
                }
                offset = (int)OTAConstant.StaticOffsetEnum.Static;
                offsetDy = (int)OTAConstant.DynamicOffsetEnum.StaticDynamic;
            }
            else if (DataType == OTAConstant.TaskType.StaticOnly)
            {
                // A static-only frame is exactly serial, constant area and checksum; a
                // dynamic-only frame below is serial, the dynamic area and checksum.
                if (bytes == null || bytes.Length != (int)(OTAConstant.LEN.SN + OTAConstant.LEN.T47CONSTAAREA + OTAConstant.LEN.CHECKSUM))
                {
                    this.BatteryData.IsError = true;
                    return this.BatteryData;
                }
                offset = (int)OTAConstant.StaticOffsetEnum.Static;
            }
            else if (DataType == OTAConstant.TaskType.DynamicOnly)
            {
                if (bytes == null || bytes.Length != (int)(OTAConstant.LEN.SN + OTAConstant.LEN.DS2438 + OTAConstant.LEN.CHECKSUM))
                {
                    this.BatteryData.IsError = true;
                    return this.BatteryData;
                }
                offsetDy = (int)OTAConstant.DynamicOffsetEnum.Dynamic;
            }

            //serial number
            this.BatteryData.OriginalSerialNumber = "00" + this.GetSerialNumberOTA(bytes, 4) + "00";

            // Static area relative to offset: chemistry at 0, kit number at 1 to 12, rated
            // capacity at 13, version at 14, manufacture date at 15, first-use day at 17, and
            // charger temperatures at 19 and 20. Any exception sets IsError and returns before the
            // dynamic area is read.
            if (DataType == OTAConstant.TaskType.StaticDynamic || DataType == OTAConstant.TaskType.StaticOnly)
            {
                try
                {
                    this.BatteryData.Chemistry = (int)bytes.GetByte(offset + 0);
                    int chemistryLen = 12;

                    StringBuilder stringBuilderFromHex = new StringBuilder();
                    for (int ii = 0; ii < chemistryLen; ii++)
                    {
                        // Each byte becomes one char and NULs are removed afterwards, so a kit
                        // number padded with zeros comes out shorter than 12 characters.
                        stringBuilderFromHex.Append(Convert.ToChar(bytes.GetByte(offset + 1 + ii)));
                    }
                    stringBuilderFromHex.Replace("\0", "");
                    this.BatteryData.KitNumber = stringBuilderFromHex.ToString();

                    // The stored byte times 25; a byte of 80 gives 2000.
                    this.BatteryData.RatedCapacity = 25 * bytes.GetByte(offset + 13);
                    // The high nibble becomes the whole part and the low nibble two decimal
                    // digits, so 0x12 reads as 1.02 and 0x1A as 1.10.
                    this.BatteryData.SoftwareVersion = float.Parse(string.Format("{0}.{1:D2}", (int)(bytes.GetByte(offset + 14) >> 4), bytes.GetByte(offset + 14) & 0x0F), CultureInfo.InvariantCulture);

                    // Decrypted with the key bytes that GetSerialNumberOTA stored a few lines
                    // above.
                    ushort manufactureDate = (ushort)bytes.GetInt16(offset + 15,true);
                    this.BatteryData.ManufactureDate = Pritatro.FleetManagement.Utils.Encrypt.DecryptDate(manufactureDate, _serialNumber_Bytes);
                    // The first-use day is only read when the date decodes to something other than
                    // the initial DateTime value; otherwise it is listed as unsupported.
                    if (!Utils.IsDateTimeEqualInitialValue(this.BatteryData.ManufactureDate))
                    {
                        ushort dayofFirstUse = (ushort)bytes.GetInt16(offset + 17,true);
                        this.BatteryData.DayOfInitialUse = Encrypt.DecryptData(dayofFirstUse, 2, _serialNumber_Bytes);
                    }
                    else
                    {
                        this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.DayOfInitialUse);
                    }

                    // The low temperature comes from byte 20 and the high from byte 19, both
                    // through the count-to-degree table.
                    this.BatteryData.ChargerLowTemperature = CountsToCelsius(bytes.GetByte(offset + 20));
                    this.BatteryData.ChargerHighTemperature = CountsToCelsius(bytes.GetByte(offset + 19));
                }
                catch
                {
                    this.BatteryData.IsError = true;
                    return this.BatteryData;
                }
                
            }//end StaticOnly

            //ds2438, carried only by the reports with a dynamic area

            if (DataType == OTAConstant.TaskType.StaticDynamic || DataType == OTAConstant.TaskType.DynamicOnly)
            try
            {
                // The dynamic area starts with the sense resistor, a signed 16-bit raw value
                // divided by 100000, so 2000 gives 0.02. Only a raw 0 falls within plus or minus
                // float.Epsilon; that marks the capacities invalid but still lets the other
                // dynamic fields be read.
                this.BatteryData.m_SenseResistor = (float)(bytes.GetInt16(offsetDy)/100000f);
                if (this.BatteryData.m_SenseResistor >= -float.Epsilon && this.BatteryData.m_SenseResistor <= float.Epsilon)
                {
                    this.BatteryData.IsError = true;
                    this.BatteryData.ICA_MAH = 0;
                    this.BatteryData.CapacityMAH = 0;
                    this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.m_SenseResistor);
                    this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.ICA_MAH);
                    this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.CapacityMAH);
                    this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.PotentialCapacity);
                    this.BatteryData.ErrorFieldList += "PotentialCapacity#";
                    this.BatteryData.ErrorFieldList += "CurrentCharge#";
                }
                else
                {
                    this.BatteryData.ICA = bytes.GetByte(offsetDy+2);
                    // 1000 times the byte, over 2048 times the resistor: a byte of 100 with 0.02
                    // gives 100000 / 40.96, that is 2441 mAh, which also becomes the starting
                    // current charge.
                    this.BatteryData.ICA_MAH = (int)(1000 * bytes.GetByte(offsetDy + 2) / (2048f * this.BatteryData.m_SenseResistor));
                    this.BatteryData.CapacityMAH = this.BatteryData.ICA_MAH;

                    // CTS is one byte, decrypted with size 1; PotentialCapacity is scaled from it
                    // the same way as ICA_MAH.
                    ushort cts_Encrypted = bytes.GetByte(offsetDy + 3);
                    ushort cts = Encrypt.DecryptData(cts_Encrypted, 1, _serialNumber_Bytes);
                    this.BatteryData.CTS = cts;
                    this.BatteryData.PotentialCapacity = (int)(1000 * (this.BatteryData.CTS) / (2048f * this.BatteryData.m_SenseResistor));

                    // In frames the ratio is taken straight from byte 80, not computed from charge
                    // over rated capacity as in the memory-image path.
                    this.BatteryData.RemainingCapacityRatio = bytes.GetByte(offsetDy + 80);
                }
                
                // Percentages are stored in tenths, so a byte of 50 is 5.0 percent.
                this.BatteryData.FirstDayDischargePercentage = (float)(bytes.GetByte(offsetDy + 4) / 10f);
                this.BatteryData.DischargePercentagePerDay = (float)(bytes.GetByte(offsetDy + 5) / 10f);
                // Encrypted 16-bit values in the frame are decrypted with size 2 and the key from
                // the frame's serial.
                ushort dayOfLastCharge_Encrypted = bytes.GetUInt16(offsetDy + 6,true);
                this.BatteryData.DayOfLastCharge = (int)(Encrypt.DecryptData(dayOfLastCharge_Encrypted, 2, _serialNumber_Bytes));
                // A zero day is listed as unsupported, but later steps still use it as 0.
                if (this.BatteryData.DayOfLastCharge == 0)
                {
                    this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.DayOfLastCharge);
                }

                this.BatteryData.LastKnownHour = (int)bytes.GetByte(offsetDy + 8);
                this.BatteryData.LastKnownMin = (int)bytes.GetByte(offsetDy + 9);

                // Ten one-byte reconditioning weights at offsets 10 to 19.
                for (int i = 0; i < 10; i++)
                {
                    this.BatteryData.RecondWeights[i] = (int)bytes.GetByte(offsetDy + 10 + i);
                }

                ushort recondTrigger_Encrypted = bytes.GetUInt16(offsetDy + 20,true);
                this.BatteryData.RecondTrigger = (int)(Encrypt.DecryptData(recondTrigger_Encrypted, 2, _serialNumber_Bytes));
                // The non-smart cycle count is read plain, without decrypting.
                this.BatteryData.NonIMPRESCycles = (int)bytes.GetInt16(offsetDy + 22,true);
                ushort calibrationCycles_Encrypted = bytes.GetUInt16(offsetDy + 24,true);
                this.BatteryData.CalibrationCycles = (int)(Encrypt.DecryptData(calibrationCycles_Encrypted, 2, _serialNumber_Bytes));
                this.BatteryData.ChargerLEDStatus = (int)bytes.GetByte(offsetDy + 26);

                // The LED byte has to match one of these eight patterns; any other value appends
                // LEDStatusType# and raises the error flag, though the raw value is still stored.
                int[] ledType = new int[] { (int)T47Constant.LEDPattern.Backup, (int)T47Constant.LEDPattern.BusyChargeTrickle, (int)T47Constant.LEDPattern.Lockout, (int)T47Constant.LEDPattern.NimhFastChargeSlowBlink,(int)T47Constant.LEDPattern.NimhFastChargeFastBlink, (int)T47Constant.LEDPattern.DataXference, (int)T47Constant.LEDPattern.NoBattery, (int)T47Constant.LEDPattern.NotUsed };
                bool IsLEDExistent = false;
                foreach (int ii in ledType)
                {
                    if (this.BatteryData.ChargerLEDStatus == ii)
                    {
                        IsLEDExistent = true;
                        break;
                    }
                }
                if (!IsLEDExistent)
                {
                    this.BatteryData.ErrorFieldList += "LEDStatusType#";
                    this.BatteryData.IsError = true;
                }

                // The status word is read with GetUInt16 at offset 27, while the memory-image
                // status block supplies a single byte; both are split with the same masks.
                ushort tsRegValue = bytes.GetUInt16(offsetDy + 27,true);
                int chargeStatus = (int)(tsRegValue & (int)T47Constant.TSBitmask.ChargeStatus);
                int chargingThresholds = (int)(tsRegValue & (int)T47Constant.TSBitmask.ChargingThresholdsMet);
                
                // For Li-ion, the unsuccessful, over-temperature and under-temperature codes are
                // swapped for their Li-ion variants, and other codes pass through. Chemistry must
                // already be set; in a DynamicOnly frame it is whatever an earlier parse left.
                if ((int)this.BatteryData.Chemistry == (int)T47Constant.ChemistryEnum.LiIon)
                {
                    switch (chargeStatus)
                    {
                        case (int)T47Constant.TSBitmask.Unsuccess:
                            chargeStatus = (int)T47Constant.TSBitmask.LiIonUnsuccess;
                            break;
                        case (int)T47Constant.TSBitmask.OverTemp:
                            chargeStatus = (int)T47Constant.TSBitmask.LiIonOverTemp;
                            break;
                        case (int)T47Constant.TSBitmask.UnderTemp:
                            chargeStatus = (int)T47Constant.TSBitmask.LiIonUnderTemp;
                            break;
                        case (int)T47Constant.TSBitmask.Success:
                            break;
                        case (int)T47Constant.TSBitmask.Fault:
                            break;
                        default:
                            break;
                    }
                }
                // ChargeStatus becomes "status+thresholds": a recognised threshold combination
                // adds 600 to its masked value, and None or any other value becomes exactly 600.
                this.BatteryData.ChargeStatus = chargeStatus.ToString(CultureInfo.InvariantCulture);

                switch (chargingThresholds)
                {
                    case (int)T47Constant.TSBitmask.VoltCrnt:
                    case (int)T47Constant.TSBitmask.CurrVolt:
                    case (int)T47Constant.TSBitmask.VoltCrntThm:
                    case (int)T47Constant.TSBitmask.CurrVoltThm:
                    case (int)T47Constant.TSBitmask.CurrVoltCrntThmThm:
                        chargingThresholds += 600;
                        break;
                    case (int)T47Constant.TSBitmask.None:
                    default:
                        chargingThresholds = 600;
                        break;
                }

                this.BatteryData.ChargeStatus += "+" + chargingThresholds.ToString(CultureInfo.InvariantCulture);


                // Voltage is the raw value divided by 100, so 1234 gives 12.34.
                this.BatteryData.Voltage = (float)(bytes.GetInt16(offsetDy + 28,true) / 100f);
                // The high byte is whole degrees in two's complement, as in AnalyseDs2438Block, and
                // the low byte is 1/256 fractions.
                this.BatteryData.Temperature = (float)((sbyte)bytes.GetByte(offsetDy + 30 + 1) + bytes.GetByte(offsetDy + 30) / 256f);
                // Ten 16-bit bins at offsets 32 to 51, with n stepping by 2.
                int totalChargeCount = 0;
                int n = 0;
                for (int i = 0; i < 10; i++)
                {
                    this.BatteryData.AddedHistogram[i] = (int)bytes.GetInt16(offsetDy + 32 + n,true);
                    totalChargeCount += this.BatteryData.AddedHistogram[i];
                    n += 2;
                }
                // Bin 0 is compared with the sum of the other nine: if it is at least as large,
                // they are taken out of it and the total equals its original value; otherwise bin
                // 0 stays and the total is the plain sum. Bins 50, 10, 5 give bin 0 = 35 and a
                // total of 50; bins 5, 10, 5 stay as read with a total of 20.
                totalChargeCount -= (int)this.BatteryData.AddedHistogram[0];
                if (this.BatteryData.AddedHistogram[0]>= totalChargeCount)
                {
                    this.BatteryData.AddedHistogram[0] = this.BatteryData.AddedHistogram[0] - totalChargeCount;
                }
                totalChargeCount += (int) this.BatteryData.AddedHistogram[0];
                this.BatteryData.TotalChargeCycles = totalChargeCount;

                // Ten remaining-charge bins at offsets 52 to 71, stored as read.
                n = 0;
                for (int i = 0; i < 10; i++)
                {
                    this.BatteryData.RemainingHistogram[i] = (int)bytes.GetInt16(offsetDy + 52 + n,true);
                    n += 2;
                }
                ushort dayOfLastReconditioning_Encrypted = bytes.GetUInt16(offsetDy + 72,true);
                this.BatteryData.DayOfLastReconditioning = (int)(Encrypt.DecryptData(dayOfLastReconditioning_Encrypted, 2, _serialNumber_Bytes));
                // ETM is four bytes at offset 74 and LastKnownDay two bytes at 78.
                this.BatteryData.ETM = bytes.GetInt32(offsetDy + 74,true);
                this.BatteryData.LastKnownDay = (int)bytes.GetInt16(offsetDy + 78,true);

                //Calculate Hours
                var tempETM = (uint)(int)this.BatteryData.ETM;
                // ETM seconds split into days, hours, minutes and seconds. The days value keeps
                // its fraction and the uint cast takes off only whole days: 90061 s gives 1.04
                // days, then 1 hour, 1 minute and 1 second.
                this.BatteryData.BatteryAgeTotalDaysETM = (int)this.BatteryData.ETM / 86400.0;
                tempETM -= (uint)this.BatteryData.BatteryAgeTotalDaysETM * 86400;
                this.BatteryData.ETM_Hours = tempETM / 3600;
                tempETM -= this.BatteryData.ETM_Hours * 3600;
                this.BatteryData.ETM_Minutes = tempETM / 60;
                tempETM -= this.BatteryData.ETM_Minutes * 60;
                this.BatteryData.ETM_Seconds = tempETM;

                // Last-known day, hour and minute as one count of seconds; day 2 at 3:15 gives
                // 172800 + 10800 + 900 = 184500.
                this.BatteryData.TotalLastKnownSec = (uint)((int)this.BatteryData.LastKnownDay * 86400 + (int)this.BatteryData.LastKnownHour * 3600  +(int)this.BatteryData.LastKnownMin * 60);

                // mAH: calculate the self discharging for period between now and last manual charging, if exceeding the mAH in earlier reading
                int tempSelfDischarge = calculateSelfDischarge();
                // Self-discharge needs DayOfLastCharge, the last-known time, ETM,
                // PotentialCapacity and both percentages, so it runs only after all of them are
                // read above.
                if ((int)this.BatteryData.CapacityMAH > tempSelfDischarge)
                {
                    this.BatteryData.CapacityMAH -= tempSelfDischarge;
                }
                else
                {
                    this.BatteryData.CapacityMAH = 0;
                }

                // ManufactureDate comes from the static area; in a DynamicOnly frame it is what an
                // earlier parse left. Service days run from the first-use date to DateTime.Now, at
                // least 1, and are not set while that date is still in the future.
                if (!Utils.IsDateTimeEqualInitialValue(this.BatteryData.ManufactureDate))
                {
                    if ((int)this.BatteryData.DayOfInitialUse > 0)
                    {
                        this.BatteryData.DateOfFirstUse = this.BatteryData.ManufactureDate.AddDays((int)this.BatteryData.DayOfInitialUse);
                        if (DateTime.Now >= this.BatteryData.DateOfFirstUse)
                        {
                            TimeSpan _daysInService_M = DateTime.Now - this.BatteryData.DateOfFirstUse;
                            this.BatteryData.DaysInService = Math.Max(1, _daysInService_M.Days);
                        }
                    }
                }
                else
                {
                    this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.DateOfFirstUse);
                    this.BatteryData.UnsupportedFieldList += "DateOfInitialUse#";
                }

                // Age is counted from ManufactureDate to the PC clock, only when the report gave
                // a date. Years use 365.2422 days, the remainder is taken modulo 365, months use
                // 30.43685 days, and what is left is taken modulo 30. For example, 800 days gives
                // 2 years, 70 days left, 2 months and 10 days.
                if (!Utils.IsDateTimeEqualInitialValue(this.BatteryData.ManufactureDate))
                {
                    TimeSpan _batteryAge = DateTime.Now - this.BatteryData.ManufactureDate;
                    int _T47batteryAge = (int)_batteryAge.TotalDays;
                    this.BatteryData.BatteryAgeTotalDaysPC = _T47batteryAge;
                    this.BatteryData.BatteryAgeYears = (uint)(_T47batteryAge / 365.2422f);
                    _T47batteryAge = (int)(_T47batteryAge % 365);
                    this.BatteryData.BatteryAgeMonths = (uint)(_T47batteryAge / 30.43685f);
                    _T47batteryAge = (int)(_T47batteryAge % 30);
                    this.BatteryData.BatteryAgeDays = (uint)_T47batteryAge;
                }

                // Days since last reconditioning follow the ETM-then-PC rule: a day of 0 is
                // unsupported, and a day beyond both clocks is listed invalid and raises the error
                // flag.
                this.BatteryData.DaysSinceLastCalibration = 0;
                if ((int)this.BatteryData.DayOfLastReconditioning != 0)
                {
                    if (this.BatteryData.BatteryAgeTotalDaysETM >= (int)this.BatteryData.DayOfLastReconditioning)
                    {
                        this.BatteryData.DaysSinceLastCalibration = (int)(this.BatteryData.BatteryAgeTotalDaysETM - (int)this.BatteryData.DayOfLastReconditioning);
                    }
                    else if (this.BatteryData.BatteryAgeTotalDaysPC >= (int)this.BatteryData.DayOfLastReconditioning)
                    {
                        this.BatteryData.DaysSinceLastCalibration = (int)(this.BatteryData.BatteryAgeTotalDaysPC - (int)this.BatteryData.DayOfLastReconditioning);
                    }
                    else
                    {
                        this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.DaysSinceLastCalibration);
                        this.BatteryData.ErrorFieldList += "DaysSinceLastReconditioning#";
                        this.BatteryData.IsError = true;
                    }
                }
                else
                {
                    this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.DaysSinceLastCalibration);
                    this.BatteryData.UnsupportedFieldList += "DaysSinceLastReconditioning#";
                }

                // Days since last charge follow the same rule but have no zero case, and a day
                // beyond both clocks lists the field invalid without raising IsError.
                if (this.BatteryData.BatteryAgeTotalDaysETM >= (int)this.BatteryData.DayOfLastCharge)
                {
                    this.BatteryData.DaysSinceLastCharge = (int)(this.BatteryData.BatteryAgeTotalDaysETM - (int)this.BatteryData.DayOfLastCharge);
                }
                else if (this.BatteryData.BatteryAgeTotalDaysPC >= (int)this.BatteryData.DayOfLastCharge)
                {
                    this.BatteryData.DaysSinceLastCharge = (int)(this.BatteryData.BatteryAgeTotalDaysPC - (int)this.BatteryData.DayOfLastCharge);
                }
                else
                {
                    this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.DaysSinceLastCharge);
                }
                

                // Same rule as in the memory-image path: a last-known day of 0 is unsupported;
                // otherwise ETM days first, then PC age, else 0.
                this.BatteryData.DaysSinceRemoval = 0;
                if (this.BatteryData.LastKnownDay == 0)
                {
                    this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.DaysSinceRemoval);
                }
                else if (this.BatteryData.BatteryAgeTotalDaysETM >= (int)this.BatteryData.LastKnownDay)
                {
                    this.BatteryData.DaysSinceRemoval = (int)(this.BatteryData.BatteryAgeTotalDaysETM - (int)this.BatteryData.LastKnownDay);
                }
                else if (this.BatteryData.BatteryAgeTotalDaysPC > (int)this.BatteryData.LastKnownDay)
                {
                    this.BatteryData.DaysSinceRemoval = (int)(this.BatteryData.BatteryAgeTotalDaysPC - (int)this.BatteryData.LastKnownDay);
                }
            }
            catch
            {
                // An exception anywhere in the dynamic area sets IsError and returns what was
                // filled so far.
                this.BatteryData.IsError = true;
                return this.BatteryData;
            }

            
            return this.BatteryData;

        }

        /// <summary>
        /// Records one pending write as region, address, source offset and size; an entry equal to
        /// one already in the list is not added again.
        /// </summary>
        public void AddT47EventArgs(BATTERY_MEMORY_DEVICE region, int address, int offset, int size)
        {
            T47EventArgs args = new T47EventArgs();
            args.Region = region;
            args.Address = address;
            args.SourceStartOffset = offset;
            args.Size = size;

            if (!IsExistInEventList(args)) WrittingDataEventArgsCollection.Add(args);
        }


        /// <summary>
        /// Linear scan with T47EventArgs.Equals that stops at the first match.
        /// </summary>
        bool IsExistInEventList(T47EventArgs args)
        {
            foreach (T47EventArgs item in WrittingDataEventArgsCollection)
            {
                if (item.Equals(args))  return true;
            }
            return false;
        }

        /// <summary>
        /// Public form that resolves the vector against the working image.
        /// </summary>
        public int getBlockAddress(int vectorStartAddress)
        {
            return getBlockAddress(vectorStartAddress, this.BatteryBytes);
        } 

        /// <summary>
        /// Returns the buffer index of the block a vector points to, or ushort.MaxValue when the
        /// block is not present.
        /// </summary>
        private int getBlockAddress(int vectorStartAddress,BytesBuilder bytes)
        {
            int BlockAddr = ushort.MaxValue;

            // This byte bounds the vector table: 255 means no vectors at all, and a vector beyond
            // lastAddr*2+65 is absent. With lastAddr 10 the limit is 85, so vectors 70 to 84
            // resolve and 86 or later return ushort.MaxValue.
            byte lastAddr = bytes.GetByte(this._ds2433StartPos + 65);

            if (lastAddr == 255)
            {
                return BlockAddr;
            }
            else if (vectorStartAddress > (lastAddr * 2 + 65))
                return BlockAddr;

            // The pointer is read from the vector's offset in the area at 8.
            ushort val = bytes.GetUInt16(this._ds2433StartPos + vectorStartAddress, false);

            // Only pointers below the reserved start are accepted; anything else returns
            // ushort.MaxValue as well.
            if (val < (ushort)T47Constant.MEMORY_MAP.RESERVED_TI.STARTADDR)
            {
                // Adding 8 turns an offset within the area into an index in the whole buffer,
                // which is what the Analyse methods and BlockValid expect.
                BlockAddr = val + this._ds2433StartPos;

            }
            
            return BlockAddr;
        }

        /// <summary>
        /// This function will check if the indicated block address is valid or not
        /// </summary>
        /// <param name="BlockAddr">Block Address</param>
        /// <returns></returns>
        public bool BlockValid(int BlockAddr)
        {
            return BlockValid(BlockAddr,  this.BatteryBytes);
        }

        /// <summary>
        /// A block's first byte is its size, counting the size byte and the checksum byte. The
        /// block is rejected if it runs past the reserved start of the area at 8 or is longer than
        /// 32 bytes; otherwise its size bytes must add up, with byte wraparound, to 0x5a.
        /// </summary>
        public bool BlockValid(int BlockAddr, BytesBuilder bytes)
        {
            // The not-found value from getBlockAddress is rejected before any byte is read.
            if (BlockAddr == ushort.MaxValue) return false;

            byte size = bytes.GetByte(BlockAddr);
            if ((BlockAddr + size - this._ds2433StartPos > (int)T47Constant.MEMORY_MAP.RESERVED_TI.STARTADDR) || (size > 32)) //invalid block
            {
                return false;
            }

            byte chksum = 0;
            for (int i = 0; i < size; i++)
            {
                // The size byte itself is part of the sum: bytes 03 40 17 give 0x03 + 0x40 + 0x17
                // = 0x5a, so that block passes.
                chksum += bytes.GetByte(BlockAddr + i);
            }

            return (chksum == 0x5a);

        }

        /// <summary>
        /// This function will update the checksum
        /// </summary>
        /// <param name="BlockAddr"></param>
        public void UpdateChecksum(int BlockAddr)
        {
            UpdateChecksum(BlockAddr, this.BatteryBytes);
        }

        /// <summary>
        /// Makes a block pass BlockValid after its contents change. The size byte must be right
        /// first, because it decides where the checksum goes.
        /// </summary>
        void UpdateChecksum(int BlockAddr, BytesBuilder bytes)
        {
            int i;

            byte chksum = 0;
            byte blocksize = bytes.GetByte(BlockAddr);

            // Sums every byte but the last, size byte included.
            for (i = 0; i < blocksize - 1; i++)
            {
                chksum += bytes.GetByte(i + BlockAddr);
            }

            // Stores 0x5a minus that sum in the last byte: size 3 with data 0x40 sums to 0x43, so
            // 0x17 is written.
            bytes.SetByte((blocksize - 1) + BlockAddr, (byte)(0x5a - chksum));
        }

        /// <summary>
        /// Encrypts with the current key bytes, so a serial must have been parsed before this is
        /// called.
        /// </summary>
        public void SetEncryptedValue(int index, ushort Value, byte Size)
        {
            ushort encryptedValue = Encrypt.EncryptData(Value, Size, this._serialNumber_Bytes);
            // A size of 16 writes the high byte at index and the low byte at index+1; any other
            // size writes only the low byte at index.
            if (Size == 16)
            {
                this.BatteryBytes.SetByte(index, (byte)((encryptedValue) >> 8));
                index++;
            }
            this.BatteryBytes.SetByte(index, (byte)((encryptedValue) & 0xFF));

        }
        /// <summary>
        /// Get Serial Number
        /// </summary>
        /// <param name="bytes">original byte message</param>
        /// <returns>Serial Number</returns>
        private string GetSerialNumber(BytesBuilder bytes)
        {
            StringBuilder stringBuilderFromHex = new StringBuilder();
            // Bytes 7 down to 0 become two hex digits each, giving 16 characters with the last ID
            // byte first.
            for (int i = 7; i >= 0; i--)
            {
                stringBuilderFromHex.Append(bytes.GetByte(this._batteryIdStartPos + i).ToString("X2"));
            }
            // The key is ID bytes 1 to 6, leaving out the first and last of the eight.
            this._serialNumber_Bytes = bytes.GetBytes(this._batteryIdStartPos + 1, 6);
            return stringBuilderFromHex.ToString();
        }

        /// <summary>
        /// Get Serial NUmber
        /// </summary>
        /// <param name="bytes">contains serial number</param>
        /// <param name="StartPos">satrt position</param>
        /// <returns>Serial number in string</returns>
        public string GetSerialNumberOTA(BytesBuilder bytes, int StartPos)
        {
            StringBuilder stringBuilderFromHex = new StringBuilder();

            // Six bytes in reverse order give 12 hex digits; the frame parser adds "00" at each
            // end to match the 16-digit form from the memory image.
            for (int i = 5; i >= 0; i--)
            {
                stringBuilderFromHex.Append(bytes.GetByte(StartPos + i).ToString("X2"));
            }
            // Here the key is all six bytes from StartPos.
            this._serialNumber_Bytes = bytes.GetBytes(StartPos, 6);
            return stringBuilderFromHex.ToString();
        }

        /// <summary>
        /// Reads ten bytes as characters and drops NULs; unlike the serial readers it leaves the
        /// key bytes alone.
        /// </summary>
        public string GetRadioESN(BytesBuilder bytes, int StartPos)
        {
            StringBuilder stringBuilderFromHex = new StringBuilder();

            for (int i = 0; i < 10; i++)
            {
                stringBuilderFromHex.Append(Convert.ToChar(bytes.GetByte(StartPos + i)));
            }
            stringBuilderFromHex.Replace("\0", "");
            return stringBuilderFromHex.ToString();
        }

        /// <summary>
        /// convert ADC to degree
        /// </summary>
        /// <param name="Counts">ADC value</param>
        /// <returns></returns>
        private float CountsToCelsius(UInt16 Counts)
        {
            // Rows of scaled count and degrees times 100; counts fall as temperatures rise.
            int[,] T47ADCLookupTable =
            {
                    {968, -3000},
                    {932, -2000},
                    {856, -700},
                    {764, 400},
                    {660, 1400},
                    {540, 2500},
                    {420, 3600},
                    {324, 4600},
                    {240, 5700},
                    {176, 6800},
                    {128, 7900},
                    {96, 8900},
                    {72, 10000}
                };

            float temp = 0;
            // The byte is multiplied by 4 before lookup, so a byte of 242 or more clamps to -30.00
            // and 18 or less to 100.00.
            Counts <<= 2;
            if (Counts >= T47ADCLookupTable[0, 0])
                temp = T47ADCLookupTable[0, 1] / 100.0f;
            else if (Counts <= T47ADCLookupTable[12, 0])
                temp = T47ADCLookupTable[12, 1] / 100.0f;
            else
            {
                byte i = 1;

                // Finds the first row whose count is not above Counts; the clamps above keep it
                // between rows 1 and 12.
                while (Counts < T47ADCLookupTable[i, 0])
                    i++;

                UInt16 Counts_delta = (UInt16)(T47ADCLookupTable[i - 1, 0] - Counts);
                UInt16 Temp_delta = (UInt16)(T47ADCLookupTable[i, 1] - T47ADCLookupTable[i - 1, 1]);
                UInt16 ADC_delta = (UInt16)(T47ADCLookupTable[i - 1, 0] - T47ADCLookupTable[i, 0]);
                // Linear interpolation between rows i-1 and i. A byte of 200 gives 800, between
                // 856 (-7.00) and 764 (4.00): 56 * 1100 / 92 = 669.6, minus 700 is -30.4, so about
                // -0.30 degrees.
                temp = (float)((float)Counts_delta * Temp_delta / ADC_delta + T47ADCLookupTable[i - 1, 1]) / 100.0f;

            }
            return temp;
        }

        /// <summary>
        /// Estimates the mAh lost since the last charge from PotentialCapacity and the two
        /// retention percentages. The first day is charged at the first-day rate, prorated when
        /// shorter, and each later day at the daily rate. With 2000 mAh, 5 percent and 0.3 percent
        /// over 4320 minutes this gives 100 plus 2 * 0.003 * 2000, so 112.
        /// </summary>
        int calculateSelfDischarge()
        {
            int minPerDay = 24 * 60; //24 hours per day
            int secPerMin = 60;      // 60 seconds per minutes

            int BatteryAgeinMin = 0;

            
           
            // When the last charge happened on the last known day, the finer TotalLastKnownSec is
            // used, in minutes. Otherwise only the whole charge day is used.
            if (this.BatteryData.DayOfLastCharge.value == this.BatteryData.LastKnownDay.value)
            {
                BatteryAgeinMin = (int)this.BatteryData.TotalLastKnownSec / secPerMin;
            }
            else
            {
                BatteryAgeinMin = (int)this.BatteryData.DayOfLastCharge * minPerDay;
            }

            float selfDischarge = 0;
            
            // ETM seconds converted to whole minutes.
            int batteryETMinMin = (int)this.BatteryData.ETM / 60;
            int capacityMah = (int)this.BatteryData.PotentialCapacity;

            // If ETM has not passed the charge time the result is 0.
            if (batteryETMinMin > BatteryAgeinMin)
            {
                int actualAgeInMin = batteryETMinMin - BatteryAgeinMin;

                if (actualAgeInMin <= minPerDay)
                {
                    // A partial first day is prorated: 720 minutes at 5 percent of 2000 gives 0.5
                    // * 0.05 * 2000 = 50.
                    selfDischarge = (actualAgeInMin / (float)minPerDay) * (this.BatteryData.FirstDayDischargePercentage / 100.0f) * capacityMah;
                }
                else
                {
                    // The first full day is taken off at the first-day rate; the rest is prorated
                    // at the daily rate.
                    actualAgeInMin -= minPerDay;
                    selfDischarge = (this.BatteryData.FirstDayDischargePercentage / 100.0f) * capacityMah;
                    selfDischarge += (actualAgeInMin / (float)minPerDay) * (this.BatteryData.DischargePercentagePerDay / 100) * capacityMah;
                }
            }


            // The cast truncates the fraction toward zero.
            return (int)selfDischarge;
        }

        /// <summary>
        /// Reads the area at 520: configuration at 0, temperature at 1 and 2, voltage at 3, current
        /// at 5, threshold at 7, ETM at 8, ICA at 12, offset at 13, last-known time at 50 to 53,
        /// the sense resistor at 56 and the two accumulators at 60 and 62.
        /// </summary>
        private void AnalyseDs2438Block(BytesBuilder bytes)
        {

            this.BatteryData.m_SenseResistor = (float)(bytes.GetInt16(this._ds2438StartPos + 56) / 100000f);
            // Only a raw resistor of 0 falls within this range. It zeroes and invalidates the
            // capacity and current values and skips every other read, so temperature, voltage and
            // ETM keep their earlier values.
            if (this.BatteryData.m_SenseResistor >= -float.Epsilon && this.BatteryData.m_SenseResistor <= float.Epsilon)
            {
                this.BatteryData.IsError = true;
                this.BatteryData.ICA_MAH = 0;
                this.BatteryData.CapacityMAH = 0;

                this.BatteryData.CCA = 0;
                this.BatteryData.DCA = 0;
                this.BatteryData.TotalCapacityAdded = 0;
                this.BatteryData.TotalCapacityRemoved = 0;
                this.BatteryData.Current = 0;
                this.BatteryData.Offset = 0;
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.m_SenseResistor);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.ICA_MAH);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.CapacityMAH);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.CCA);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.DCA);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.TotalCapacityAdded);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.TotalCapacityRemoved);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.Current);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.Offset);
                this.BatteryData.ErrorFieldList += "CurrentCharge#";
            }
            else
            {
                this.BatteryData.Current = (float)bytes.GetInt16(this._ds2438StartPos + 5);
                this.BatteryData.Offset = (float)bytes.GetInt16(this._ds2438StartPos + 13);
                // ICA is the byte at 12 scaled like the frame path: 100 with 0.02 gives 2441 mAh,
                // also the starting current charge.
                this.BatteryData.ICA_MAH = (int)(1000 * bytes.GetByte(this._ds2438StartPos + 12) / (2048f * this.BatteryData.m_SenseResistor));
                this.BatteryData.CapacityMAH = this.BatteryData.ICA_MAH;
                // CCA and DCA are raw / (64 * Rsense), as the non-smart block's last known counts,
                // and are then scaled by 1000 into the TotalCapacity fields.
                this.BatteryData.CCA = (float)(bytes.GetInt16(this._ds2438StartPos + 60) / (64f * this.BatteryData.m_SenseResistor));
                this.BatteryData.DCA = (float)(bytes.GetInt16(this._ds2438StartPos + 62) / (64f * this.BatteryData.m_SenseResistor));
                this.BatteryData.TotalCapacityAdded = (int)(this.BatteryData.CCA * 1000);
                this.BatteryData.TotalCapacityRemoved = (int)(this.BatteryData.DCA * 1000);
                this.BatteryData.CONF = (int)bytes.GetByte(this._ds2438StartPos);
                byte IT_uint8 = bytes.GetByte(this._ds2438StartPos + 2);
                byte IT_fract_u8 = bytes.GetByte(this._ds2438StartPos + 1);
                // The whole-degree byte is two's complement: 0xFE with fraction 0x80 gives -2 +
                // 0.5 = -1.5.
                if (IT_uint8 > 127)
                {
                    this.BatteryData.Temperature = (float)(IT_uint8 - 256 + IT_fract_u8 / 256f);
                }
                else
                {
                    this.BatteryData.Temperature = (float)(IT_uint8 + IT_fract_u8 / 256f);
                }
                // Raw value divided by 100.
                this.BatteryData.Voltage = (float)(bytes.GetInt16(this._ds2438StartPos + 3) / 100f);
                this.BatteryData.CurrentThreshold = (int)bytes.GetByte(this._ds2438StartPos + 7);
                // Four-byte ETM; the split below works the same way as in the frame path.
                this.BatteryData.ETM = bytes.GetInt32(this._ds2438StartPos + 8);

                //Calculate Hours
                var tempETM = (uint)(int)this.BatteryData.ETM;
                this.BatteryData.BatteryAgeTotalDaysETM = tempETM / 86400.0;
                tempETM -= (uint)this.BatteryData.BatteryAgeTotalDaysETM * 86400;
                this.BatteryData.ETM_Hours = tempETM / 3600;
                tempETM -= this.BatteryData.ETM_Hours * 3600;
                this.BatteryData.ETM_Minutes = tempETM / 60;
                tempETM -= this.BatteryData.ETM_Minutes * 60;
                this.BatteryData.ETM_Seconds = tempETM;

                // Last-known day, hour and minute; TotalLastKnownSec combines them into the
                // reference time calculateSelfDischarge uses when the charge happened on that day.
                this.BatteryData.LastKnownDay = (int)bytes.GetInt16(this._ds2438StartPos + 50);
                this.BatteryData.LastKnownHour = (int)bytes.GetByte(this._ds2438StartPos + 52);
                this.BatteryData.LastKnownMin = (int)bytes.GetByte(this._ds2438StartPos + 53);
                this.BatteryData.TotalLastKnownSec = (uint)((int)this.BatteryData.LastKnownDay * 86400 + (int)this.BatteryData.LastKnownHour * 3600 + (int)this.BatteryData.LastKnownMin * 60);
                // The raw ICA byte is kept alongside the scaled ICA_MAH.
                this.BatteryData.ICA = (int)bytes.GetByte(this._ds2438StartPos + 12);
            }
        }
        /// <summary>
        /// Checks page 0, bytes 1 to 26 of the area at 8, before reading its charger temperatures
        /// and rated capacity.
        /// </summary>
        private void AnalysePage0(BytesBuilder bytes)
        {
            //page0
            int onewiresub_page1_start_pos = 1;
            int onewiresub_page1_start_pos_90min_temp = 6;
            int onewiresub_page1_start_pos_90min_temp1 = 7;
            int onewiresub_page1_start_pos_rated_capacity = 8;

            byte page0_checksum = 0;
            // A page where every byte is 0 or 255 counts as blank, and its fields are listed
            // unsupported rather than invalid.
            bool is256 = true;

            for (int i = onewiresub_page1_start_pos; i <= 26; i++)
            {
                page0_checksum += bytes.GetByte(this._ds2433StartPos + i);
                if (bytes.GetByte(this._ds2433StartPos + i) != 255 && bytes.GetByte(this._ds2433StartPos + i) != 0)
                {
                    is256 = false;                    
                }
            }

            if (is256)
            {
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.ChargerLowTemperature);
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.ChargerHighTemperature);
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.RatedCapacity);
                this.BatteryData.UnsupportedFieldList += "RatedCapacity#";
            }
            else if (page0_checksum == 0)
            {
                // A non-blank page is only used when its 26 bytes sum to 0 with byte wraparound;
                // low temperature is byte 6, high is byte 7, and rated capacity is byte 8 times
                // 25.
                this.BatteryData.ChargerLowTemperature = CountsToCelsius(bytes.GetByte(this._ds2433StartPos + onewiresub_page1_start_pos_90min_temp));
                this.BatteryData.ChargerHighTemperature = CountsToCelsius(bytes.GetByte(this._ds2433StartPos + onewiresub_page1_start_pos_90min_temp1));
                this.BatteryData.RatedCapacity = 25 * bytes.GetByte(this._ds2433StartPos + onewiresub_page1_start_pos_rated_capacity);
            }
            else
            {
                // A non-blank page with a bad sum lists its fields invalid and raises IsError.
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.ChargerLowTemperature);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.ChargerHighTemperature);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.RatedCapacity);
                this.BatteryData.IsError = true;
                this.BatteryData.ErrorFieldList += "RatedCapacity#";
            }
        }

        /// <summary>
        /// Date block: manufacture date at +1, first-use day at +3 and initial-charge day at +5.
        /// The manufacture date also sets BatteryAgeTotalDaysPC, which the cycle and reconditioning
        /// parsers fall back on.
        /// </summary>
        private void AnalyseDateInfoBlock(int initialDateBlockStartPos, BytesBuilder bytes)
        {
            if (initialDateBlockStartPos == ushort.MaxValue)
            {
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.ManufactureDate);
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.DayOfInitialUse);
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.DateOfFirstUse);
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.DayOfInitialCharge);
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.DaysInService);
                this.BatteryData.UnsupportedFieldList += "DateOfManufacture#DateOfInitialUse#";
            }
            else if(!BlockValid(initialDateBlockStartPos))
            {
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.ManufactureDate);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.DayOfInitialUse);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.DateOfFirstUse);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.DayOfInitialCharge);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.DaysInService);
                this.BatteryData.IsError = true;
                this.BatteryData.ErrorFieldList += "DateOfManufacture#DateOfInitialUse#";
            }
            else
            {
                try
                {
                    ushort dateInfo = (ushort)bytes.GetInt16(initialDateBlockStartPos + 1, false);
                    this.BatteryData.ManufactureDate = Pritatro.FleetManagement.Utils.Encrypt.DecryptDate(dateInfo, this._serialNumber_Bytes);
                    // The later fields are read only when the size byte is above 4 and the date
                    // decodes to something other than the initial DateTime value; otherwise they
                    // are listed unsupported.
                    if (bytes.GetByte(initialDateBlockStartPos) > 4 && !Utils.IsDateTimeEqualInitialValue(this.BatteryData.ManufactureDate))
                    {
                        ushort dayofFirstUse = (ushort)bytes.GetInt16(initialDateBlockStartPos + 3, false);
                        this.BatteryData.DayOfInitialUse = Encrypt.DecryptData(dayofFirstUse, 2, this._serialNumber_Bytes);
                        if ((int)this.BatteryData.DayOfInitialUse > 0)
                        {
                            // Service days run from the first-use date to DateTime.Now, at least
                            // 1, and stay unset while that date is in the future.
                            this.BatteryData.DateOfFirstUse = this.BatteryData.ManufactureDate.AddDays((int)this.BatteryData.DayOfInitialUse);
                            if (DateTime.Now >= this.BatteryData.DateOfFirstUse)
                            {
                                TimeSpan _daysInService_M = DateTime.Now - this.BatteryData.DateOfFirstUse;
                                this.BatteryData.DaysInService = Math.Max(1,_daysInService_M.Days);
                            }
                        }

                        ushort dateOfInitialCharge = (ushort)bytes.GetInt16(initialDateBlockStartPos + 5, false);
                        this.BatteryData.DayOfInitialCharge = (int)(Encrypt.DecryptData(dateOfInitialCharge, 2, _serialNumber_Bytes));

                        // Age is split the same way as in the frame path; 400 days gives 1 year,
                        // 35 days left, then 1 month and 5 days.
                        TimeSpan _batteryAge = DateTime.Now - this.BatteryData.ManufactureDate;
                        int _T47batteryAge = (int)_batteryAge.TotalDays;
                        this.BatteryData.BatteryAgeTotalDaysPC = _T47batteryAge;
                        this.BatteryData.BatteryAgeYears = (uint)(_T47batteryAge / 365.2422f);
                        _T47batteryAge = (int)(_T47batteryAge % 365);
                        this.BatteryData.BatteryAgeMonths = (uint)(_T47batteryAge / 30.43685f);
                        _T47batteryAge = (int)(_T47batteryAge % 30);
                        this.BatteryData.BatteryAgeDays = (uint)_T47batteryAge;
                    }
                    else
                    {
                        this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.DayOfInitialUse);
                        this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.DateOfFirstUse);
                        this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.DayOfInitialCharge);
                        this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.DaysInService);
                        this.BatteryData.UnsupportedFieldList += "DateOfInitialUse#";
                    }

                }
                catch
                {
                    // Any exception while decoding marks every date field invalid and raises
                    // IsError.
                    this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.ManufactureDate);
                    this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.DayOfInitialUse);
                    this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.DateOfFirstUse);
                    this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.DayOfInitialCharge);
                    this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.DaysInService);
                    this.BatteryData.IsError = true;
                    this.BatteryData.ErrorFieldList += "DateOfManufacture#DateOfInitialUse#";
                }
            }
        }

        /// <summary>
        /// Addition block: chemistry at +1, hysteresis at +2 and +3, two voltages at +4 and +5,
        /// rest time at +6, a 16-bit value at +7, efficiency offset at +9 and top-off time at +10.
        /// An invalid block also lists the capacity fields invalid and adds their names to the
        /// error list.
        /// </summary>
        private void AnalyseAdditionInfoBlock(int additionalBatteryChargeBlockStartPos, BytesBuilder bytes)
        {
            if (additionalBatteryChargeBlockStartPos == ushort.MaxValue)
            {
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.Chemistry);
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.LowTempHysteresis);
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.HighTempHysteresis);
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.AutoRecondVolt);
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.RecondEndVolt);
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.RecondRestTime);
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.RecondBaseHigh);
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.ChargeEfficiencyOffset);
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.TopOffTime);
                this.BatteryData.UnsupportedFieldList += "CHEM#";
            }
            else if(!this.BlockValid(additionalBatteryChargeBlockStartPos))
            {
                this.BatteryData.IsError = true;
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.Chemistry);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.LowTempHysteresis);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.HighTempHysteresis);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.AutoRecondVolt);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.RecondEndVolt);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.RecondRestTime);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.RecondBaseHigh);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.ChargeEfficiencyOffset);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.TopOffTime);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.CapacityMAH);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.PotentialCapacity);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.CapacityAtFirstUsage);
                this.BatteryData.ErrorFieldList += "CHEM#";
                this.BatteryData.ErrorFieldList += "PotentialCapacity#";
                this.BatteryData.ErrorFieldList += "CurrentCharge#";
                this.BatteryData.ErrorFieldList += "CapacityRatio#";
            }
            else
            {
                // Chemistry read here drives the Li-ion remap in the status block and the default
                // retention rates, both run after this.
                this.BatteryData.Chemistry = (int)bytes.GetByte(additionalBatteryChargeBlockStartPos + 1);
                this.BatteryData.LowTempHysteresis = (int)bytes.GetByte(additionalBatteryChargeBlockStartPos + 2);
                this.BatteryData.HighTempHysteresis = (int)bytes.GetByte(additionalBatteryChargeBlockStartPos + 3);
                // Each count is 0.048, so a byte of 250 gives 12.0.
                this.BatteryData.AutoRecondVolt = (float)(bytes.GetByte(additionalBatteryChargeBlockStartPos + 4) * 0.048f);
                this.BatteryData.RecondEndVolt = (float)(bytes.GetByte(additionalBatteryChargeBlockStartPos + 5) * 0.048f);
                this.BatteryData.RecondRestTime = (int)bytes.GetByte(additionalBatteryChargeBlockStartPos + 6);
                this.BatteryData.RecondBaseHigh = (int)bytes.GetInt16(additionalBatteryChargeBlockStartPos + 7, false);
                // The efficiency offset needs a positive sense resistor as set by
                // AnalyseDs2438Block; a zero or negative one lists it invalid.
                if (this.BatteryData.m_SenseResistor > float.Epsilon)
                    this.BatteryData.ChargeEfficiencyOffset = (float)bytes.GetByte(additionalBatteryChargeBlockStartPos + 9);
                else
                {
                    this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.ChargeEfficiencyOffset);
                }
                this.BatteryData.TopOffTime = (int)bytes.GetByte(additionalBatteryChargeBlockStartPos + 10);
            }
        }

        /// <summary>
        /// Status block: LED pattern at +1 and a status byte at +2, read whatever the size byte
        /// says.
        /// </summary>
        private void AnalyseStatusBlock(int batteryStatusBlockStartPos, BytesBuilder bytes)
        {

            if (batteryStatusBlockStartPos == ushort.MaxValue)
            {
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.ChargerLEDStatus);
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.ChargeStatus);
                this.BatteryData.UnsupportedFieldList += "DateOfManufacture#DateOfInitialUse#";
            }
            else
            {
                // Any size other than 3 sets IsStatusBlockError; above 3 the chemistry is also
                // flagged, and above 15 the dates as well.
                byte batteryStatusBlockSize = bytes.GetByte(batteryStatusBlockStartPos);
                if (batteryStatusBlockSize != 3)
                {
                    this.BatteryData.IsStatusBlockError = true;
                }

                if (batteryStatusBlockSize > 3)
                {
                    this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.Chemistry);
                    this.BatteryData.ErrorFieldList += "CHEM#";
                    this.BatteryData.IsError = true;
                }
                if (batteryStatusBlockSize > 15)
                {
                    this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.ManufactureDate);
                    this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.DateOfFirstUse);
                    this.BatteryData.ErrorFieldList += "DateOfManufacture#DateOfInitialUse#";
                    this.BatteryData.IsError = true;
                }
                
                // The LED value is checked against the same eight patterns as in the frame path.
                this.BatteryData.ChargerLEDStatus = (int)bytes.GetByte(batteryStatusBlockStartPos + 1);
                int[] ledType = new int[] { (int)T47Constant.LEDPattern.Backup, (int)T47Constant.LEDPattern.BusyChargeTrickle, (int)T47Constant.LEDPattern.Lockout, (int)T47Constant.LEDPattern.NimhFastChargeSlowBlink, (int)T47Constant.LEDPattern.NimhFastChargeFastBlink, (int)T47Constant.LEDPattern.DataXference, (int)T47Constant.LEDPattern.NoBattery, (int)T47Constant.LEDPattern.NotUsed };
                bool IsLEDExistent = false;
                foreach (int ii in ledType)
                {
                    if (this.BatteryData.ChargerLEDStatus == ii)
                    {
                        IsLEDExistent = true;
                        break;
                    }
                }
                if (!IsLEDExistent)
                {
                    this.BatteryData.ErrorFieldList += "LEDStatusType#";
                    this.BatteryData.IsError = true;
                }

                // Same split and Li-ion remap as the frame path, on a single byte.
                int chargeStatusBytes = bytes.GetByte(batteryStatusBlockStartPos + 2);
                int chargeStatusPortion = (int)(chargeStatusBytes & (int)T47Constant.TSBitmask.ChargeStatus);
                int chargingThresholdsPortion = (int)(chargeStatusBytes & (int)T47Constant.TSBitmask.ChargingThresholdsMet);

                if ((int)this.BatteryData.Chemistry == (int)T47Constant.ChemistryEnum.LiIon)
                {
                    switch (chargeStatusPortion)
                    {
                        case (int)T47Constant.TSBitmask.Unsuccess:
                            chargeStatusPortion = (int)T47Constant.TSBitmask.LiIonUnsuccess;
                            break;
                        case (int)T47Constant.TSBitmask.OverTemp:
                            chargeStatusPortion = (int)T47Constant.TSBitmask.LiIonOverTemp;
                            break;
                        case (int)T47Constant.TSBitmask.UnderTemp:
                            chargeStatusPortion = (int)T47Constant.TSBitmask.LiIonUnderTemp;
                            break;
                        case (int)T47Constant.TSBitmask.Success:
                            break;
                        case (int)T47Constant.TSBitmask.Fault:
                            break;
                        default:
                            break;
                    }
                }
                this.BatteryData.ChargeStatus = chargeStatusPortion.ToString(CultureInfo.InvariantCulture);

                switch (chargingThresholdsPortion)
                {
                    case (int)T47Constant.TSBitmask.VoltCrnt:
                    case (int)T47Constant.TSBitmask.CurrVolt:
                    case (int)T47Constant.TSBitmask.VoltCrntThm:
                    case (int)T47Constant.TSBitmask.CurrVoltThm:
                    case (int)T47Constant.TSBitmask.CurrVoltCrntThmThm:
                        chargingThresholdsPortion += 600;
                        break;
                    case (int)T47Constant.TSBitmask.None:
                    default:
                        chargingThresholdsPortion = 600;
                        break;
                }

                this.BatteryData.ChargeStatus += "+" + chargingThresholdsPortion.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Host block: host ID at +1 and version byte at +2. CheckChargerVersion later reads both
        /// values.
        /// </summary>
        private void AnalyseHostIDBlock(int hostIdBlockStartPos, BytesBuilder bytes)
        {
            if (hostIdBlockStartPos == ushort.MaxValue)
            {
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.HostID);
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.SoftwareVersion);
                this.BatteryData.UnsupportedFieldList += "SoftwareVersion#";
            }
            else if(!BlockValid(hostIdBlockStartPos))
            {
                this.BatteryData.IsError = true;
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.HostID);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.SoftwareVersion);
                this.BatteryData.ErrorFieldList += "SoftwareVersion#";
            }
            else
            {
                this.BatteryData.HostID = (int)bytes.GetByte(hostIdBlockStartPos + 1);
                // A version byte of 0 leaves SoftwareVersion as it was; otherwise it is formatted
                // with the nibble rule, so 0x12 gives 1.02.
                if (bytes.GetByte(hostIdBlockStartPos + 2) != 0)
                {
                    this.BatteryData.SoftwareVersion = float.Parse(string.Format("{0}.{1:D2}", (int)(bytes.GetByte(hostIdBlockStartPos + 2) >> 4), bytes.GetByte(hostIdBlockStartPos + 2) & 0x0F), CultureInfo.InvariantCulture);
                }
            }
        }

        /// <summary>
        /// Cycle block: four encrypted 16-bit values at +1, +3, +5 and +7 for total cycles,
        /// reverts, last-charge day and top-off cycles. The total is replaced later by the
        /// charge-added histogram when that block is valid.
        /// </summary>
        private void AnalyseCycleInfoBlock(int chargeCycleBlockStartPos, BytesBuilder bytes)
        {
            if (chargeCycleBlockStartPos == ushort.MaxValue)
            {
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.TotalReverts);
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.DayOfLastCharge);
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.DaysSinceLastCharge);
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.TotalTopOffCycles);
            }
            else if(!BlockValid(chargeCycleBlockStartPos))
            {
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.TotalReverts);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.DayOfLastCharge);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.DaysSinceLastCharge);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.TotalTopOffCycles);
            }
            else
            {
                try
                {
                    ushort totalCharge = bytes.GetUInt16(chargeCycleBlockStartPos + 1, false);
                    this.BatteryData.TotalChargeCycles = (int)(Encrypt.DecryptData(totalCharge, 2, _serialNumber_Bytes));
                    ushort totalReverts = bytes.GetUInt16(chargeCycleBlockStartPos + 3, false);
                    this.BatteryData.TotalReverts = (int)(Encrypt.DecryptData(totalReverts, 2, _serialNumber_Bytes));
                    ushort dayOfLastCharge = bytes.GetUInt16(chargeCycleBlockStartPos + 5, false);
                    this.BatteryData.DayOfLastCharge = (int)(Encrypt.DecryptData(dayOfLastCharge, 2, _serialNumber_Bytes));
                    // A charge day of 0 is unsupported; otherwise ETM days come first, then PC
                    // age. For example, 50.7 ETM days and day 40 give 10.
                    if (this.BatteryData.DayOfLastCharge == 0)
                    {
                        this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.DayOfLastCharge);
                    }
                    else if (this.BatteryData.BatteryAgeTotalDaysETM >= (int)this.BatteryData.DayOfLastCharge)
                    {
                        this.BatteryData.DaysSinceLastCharge = (int)(this.BatteryData.BatteryAgeTotalDaysETM - (int)this.BatteryData.DayOfLastCharge);

                    }
                    else if (this.BatteryData.BatteryAgeTotalDaysPC >= (int)this.BatteryData.DayOfLastCharge)
                    {
                        this.BatteryData.DaysSinceLastCharge = (int)(this.BatteryData.BatteryAgeTotalDaysPC - (int)this.BatteryData.DayOfLastCharge);
                    }
                    else
                    {
                        this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.DaysSinceLastCharge);
                    }
                    ushort totalTopOffCycle = bytes.GetUInt16(chargeCycleBlockStartPos + 7, false);
                    this.BatteryData.TotalTopOffCycles = (int)(Encrypt.DecryptData(totalTopOffCycle, 2, _serialNumber_Bytes));
                }
                catch
                {
                }
            }

        }


        /// <summary>
        /// Reconditioning block: encrypted 16-bit calibration cycles at +1, last reconditioning day
        /// at +3 and trigger at +7, plus encrypted single bytes at +5, +6 and +9. PotentialCapacity
        /// from here feeds calculateSelfDischarge.
        /// </summary>
        private void AnalyseRecondBlock(int reconditioningBlockStartPos, BytesBuilder bytes)
        {
            if (reconditioningBlockStartPos == ushort.MaxValue)
            {
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.CalibrationCycles);
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.DaysSinceLastCalibration);
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.DayOfLastReconditioning);
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.CapacityAtFirstUsage);
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.PotentialCapacity);
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.TopOffCapacity);
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.RecondTrigger);
                this.BatteryData.UnsupportedFieldList += "TotalReconditioningCycles#";
                this.BatteryData.UnsupportedFieldList += "DaysSinceLastReconditioning#";
                this.BatteryData.UnsupportedFieldList += "PotentialCapacity#";
            }
            else if(!BlockValid(reconditioningBlockStartPos))
            {
                this.BatteryData.IsError = true;
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.CalibrationCycles);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.DaysSinceLastCalibration);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.DayOfLastReconditioning);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.CapacityAtFirstUsage);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.PotentialCapacity);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.TopOffCapacity);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.RecondTrigger);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.CapacityMAH);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.CapacityAtFirstUsage);
                this.BatteryData.ErrorFieldList += "TotalReconditioningCycles#";
                this.BatteryData.ErrorFieldList += "DaysSinceLastReconditioning#";
                this.BatteryData.ErrorFieldList += "PotentialCapacity#";
                this.BatteryData.ErrorFieldList += "CurrentCharge#";
            }
            else
            {
                ushort calibrationCycles = bytes.GetUInt16(reconditioningBlockStartPos + 1, false);
                this.BatteryData.CalibrationCycles = (int)(Encrypt.DecryptData(calibrationCycles, 2, _serialNumber_Bytes));
                ushort dayOfLastReconditioning = bytes.GetUInt16(reconditioningBlockStartPos + 3, false);
                this.BatteryData.DayOfLastReconditioning = (int)(Encrypt.DecryptData(dayOfLastReconditioning, 2, _serialNumber_Bytes));
                this.BatteryData.DaysSinceLastCalibration = 0;
                // A day of 0 is unsupported; otherwise ETM days come first, then PC age, and a day
                // beyond both clocks is an error.
                if ((int)this.BatteryData.DayOfLastReconditioning != 0)
                {
                    if (this.BatteryData.BatteryAgeTotalDaysETM >= (int)this.BatteryData.DayOfLastReconditioning)
                    {
                        this.BatteryData.DaysSinceLastCalibration = (int)(this.BatteryData.BatteryAgeTotalDaysETM - (int)this.BatteryData.DayOfLastReconditioning);
                    }
                    else if (this.BatteryData.BatteryAgeTotalDaysPC >= (int)this.BatteryData.DayOfLastReconditioning)
                    {
                        this.BatteryData.DaysSinceLastCalibration = (int)(this.BatteryData.BatteryAgeTotalDaysPC - (int)this.BatteryData.DayOfLastReconditioning);
                    }
                    else
                    {
                        this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.DaysSinceLastCalibration);
                        this.BatteryData.ErrorFieldList += "DaysSinceLastReconditioning#";
                        this.BatteryData.IsError = true;
                    }

                }
                else
                {
                    this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.DaysSinceLastCalibration);
                    this.BatteryData.UnsupportedFieldList += "DaysSinceLastReconditioning#";
                }


                // The three one-byte capacities are scaled like ICA_MAH and need a positive sense
                // resistor; otherwise they are listed invalid.
                if (this.BatteryData.m_SenseResistor > float.Epsilon)
                {
                    ushort capacityAtFirstUsage = bytes.GetByte(reconditioningBlockStartPos + 5);
                    ushort capacityAtFirstUsageDecrypted = Encrypt.DecryptData(capacityAtFirstUsage, 1, _serialNumber_Bytes);
                    this.BatteryData.CapacityAtFirstUsage = (int)(1000 * capacityAtFirstUsageDecrypted / (2048f * this.BatteryData.m_SenseResistor));

                    ushort potentialCapacity = bytes.GetByte(reconditioningBlockStartPos + 6);
                    ushort potentialCapacityDecrypted = Encrypt.DecryptData(potentialCapacity, 1, _serialNumber_Bytes);
                    // CTS keeps the decrypted raw byte, the same field the frame path fills from
                    // its dynamic area.
                    this.BatteryData.CTS = potentialCapacityDecrypted;
                    this.BatteryData.PotentialCapacity = (int)(1000 * (potentialCapacityDecrypted) / (2048f * this.BatteryData.m_SenseResistor));

                    // The top-off capacity is one byte, decrypted with size 1 like the two above.
                    ushort topOffCapacity = bytes.GetByte(reconditioningBlockStartPos + 9);
                    ushort topOffCapacityDec = Encrypt.DecryptData(topOffCapacity, 1, _serialNumber_Bytes);
                    this.BatteryData.TopOffCapacity = (int)(1000 * (topOffCapacityDec) / (2048f * this.BatteryData.m_SenseResistor));
                }
                else
                {
                    this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.CapacityAtFirstUsage);
                    this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.PotentialCapacity);
                    this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.TopOffCapacity);
                    this.BatteryData.ErrorFieldList += "PotentialCapacity#";
                }
                // Read whether or not the capacities above were usable.
                ushort recondTrigger = bytes.GetUInt16(reconditioningBlockStartPos + 7, false);
                this.BatteryData.RecondTrigger = (int)(Encrypt.DecryptData(recondTrigger, 2, _serialNumber_Bytes));
            }
        }

        /// <summary>
        /// Ten one-byte weights at +1 to +10.
        /// </summary>
        private void AnalyseRecondWeightBlock(int reconditioningWeightingBlockStartPos, BytesBuilder bytes)
        {
            if (reconditioningWeightingBlockStartPos == ushort.MaxValue)
            {
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.RecondWeights);
            }
            else if(!BlockValid(reconditioningWeightingBlockStartPos))
            {
                this.BatteryData.IsError = true;
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.RecondWeights);
            }
            else
            {
                for (int i = 0; i < 10; i++)
                {
                    this.BatteryData.RecondWeights[i] = (int)bytes.GetByte(reconditioningWeightingBlockStartPos + i + 1);
                }
            }
        }

        /// <summary>
        /// Ten 16-bit bins starting at +1 and stepping by 2; the total follows the bin-0 rule of
        /// the frame path.
        /// </summary>
        private void AnalyseChargeAddedBlock(int chargeAddedHistogramBlockStartPos, BytesBuilder bytes)
        {
            if (chargeAddedHistogramBlockStartPos == ushort.MaxValue)
            {
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.AddedHistogram);
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.TotalChargeCycles);
                this.BatteryData.UnsupportedFieldList += "TotalIMPRESChargeCycles#";
            }
            else if(!BlockValid(chargeAddedHistogramBlockStartPos))
            {
                this.BatteryData.IsError = true;
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.AddedHistogram);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.TotalChargeCycles);
                this.BatteryData.ErrorFieldList += "TotalIMPRESChargeCycles#";
            }
            else
            {
                int totalChargeCount = 0;
                int n = 1;
                for (int i = 0; i < 10; i++)
                {
                    this.BatteryData.AddedHistogram[i] = (int)bytes.GetInt16(chargeAddedHistogramBlockStartPos + n, false);
                    totalChargeCount += this.BatteryData.AddedHistogram[i];
                    n += 2;
                }
                // With bins 30 and 40, the rest is 40 and bin 0 is smaller, so bin 0 stays 30 and
                // the total is 70.
                totalChargeCount -= (int)this.BatteryData.AddedHistogram[0];
                if (this.BatteryData.AddedHistogram[0] >= totalChargeCount)
                {
                    this.BatteryData.AddedHistogram[0] = this.BatteryData.AddedHistogram[0] - totalChargeCount;
                }
                totalChargeCount += (int)this.BatteryData.AddedHistogram[0];

                this.BatteryData.TotalChargeCycles = totalChargeCount;
            }
            
        }

        /// <summary>
        /// Ten bins stored as read; a bad checksum lists them invalid without raising IsError.
        /// </summary>
        private void AnalyseChargeRemainingBlock(int chargeRemainingHistogramBlockStartPos, BytesBuilder bytes)
        {
            if (chargeRemainingHistogramBlockStartPos == ushort.MaxValue)
            {
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.RemainingHistogram);
            }
            else if(!BlockValid(chargeRemainingHistogramBlockStartPos))
            {
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.RemainingHistogram);
            }
            else
            {

                int n = 1;
                for (int i = 0; i < 10; i++)
                {
                    this.BatteryData.RemainingHistogram[i] = (int)bytes.GetInt16(chargeRemainingHistogramBlockStartPos + n, false);
                    n += 2;
                }
            }
        }

        /// <summary>
        /// A bad checksum here lists the fields as invalid, but no error is raised.
        /// </summary>
        private void AnalyseEndofServiceBlock(int endOfServiceLifeBlockStartPos, BytesBuilder bytes)
        {
            if (endOfServiceLifeBlockStartPos == ushort.MaxValue)
            {
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.EOSChargeCycles);
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.EOSApproxCycles);
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.EOSNumReconds);
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.EOSNumInsertions);
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.EOSNumTrickleCycles);
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.DayOfEndOfService);
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.EOSPercentage);
            }
            else if(!BlockValid(endOfServiceLifeBlockStartPos))
            {
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.EOSChargeCycles);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.EOSApproxCycles);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.EOSNumReconds);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.EOSNumInsertions);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.EOSNumTrickleCycles);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.DayOfEndOfService);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.EOSPercentage);
            }
            else
            {
                // Six 16-bit counts at +1 to +11 and a one-byte percentage at +13.
                this.BatteryData.EOSChargeCycles = (int)bytes.GetInt16(endOfServiceLifeBlockStartPos + 1, false);
                this.BatteryData.EOSApproxCycles = (int)bytes.GetInt16(endOfServiceLifeBlockStartPos + 3, false);
                this.BatteryData.EOSNumReconds = (int)bytes.GetInt16(endOfServiceLifeBlockStartPos + 5, false);
                this.BatteryData.EOSNumInsertions = (int)bytes.GetInt16(endOfServiceLifeBlockStartPos + 7, false);
                this.BatteryData.EOSNumTrickleCycles = (int)bytes.GetInt16(endOfServiceLifeBlockStartPos + 9, false);
                this.BatteryData.DayOfEndOfService = (int)bytes.GetInt16(endOfServiceLifeBlockStartPos + 11, false);
                this.BatteryData.EOSPercentage = (int)bytes.GetByte(endOfServiceLifeBlockStartPos + 13);
            }
            
        }

        

        /// <summary>
        /// Non-smart block: raw charge counters at +1, +3 and +5 and cycle counts at +7, +9, +10
        /// and +11.
        /// </summary>
        private void AnalyseNonSmartCyclesBlock(int nonSmartCyclesBlockStartPos, BytesBuilder bytes)
        {
            if (nonSmartCyclesBlockStartPos == ushort.MaxValue)
            {
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.NonIMPRESCCA);
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.LastKnownCCA);
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.LastKnownDCA);
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.LastKnownCapacityAdded);
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.LastKnownCapacityRemoved);
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.NonIMPRESCycles);
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.InitalUseNonIMPRESCycles);
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.NonIMPRESCyclesPrior);
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.NonIMPRESPerThresh);
                this.BatteryData.UnsupportedFieldList += "TotalEstimatedNonIMPRESChargeCycles#";
                this.BatteryData.UnsupportedFieldList += "TotalEstimatedNonIMPRESChargeCyclesPrior#";
            }
            else if(!BlockValid(nonSmartCyclesBlockStartPos))
            {
                this.BatteryData.IsError = true;
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.NonIMPRESCCA);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.LastKnownCCA);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.LastKnownDCA);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.LastKnownCapacityAdded);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.LastKnownCapacityRemoved);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.NonIMPRESCycles);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.InitalUseNonIMPRESCycles);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.NonIMPRESCyclesPrior);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.NonIMPRESPerThresh);
                this.BatteryData.ErrorFieldList += "TotalEstimatedNonIMPRESChargeCycles#";
                this.BatteryData.ErrorFieldList += "TotalEstimatedNonIMPRESChargeCyclesPrior#";
            }
            else
            {
                if (this.BatteryData.m_SenseResistor > float.Epsilon)
                {
                    // LastKnownCapacityAdded and Removed first hold raw counts; they are divided
                    // by 64 times the resistor into the CCA and DCA values, then overwritten with
                    // those values times 1000. The raw reads have to stay before the conversions.
                    int lastKnownCCARaw = bytes.GetInt16(nonSmartCyclesBlockStartPos + 1, false);
                    this.BatteryData.LastKnownCapacityAdded = (int)bytes.GetInt16(nonSmartCyclesBlockStartPos + 3, false);
                    this.BatteryData.LastKnownCapacityRemoved = (int)bytes.GetInt16(nonSmartCyclesBlockStartPos + 5, false);
                    this.BatteryData.NonIMPRESCCA = (float)(lastKnownCCARaw / (64f * this.BatteryData.m_SenseResistor));
                    this.BatteryData.LastKnownCCA = (float)((int)this.BatteryData.LastKnownCapacityAdded / (64f * this.BatteryData.m_SenseResistor));
                    this.BatteryData.LastKnownDCA = (float)((int)this.BatteryData.LastKnownCapacityRemoved / (64f * this.BatteryData.m_SenseResistor));
                    this.BatteryData.LastKnownCapacityAdded = (int)(this.BatteryData.LastKnownCCA * 1000);
                    this.BatteryData.LastKnownCapacityRemoved = (int)(this.BatteryData.LastKnownDCA * 1000);
                }
                else
                {
                    this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.NonIMPRESCCA);
                    this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.LastKnownCCA);
                    this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.LastKnownDCA);
                    this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.LastKnownCapacityAdded);
                    this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.LastKnownCapacityRemoved);
                }
                // Cycle counts are read whatever the sense resistor is.
                this.BatteryData.NonIMPRESCycles = (int)bytes.GetInt16(nonSmartCyclesBlockStartPos + 7, false);
                this.BatteryData.InitalUseNonIMPRESCycles = (int)bytes.GetByte(nonSmartCyclesBlockStartPos + 9);
                this.BatteryData.NonIMPRESCyclesPrior = (int)bytes.GetByte(nonSmartCyclesBlockStartPos + 10);
                this.BatteryData.NonIMPRESPerThresh = (int)bytes.GetByte(nonSmartCyclesBlockStartPos + 11);
            }
            
        }
        /// <summary>
        /// Five one-byte counters at +1 to +5; a bad checksum lists them invalid without raising
        /// IsError.
        /// </summary>
        private void AnalyseErrorTrackingBlock(int errorTrackingBlockStartPos, BytesBuilder bytes)
        {
            if (errorTrackingBlockStartPos == ushort.MaxValue)
            {
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.ETMError);
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.Page0Error);
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.XTVAError);
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.CCAError);
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.DCAError);
            }
            else if(!BlockValid(errorTrackingBlockStartPos))
            {
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.ETMError);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.Page0Error);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.XTVAError);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.CCAError);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.DCAError);
            }
            else
            {
                this.BatteryData.ETMError = (int)bytes.GetByte(errorTrackingBlockStartPos + 1);
                this.BatteryData.Page0Error = (int)bytes.GetByte(errorTrackingBlockStartPos + 2);
                this.BatteryData.XTVAError = (int)bytes.GetByte(errorTrackingBlockStartPos + 3);
                this.BatteryData.CCAError = (int)bytes.GetByte(errorTrackingBlockStartPos + 4);
                this.BatteryData.DCAError = (int)bytes.GetByte(errorTrackingBlockStartPos + 5);
            }
        }
        private void AnalyseDischargeCharBlock(int dischargeCharacterizationBlockStartPos, BytesBuilder bytes)
        {
            if (dischargeCharacterizationBlockStartPos == ushort.MaxValue)
            {

            }
        }
        /// <summary>
        /// NFPA block: a flag byte at +1 and a count byte at +2.
        /// </summary>
        private void AnalyseNfpaInformationBlock(int nfpaInformationBlockStartPos, BytesBuilder bytes)
        {
            if (nfpaInformationBlockStartPos == ushort.MaxValue)
            {
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.KitNumber);
                this.BatteryData.UnsupportedFieldList += "KITn#";
            }
            else if(!BlockValid(nfpaInformationBlockStartPos))
            {
                this.BatteryData.IsError = true;
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.KitNumber);
                this.BatteryData.ErrorFieldList += "NFPABlock#";
            }
            else
            {
                int btNFPAFlagData = bytes.GetByte(nfpaInformationBlockStartPos + 1);
                int btNFPACountData = bytes.GetByte(nfpaInformationBlockStartPos + 2);

                // Bit 7 is the continuous flag and bit 6 the cumulative flag, and the low six bits
                // are the high part of a 14-bit counter. A flag of 0x85 with count 0x10 gives 1, 0
                // and (5 << 8) + 16 = 1296.
                this.BatteryData.NfpaContinuousOverTempFlag = (btNFPAFlagData & 0x80) == 0x80 ? 1 : 0;
                this.BatteryData.NfpaCumulativeOverTempFlag = (btNFPAFlagData & 0x40) == 0x40 ? 1 : 0;
                this.BatteryData.NfpaOverTempCounter = ((btNFPAFlagData & 0x3F) << 8) + btNFPACountData;
            }
        }
        /// <summary>
        /// Reads the kit number from its block or, when that vector is absent, from buffer index
        /// 43, which is offset 35 of the area at 8.
        /// </summary>
        private void AnalyzeKitNumberCharBlock(int kitNumberBlockStartPos, BytesBuilder bytes)
        {
            bool isT47Std = false;
            if (kitNumberBlockStartPos == ushort.MaxValue)
            {
                // Without a block, a byte of 0x50 at index 43 means the kit number is stored there
                // inline; any other byte lists it unsupported.
                if (bytes.GetByte(43) == 0x50)
                {
                    isT47Std = true;
                }
                else
                {
                    this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.KitNumber);
                    this.BatteryData.UnsupportedFieldList += "KITn#";
                    return;
                }
            }


            if (!isT47Std)
            {
                if (!BlockValid(kitNumberBlockStartPos))
                {
                    this.BatteryData.IsError = true;
                    this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.KitNumber);
                    this.BatteryData.ErrorFieldList += "KITn#";
                }
                else
                {
                    // The length leaves out the size and checksum bytes: a size of 10 gives 8
                    // characters at +1 to +8.
                    int kitIdLen = bytes.GetByte(kitNumberBlockStartPos) - 2;

                    StringBuilder stringBuilderFromHex = new StringBuilder();
                    for (int ii = 0; ii < kitIdLen; ii++)
                        stringBuilderFromHex.Append(Convert.ToChar(bytes.GetByte(kitNumberBlockStartPos + ii + 1)));
                    this.BatteryData.KitNumber = stringBuilderFromHex.ToString();
                }

            }
            else
            {
                int ii = 0;
                StringBuilder stringBuilderFromHex = new StringBuilder();
                // The inline form runs up to the first zero byte.
                while (bytes.GetByte(43 + ii) != 0)
                {
                    stringBuilderFromHex.Append(Convert.ToChar(bytes.GetByte(43 + ii)));
                    ii++;
                }
                this.BatteryData.KitNumber = stringBuilderFromHex.ToString();
            }
        }

        /// <summary>
        /// Retention block: first-day and daily self-discharge rates in tenths of a percent at +1
        /// and +2.
        /// </summary>
        private void AnalyseChargeRetentionCharBlock(int chargeRetentionBlockStartPos, BytesBuilder bytes)
        {
            if (chargeRetentionBlockStartPos != ushort.MaxValue)
            {
                if(!BlockValid(chargeRetentionBlockStartPos))
                {
                    this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.FirstDayDischargePercentage);
                    this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.DischargePercentagePerDay);
                }
                else
                {
                    // A byte of 70 gives 7.0 percent.
                    this.BatteryData.FirstDayDischargePercentage = (float)(bytes.GetByte(chargeRetentionBlockStartPos + 1) / 10f);
                    this.BatteryData.DischargePercentagePerDay = (float)(bytes.GetByte(chargeRetentionBlockStartPos + 2) / 10f);
                }
            }
            else
            {
                //Default configuration based on the chemistry
                if ((int)this.BatteryData.Chemistry == (int)T47Constant.ChemistryEnum.LiIon)
                {
                    // Without a block, rates are set from the chemistry read by the addition block
                    // and still listed unsupported, so calculateSelfDischarge uses these defaults.
                    this.BatteryData.FirstDayDischargePercentage = 1.0f;
                    this.BatteryData.DischargePercentagePerDay = 0.1f;
                }
                else if ((int)this.BatteryData.Chemistry == (int)T47Constant.ChemistryEnum.NiMH)
                {

                    this.BatteryData.FirstDayDischargePercentage = 7;
                    this.BatteryData.DischargePercentagePerDay = 0.5f;
                }
                else
                {

                    this.BatteryData.FirstDayDischargePercentage = 5;
                    this.BatteryData.DischargePercentagePerDay = 0.3f;
                }
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.FirstDayDischargePercentage);
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.DischargePercentagePerDay);
            }
        }

        /// <summary>
        /// Calibration block: a percentage at +1 and an attempt counter at +2; a bad checksum lists
        /// both invalid without raising IsError.
        /// </summary>
        private void AnalyseCalibrationCharBlock(int calibrationBlockStartPos, BytesBuilder bytes)
        {
            if (calibrationBlockStartPos == ushort.MaxValue)
            {
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.MinEOSLPercentage);
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.CalAttemptCounter);
            }
            else if(!BlockValid(calibrationBlockStartPos))
            {
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.MinEOSLPercentage);
                this.BatteryData.NonValidFieldsItems.Add(this.BatteryData.CalAttemptCounter);
            }
            else
            {
                this.BatteryData.MinEOSLPercentage = (float)bytes.GetByte(calibrationBlockStartPos + 1);
                this.BatteryData.CalAttemptCounter = (int)bytes.GetByte(calibrationBlockStartPos + 2);
            }

        }
        private void AnalyseChargeRecoveryCharBlock(int chargeRecoveryBlockStartPos, BytesBuilder bytes)
        {
            if (chargeRecoveryBlockStartPos == ushort.MaxValue)
            {

            }
        }

        /// <summary>
        /// For hosts whose ID has its top three bits clear and whose version is 1.2 or less, the
        /// current charge and days since removal are reported as unsupported.
        /// </summary>
        private void CheckChargerVersion()
        {
            // HostID 0x1F passes the mask and 0x20 does not; with the nibble format, version byte
            // 0x1A reads 1.10 and matches, while 0x21 reads 2.01 and does not.
            if (((int)this.BatteryData.HostID & 0xE0) == 0 && this.BatteryData.SoftwareVersion <= 1.2f)
            {
                // Overrides the charge computed earlier in the memory-image parse.
                this.BatteryData.CapacityMAH = 0;
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.CapacityMAH);
                this.BatteryData.UnsupportedFieldList += "CurrentCharge#";

                this.BatteryData.DaysSinceRemoval = 0;
                this.BatteryData.NonSupportedFieldItems.Add(this.BatteryData.DaysSinceRemoval);
                this.BatteryData.UnsupportedFieldList += "DaysSinceRemovalFromCharger#";
            }
        }
    }
}
