/*
 * Correct runs only when the first Analyse leaves IsCorrectionNeeded true, and AnalyseWithError
 * then runs in either case. Every printed value is read from the BatteryData behind the
 * correction's T47Class after both steps, and each queued write prints as one line in collection
 * order.
 */
using System;
using System.IO;

namespace Pritatro.FleetManagement.Utils.Example
{
    /// <summary>
    /// Decodes, analyses and corrects the 584-byte battery image named by the first argument, then
    /// prints the decoded fields and the writes that the correction queued.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // With no argument, args[0] throws IndexOutOfRangeException, and File.ReadAllBytes
            // throws when the path cannot be read; nothing here catches either.
            T47DataCorrection correction = new T47DataCorrection { T47Class = new T47(File.ReadAllBytes(args[0])) };
            correction.Analyse();
            if (correction.IsCorrectionNeeded)
            {
                Console.WriteLine("Correction: " + (correction.Correct() ? "done" : "failed"));
            }
            correction.AnalyseWithError();

            BatteryData data = correction.T47Class.BatteryData;
            Console.WriteLine("Serial number:                  " + data.OriginalSerialNumber);
            Console.WriteLine("Kit number:                     " + data.KitNumber);
            Console.WriteLine("Battery type:                   " + (T47Constant.SpecEnum)data.BatteryTypeID);
            // Chemistry has to go through int first, using BatteryDataItem's implicit conversion,
            // before it can become the enum; a value with no member, such as the default 0, prints
            // as its number.
            Console.WriteLine("Chemistry:                      " + (T47Constant.ChemistryEnum)(int)data.Chemistry);
            Console.WriteLine("Manufacture date:               " + data.ManufactureDate.ToString("yyyy-MM-dd"));
            // The int casts unwrap BatteryDataItem values; without them the concatenation would
            // call the item's ToString, which the class does not override, and print its type name
            // instead of the number.
            Console.WriteLine("Capacity (mAh):                 " + (int)data.CapacityMAH);
            Console.WriteLine("Rated capacity (mAh):           " + (int)data.RatedCapacity);
            Console.WriteLine("Charge cycles:                  " + (int)data.TotalChargeCycles);
            Console.WriteLine("Days since reconditioning:      " + (int)data.DaysSinceLastCalibration);
            Console.WriteLine("Days until next reconditioning: " + data.EstimatedDaysUntilNextReconditioning);
            Console.WriteLine("Recommendation:                 " + data.RecommendationId);
            Console.WriteLine("Error fields:                   " + data.ErrorFieldList);
            Console.WriteLine("Unsupported fields:             " + data.UnsupportedFieldList);
            Console.WriteLine("Writes queued:");
            foreach (T47EventArgs write in correction.T47Class.WrittingDataEventArgsCollection)
            {
                Console.WriteLine("  " + write.Region + " address " + write.Address + ": " + write.Size + " bytes from image offset " + write.SourceStartOffset);
            }
        }
    }
}
