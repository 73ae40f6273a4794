/*
 * Checks a battery image held in the shared T47Class object for four things: a vector table area
 * that matches a fixed pattern, an ETM age that drifts from the PC age, capacity accumulators that
 * disagree, and a temperature outside the charger limits. It can also rewrite the affected bytes.
 * Analyse repairs the table on the raw bytes before ToBatteryData builds the BatteryData that
 * every later check reads; AnalyseWithError and AnalyseOTA only report, filling error field lists,
 * the estimated days to reconditioning and a recommendation code. The public flags carry results
 * between calls, so Correct acts on the ETM and accumulator flags left by an earlier analysis.
 * Each correction marks the blocks it touches through UpdateChecksum and AddT47EventArgs, and the
 * table entries written here are eight less than the buffer position of each block's header byte.
 */
using System;
using System.Text;
using Microsoft.Win32;
using System.IO;

namespace Pritatro.FleetManagement.Utils
{
    public class T47DataCorrection
    {
        /// <summary>
        /// The battery object every method reads and writes, reached both as t47 and through
        /// T47Class; it must be set before any Analyse, Correct or Update call, since most methods
        /// use it without checking for null.
        /// </summary>
        private T47 t47;
        /// <summary>
        /// Set by CheckVectorTable when the 37 bytes from position 73 all equal the fixed pattern;
        /// Analyse sets it back to false once the table needs no repair or CorrectVectorTable
        /// succeeds.
        /// </summary>
        private bool vectorTableError;
        /// <summary>
        /// Set only by CheckETMErrorStatus, and cleared by Correct when CorrectETM succeeds.
        /// </summary>
        private bool etmError;
        private bool statusBlockError;
        /// <summary>
        /// Capacity-added and capacity-removed mismatch flags; CheckAccumulator updates both only
        /// while IsETMError is set, otherwise they keep earlier values.
        /// </summary>
        private bool ccaError;
        private bool dcaError;
        /// <summary>
        /// Only CheckBatteryTemperature sets these, and only to true; nothing in this class resets
        /// them except the constructor, so they persist across repeated analyses on one instance.
        /// </summary>
        private bool tooColdToCharge;
        private bool tooHotToCharge;

        public T47 T47Class
        {
            get { return t47; }
            set { t47 = value; }
        }
        public bool IsVectorTableError
        {
            get { return vectorTableError; }
            set { vectorTableError = value; }
        }
        public bool IsETMError
        {
            get { return etmError; }
            set { etmError = value; }
        }
        public bool IsStatusBlockError
        {
            get { return statusBlockError; }
            set { statusBlockError = value; }
        }
        public bool IsCCAError
        {
            get { return ccaError; }
            set { ccaError = value; }
        }
        public bool IsDCAError
        {
            get { return dcaError; }
            set { dcaError = value; }
        }
        public bool IsTooColdToCharge
        {
            get { return tooColdToCharge; }
            set { tooColdToCharge = value; }
        }
        public bool IsTooHotToCharge
        {
            get { return tooHotToCharge; }
            set { tooHotToCharge = value; }
        }
        /// <summary>
        /// True when DaysSinceLastCalibration is supported, valid and above 30, when RecondTrigger
        /// is supported, valid and at most 0, when IsETMError is set, or when
        /// DayOfLastReconditioning is 0, which is tested without the supported or valid checks;
        /// false whenever BatteryData.IsError is set. For example 31 days since calibration gives
        /// true, 30 does not.
        /// </summary>
        public bool IsCalibrationNeeded
        {
            get
            {
                if (T47Class.BatteryData.IsError) return false;
                return ((T47Class.BatteryData.IsSupported(T47Class.BatteryData.DaysSinceLastCalibration)) && (T47Class.BatteryData.IsValid(T47Class.BatteryData.DaysSinceLastCalibration)) && ((int)T47Class.BatteryData.DaysSinceLastCalibration > 30)) ||
                    ((T47Class.BatteryData.IsSupported(T47Class.BatteryData.RecondTrigger)) && (T47Class.BatteryData.IsValid(T47Class.BatteryData.RecondTrigger)) && ((int)T47Class.BatteryData.RecondTrigger <= 0)) || IsETMError
                    || ((int)T47Class.BatteryData.DayOfLastReconditioning == 0);
            }
        }
        /// <summary>
        /// Only the vector table and ETM flags count; accumulator or temperature flags alone do not
        /// make a correction needed.
        /// </summary>
        public bool IsCorrectionNeeded
        {
            get
            {
                return (IsVectorTableError || IsETMError);
            }
        }

