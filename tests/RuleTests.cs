using System;
using Xunit;

namespace TufFanControl.Tests
{
    public class RuleTests : StandIn
    {
        [Fact]
        public void CurveTextRoundTripsAndRejectsMalformedText()
        {
            const string text = "40:10,50:20,60:30,70:45,75:55,80:70,85:85,90:100";
            FanCurve curve = FanCurve.Parse(text);
            Assert.Equal(new[] { 40, 50, 60, 70, 75, 80, 85, 90 }, curve.Temps);
            Assert.Equal(new[] { 10, 20, 30, 45, 55, 70, 85, 100 }, curve.Percents);
            Assert.Equal(text, curve.Serialize());
            Assert.Equal(text, FanCurve.Parse(" 40 : 10,50:20,60:30,70:45,75:55,80:70,85:85,90:100").Serialize());

            Assert.Null(FanCurve.Parse(null));
            Assert.Null(FanCurve.Parse(""));
            Assert.Null(FanCurve.Parse("40:10,50:20,60:30,70:45,75:55,80:70,85:85"));
            Assert.Null(FanCurve.Parse(text + ",95:100"));
            Assert.Null(FanCurve.Parse("40:10,50:20,60:30,70:45,75:55,80:70,85:85,90"));
            Assert.Null(FanCurve.Parse("40:10,50:20,60:30,70:45,75:55,80:70,85:85,90:full"));
        }

        [Fact]
        public void NormalizeSortsClampsAndNeverLetsTheFanSlowDown()
        {
            FanCurve curve = FanCurve.Parse("50:20,40:30,60:-5,70:45,75:40,80:70,85:85,90:120");
            curve.Normalize();
            Assert.Equal("40:30,50:30,60:30,70:45,75:45,80:70,85:85,90:100", curve.Serialize());
            Assert.Null(curve.Validate());
        }

        [Fact]
        public void ValidateWantsRisingTemperaturesWithin20To110()
        {
            Assert.Contains("must be above", FanCurve.Parse("40:10,50:20,50:30,70:45,75:55,80:70,85:85,90:100").Validate());
            Assert.Contains("outside 20..110", FanCurve.Parse("15:10,50:20,60:30,70:45,75:55,80:70,85:85,90:100").Validate());
            Assert.Contains("outside 20..110", FanCurve.Parse("40:10,50:20,60:30,70:45,75:55,80:70,85:85,111:100").Validate());
            Assert.Null(FanCurve.Parse("20:10,50:20,60:30,70:45,75:55,80:70,85:85,110:100").Validate());
        }

        [Fact]
        public void DutyAtInterpolatesAndIsFlatOutsideThePoints()
        {
            FanCurve curve = FanCurve.Parse("40:10,50:20,60:30,70:45,75:55,80:70,85:85,90:100");
            Assert.Equal(10, curve.DutyAt(25));
            Assert.Equal(20, curve.DutyAt(50));
            Assert.Equal(38, curve.DutyAt(65));
            Assert.Equal(100, curve.DutyAt(105));
        }

        [Fact]
        public void PresetsMatchTheirDescriptions()
        {
            Assert.Equal(0, FanCurve.Preset("Quiet", Fan.Cpu).DutyAt(40));
            Assert.Equal(65, FanCurve.Preset("Quiet", Fan.Cpu).DutyAt(95));
            Assert.True(FanCurve.Preset("Cool", Fan.Gpu).DutyAt(20) > 0);
            Assert.Equal(100, FanCurve.Preset("Cool", Fan.Gpu).DutyAt(90));
            Assert.Equal(100, FanCurve.Preset("Max", Fan.Cpu).DutyAt(20));
            foreach (string name in new[] { "Quiet", "Cool", "Max" })
                Assert.Null(FanCurve.Preset(name, Fan.Cpu).Validate());
        }

        [Fact]
        public void ModeNumbersAreTheFirmwares()
        {
            Assert.Equal(new[] { "Balanced", "Turbo", "Silent" }, new[] { FanController.ModeName(0), FanController.ModeName(1), FanController.ModeName(2) });
            Assert.Equal(2, FanController.ParseMode("SiLeNt"));
            Assert.Equal(-1, FanController.ParseMode("performance"));
            Assert.False(FanController.IsKnownMode(3));
            Assert.False(FanController.IsKnownMode(-1));
        }

        [Fact]
        public void ADeviceIsPresentOnlyWhenTheHighWordIsOne()
        {
            Environment.SetEnvironmentVariable("ATKACPI_GPU_TEMP", "0");
            using (var acpi = new AsusAcpi())
            {
                Assert.Equal(0x00010000, acpi.GetStatus(0x00120097));
                Assert.Equal(0, acpi.GetValue(0x00120097));
                Assert.Equal(0, acpi.GetStatus(0x00120099));
                Assert.Equal(-1, acpi.GetValue(0x00120099));
            }
        }
    }
}
