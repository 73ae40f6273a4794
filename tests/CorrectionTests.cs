/*
 * Runs T47DataCorrection over images from ImageBuilder and checks what it finds and what it
 * changes. Each test wraps an image in a T47 through Correction, then calls Analyse,
 * AnalyseWithError or a single repair. It then checks the flags, the decoded BatteryData, the
 * bytes and the writes queued in WrittingDataEventArgsCollection. Each repair is called on a T47
 * that has first been decoded or analysed (Analyse, AnalyseSNand2438 or ToBatteryData). Decoding
 * the repaired bytes again through a fresh T47 shows that the change is held in the image itself.
 */
using System;
using System.Linq;
using Xunit;

namespace Pritatro.FleetManagement.Utils.Tests
{
    public class CorrectionTests
    {
        /// <summary>
        /// The T47 is the correction's only input, so every result is read back through
        /// correction.T47Class.
        /// </summary>
        static T47DataCorrection Correction(byte[] image)
        {
            return new T47DataCorrection { T47Class = new T47(image) };
        }

        /// <summary>An image whose ETM lags its manufacture date: 350 days against 400.</summary>
        static byte[] Lagging()
        {
            // 528 is the ETM in seconds on the DS2438 page, so 350 * 86400 is 350 days, behind the
            // 400 days since ImageBuilder.Made.
            return ImageBuilder.With(b => b.Bytes.SetInt32(528, 350 * 86400));
        }

        /// <summary>Leaves the block count at 73 and blanks the vector table behind it.</summary>
        static byte[] BreakTable(byte[] image)
        {
            // Offsets 74 to 111 are the 19 two-byte vectors (74 + 2 * 18 + 1 = 111), and 0xFF is
            // the same marker ImageBuilder.Remove writes for a dropped block.
            for (int i = 74; i < 112; i++) image[i] = 0xFF;
            // The array is changed in place and returned, so callers that need the original pass a
            // clone.
            return image;
        }

        [Fact]
        public void AnalyseRebuildsABrokenTableThenDecodes()
        {
            byte[] good = new ImageBuilder().Build();
            // A stray byte that looks like a block header, in the unused memory past the 19 blocks.
            good[400] = 5;
            // Only the clone is broken, so good stays as the reference for the byte-for-byte check
            // below.
            T47DataCorrection correction = Correction(BreakTable((byte[])good.Clone()));

            Assert.True(correction.Analyse());

            Assert.False(correction.IsVectorTableError);
            // The match includes the stray 5 at 400, so the rebuild took only the 19 real blocks
            // and wrote no vector for that byte.
            Assert.Equal(good, correction.T47Class.BatteryBytes.GetBytes());
            Assert.False(correction.T47Class.BatteryData.IsError, correction.T47Class.BatteryData.ErrorFieldList);
            Assert.Equal("NNTN7033", correction.T47Class.BatteryData.KitNumber);
            // One write covers the count byte at 73 and the 38 table bytes behind it: 1 + 38 = 39.
            Assert.Equal(73, correction.T47Class.WrittingDataEventArgsCollection.Single().SourceStartOffset);
            Assert.Equal(39, correction.T47Class.WrittingDataEventArgsCollection.Single().Size);
            Assert.False(correction.IsCorrectionNeeded);
        }

        [Fact]
        public void AnalyseFindsWhatNeedsCorrecting()
        {
            T47DataCorrection correction = Correction(Lagging());
            Assert.True(correction.Analyse());
            Assert.True(correction.IsETMError);
            Assert.True(correction.IsCorrectionNeeded);
            Assert.True(correction.IsCalibrationNeeded);

            // 522 is the temperature byte of the page (25 by default). 50 raises only
            // IsTooHotToCharge, which asks for neither correction nor calibration.
            correction = Correction(ImageBuilder.With(b => b.Bytes.SetByte(522, 50)));
            correction.Analyse();
            Assert.False(correction.IsCorrectionNeeded);
            Assert.False(correction.IsCalibrationNeeded);
            Assert.True(correction.IsTooHotToCharge);
            Assert.False(correction.IsTooColdToCharge);

            // Byte 2 of the status block holds the TS bitmask. The status block gets no checksum
            // in Build, so this change flags IsStatusBlockError while the decode stays free of
            // errors.
            correction = Correction(ImageBuilder.With(b => b.Byte(74, 0, 2)));
            correction.Analyse();
            Assert.True(correction.IsStatusBlockError);
            Assert.False(correction.T47Class.BatteryData.IsError);
        }