        public T47DataCorrection()
        {
            IsVectorTableError = false;
            IsETMError = false;
            IsCCAError = false;
            IsDCAError = false;
            IsTooColdToCharge = false;
            IsTooHotToCharge = false;
            IsStatusBlockError = false;
        }
        #region Analyse battery error
        /// <summary>
        /// Returns false only when CorrectVectorTable fails, in which case BatteryData is not
        /// rebuilt and none of the later checks run.
        /// </summary>
        public bool Analyse()
        {
            bool bRet = true;
            CheckVectorTable();
            if (IsVectorTableError)
            {
                T47Class.AnalyseSNand2438();
                bRet = CorrectVectorTable();
            }
            if (!bRet)
            {
                return bRet;
            }
            // Reached both after a successful repair and when no table error was found, so the
            // flag is false on every true return.
            IsVectorTableError = false;
            // Every check below reads BatteryData, so this rebuild has to come first;
            // CheckAccumulator in turn depends on the IsETMError value set by the step before it.
            T47Class.ToBatteryData();
            IsStatusBlockError = T47Class.BatteryData.IsStatusBlockError;
            CheckETMErrorStatus();
            CheckAccumulator();
            CheckBatteryTemperature();
            return bRet;
        }
        /// <summary>
        /// Reports problems without writing any battery bytes: a matched vector table pattern
        /// replaces both field lists with one marker, otherwise the ETM, accumulator and
        /// temperature checks run and the date and charge fields are listed as errors when the ETM
        /// age cannot be relied on.
        /// </summary>
        public void AnalyseWithError()
        {
            CheckVectorTable();

            T47Class.ToBatteryData();
            IsStatusBlockError = T47Class.BatteryData.IsStatusBlockError;
            // Assignment rather than append, so whatever the lists held is replaced by the single
            // marker, and no estimate or recommendation is computed on this path.
            if (IsVectorTableError )
            {
                string temp = "VectorTableError#";
                T47Class.BatteryData.ErrorFieldList = temp;
                T47Class.BatteryData.UnsupportedFieldList = temp;
                T47Class.BatteryData.IsError = true;
            }
            else
            {
                CheckETMErrorStatus();
                CheckAccumulator();
                CheckBatteryTemperature();

                // An ETM error, or a manufacture date still equal to the initial value Utils tests
                // for, marks the same seven fields as errors together.
                bool produceErrorback = false;
                if (IsETMError == true)
                {
                    produceErrorback = true;
                }
                else
                {
                    if ((Utils.IsDateTimeEqualInitialValue (T47Class.BatteryData.ManufactureDate)))
                    {
                        produceErrorback = true;
                    }
                }

                if (produceErrorback == true)
                {
                    T47Class.BatteryData.IsError = true;
                    // Each name ends in '#', so the list grows as '#'-separated names appended
                    // after whatever it already held.
                    T47Class.BatteryData.ErrorFieldList += "DateOfManufacture#";
                    T47Class.BatteryData.ErrorFieldList += "CurrentCharge#";
                    T47Class.BatteryData.ErrorFieldList += "Temperature#";
                    T47Class.BatteryData.ErrorFieldList += "DateOfInitialUse#";
                    T47Class.BatteryData.ErrorFieldList += "DaysSinceRemovalFromCharger#";
                    T47Class.BatteryData.ErrorFieldList += "DaysSinceLastReconditioning#";
                    T47Class.BatteryData.ErrorFieldList += "EstimatedDaysUntilNextReconditioning#";
                }
                else
                {
                    // Only computed when no bulk error was raised; that method may itself append
                    // to ErrorFieldList and return 0.
                    T47Class.BatteryData.EstimatedDaysUntilNextReconditioning = calculateDaysUntilNextCalibration();
                }
                // IsError is read afresh here, so any true value, whether set above or before this
                // method ran, leaves RecommendationId untouched.
                if (!T47Class.BatteryData.IsError)
                    calculateRecommendations();
            }
        }
        /// <summary>
        /// Same reporting path as AnalyseWithError for data built from Datatype, but with no vector
        /// table or accumulator check, so IsVectorTableError and the capacity flags keep their
        /// previous values.
        /// </summary>
        public void AnalyseOTA(OTAConstant.TaskType Datatype)
        {
            T47Class.ToBatteryData(Datatype);
            CheckETMErrorStatus();
            CheckBatteryTemperature();

            bool produceErrorback = false;
            if (IsETMError == true)
            {
                produceErrorback = true;
            }
            else
            {
                if (Utils.IsDateTimeEqualInitialValue(T47Class.BatteryData.ManufactureDate))
                {
                    produceErrorback = true;
                }
            }

            if (produceErrorback == true)
            {
                T47Class.BatteryData.IsError = true;
                T47Class.BatteryData.ErrorFieldList += "DateOfManufacture#";
                T47Class.BatteryData.ErrorFieldList += "CurrentCharge#";
                T47Class.BatteryData.ErrorFieldList += "Temperature#";
                T47Class.BatteryData.ErrorFieldList += "DateOfInitialUse#";
                T47Class.BatteryData.ErrorFieldList += "DaysSinceRemovalFromCharger#";
                T47Class.BatteryData.ErrorFieldList += "DaysSinceLastReconditioning#";
                T47Class.BatteryData.ErrorFieldList += "EstimatedDaysUntilNextReconditioning#";
            }
            else
            {
                T47Class.BatteryData.EstimatedDaysUntilNextReconditioning = calculateDaysUntilNextCalibration();
            }
            if (!T47Class.BatteryData.IsError)
                calculateRecommendations();
        }
        /// <summary>
        /// Returns false without writing when the vector table is flagged, and also when IsETMError
        /// is clear, since bRet starts false and only CorrectETM can make it true. Accumulators are
        /// corrected only after a successful ETM correction; for example, with ETM and CCA errors
        /// set and CorrectETM succeeding, the result is CorrectAccumulators' result.
        /// </summary>
        public bool Correct()
        {
            bool bRet = false;
            if (IsVectorTableError)
            {
                return bRet;
            }
            if (IsETMError)
            {
                bRet = CorrectETM();
                // A successful correction clears the flag; a failed one keeps it set for the next
                // call.
                IsETMError = !bRet;
            }
            if (bRet && (IsCCAError || IsDCAError))
            {
                bRet = CorrectAccumulators();
            }
            return bRet;
        }

