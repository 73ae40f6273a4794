/*
 * Builds OTA reports by hand, decodes them with ToBatteryData for each TaskType and runs
 * AnalyseOTA over them. Report puts the key bytes at 4 as the serial number, with a static area
 * and a dynamic area at offsets the caller picks. Words are encrypted under the same key with
 * Encrypt.EncryptData. The values copy ImageBuilder's battery, so the decoded figures match those
 * in DecodeTests apart from the temperature. The report length has to fit the task type.
 */
using System;
using Xunit;

namespace Pritatro.FleetManagement.Utils.Tests
{
    public class OTATests
    {
        /// <summary>
        /// These six bytes are both the serial number and the encryption key.
        /// </summary>
        static readonly byte[] Key = { 0x11, 0x22, 0x33, 0x44, 0x55, 0x66 };

        /// <summary>
        /// A report of the given length with the serial number at 4, the static area at staticAt and
        /// the dynamic area at dynamicAt (-1 for none), holding the same battery as ImageBuilder,
        /// but at -15.5 degrees.
        /// </summary>
        static BytesBuilder Report(int length, int staticAt, int dynamicAt)
        {
            BytesBuilder r = new BytesBuilder();
            r.Add(new byte[length], 0, length);
            // Encrypted values decode correctly only if the decoder takes its key from these
            // bytes.
            for (int i = 0; i < 6; i++) r.SetByte(4 + i, Key[i]);
            if (staticAt >= 0)
            {
                r.SetByte(staticAt, (byte)T47Constant.ChemistryEnum.NiMH);
                for (int i = 0; i < 8; i++) r.SetByte(staticAt + 1 + i, (byte)"NNTN7033"[i]);
                // These are the rated-capacity and charger-limit bytes of ImageBuilder's page 0,
                // with 81 and 214 at 19 and 20, in the reverse of their page order.
                r.SetByte(staticAt + 13, 80);
                r.SetByte(staticAt + 14, 0x1A);
                Word(r, staticAt + 15, (ImageBuilder.Made - new DateTime(1970, 1, 1)).Days);
                Word(r, staticAt + 17, 10);
                r.SetByte(staticAt + 19, 81);
                r.SetByte(staticAt + 20, 214);
            }
            if (dynamicAt >= 0)
            {
                // The 2000 here is the same sense resistor value the image keeps at 576, and the
                // ICA 100 follows it.
                r.SetInt16(dynamicAt, 2000);
                r.SetByte(dynamicAt + 2, 100);
                r.SetByte(dynamicAt + 3, (byte)Encrypt.EncryptData(95, 8, Key));
                r.SetByte(dynamicAt + 4, 50);
                r.SetByte(dynamicAt + 5, 3);
                Word(r, dynamicAt + 6, 390);
                for (int i = 0; i < 10; i++) r.SetByte(dynamicAt + 10 + i, 4);
                Word(r, dynamicAt + 20, 100);
                r.SetInt16(dynamicAt + 22, 6);
                r.SetByte(dynamicAt + 26, (byte)T47Constant.LEDPattern.Backup);
                r.SetByte(dynamicAt + 27, 0x12);
                // These two bytes give the report's -15.5 degrees, where the image has 25.5.
                r.SetByte(dynamicAt + 30, 0x80);
                r.SetByte(dynamicAt + 31, 0xF0);
                r.SetInt16(dynamicAt + 34, 30);
                r.SetInt16(dynamicAt + 62, 10);
                Word(r, dynamicAt + 72, 380);
                // ETM in seconds and last known day 395, as on the image's page.
                r.SetInt32(dynamicAt + 74, 400 * 86400);
                r.SetInt16(dynamicAt + 78, 395);
                // The remaining capacity ratio is carried in the report itself.
                r.SetByte(dynamicAt + 80, 90);
            }
            return r;
        }

        static void Word(BytesBuilder r, int at, int value)
        {
            r.SetInt16(at, (short)Encrypt.EncryptData((ushort)value, 16, Key));
        }