        [Fact]
        public void AnalyseComparesTheAccumulatorsInTheSameUnits()
        {
            // A 0.025 ohm sense resistor; the page holds block 90's raw CCA 128 and DCA 50 against 0.
            T47DataCorrection correction = Correction(ImageBuilder.With(b =>
            {
                b.Bytes.SetInt32(528, 350 * 86400);
                // 576 is the sense resistor, 2000 by default. This is the 0.025 ohm the comment
                // above gives.
                b.Bytes.SetInt16(576, 2500);
            }));
            correction.Analyse();

            Assert.True(correction.IsETMError);
            // With the resistor changed, the CCA still agrees and only the DCA differs, which
            // holds only if both sides are converted with the same resistor.
            Assert.False(correction.IsCCAError);
            Assert.True(correction.IsDCAError);
        }

        [Fact]
        public void AnalyseWithErrorGivesTheRecommendation()
        {
            T47DataCorrection correction = Correction(new ImageBuilder().Build());
            correction.AnalyseWithError();

            Assert.False(correction.T47Class.BatteryData.IsError, correction.T47Class.BatteryData.ErrorFieldList);
            Assert.Equal("0", correction.T47Class.BatteryData.RecommendationId);
            // 25 cycles left at 36 cycles in 390 days, capped at 30 less the 20 days since the last
            // reconditioning.
            Assert.Equal(10, correction.T47Class.BatteryData.EstimatedDaysUntilNextReconditioning);

            // A broken table puts only VectorTableError in the error list and leaves
            // RecommendationId unset.
            correction = Correction(BreakTable(new ImageBuilder().Build()));
            correction.AnalyseWithError();

            Assert.True(correction.T47Class.BatteryData.IsError);
            Assert.Equal("VectorTableError#", correction.T47Class.BatteryData.ErrorFieldList);
            Assert.Null(correction.T47Class.BatteryData.RecommendationId);

            // This clears the word 380 at offset 3 of block 80. The estimate then drops from 10 to
            // 0 days and the recommendation changes from "0" to "1".
            correction = Correction(ImageBuilder.With(b => b.Word(80, 3, 0)));
            correction.AnalyseWithError();
            Assert.Equal("1", correction.T47Class.BatteryData.RecommendationId);
            Assert.Equal(0, correction.T47Class.BatteryData.EstimatedDaysUntilNextReconditioning);
        }

        [Fact]
        public void CorrectMovesTheETMThenCopiesTheAccumulators()
        {
            T47DataCorrection correction = Correction(Lagging());
            correction.Analyse();
            T47 t = correction.T47Class;

            // Correct acts on the flags Analyse set above, returns true and leaves nothing
            // flagged.
            Assert.True(correction.Correct());
            Assert.False(correction.IsCorrectionNeeded);

            // The ETM at 528 is set from the clock when Correct runs, so the range allows up to 60
            // seconds between that moment and this reading.
            double seconds = (DateTime.Now - ImageBuilder.Made).TotalSeconds;
            Assert.InRange(t.BatteryBytes.GetInt32(528), seconds - 60, seconds);
            // Block 92's byte at offset 1 goes from the builder's 2 to 3, and its byte at offset 5
            // becomes 1.
            Assert.Equal(3, t.BatteryBytes.GetByte(t.getBlockAddress(92) + 1));
            Assert.Equal(1, t.BatteryBytes.GetByte(t.getBlockAddress(92) + 5));
            // The four bytes from 570, which begin with the last known day 395, are cleared. CCA
            // 128 at 580 stays, and the DCA at 582 goes from 50 to 0.
            Assert.Equal(0, t.BatteryBytes.GetInt32(570));
            Assert.Equal(128, t.BatteryBytes.GetInt16(580));
            Assert.Equal(0, t.BatteryBytes.GetInt16(582));
            // Eight distinct writes and eight in all: AddT47EventArgs skips a request that equals
            // one already queued.
            Assert.Equal(8, t.WrittingDataEventArgsCollection.Distinct().Count());
            Assert.Equal(8, t.WrittingDataEventArgsCollection.Count);

            // Decoding the written bytes afresh checks what is stored in them, not the state left
            // in t.
            BatteryData data = new T47(t.BatteryBytes.GetBytes()).ToBatteryData();
            Assert.Equal(400, (int)data.DayOfInitialUse);
            Assert.Equal(0, (int)data.DayOfInitialCharge);
            Assert.Equal(0, (int)data.DayOfLastCharge);
            Assert.Equal(0, (int)data.DayOfLastReconditioning);
            Assert.Equal(0, (int)data.DayOfEndOfService);

            // Analysing the corrected image again shows the ETM no longer lags.
            correction = Correction(t.BatteryBytes.GetBytes());
            correction.Analyse();
            Assert.False(correction.IsETMError);
        }