        /// <summary>
        /// Does nothing when the object or its bytes are missing, leaving the flag unchanged;
        /// otherwise the flag starts true and the first differing byte clears it.
        /// </summary>
        private void CheckVectorTable()
        {
            if (T47Class == null || T47Class.BatteryBytes == null)
            {
            }
            else
            {
                IsVectorTableError = true;
                // 37 bytes, compared one to one against buffer positions 73 to 109.
                byte[] bCodeVectortable = {0x13, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff,
                                           0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff,
                                           0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff,
                                           0xff, 0xff, 0xff, 0xff};
                for (int i = 0; i < bCodeVectortable.Length; i++)
                {
                    if (bCodeVectortable[i] != T47Class.BatteryBytes.GetByte(73 + i))
                    {
                        IsVectorTableError = false;
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Both ages are in days. Batteries with fewer than 31 whole PC days are never flagged,
        /// which also keeps the division away from zero. Example: 100 PC days and 104 ETM days give
        /// 4/100 = 0.04 &gt; 0.03, an error; 103 ETM days give exactly 0.03, no error.
        /// </summary>
        private void CheckETMErrorStatus()
        {
            IsETMError = false;
            if (T47Class == null || T47Class.BatteryData == null)
            {
            }
            else
            {
                double deltaDay = Math.Abs(T47Class.BatteryData.BatteryAgeTotalDaysETM - T47Class.BatteryData.BatteryAgeTotalDaysPC);
                if ((int)T47Class.BatteryData.BatteryAgeTotalDaysPC > 30)
                {
                    IsETMError = ((deltaDay / T47Class.BatteryData.BatteryAgeTotalDaysPC) > 0.03);
                }
            }
        }
        /// <summary>
        /// Values are truncated to int before comparing, so fractional differences are ignored;
        /// with no ETM error neither flag is touched.
        /// </summary>
        private void CheckAccumulator()
        {
            if (T47Class == null || T47Class.BatteryData == null)
            {
            }
            else if (IsETMError)
            {
                int i0 = (int)T47Class.BatteryData.TotalCapacityAdded;
                int i = (int)T47Class.BatteryData.LastKnownCapacityAdded;
                IsCCAError = !(i0 == i);

                i0 = (int)T47Class.BatteryData.TotalCapacityRemoved;
                i = (int)T47Class.BatteryData.LastKnownCapacityRemoved;
                IsDCAError = !(i0 == i);
            }
        }
        /// <summary>
        /// Requires both limits to be supported and valid, else neither flag changes. The hot test
        /// is tried first, and a temperature equal to a limit sets nothing.
        /// </summary>
        private void CheckBatteryTemperature()
        {
            if (T47Class.BatteryData.IsSupported(T47Class.BatteryData.ChargerHighTemperature) &&
                T47Class.BatteryData.IsSupported(T47Class.BatteryData.ChargerLowTemperature) &&
                T47Class.BatteryData.IsValid(T47Class.BatteryData.ChargerHighTemperature) &&
                T47Class.BatteryData.IsValid(T47Class.BatteryData.ChargerLowTemperature))
            {
                if (((float)T47Class.BatteryData.Temperature) > ((float)T47Class.BatteryData.ChargerHighTemperature))
                {
                    IsTooHotToCharge = true;
                }
                else if (((float)T47Class.BatteryData.Temperature) < ((float)T47Class.BatteryData.ChargerLowTemperature))
                {
                    IsTooColdToCharge = true;
                }
            }
        }
        #endregion
        #region Correct battery errors
        /// <summary>
        /// Rebuilds the two blocks that CorrectVectorTable split out of one 11-byte block: an
        /// 8-byte block with its header at 509 and a 3-byte block at 517, each followed by a
        /// checksum update. VectorTable is the slot-ordered address list, and its slot 15 locates
        /// the text compared against kit numbers to set the second block's flag byte.
        /// </summary>
        private void FixOverwrittenBlocks(ushort[] VectorTable)
        {
            // Fallback list, used only when the data file is missing or decrypts to an empty
            // string; the final empty entry matches an empty kit text.
            string[] kitNumbers = {"HNN4002A", "HNN9029A", "HNN9032B", "HNN9034B", "NNTN4436B", "NNTN4437B", "NNTN6263A", "NNTN7033A", "NNTN7035A", "NNTN7036A", "NTN9857C", "PMNN4049A", "PMNN4069A", ""};

            int h;
            // 509 is the table value 501 plus the 8-byte offset, the header of the last block the
            // scan found.
            h = 509;
            T47Class.BatteryBytes.SetByte(h, 8);
            // The two bytes from 578 and 579 are copied in reversed order.
            T47Class.BatteryBytes.SetByte(h + 1, T47Class.BatteryBytes.GetByte(579));
            T47Class.BatteryBytes.SetByte(h + 2, T47Class.BatteryBytes.GetByte(578));

            // Reads the 32-bit seconds value at 0x210 (528), the same position CorrectETM writes,
            // and converts it to days; e.g. 8,640,000 seconds gives 100. The ushort cast below
            // drops the fraction.
            int ns2438 = T47Class.BatteryBytes.GetInt32(0x210, true);
            double dayOfInitialUse = (double)ns2438 / 86400d;

            T47Class.SetEncryptedValue(h + 3, (ushort)dayOfInitialUse, 16);

            T47Class.SetEncryptedValue(h + 5, 0, 16);

            T47Class.UpdateChecksum(h);

            int i;
            // The second block's header sits 8 bytes after the first, with length 3 and a flag
            // byte that starts at 0 and becomes 1 only on a kit match.
            i = h + 8;
            T47Class.BatteryBytes.SetByte(i, 3);
            T47Class.BatteryBytes.SetByte(i + 1, 0);

            ushort u;
            // Slot 15 holds 0xFFFF when no block was assigned to it; then u is 0, the flag stays 0
            // and UpdateChecksum(i) below is skipped.
            if (VectorTable != null && VectorTable[15] != 65535)
            {
                u = (ushort)(8 + VectorTable[15]);
            }
            else
            {
                u = 0;
            }
            if (u != 0)
            {
                uint j;
                // The header byte is the block length; minus 2 gives the count of text bytes
                // copied from u+1, so a length of 10 gives 8. A length under 2 gives 0 and an
                // empty text.
                if (T47Class.BatteryBytes.GetByte(u) >= 2)
                {
                    j = (uint)T47Class.BatteryBytes.GetByte(u) - 2;
                }
                else
                {
                    j = 0;
                }
                bool blFileOK = false;
                string s = string.Empty;
                // The file contents pass through Encrypt.DecryptDES, and the kit text is searched
                // for wrapped in 0x22 bytes, so it must appear between those bytes in the
                // decrypted string.
                if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "AgencyKits.dat"))
                {
                    FileStream fs = new FileStream(AppDomain.CurrentDomain.BaseDirectory + "AgencyKits.dat", FileMode.Open);
                    StreamReader sr = new StreamReader(fs);

                    string str = sr.ReadToEnd();
                    fs.Close();
                    s = Encrypt.DecryptDES(str);
                    if (s != string.Empty)
                    {
                        byte[] s1 = new byte[j + 2];
                        s1[0] = Convert.ToByte(0x22);

                        Array.Copy(T47Class.BatteryBytes.GetBytes(), u + 1, s1, 1, j);

                        s1[j + 1] = Convert.ToByte(0x22);

                        // A hit at any position, including 0, sets the flag.
                        if (!(s.IndexOf(Encoding.Default.GetString(s1)) < 0))
                        {
                            T47Class.BatteryBytes.SetByte(i + 1, 1);
                        }
                    }
                    else
                        blFileOK = true;
                }
                else
                    blFileOK = true;
                // Reached only when the file is absent or decrypts to empty; with a non-empty file
                // and no match, the built-in list is not consulted.
                if (blFileOK)
                {
                    if (T47Class.BatteryBytes.GetByte(i + 1) == 0)
                    {
                        foreach (string k in kitNumbers)
                        {
                            byte[] s1 = new byte[j + 2];
                            s1[0] = Convert.ToByte(0x22);

                            Array.Copy(T47Class.BatteryBytes.GetBytes(), u + 1, s1, 1, j);

                            s1[j + 1] = Convert.ToByte(0x22);

                            // Entry and kit text are compared without their revision letters.
                            if (KitNumberConverter(k) == KitNumberConverter(Encoding.Default.GetString(s1, 1, (int)j)))
                            {
                                T47Class.BatteryBytes.SetByte(i + 1, 1);
                                break;
                            }
                        }
                    }
                }
                // Covers the second block whether or not its flag changed.
                T47Class.UpdateChecksum(i);
            }
        }
        /// <summary>
        /// Scans the raw bytes for block headers, assigns each block found to a slot by its length,
        /// validates the assigned blocks, and writes the 19-entry table back only if every step
        /// succeeds. Returns false when a found block fits no free slot or a BlockValid check
        /// fails; then no table bytes are written, though FixOverwrittenBlocks may already have
        /// run.
        /// </summary>
        public bool CorrectVectorTable()
        {
            int nbBlocks = 19;
            // Expected length byte of each slot, in slot order; several lengths repeat, for
            // example 3 in slots 1 and 4, so the matching order below decides which block lands
            // where.
            byte[] blockCode = {
    // VECTOR_BL1
    6,
    // VECTOR_BL2
    3,
    // VECTOR_BL3
    8,
    // VECTOR_BL4
    12,
    // VECTOR_BL5
    3,
    // VECTOR_BL6
    4,
    // VECTOR_BL7
    10,
    // VECTOR_BL8
    11,
    // VECTOR_BL9
    12,
    // VECTOR_BL10
    22,
    // VECTOR_BL11
    22,
    // VECTOR_BL12
    15,
    // VECTOR_BL13
    13,
    // VECTOR_BL14
    7,
    // VECTOR_BL15
    23,
    // VECTOR_BL16
    10,
    // VECTOR_BL17
    4,
    // VECTOR_BL18
    4,
    // VECTOR_BL19
    11
                                       };

            bool bSuccess = true;
            byte bl1 = 0;
            byte i;
            byte[] BlObtainedBytes = new byte[nbBlocks];
            UInt16[] BlObtainedAdd = new UInt16[nbBlocks];
            // Slot-ordered result; 0xFFFF marks a slot still free and is written back as-is for
            // slots never filled.
            UInt16[] BlObtainedAddClear = new UInt16[nbBlocks];
            for (i = 0; i < nbBlocks; i++)
            {
                BlObtainedAdd[i] = 0xFFFF;
                BlObtainedAddClear[i] = 0xFFFF;
            }

            UInt16 decodeAdd;

            // The scan starts at 65 + 19*2 + 1 + 8 = 112, just past the 19 two-byte table entries
            // written from 74, and runs up to 0x200 (512) or until 19 headers are found.
            decodeAdd = (UInt16)(65 + nbBlocks * 2 + 1 + 8);
            // A byte from 3 to 32 is taken as a block header whose value is the block length. It
            // is recorded eight lower than its position, and the scan jumps past the whole block;
            // any other byte is skipped one at a time. Example: a 6 at 112 records 104 and resumes
            // at 118.
            while (decodeAdd < 0x200 && bl1 < nbBlocks)
            {
                if (T47Class.BatteryBytes.GetByte(decodeAdd) > 32
                    || T47Class.BatteryBytes.GetByte(decodeAdd) < 3)
                {
                    decodeAdd++;
                }
                else
                {
                    BlObtainedBytes[bl1] = T47Class.BatteryBytes.GetByte(decodeAdd);
                    BlObtainedAdd[bl1] = (UInt16)(decodeAdd - 8);
                    decodeAdd = (UInt16)(decodeAdd + BlObtainedBytes[bl1]);
                    bl1++;
                }
            }
            bool blFixedOver = false;
            // When the scan stopped short and the last block found is 11 bytes recorded at 501, it
            // is treated as an 8-byte block plus a 3-byte block at 509 in the next unused entry.
            // bl1 is not advanced, and validation below walks all 19 entries regardless.
            if (bl1 > 0 && bl1 < nbBlocks && BlObtainedBytes[bl1 - 1] == 11 && BlObtainedAdd[bl1 - 1] == 501)
            {
                blFixedOver = true;
                BlObtainedBytes[bl1 - 1] = 8;
                BlObtainedBytes[bl1] = 3;
                BlObtainedAdd[bl1] = 509;
            }

            //check the validity
            bl1 = (byte)nbBlocks;
            // Walks the found blocks from index 18 back to 0, and each takes the lowest free slot
            // whose expected length equals its own; so of two 3-byte blocks, the later one takes
            // slot 1 and the earlier slot 4. Unused entries have length 0, match nothing and do
            // not cause failure.
            bool bl2;
            do
            {
                bl1--;
                i = 0;
                bool blockMatch = false;
                while (!blockMatch && i < nbBlocks)
                {
                    if (BlObtainedAddClear[i] == 0xFFFF)
                    {
                        // Slot 15 also accepts a block of 10 or more bytes whose first content
                        // byte is one of three fixed values; this is tried only when slot 15 is
                        // free and slots 0 to 14 gave no match.
                        if (blockCode[i] == BlObtainedBytes[bl1])
                        {
                            blockMatch = true;
                        }
                        else if (i == 15 && BlObtainedBytes[bl1] >= 10
                             && (T47Class.BatteryBytes.GetByte(BlObtainedAdd[bl1] + 1 + 8) == 0x4e
                             || T47Class.BatteryBytes.GetByte(BlObtainedAdd[bl1] + 1 + 8) == 0x48
                             || T47Class.BatteryBytes.GetByte(BlObtainedAdd[bl1] + 1 + 8) == 0x50))
                        {
                            //this must be the case with kit numbers with less than 7 characters
                            blockMatch = true;
                        }
                        else
                        {
                            i++;
                        }
                    }
                    else
                    {
                        i++;
                    }
                }
                if (blockMatch)
                {
                    // The slot records the block's table value, not its buffer position.
                    BlObtainedAddClear[i] = BlObtainedAdd[bl1];
                }
                else if (BlObtainedBytes[bl1] > 0)
                {
                    bSuccess = false;
                }
                // The loop stops at the first block that cannot be placed, leaving bSuccess false.
                bl2 = bSuccess && (bl1 > 0);
            } while (bl2);
            if (blFixedOver)
            {
                FixOverwrittenBlocks(BlObtainedAddClear);
            }
            //update the vectorlist
            //check all entries were found
            i = 0;
            // Slot 4 is never passed to BlockValid, free slots are skipped, and the loop stops at
            // the first invalid block; BlockValid gets the buffer position, the table value plus
            // 8.
            for (; bSuccess && (i < nbBlocks); i++)
            {
                if (i != 4
                    && BlObtainedAddClear[i] != 0xFFFF)
                {
                    bSuccess = T47Class.BlockValid(BlObtainedAddClear[i] + 8);
                }
            }
            if (bSuccess)
            {
                // Each slot is written big-endian from position 74 to 111; e.g. 0x01F5 becomes
                // 0x01 then 0xF5.
                decodeAdd = 74;
                i = 0;
                for (; i < nbBlocks; i++)
                {
                    T47Class.BatteryBytes.SetByte(decodeAdd, (byte)(BlObtainedAddClear[i] >> 8));
                    T47Class.BatteryBytes.SetByte(decodeAdd + 1, (byte)(BlObtainedAddClear[i] & 0xFF));
                    decodeAdd += 2;
                }
            }

            if (bSuccess)
            {
                // The table event uses a size of byte 73 times two plus one; the split blocks get
                // a separate event.
                T47Class.AddT47EventArgs(BATTERY_MEMORY_DEVICE.DS2433, 65, 73, T47Class.BatteryBytes.GetByte(73) * 2 + 1);
                if (blFixedOver)
                    T47Class.AddT47EventArgs(BATTERY_MEMORY_DEVICE.DS2433, 501, 509, 11);
            }
            return bSuccess;
        }

        /// <summary>
        /// Rewrites stored counters from the age that ManufactureDate gives: the seconds go to 528,
        /// the counter at offset 1 of block 92 goes up by one, and dates in blocks 70, 78, 80 and
        /// 88 are reset. Steps run in order; a missing required block, or that counter already at
        /// 0xFF, returns false with earlier writes kept, while a missing block 80 is skipped
        /// without failing.
        /// </summary>
        public bool CorrectETM()
        {
            //1 correct NS2438
            DateTime newDateOfManufacture = DateTime.Now;
            TimeSpan span = newDateOfManufacture - t47.BatteryData.ManufactureDate;

            t47.BatteryBytes.SetInt32(528, (Int32)span.TotalSeconds);
            T47Class.AddT47EventArgs(BATTERY_MEMORY_DEVICE.DS2438, 8, 528, 8);
            //2 correct ID block
            int add = t47.getBlockAddress(92);
            if ((add != 0xFFFF) && (t47.BatteryBytes.GetByte(add + 1) < 0xFF))
            {
                // The counter stops at 0xFF; at that value the else branch returns false before
                // any later step.
                t47.BatteryBytes.SetByte(add + 1, (Byte)(t47.BatteryBytes.GetByte(add + 1) + 1));
                t47.UpdateChecksum(add);
                T47Class.AddT47EventArgs(BATTERY_MEMORY_DEVICE.DS2433, add - 8, add, t47.BatteryBytes.GetByte(add));
            }
            else
                return false;
            //3 correct SDL block
            t47.BatteryBytes.SetInt32(570, 0);
            // The SetInt32 above zeroes 570 to 573, the day, hour and minute bytes that UpdateETM
            // fills.
            T47Class.AddT47EventArgs(BATTERY_MEMORY_DEVICE.DS2438, 48, 568, 8);

            //4 correct BL_ADDRESS[BLOCK1_SPECIAL_FUNCTION]
            add = t47.getBlockAddress(70);
            if (add != 0xFFFF)
            {
                // Day of initial use becomes the whole days since manufacture, so 400.7 days gives
                // 400; day of initial charge is zeroed.
                t47.SetEncryptedValue(add + 3, (UInt16)span.TotalDays, 16);
                t47.SetEncryptedValue(add + 5, 0, 16);
                t47.UpdateChecksum(add);
                T47Class.AddT47EventArgs(BATTERY_MEMORY_DEVICE.DS2433, add - 8, add, t47.BatteryBytes.GetByte(add));
            }
            else
                return false;
            //5 correct BL_ADDRESS[BLOCK3_LAST_CHARGE_DATE]
            add = t47.getBlockAddress(78);
            if (add != 0xFFFF)
            {
                t47.SetEncryptedValue(add + 5, 0, 16);
                t47.UpdateChecksum(add);
                T47Class.AddT47EventArgs(BATTERY_MEMORY_DEVICE.DS2433, add - 8, add, t47.BatteryBytes.GetByte(add));
            }
            else
                return false;

            //6 correct BL_ADDRESS[BLOCK4_LAST_RECON_DATE]
            add = t47.getBlockAddress(80);
            if (add != 0xFFFF)
            {
                t47.SetEncryptedValue(add + 3, 0, 16);
                t47.UpdateChecksum(add);
                T47Class.AddT47EventArgs(BATTERY_MEMORY_DEVICE.DS2433, add - 8, add, t47.BatteryBytes.GetByte(add));
            }

            //7 correct BL_ADDRESS[BLOCK13_BATTERY_USE_ACCM]		
            add = t47.getBlockAddress(88);
            if (add != 0xFFFF)
            {
                // Offsets 11 and 12 hold the big-endian day that UpdateETM writes as
                // DayOfEndOfService; here both are cleared.
                t47.BatteryBytes.SetByte(add + 11, 0);
                t47.BatteryBytes.SetByte(add + 12, 0);

                t47.UpdateChecksum(add);
                T47Class.AddT47EventArgs(BATTERY_MEMORY_DEVICE.DS2433, add - 8, add, t47.BatteryBytes.GetByte(add));
            }
            else
                return false;

            return true;
        }

        /// <summary>
        /// Copies two 16-bit values, read big-endian from block 90 at offsets 3-4 and 5-6, into 580
        /// and 582, then bumps counters in block 92. Returns false if either block is missing; when
        /// only block 92 is missing, the block 90 copy has already been made.
        /// </summary>
        public bool CorrectAccumulators()
        {
            //1 correct BL_ADDRESS[BLOCK12_BATTERY_CHARGE_ACCM]
            UInt16 capacity;
            int add = t47.getBlockAddress(90);
            if (add != 0xFFFF)
            {
                // Example: bytes 0x12 then 0x34 give 0x1234.
                capacity = (UInt16)((UInt16)(t47.BatteryBytes.GetByte(add + 3) << 8) | (UInt16)(t47.BatteryBytes.GetByte(add + 4)));
                t47.BatteryBytes.SetInt16(580, (Int16)capacity);

                capacity = (UInt16)((UInt16)(t47.BatteryBytes.GetByte(add + 5) << 8) | (UInt16)(t47.BatteryBytes.GetByte(add + 6)));
                t47.BatteryBytes.SetInt16(582, (Int16)capacity);

                T47Class.AddT47EventArgs(BATTERY_MEMORY_DEVICE.DS2438, 56, 576, 8);
            }
            else
                return false;

            //2 correct BL_ADDRESS[BLOCK13_BATTERY_USE_ACCM]
            add = t47.getBlockAddress(92);
            if (add != 0xFFFF)
            {
                // Offset 4 is bumped for a CCA error and offset 5 for a DCA error; each stops at
                // 0xFF without failing, unlike the offset-1 counter in CorrectETM.
                if (IsCCAError)
                {
                    byte counter = t47.BatteryBytes.GetByte(add + 4);
                    if (counter < 0xff)
                    {
                        t47.BatteryBytes.SetByte(add + 4, (byte)(counter + 1));
                    }
                }
                if (IsDCAError)
                {
                    byte counter = t47.BatteryBytes.GetByte(add + 5);
                    if (counter < 0xff)
                    {
                        t47.BatteryBytes.SetByte(add + 5, (byte)(counter + 1));
                    }
                }
                // The checksum and event run even when neither flag is set.
                t47.UpdateChecksum(add);
                T47Class.AddT47EventArgs(BATTERY_MEMORY_DEVICE.DS2433, add - 8, add, t47.BatteryBytes.GetByte(add));
            }
            else
                return false;
            return true;
        }

        /// <summary>
        /// Moves stored times onto a new counter equal to the age since ManufactureDate, keeping
        /// each time's distance from the old ETM value where possible. Returns false, writing
        /// nothing, when ManufactureDate equals the epoch value tested below or is not before now;
        /// otherwise returns true even if some blocks are missing or invalid and get skipped.
        /// </summary>
        public bool UpdateETM()
        {
            bool bRet = false;
            DateTime NewDateOfManufacture = DateTime.Now;
            TimeSpan span;
            int newETMSec = 0;
            UInt16 newETMDay = 0x0000;

            if (t47.BatteryData.ManufactureDate == new DateTime(1970, 1, 1, 0, 0, 0, 0))
            {
                // Date of Manufacture was not supported by T47 pro.
                bRet = false;
            }
            else
            {
                bRet = (NewDateOfManufacture > t47.BatteryData.ManufactureDate);
            }

            if (bRet)
            {
                span = NewDateOfManufacture.Subtract(t47.BatteryData.ManufactureDate);

                newETMSec = (int)span.TotalSeconds;

                // Integer division; e.g. 10,000,000 seconds gives day 115.
                newETMDay = (UInt16)(newETMSec / 86400);

                //1 correct NS2438
                t47.BatteryBytes.SetInt32(528, (Int32)span.TotalSeconds);
                T47Class.AddT47EventArgs(BATTERY_MEMORY_DEVICE.DS2438, 8, 528, 8);
            }

            if (bRet)
            {
                // TotalLastKnownSec is shifted onto the new counter, then split into days, hours
                // and minutes; e.g. 200,000 seconds gives day 2, hour 7 and minute 33, with the 20
                // leftover seconds dropped.
                int totalSec = (int)(t47.BatteryData.TotalLastKnownSec);
                AdjustSecToNewETM(ref totalSec, newETMSec);
                Int32 secIndex32 = totalSec;

                //2 correct SDL block
                UInt16 day = (UInt16)(secIndex32 / 86400);
                secIndex32 -= (day * 86400);
                Byte hour = (Byte)(secIndex32 / 3600);
                secIndex32 -= (hour * 3600);
                Byte min = (Byte)(secIndex32 / 60);

                t47.BatteryBytes.SetInt16(570, (Int16)day);
                t47.BatteryBytes.SetByte(572, hour);
                t47.BatteryBytes.SetByte(573, min);

                T47Class.AddT47EventArgs(BATTERY_MEMORY_DEVICE.DS2438, 48, 568, 8);
            }

            //2 correct BL_ADDRESS[BLOCK1_SPECIAL_FUNCTION]
            UInt16 DayOfInitialUse;
            UInt16 DayOfInitialCharge;
            int add = t47.getBlockAddress(70);
            // Unlike the other blocks, this one is also skipped while IsVectorTableError is set,
            // and it needs both days to be valid.
            if (add != 0xFFFF && bRet != false && !IsVectorTableError && t47.BatteryData.IsValid(t47.BatteryData.DayOfInitialUse) && t47.BatteryData.IsValid(t47.BatteryData.DayOfInitialCharge))
            {
                DayOfInitialUse = (UInt16)(int)t47.BatteryData.DayOfInitialUse;
                DayOfInitialCharge = (UInt16)(int)t47.BatteryData.DayOfInitialCharge;
                AdjustDayToNewETM(ref DayOfInitialUse, newETMDay);
                AdjustDayToNewETM(ref DayOfInitialCharge, newETMDay);

                t47.SetEncryptedValue(add + 3, DayOfInitialUse, 16);
                t47.SetEncryptedValue(add + 5, DayOfInitialCharge, 16);
                t47.UpdateChecksum(add);
                T47Class.AddT47EventArgs(BATTERY_MEMORY_DEVICE.DS2433, add - 8, add, t47.BatteryBytes.GetByte(add));
            }

            //3 correct BL_ADDRESS[BLOCK3_LAST_CHARGE_DATE]
            add = t47.getBlockAddress(78);
            if (add != 0xFFFF && bRet != false && t47.BatteryData.IsValid(t47.BatteryData.DayOfLastCharge))
            {
                UInt16 DayOfLastCharge = (UInt16)(int)t47.BatteryData.DayOfLastCharge;
                AdjustDayToNewETM(ref DayOfLastCharge, newETMDay);

                t47.SetEncryptedValue(add + 5, DayOfLastCharge, 16);
                t47.UpdateChecksum(add);
                T47Class.AddT47EventArgs(BATTERY_MEMORY_DEVICE.DS2433, add - 8, add, t47.BatteryBytes.GetByte(add));
            }

            //4 correct BL_ADDRESS[BLOCK4_LAST_RECON_DATE]
            add = t47.getBlockAddress(80);
            if (add != 0xFFFF && bRet != false && t47.BatteryData.IsValid(t47.BatteryData.DayOfLastReconditioning))
            {
                UInt16 DayOfLastReconditioning = (UInt16)(int)t47.BatteryData.DayOfLastReconditioning;
                AdjustDayToNewETM(ref DayOfLastReconditioning, newETMDay);

                t47.SetEncryptedValue(add + 3, DayOfLastReconditioning, 16);
                t47.UpdateChecksum(add);
                T47Class.AddT47EventArgs(BATTERY_MEMORY_DEVICE.DS2433, add - 8, add, t47.BatteryBytes.GetByte(add));
            }

            //5 correct BL_ADDRESS[BLOCK13_BATTERY_USE_ACCM]		
            add = t47.getBlockAddress(88);
            // Written back big-endian at offsets 11 and 12, the bytes CorrectETM clears.
            if (add != 0xFFFF && bRet != false && t47.BatteryData.IsValid(t47.BatteryData.DayOfEndOfService))
            {
                UInt16 DayOfEndOfService = (UInt16)(int)t47.BatteryData.DayOfEndOfService;
                AdjustDayToNewETM(ref DayOfEndOfService, newETMDay);

                t47.BatteryBytes.SetByte(add + 11, (byte)(DayOfEndOfService >> 8));
                t47.BatteryBytes.SetByte(add + 12, (byte)(DayOfEndOfService & 0xFF));
                t47.UpdateChecksum(add);
                T47Class.AddT47EventArgs(BATTERY_MEMORY_DEVICE.DS2433, add - 8, add, t47.BatteryBytes.GetByte(add));
            }
            return bRet;
        }

        /// <summary>
        /// ETM is the old counter in seconds, and a nonzero value below it keeps its distance from
        /// it. With ETM 1,000,000, value 900,000 and a new counter of 500,000, delta is 100,000 and
        /// the value becomes 400,000. If the new counter does not exceed that distance the value is
        /// left alone, then any value above the new counter is clamped to it: a new counter of
        /// 50,000 gives 50,000.
        /// </summary>
        private void AdjustSecToNewETM(ref int pSecValue, int NewETMSec)
        {
            int deltaSec = (int)t47.BatteryData.ETM;
            if ((pSecValue != 0) && (deltaSec > pSecValue))
            {
                int delta = deltaSec - pSecValue;
                if (NewETMSec > delta)
                {
                    pSecValue = NewETMSec - delta;
                }
            }
            if (NewETMSec < pSecValue)
            {
                pSecValue = NewETMSec;
            }
        }

        /// <summary>
        /// The same rule in days, with the old counter converted from seconds to whole days; e.g.
        /// an ETM of 8,640,000 seconds is day 100, so a stored day 90 with new day 50 becomes 40.
        /// </summary>
        private void AdjustDayToNewETM(ref UInt16 pDayValue, UInt16 NewETMDay)
        {
            UInt16 deltaDay = (UInt16)(((int)t47.BatteryData.ETM) / 86400d);
            if ((pDayValue != 0) && (deltaDay > pDayValue))
            {
                UInt16 delta = (UInt16)(deltaDay - pDayValue);
                if (NewETMDay > delta)
                {
                    pDayValue = (UInt16)(NewETMDay - delta);
                }
            }
            if (NewETMDay < pDayValue)
            {
                pDayValue = NewETMDay;
            }
        }
        #endregion

        /// <summary>
        /// Fills derived fields of a stored row from its date strings; AgeInDays and
        /// DaysSinceInitialUse stay unchanged when the parsed date equals the initial value Utils
        /// tests for, and fractional days are dropped.
        /// </summary>
        public void performBatteryCalculations(BatteryRow batteryRow)
        {
            //Fill the DateOfReading
            batteryRow.DateOfRead = DateTime.Now.ToLocalTime().ToString();
            //First: Calculate the age in days of the battery
            if (!Utils.IsDateTimeEqualInitialValue(DateTime.Parse(batteryRow.DateOfManufacture)))
            {
                // DateTime.Parse throws if either stored date is not parseable. The age is counted
                // from the manufacture date.
                batteryRow.AgeInDays = (int)DateTime.Now.Subtract(DateTime.Parse(batteryRow.DateOfManufacture)).TotalDays;
            }

            // Always reset to 0 here.
            batteryRow.DaysSinceLastRead = 0;
            //Second: Calculate the number of days since initial use
            if (!Utils.IsDateTimeEqualInitialValue(DateTime.Parse(batteryRow.DateOfInitialUse)))
            {
                batteryRow.DaysSinceInitialUse = (int)DateTime.Now.Subtract(DateTime.Parse(batteryRow.DateOfInitialUse)).TotalDays;
            }
            
        }

        #region Analyse and Correct
        /// <summary>
        /// Returns 0 when any of the six inputs is unsupported or invalid, or when calibration is
        /// already needed. Otherwise it turns the remaining histogram into an average capacity and
        /// looks up a weight. It then divides the cycles left by the cycles per day, capped by the
        /// days left in a 30-day window.
        /// </summary>
        private int calculateDaysUntilNextCalibration()
        {
            UInt32 estimatedDaysUntilNextReconditioning = 0;

            Object[] requiredParameter = { T47Class.BatteryData.RemainingHistogram, T47Class.BatteryData.RecondWeights, T47Class.BatteryData.DaysInService, T47Class.BatteryData.TotalChargeCycles, T47Class.BatteryData.NonIMPRESCycles, T47Class.BatteryData.DaysSinceLastCalibration };

            foreach (Object tabToken in requiredParameter)
            {
                if (!T47Class.BatteryData.IsSupported(tabToken) || !T47Class.BatteryData.IsValid(tabToken))
                {
                    // The field is listed as an error unless DayOfLastReconditioning is both valid
                    // and 0.
                    if (((int)T47Class.BatteryData.DayOfLastReconditioning != 0) || !(T47Class.BatteryData.IsValid(T47Class.BatteryData.DayOfLastReconditioning)))
                        T47Class.BatteryData.ErrorFieldList += "EstimatedDaysUntilNextReconditioning#";
                    return (int)estimatedDaysUntilNextReconditioning;
                }
            }
            if (IsCalibrationNeeded)
            {
                return (int)estimatedDaysUntilNextReconditioning;
            }
            double avCapacity = 0;
            double dblTemp = 0;
            double avgCyclesPerDay = 0;
            UInt32 dischargeCycleRemaining = 0;
            int histSum = 0;
            int i;
            // Bin i counts at the midpoint 10*i+5, so the weighted mean lies between 5 and 95 and
            // index stays in 0 to 9. Example: 3 counts in bin 9 and 1 in bin 7 give (285+75)/4 =
            // 90, index 9.
            for (i = 0; i < 10; i++)
            {
                dblTemp += (int)T47Class.BatteryData.RemainingHistogram[i] * (10 * i + 5);
                histSum += (int)T47Class.BatteryData.RemainingHistogram[i];
            }
            // An all-zero histogram defaults to 95, index 9, and never divides by its zero sum.
            if (dblTemp == 0)
            {
                avCapacity = 95;
            }
            else
                avCapacity = dblTemp / histSum;
            int index = (int)(avCapacity / 10);
            if ((int)T47Class.BatteryData.RecondWeights[index] != 0)
            {
                // Integer division; a zero weight leaves no cycles remaining, which yields 0 days
                // unless the daily rate is at or below 0.001.
                dischargeCycleRemaining = (UInt32)((int)T47Class.BatteryData.RecondTrigger / ((int)T47Class.BatteryData.RecondWeights[index]));
            }
            else
            {
                dischargeCycleRemaining = 0;
            }
            // With zero days in service, the total cycle count itself is used as the daily rate.
            if ((int)T47Class.BatteryData.DaysInService > 0)
            {
                avgCyclesPerDay = ((float)((int)T47Class.BatteryData.TotalChargeCycles + (int)T47Class.BatteryData.NonIMPRESCycles)) / ((float)((int)T47Class.BatteryData.DaysInService));
            }
            else
            {
                avgCyclesPerDay = ((float)((int)T47Class.BatteryData.TotalChargeCycles + (int)T47Class.BatteryData.NonIMPRESCycles));
            }
            // Rates at or below 0.001 cycles per day give 1 day instead of a huge quotient.
            if (avgCyclesPerDay > 0.001)
                estimatedDaysUntilNextReconditioning = (UInt32)(dischargeCycleRemaining / avgCyclesPerDay);
            else
                estimatedDaysUntilNextReconditioning = 1;
            // Added an hard limit of 30 days before showing maximum number of days until next reconditioning
            UInt32 minDays = (UInt32)(30 - Math.Min(30, (int)T47Class.BatteryData.DaysSinceLastCalibration));

            // The cap is 30 minus the days since last calibration, never below 0. Example: trigger
            // 100 and weight 4 give 25 cycles; 60 cycles over 120 days is 0.5 a day, so 50 days,
            // capped to 20 when 10 days have passed.
            return (int)Math.Min(estimatedDaysUntilNextReconditioning, minDays);

        }
        /// <summary>
        /// Builds RecommendationId as "0" or a '+'-joined list of codes: 1 when calibration is
        /// needed, 2 above the charger high limit, 3 below the low limit, e.g. "1+2". The limits
        /// are compared here without the supported and valid checks that CheckBatteryTemperature
        /// applies.
        /// </summary>
        private void calculateRecommendations()
        {
            if (T47Class.BatteryData == null)
                return;

            T47Class.BatteryData.RecommendationId = "0"; //initialization : no error
            if (IsCalibrationNeeded)
            {
                T47Class.BatteryData.RecommendationId = "1";
            }
            if (((float)T47Class.BatteryData.Temperature) > ((float)T47Class.BatteryData.ChargerHighTemperature))
            { if (T47Class.BatteryData.RecommendationId == "0") T47Class.BatteryData.RecommendationId = "2"; else T47Class.BatteryData.RecommendationId += "+2"; }
            if (((float)T47Class.BatteryData.Temperature) < ((float)T47Class.BatteryData.ChargerLowTemperature))
            { if (T47Class.BatteryData.RecommendationId == "0") T47Class.BatteryData.RecommendationId = "3"; else T47Class.BatteryData.RecommendationId += "+3"; }
        }
        #endregion
        #region private function
        /// <summary>
        /// Cuts everything after the last digit, so "AB12C" becomes "AB12". A string with no
        /// digits, or whose only digit is its first character, comes back unchanged because len
        /// stays 0, and an empty string is returned as-is.
        /// </summary>
        private string KitNumberConverter(string kitnumber)
        {
            int len = 0;
            if (kitnumber.Length > 0)
            {
                char[] charlist = kitnumber.ToCharArray();
                for (int i = charlist.Length - 1; i >= 0; i--)
                {
                    if (Char.IsNumber(charlist[i]))
                    {
                        len = i;
                        break;
                    }
                }

                if (len == 0)
                    return kitnumber;
                else
                    return kitnumber.Substring(0, len + 1);
            }
            else
            {
                return kitnumber;
            }
        }
        #endregion
    }
}
