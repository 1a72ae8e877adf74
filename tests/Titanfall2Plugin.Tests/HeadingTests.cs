/*
 * Checks GameLinkYaw and GameLinkHeading against a GameLinkHost whose profile has pitch on input 0
 * and yaw on input 2. RowProblem names the first setting in which the yaw row departs from a plain
 * row, and Ceiling stays at 180 × 0.45 = 81 whatever that setting is. EaseDps2 limits how fast the
 * written value can move toward its target, and 0 turns the limit off. KeepInRange removes whole
 * turns only once the chair has reached the held value.
 */
using System.Threading;
using GameLink;
using Titanfall2Motion;
using Xunit;
using YawGLAPI;

namespace Titanfall2Plugin.Tests
{
    /// <summary>GameLinkYaw and GameLinkHeading's rules against the GameLink stand-in.</summary>
    public class HeadingTests
    {
        /// <summary>
        /// Nineteen inputs, with the yaw row at index 1 reading input 2, the input every heading
        /// here is built on.
        /// </summary>
        static GameLinkHost Host() => new GameLinkHost(19)
        {
            ActiveProfile =
            {
                new Profile_Component { Input = 0, Output = "pitch" },
                new Profile_Component { Input = 2, Output = "yaw" },
            },
        };

        [Theory]
        [InlineData("offset", "offset 5")]
        [InlineData("smoothing", "smoothing 0.5")]
        [InlineData("inverted", "inverted")]
        [InlineData("input", "yaw row reads input 3")]
        [InlineData("no row", "no yaw row")]
        public void RowProblemNamesTheFirstDifference(string change, string named)
        {
            var host = Host();
            var row = host.ActiveProfile[1];
            if (change == "offset") row.Offset = 5;
            if (change == "smoothing") row.Smoothing = 0.5f;
            if (change == "inverted") row.Inverted = true;
            if (change == "input") row.Input = 3;
            // Renaming the output leaves no row driving yaw at all.
            if (change == "no row") row.Output = "roll";
            var heading = new GameLinkHeading(new GameLinkYaw(host), 2);
            heading.Poll();
            Assert.Equal(named, heading.RowProblem);
            Assert.Equal(180f * 0.45f, heading.Ceiling);
        }

        [Fact]
        public void EaseLimitsHowFastTheWrittenRateChanges()
        {
            var host = Host();
            var heading = new GameLinkHeading(new GameLinkYaw(host), 2) { EaseDps2 = 200 };
            heading.Poll();
            // Writing 0 first starts the eased rate from rest before the 90° target arrives.
            heading.Write(host, 2, 0f, true);
            for (int i = 0; i < 30; i++)
            {
                heading.Write(host, 2, 90f, true);
                Thread.Sleep(10);
            }
            // The upper bound works out to 0.5 × 200 × 0.4² = 16, well short of the 90 asked for.
            Assert.InRange(host.InputValues[2], 1f, 0.5f * 200 * 0.4f * 0.4f);   // at most half a t² after 0.3 s and then some
            heading.EaseDps2 = 0;
            // With EaseDps2 at 0 the target is written at once.
            heading.Write(host, 2, 90f, true);
            Assert.Equal(90f, host.InputValues[2]);
        }

        [Fact]
        public void KeepInRangeWithoutForceWaitsForTheChair()
        {
            var host = Host();
            host.InputValues[2] = 725f;
            var link = new GameLinkYaw(host);
            // NaN and no force: nothing changes until the chair itself has reached the held 725.
            link.KeepInRange(float.NaN, false);
            Assert.Equal(725f, host.InputValues[2]);                 // chair still turning toward it
            host.ChairYaw = 725f;
            link.KeepInRange(float.NaN, false);
            // 725 − 720 = 5: two whole turns are removed from both the input and the chair.
            Assert.Equal(5f, host.InputValues[2]);
            Assert.Equal(5f, host.ChairYaw);
        }
    }
}