        [Fact]
        public void NothingIsCorrectedWhileTheTableIsBroken()
        {
            T47DataCorrection correction = Correction(Lagging());
            correction.Analyse();
            // The flag is raised after Analyse while the ETM error is still pending.
            correction.IsVectorTableError = true;

            // Correct returns false and changes no byte while the table flag is set.
            Assert.False(correction.Correct());
            Assert.Equal(Lagging(), correction.T47Class.BatteryBytes.GetBytes());
        }

        /// <summary>
        /// Byte 518 of the split-off block comes out 1 for kit NNTN7033 and 0 for any other kit.
        /// </summary>
        [Theory]
        [InlineData("NNTN7033", 1)]
        [InlineData("NNTN9999", 0)]
        public void CorrectVectorTableSplitsAnOverwrittenDateBlock(string kit, int flag)
        {
            ImageBuilder builder = new ImageBuilder();
            builder.Kit(kit);
            byte[] image = builder.Build();
            // The date block moves to DS2433 501, where a size byte of 11 covers the 3-byte block
            // behind it; slots 2, 1 and 0 were the last 17 bytes of the layout.
            Array.Copy(image, builder.Block(70), image, 509, 8);
            image[509] = 11;
            // Clearing the 17 bytes removes slots 2, 1 and 0 from where the builder put them, so
            // the rebuild can only find the date block at 509.
            Array.Clear(image, builder.Block(70), 17);
            T47 t = new T47(BreakTable(image));
            // As the builder notes, the light decode sets the cipher key, and the repair runs
            // after it.
            t.AnalyseSNand2438();

            // The 11 bytes at 509 are split into the date block and a 3-byte block at 517, each
            // with a valid checksum.
            Assert.True(new T47DataCorrection { T47Class = t }.CorrectVectorTable());

            Assert.Equal(509, t.getBlockAddress(70));
            Assert.Equal(517, t.getBlockAddress(68));
            Assert.True(t.BlockValid(509));
            Assert.True(t.BlockValid(517));
            Assert.Equal(flag, t.BatteryBytes.GetByte(518));
            // The queued write goes to DS2433 offset 501 (509 less the 8 ID bytes) with the full
            // 11 bytes.
            Assert.Contains(t.WrittingDataEventArgsCollection, e => e.Address == 501 && e.SourceStartOffset == 509 && e.Size == 11);
            BatteryData data = t.ToBatteryData();
            Assert.Equal(ImageBuilder.Made, data.ManufactureDate);
            Assert.Equal(400, (int)data.DayOfInitialUse);
            Assert.Equal(kit, data.KitNumber);
        }

        [Fact]
        public void UpdateETMKeepsTheStoredDaysBehindIt()
        {
            T47DataCorrection correction = Correction(Lagging());
            correction.T47Class.ToBatteryData();

            // UpdateETM moves the ETM to the 400 days since ImageBuilder.Made.
            Assert.True(correction.UpdateETM());

            BatteryData data = new T47(correction.T47Class.BatteryBytes.GetBytes()).ToBatteryData();
            Assert.Equal(400, (int)data.BatteryAgeTotalDaysETM);
            // Days behind the old ETM of 350 keep their distance; days ahead of it stay.
            Assert.Equal(60, (int)data.DayOfInitialUse);
            // Traced: initial use at day 10 is 340 days behind 350, so it becomes 400 - 340 = 60.
            // Initial charge 12 becomes 62 and end of service 200 becomes 250. Last charge 390 and
            // last known day 395, both ahead of 350, stay as they are.
            Assert.Equal(62, (int)data.DayOfInitialCharge);
            Assert.Equal(250, (int)data.DayOfEndOfService);
            Assert.Equal(390, (int)data.DayOfLastCharge);
            Assert.Equal(395, (int)data.LastKnownDay);

            // Here the date block's manufacture day is set 5 days after today. UpdateETM then
            // returns false, leaves the bytes unchanged and queues nothing.
            byte[] future = ImageBuilder.With(b => b.Word(70, 1, (DateTime.Today.AddDays(5) - new DateTime(1970, 1, 1)).Days));
            correction = Correction(future);
            correction.T47Class.ToBatteryData();

            Assert.False(correction.UpdateETM());
            Assert.Equal(future, correction.T47Class.BatteryBytes.GetBytes());
            Assert.Empty(correction.T47Class.WrittingDataEventArgsCollection);
        }

        [Fact]
        public void WorksOutARecordsAge()
        {
            BatteryRow row = new BatteryRow { DateOfManufacture = DateTime.Today.AddDays(-400).ToString(), DateOfInitialUse = DateTime.Today.AddDays(-390).ToString() };

            // No T47 is needed: the ages come from the row's date strings alone, and DateOfRead is
            // filled in.
            new T47DataCorrection().performBatteryCalculations(row);

            Assert.Equal(400, row.AgeInDays);
            Assert.Equal(390, row.DaysSinceInitialUse);
            Assert.NotEmpty(row.DateOfRead);
        }
    }
}
