/*
 * Checks the lookups that turn raw device numbers into shown and logged text: device names and
 * version formats, the version, build variant and timestamp strings, an update agent descriptor's
 * text, progress text and log levels. Each test calls one helper or object directly and compares
 * what it returns.
 */
using TivaCUpdater.Logger;
using TivaCUpdater.Model;
using TivaCUpdater.Updater.Data;
using UpdateAgentDescriptor = TivaCUpdater.Updater.Model.UpdateAgentDescriptor;
using TivaCUpdater.Utils;
using Xunit;

namespace TivaCUpdater.Tests
{
    /// <summary>
    /// The device table and the texts that the program shows and logs.
    /// </summary>
    public class LookupTests
    {
        /// <summary>
        /// For product 0x0CAA with variant 0xC9 the row is picked by device id; with variant 0x01
        /// no row matches, so the name falls back to the product code as eight hex digits, as for
        /// the unknown 0x4711.
        /// </summary>
        [Theory]
        [InlineData(0x0CAA, 0xC9, 0x14, "CLSP Joystick")]
        [InlineData(0x0CAA, 0xC9, 0x99, "BLDC Drive")]
        [InlineData(0x0CAA, 0x01, 0x14, "0x00000CAA")]
        [InlineData(0x0CAC, 0x07, 0x05, "CalnoVex SEH-06")]
        [InlineData(0x4711, 0x01, 0x01, "0x00004711")]
        public void DeviceTable_FallsBackToWildcardRows(uint productCode, int buildVariant, int deviceId, string name)
        {
            Assert.Equal(name, CalrenorDevices.GetDeviceName(productCode, (ushort)buildVariant, (ushort)deviceId, 0));
        }

        [Fact]
        public void DeviceTable_GivesTheVersionFormatOfTheMatchingRow()
        {
            Assert.Equal(FwVersionVariant.Major, CalrenorDevices.GetVersionVariant(0x0CAA, 0xC9));
            // A product with no row gives Unknown rather than some default format.
            Assert.Equal(FwVersionVariant.Unknown, CalrenorDevices.GetVersionVariant(0x4711, 1));
        }

        [Fact]
        public void Strings_OfVersionsVariantsAndTimestamps()
        {
            // The same 0x0105 reads as v1.05 in MajorMinor form, its two bytes as major and
            // two-digit minor, but as v261, its decimal value, in Major form.
            Assert.Equal("v1.05", StringHelper.GetFwVersionString(0x0105, FwVersionVariant.MajorMinor));
            Assert.Equal("v261", StringHelper.GetFwVersionString(0x0105, FwVersionVariant.Major));
            Assert.Equal("n/a", StringHelper.GetFwVersionString(0xFFFF, FwVersionVariant.Major));
            Assert.Equal("v2.3.1", StringHelper.GetUaVersionString(0x02030001));
            Assert.Equal("B007", StringHelper.GetBuildVariantString(7));
            Assert.Equal("n/a", StringHelper.GetBuildVariantString(1000));
            Assert.Equal("20.11.2026 10:30", StringHelper.GetTimestampString(Setup.Timestamp105));
            // Packs 2026, 13 and 1 into the bit fields at 20, 16 and 11; like the all-ones word,
            // the result is rejected as n/a.
            Assert.Equal("n/a", StringHelper.GetTimestampString((2026u << 20) | (13u << 16) | (1u << 11)));
            Assert.Equal("n/a", StringHelper.GetTimestampString(0xFFFFFFFF));
        }

        [Fact]
        public void UpdateAgentDescriptor_LogsItsOwnBuildVariant()
        {
            UpdateAgentDescriptor descriptor = new UpdateAgentDescriptor(new uint[] { 0xCA8E083D, 0x00010000, 0x02030000, 0x5800, 0x8, Setup.Timestamp105, 3, 0 });

            Assert.Contains("BuildVariant=0x0003 (B003)", descriptor.ToString());
        }

        [Fact]
        public void ProgressText_ShowsOnlyBetweenZeroAndHundred()
        {
            StatusModel statusModel = new StatusModel();
            statusModel.UpdateProgress = 42;
            Assert.Equal("42%", statusModel.UpdateProgressString);
            statusModel.UpdateProgress = 100;
            // Both ends, 100 and 0, blank the text instead of showing 100% or 0%.
            Assert.Equal(string.Empty, statusModel.UpdateProgressString);
            statusModel.UpdateProgress = 0;
            Assert.Equal(string.Empty, statusModel.UpdateProgressString);
        }

        /// <summary>
        /// Matching is case-sensitive, so only the lower-case word gives Info.
        /// </summary>
        [Theory]
        [InlineData("info", LogLevel.Info)]
        [InlineData("Info", LogLevel.None)]
        public void LogLevel_IsReadFromTheWord(string word, LogLevel level)
        {
            Assert.Equal(level, LogManager.GetLogLevel(word));
        }
    }
}
