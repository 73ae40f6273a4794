/*
 * Checks the full decode T47.ToBatteryData and the light decode AnalyseSNand2438 against
 * ImageBuilder images. The default image is decoded field by field. The other tests drop, change
 * or corrupt one part to show which fields become unsupported, invalid or an error. Missing data
 * goes to UnsupportedFieldList, while faults go to ErrorFieldList and set IsError. IsSupported and
 * IsValid answer for a single value. Block addressing, checksums, encrypted writes, queued writes
 * and the OTA serial and ESN readers are also called directly.
 */
using System;
using Xunit;

namespace Pritatro.FleetManagement.Utils.Tests
{
    public class DecodeTests
    {
        /// <summary>
        /// Decodes the default image with one change applied.
        /// </summary>
        static BatteryData Decode(Action<ImageBuilder> change)
        {
            return new T47(ImageBuilder.With(change)).ToBatteryData();
        }

        [Fact]
        public void DecodesAWholeImage()
        {
            BatteryData data = new T47(new ImageBuilder().Build()).ToBatteryData();

            Assert.False(data.IsError, data.ErrorFieldList);
            // This is the 8 ID bytes 23 11 22 33 44 55 66 99 read in reverse as hex.
            Assert.Equal("9966554433221123", data.OriginalSerialNumber);
            Assert.Equal(ImageBuilder.Made, data.ManufactureDate);
            Assert.Equal(ImageBuilder.Made.AddDays(10), data.DateOfFirstUse);
            Assert.Equal(12, (int)data.DayOfInitialCharge);
            Assert.Equal(-7f, (float)data.ChargerLowTemperature);
            Assert.Equal(46f, (float)data.ChargerHighTemperature);
            Assert.Equal((int)T47Constant.ChemistryEnum.NiMH, (int)data.Chemistry);
            Assert.Equal(7.2f, (float)data.AutoRecondVolt, 3);
            Assert.Equal("2+616", data.ChargeStatus);
            Assert.Equal(1.1f, (float)data.SoftwareVersion);
            Assert.Equal(1, (int)data.TotalReverts);
            Assert.Equal(390, (int)data.DayOfLastCharge);
            Assert.Equal(3, (int)data.CalibrationCycles);
            // This is the ETM's 400 days less the 380 at offset 3 of block 80.
            Assert.Equal(20, (int)data.DaysSinceLastCalibration);
            Assert.Equal(100, (int)data.RecondTrigger);
            // One encrypted byte of 20 over 0.02 ohm: 20000 / 40.96 mAh.
            Assert.Equal(488, (int)data.TopOffCapacity);
            Assert.Equal(4, data.RecondWeights[9]);
            // Bin 0 holds the running total 30, so it keeps 30 - 30 of its own.
            Assert.Equal(new[] { 0, 30, 0, 0, 0, 0, 0, 0, 0, 0 }, data.AddedHistogram);
            Assert.Equal(30, (int)data.TotalChargeCycles);
            Assert.Equal(10, data.RemainingHistogram[5]);
            Assert.Equal(200, (int)data.DayOfEndOfService);
            Assert.Equal(6, (int)data.NonIMPRESCycles);
            Assert.Equal(2, (int)data.ETMError);
            Assert.Equal("NNTN7033", data.KitNumber);
            Assert.Equal(25.5f, (float)data.Temperature);
            Assert.Equal(7.5f, (float)data.Voltage);
            // 400 * 86400 seconds at 528, counted in days.
            Assert.Equal(400.0, data.BatteryAgeTotalDaysETM);
            // This is the ETM's 400 days less the last known day 395 at 570.
            Assert.Equal(5, (int)data.DaysSinceRemoval);
            // ICA 100 over 0.02 ohm is 2441 mAh, less 5% of the 2319 mAh potential capacity for the
            // first of the 10 days since the last charge and 0.3% for each of the other 9.
            Assert.Equal(2441 - 178, (int)data.CapacityMAH);
            Assert.Equal(2000, (int)data.RatedCapacity);
            // 2263 of 2000 mAh is capped at 100%.
            Assert.Equal(100, (int)data.RemainingCapacityRatio);
            Assert.Equal((int)T47Constant.SpecEnum.T47NFPA, data.BatteryTypeID);
        }

