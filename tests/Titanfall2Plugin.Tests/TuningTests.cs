/*
 * Checks Dials.Parse against lines written as "key value", "key=value" and "key = value", with #
 * comments and hex values. Out-of-limit values are clamped, invalid ones skipped, and unknown keys
 * ignored. A second test checks that Tuning.Poll reads the file beside a given assembly path and
 * returns to the defaults once that file is deleted.
 */
using System.IO;
using System.Threading;
using Titanfall2Motion;
using Xunit;

namespace Titanfall2Plugin.Tests
{
    /// <summary>The tuning file's parse rules and its fall back to the defaults.</summary>
    public class TuningTests
    {
        [Fact]
        public void ParseTakesValidLinesAndHoldsThemToTheirLimits()
        {
            var d = Dials.Parse(new[]
            {
                "gate_cinematic_mask 0xFF   # hex mask",
                "heading_rate=500",
                "pitch_rate -5",
                "roll_rate nan",
                "unknown_key 3",
                "titan_dash_deg = 1.5",
                "pilot_lean_max_deg 2",
                "yaw_input_sign -3",
            });
            Assert.Equal(0xFF, d.GateCinematicMask);
            // 500 exceeds the limit and is clamped to HeadingRateCeiling.
            Assert.Equal(Dials.HeadingRateCeiling, d.HeadingRate);
            Assert.Equal(30f, d.PitchRate);                          // negative magnitude skipped
            // NaN is skipped like the negative value, leaving the default 30.
            Assert.Equal(30f, d.RollRate);
            Assert.Equal(1.5f, d.Titan.DashDeg);
            // Not in the lines above, so DashAccelG keeps its default of 3.5.
            Assert.Equal(3.5f, d.Pilot.DashAccelG);
            Assert.Equal(2f, d.Pilot.LeanMaxDeg);
            // −3 is reduced to its sign, −1.
            Assert.Equal(-1f, d.YawInputSign);
            // 0xFFFFFFFF is taken as the int with all bits set, which is −1.
            Assert.Equal(-1, Dials.Parse(new[] { "gate_cinematic_mask 0xFFFFFFFF" }).GateCinematicMask);
        }

        [Fact]
        public void ADeletedFileBringsBackTheDefaults()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            try
            {
                string cfg = Path.Combine(dir, Tuning.FileName);
                File.WriteAllText(cfg, "heading_rate 40");
                // Only the directory of this path matters; the file looked for there is
                // Tuning.FileName.
                var tuning = new Tuning(Path.Combine(dir, "Titanfall2Plugin.dll"));
                Assert.Equal(40f, tuning.Poll().HeadingRate);
                File.Delete(cfg);
                // The test waits more than a second after the deletion before expecting the
                // default.
                Thread.Sleep(1100);
                Assert.Equal(180f, tuning.Poll().HeadingRate);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
