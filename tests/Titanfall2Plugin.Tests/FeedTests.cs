/*
 * Checks what TelemetryFeed.Poll reports for frames a test Publisher writes into the mapping named
 * by Publisher.MappingName. Each theory case spoils one thing: the mapping, the magic value, the
 * sequence field, the timestamp, the flags or a velocity component. The facts then cover three
 * things: the Live result's NewSample and Reset flags over repeated polls and a level change,
 * Stale after a pause in publishing, and the HasTurn field, which arrives only from a publisher
 * built with 0x000300.
 */
using System.Diagnostics;
using System.Threading;
using Game;
using Titanfall2Motion;
using Xunit;

namespace Titanfall2Plugin.Tests
{
    /// <summary>The telemetry feed's statuses, through a mapping the test publishes.</summary>
    public class FeedTests
    {
        [Theory]
        [InlineData("no mapping", "NoMapping")]
        [InlineData("wrong magic", "WrongAbi")]
        [InlineData("mid-write", "Unstable")]
        [InlineData("nothing yet", "NotYetWritten")]
        [InlineData("no level", "NoGame")]
        [InlineData("old frame", "TooOld")]
        [InlineData("no player", "NoPlayer")]
        [InlineData("nan", "NonFinite")]
        public void PollNamesWhatBlocksTheFrame(string state, string expected)
        {
            // The feed is opened before any publisher exists, so in the "no mapping" case there is
            // nothing for it to find.
            using var feed = new TelemetryFeed(Publisher.MappingName);
            if (state == "no mapping")
            {
                Assert.Equal(expected, feed.Poll().Status.ToString());
                return;
            }
            using var pub = new Publisher(0x000300);
            var f = Rig.Frame(0);
            // Moves the publish stamp back by two seconds' worth of Stopwatch ticks, which the
            // feed reports as TooOld.
            if (state == "old frame") f.QpcAtPublish -= (ulong)Stopwatch.Frequency * 2;
            // Clears the lowest bit of the default 0xF flags.
            if (state == "no player") f.Flags = 0xE;
            if (state == "nan") f.Velocity.X = float.NaN;
            // The second argument 0 gives NoGame; "nothing yet" creates the mapping but never
            // publishes into it.
            if (state != "nothing yet") pub.Publish(f, state == "no level" ? 0u : 1u);
            // Writing 3 into the sequence field after a complete publish is what the feed reports
            // as Unstable.
            if (state == "mid-write") pub.View.Write(FeedHeader.SequenceOffset, 3u);
            if (state == "wrong magic") pub.View.Write(0, 0x12345678u);
            Assert.Equal(expected, feed.Poll().Status.ToString());
            // Only the bad magic value leaves the feed marked Refused.
            Assert.Equal(state == "wrong magic", feed.Refused);
        }

        [Fact]
        public void LiveFramesSayWhenTheyAreNewAndWhenTheLevelChanged()
        {
            using var pub = new Publisher(0x000300);
            using var feed = new TelemetryFeed(Publisher.MappingName);
            pub.Publish(Rig.Frame(0), 1);
            var first = feed.Poll();
            Assert.True(first.Status == FeedStatus.Live && first.NewSample && first.Reset);
            var again = feed.Poll();
            // With no new publish in between, the frame stays Live but is neither new nor a reset.
            Assert.True(again.Status == FeedStatus.Live && !again.NewSample && !again.Reset);
            // Only the level argument changes, from 1 to 2, and that alone makes the next poll
            // report a reset.
            pub.Publish(Rig.Frame(0), 2);
            Assert.True(feed.Poll().Reset);
            Thread.Sleep(600);
            Assert.Equal(FeedStatus.Stale, feed.Poll().Status);
        }

        [Fact]
        public void TurnDataNeedsPackageVersion030()
        {
            var f = Rig.Frame(0);
            f.HasTurn = true;
            // The frame asks for turn data both times; only the 0x000300 publisher lets it
            // through.
            foreach (var (package, hasTurn) in new[] { (0x000200u, false), (0x000300u, true) })
            {
                using var pub = new Publisher(package);
                using var feed = new TelemetryFeed(Publisher.MappingName);
                pub.Publish(f, 1);
                Assert.Equal(hasTurn, feed.Poll().Frame.HasTurn);
            }
        }
    }
}