        [Fact]
        public void ListsMissingBlocksAsUnsupportedAndCorruptOnesAsInvalid()
        {
            ImageBuilder builder = new ImageBuilder();
            // Dropping block 96 leaves KitNumber null and the type falls back to T47Std. Dropping
            // block 80 makes its reconditioning fields unsupported.
            builder.Remove(96);
            builder.Remove(80);
            byte[] image = builder.Build();
            // Flipping a bit after Build breaks the checksums of blocks 78 and 88 but leaves their
            // size bytes as they were.
            image[builder.Block(78) + 1] ^= 1;
            image[builder.Block(88) + 1] ^= 1;

            BatteryData data = new T47(image).ToBatteryData();

            // Neither a corrupt cycle block nor a corrupt end-of-service block is an error.
            Assert.False(data.IsError, data.ErrorFieldList);
            Assert.Equal((int)T47Constant.SpecEnum.T47Std, data.BatteryTypeID);
            // Here the capacity is the bare 2441 from the ICA. With block 80 present, the next
            // test shows the same corruption of block 78 is a CurrentCharge error.
            Assert.Equal(2441, (int)data.CapacityMAH);
            Assert.Null(data.KitNumber);
            Assert.False(data.IsSupported(data.DayOfLastReconditioning));
            Assert.Contains("TotalReconditioningCycles#", data.UnsupportedFieldList);
            Assert.False(data.IsValid(data.DayOfLastCharge));
            Assert.True(data.IsSupported(data.DayOfLastCharge));
            Assert.False(data.IsValid(data.DayOfEndOfService));
            Assert.True(data.IsSupported(data.DayOfEndOfService));
        }

        [Fact]
        public void ACorruptBlockFeedingTheCapacityIsAnError()
        {
            ImageBuilder builder = new ImageBuilder();
            byte[] image = builder.Build();
            image[builder.Block(78) + 1] ^= 1;

            BatteryData data = new T47(image).ToBatteryData();

            Assert.True(data.IsError);
            Assert.Equal("CurrentCharge#", data.ErrorFieldList);
            Assert.False(data.IsValid(data.CapacityMAH));
        }

        [Fact]
        public void RejectsAShortImage()
        {
            BytesBuilder bytes = new BytesBuilder();
            // 583 bytes, one short of the 584-byte image. Both decodes flag an error, and the
            // light one leaves the serial number unset.
            bytes.Add(new ImageBuilder().Build(), 0, 583);
            T47 t = new T47(bytes);

            Assert.True(t.ToBatteryData().IsError);
            t.AnalyseSNand2438();
            Assert.True(t.BatteryData.IsError);
            Assert.Null(t.BatteryData.OriginalSerialNumber);
        }

        [Fact]
        public void LightDecodeReadsTheSerialAndTheDS2438Page()
        {
            T47 t = new T47(new ImageBuilder().Build());
            t.AnalyseSNand2438();

            // The light decode still gives capacity, temperature and the page values without
            // reading the blocks it skips.
            Assert.False(t.BatteryData.IsError);
            Assert.Equal("9966554433221123", t.BatteryData.OriginalSerialNumber);
            Assert.Equal(25.5f, (float)t.BatteryData.Temperature);
            Assert.Equal(2441, (int)t.BatteryData.CapacityMAH);
            Assert.Equal(395, (int)t.BatteryData.LastKnownDay);
            Assert.Equal(100000, (int)t.BatteryData.TotalCapacityAdded);
        }

        [Fact]
        public void WorksOnBlocks()
        {
            T47 t = new T47(new ImageBuilder().Build());
            t.ToBatteryData();
            int block = t.getBlockAddress(78);

            // Block 78 is slot 6. It follows slots 18 down to 7, whose sizes sum to 154, so its
            // image index is 8 + 104 + 154 = 266.
            Assert.Equal(8 + 104 + 11 + 4 + 4 + 10 + 23 + 7 + 13 + 15 + 22 + 22 + 12 + 11, block);
            Assert.True(t.BlockValid(block));
            Assert.False(t.BlockValid(ushort.MaxValue));
            // The 19 vectors run from 66 to 102, and a vector past them gives ushort.MaxValue.
            Assert.Equal(ushort.MaxValue, t.getBlockAddress(114));

            // Writing the encrypted value leaves the checksum stale until UpdateChecksum is
            // called.
            t.SetEncryptedValue(block + 5, 1234, 16);
            Assert.False(t.BlockValid(block));
            t.UpdateChecksum(block);
            Assert.True(t.BlockValid(block));
            // Offset 5 of block 78 is the day of last charge, 390 in the builder, and the new
            // value survives a fresh decode.
            Assert.Equal(1234, (int)new T47(t.BatteryBytes.GetBytes()).ToBatteryData().DayOfLastCharge);
        }