        [Fact]
        public void DecodesEachTypeOfReport()
        {
            BatteryData data = new T47(Report(112, 10, 31)).ToBatteryData(OTAConstant.TaskType.StaticDynamic);

            Assert.False(data.IsError, data.ErrorFieldList);
            // The key bytes 11 to 66 are read in reverse as hex, with a zero byte on each side.
            Assert.Equal("00665544332211" + "00", data.OriginalSerialNumber);
            Assert.Equal((int)T47Constant.ChemistryEnum.NiMH, (int)data.Chemistry);
            Assert.Equal("NNTN7033", data.KitNumber);
            Assert.Equal(2000, (int)data.RatedCapacity);
            Assert.Equal(1.1f, (float)data.SoftwareVersion);
            Assert.Equal(ImageBuilder.Made, data.ManufactureDate);
            Assert.Equal(-15.5f, (float)data.Temperature);
            // The same battery as the image: 2441 mAh less 178 mAh of self-discharge.
            Assert.Equal(2441 - 178, (int)data.CapacityMAH);
            // The ratio is the report's 90, not the 100 that the image caps from the capacity.
            Assert.Equal(90, (int)data.RemainingCapacityRatio);
            Assert.Equal(4, data.RecondWeights[9]);
            Assert.Equal(30, (int)data.TotalChargeCycles);
            Assert.Equal(10, data.RemainingHistogram[5]);
            Assert.Equal(400 * 86400, (int)data.ETM);
            Assert.Equal(5, (int)data.DaysSinceRemoval);
            Assert.Equal("2+616", data.ChargeStatus);

            // A static-only report of 32 bytes has no ETM, so ETM decodes as 0.
            data = new T47(Report(32, 10, -1)).ToBatteryData(OTAConstant.TaskType.StaticOnly);
            Assert.False(data.IsError, data.ErrorFieldList);
            Assert.Equal(ImageBuilder.Made, data.ManufactureDate);
            Assert.Equal(10, (int)data.DayOfInitialUse);
            Assert.Equal(0, (int)data.ETM);

            // A dynamic-only report still gives the ICA and the calibration days.
            data = new T47(Report(92, -1, 10)).ToBatteryData(OTAConstant.TaskType.DynamicOnly);
            Assert.False(data.IsError, data.ErrorFieldList);
            Assert.Equal(2441, (int)data.ICA_MAH);
            Assert.Equal(20, (int)data.DaysSinceLastCalibration);
            // No manufacture date, so no age is counted.
            Assert.Equal(0, (int)data.BatteryAgeTotalDaysPC);

            // One byte past 112 turns a StaticDynamic report into an error.
            Assert.True(new T47(Report(113, 10, 31)).ToBatteryData(OTAConstant.TaskType.StaticDynamic).IsError);
        }

        [Fact]
        public void AnUnknownLEDPatternIsAnError()
        {
            BytesBuilder report = Report(92, -1, 10);
            // Offset 26 of the dynamic area is the LED pattern, and 0x55 is outside the known
            // patterns.
            report.SetByte(10 + 26, 0x55);

            BatteryData data = new T47(report).ToBatteryData(OTAConstant.TaskType.DynamicOnly);

            Assert.True(data.IsError);
            // The unknown value is kept as read, and only LEDStatusType is listed as an error.
            Assert.Equal(0x55, (int)data.ChargerLEDStatus);
            Assert.Equal("LEDStatusType#", data.ErrorFieldList);
        }

        [Fact]
        public void AnalysesAReport()
        {
            T47DataCorrection correction = new T47DataCorrection { T47Class = new T47(Report(112, 10, 31)) };
            // The report is analysed in the task type it was built for.
            correction.AnalyseOTA(OTAConstant.TaskType.StaticDynamic);

            Assert.False(correction.T47Class.BatteryData.IsError, correction.T47Class.BatteryData.ErrorFieldList);
            // The report's -15.5 degrees sets IsTooColdToCharge, and that gives recommendation
            // "3".
            Assert.True(correction.IsTooColdToCharge);
            Assert.Equal("3", correction.T47Class.BatteryData.RecommendationId);
            // 25 cycles left at 36 cycles in 390 days, capped at 30 less the 20 days since the last
            // reconditioning.
            Assert.Equal(10, correction.T47Class.BatteryData.EstimatedDaysUntilNextReconditioning);

            // A dynamic-only report has no manufacture date.
            correction = new T47DataCorrection { T47Class = new T47(Report(92, -1, 10)) };
            correction.AnalyseOTA(OTAConstant.TaskType.DynamicOnly);

            // Without a manufacture date the errors begin with DateOfManufacture and
            // CurrentCharge, and no recommendation is made.
            Assert.True(correction.T47Class.BatteryData.IsError);
            Assert.StartsWith("DateOfManufacture#CurrentCharge#", correction.T47Class.BatteryData.ErrorFieldList);
            Assert.Null(correction.T47Class.BatteryData.RecommendationId);
        }
    }
}