        [Fact]
        public void QueuesEachWriteOnce()
        {
            T47 t = new T47();
            t.AddT47EventArgs(BATTERY_MEMORY_DEVICE.DS2438, 8, 528, 8);
            t.AddT47EventArgs(BATTERY_MEMORY_DEVICE.DS2438, 8, 528, 8);
            // The Region takes part in equality, so the DS2433 request is kept while the repeated
            // DS2438 one is not.
            t.AddT47EventArgs(BATTERY_MEMORY_DEVICE.DS2433, 8, 528, 8);

            Assert.Equal(2, t.WrittingDataEventArgsCollection.Count);
            Assert.Equal(BATTERY_MEMORY_DEVICE.DS2433, t.WrittingDataEventArgsCollection[1].Region);
        }

        [Fact]
        public void ReadsAnOTASerialNumberAndARadioESN()
        {
            BytesBuilder bytes = new BytesBuilder();
            bytes.Add(new byte[] { 0, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, (byte)'7', (byte)'A', 0, 0, 0, 0, 0, 0, 0, 0 }, 0, 17);

            // The six bytes from offset 1 are read in reverse as hex.
            Assert.Equal("060504030201", new T47().GetSerialNumberOTA(bytes, 1));
            // This reads the text "7A" that starts at offset 7 and is followed by zero bytes.
            Assert.Equal("7A", new T47().GetRadioESN(bytes, 7));
        }

        [Theory]
        [InlineData((int)T47Constant.ChemistryEnum.LiIon, 0x32, "6+648")]
        [InlineData((int)T47Constant.ChemistryEnum.LiIon, 0xF1, "5+600")]
        [InlineData((int)T47Constant.ChemistryEnum.NiMH, 0x04, "4+600")]
        public void RemapsTheChargeStatusOfLiIonPacks(int chemistry, int status, string expected)
        {
            // Byte 1 of block 72 sets the chemistry, and byte 2 of block 74 is the status byte
            // that the charge status string is built from.
            BatteryData data = Decode(b => { b.Byte(72, 1, chemistry); b.Byte(74, 2, status); });

            Assert.Equal(expected, data.ChargeStatus);
        }

        [Fact]
        public void TheMarker1111SkipsTheSelfDischarge()
        {
            // With 0x11 in both 560 and 561, the 178 mAh of self-discharge is not taken off.
            BatteryData data = Decode(b => { b.Bytes.SetByte(560, 0x11); b.Bytes.SetByte(561, 0x11); });

            Assert.Equal(2441, (int)data.CapacityMAH);
        }

        [Fact]
        public void AZeroSenseResistorInvalidatesTheCapacities()
        {
            // With a zero resistor, every capacity derived from it is marked invalid and
            // CurrentCharge is an error.
            BatteryData data = Decode(b => b.Bytes.SetInt16(576, 0));

            Assert.True(data.IsError);
            Assert.Contains("CurrentCharge#", data.ErrorFieldList);
            Assert.Equal(0, (int)data.CapacityMAH);
            Assert.False(data.IsValid(data.ICA_MAH));
            Assert.False(data.IsValid(data.CCA));
            Assert.False(data.IsValid(data.PotentialCapacity));
        }

        [Fact]
        public void AnOldChargerCannotReportTheCharge()
        {
            // Block 76 holds 0x21 and 0x1A by default. With 0x01 and 0x12 both charge fields read
            // 0 and are listed as unsupported, not as errors.
            BatteryData data = Decode(b => { b.Byte(76, 1, 0x01); b.Byte(76, 2, 0x12); });

            Assert.Equal(0, (int)data.CapacityMAH);
            Assert.Equal(0, (int)data.DaysSinceRemoval);
            Assert.EndsWith("CurrentCharge#DaysSinceRemovalFromCharger#", data.UnsupportedFieldList);
        }
    }
}
