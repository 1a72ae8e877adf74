/*
 * Checks OxrmcGuard against an Oxrmc test double. Tick(true) returns true while compensation is
 * running. After a Recenter drops it, Tick sets Trigger to 1 once and keeps it set until Answer
 * confirms, then clears it. Tick(false), compensation that was never on, and a missing OXRMC all
 * leave Trigger at 0, and Dispose clears a Trigger left set. Two Rig runs show the heading held at
 * 0 with one warning when compensation is off, and the heading following again after a recenter.
 */
using Game;
using Titanfall2Motion;
using Xunit;
using YawGLAPI;

namespace Titanfall2Plugin.Tests
{
    /// <summary>Headset compensation: the guard's rules, and the heading through the reader.</summary>
    public class OxrmcTests
    {
        [Fact]
        public void GuardSwitchesCompensationBackOnOncePerDrop()
        {
            using var oxrmc = new Oxrmc("on");
            using var guard = new OxrmcGuard();
            Assert.True(guard.Tick(true));
            oxrmc.Recenter();
            // The drop is seen here: Tick returns false and sets the trigger.
            Assert.False(guard.Tick(true));
            Assert.Equal(1ul, oxrmc.Trigger);
            Assert.False(guard.Tick(true));              // no second trigger while unanswered
            oxrmc.Answer();                              // confirms, compensation on again
            Assert.True(guard.Tick(true));
            Assert.Equal(0ul, oxrmc.Trigger);            // cleared after the confirm
            // The guard has to see compensation back on before the next drop counts as new.
            oxrmc.Answer();
            oxrmc.Recenter();
            guard.Tick(true);
            Assert.Equal(1ul, oxrmc.Trigger);            // the next drop triggers again
        }

        [Fact]
        public void GuardLeavesCompensationAloneWhileTheGameIsDownOrItWasNeverOn()
        {
            using (var oxrmc = new Oxrmc("on"))
            using (var guard = new OxrmcGuard())
            {
                // While the game is down the guard sees the drop but sets no trigger.
                guard.Tick(false);
                oxrmc.Recenter();
                Assert.False(guard.Tick(false));
                Assert.Equal(0ul, oxrmc.Trigger);
            }
            using (var oxrmc = new Oxrmc("off"))
            using (var guard = new OxrmcGuard())
            {
                // Compensation was off from the start, so there is nothing to switch back on.
                Assert.False(guard.Tick(true));
                Assert.False(guard.Tick(true));
                Assert.Equal(0ul, oxrmc.Trigger);
            }
            using (var guard = new OxrmcGuard())
            {
                Assert.False(guard.Tick(true));          // no OXRMC at all
            }
        }

        [Fact]
        public void DisposeClearsATriggerLeftSet()
        {
            using var oxrmc = new Oxrmc("on");
            // Left outside a using block so that Dispose runs while the trigger is still 1.
            var guard = new OxrmcGuard();
            guard.Tick(true);
            oxrmc.Recenter();
            guard.Tick(true);
            Assert.Equal(1ul, oxrmc.Trigger);
            guard.Dispose();
            Assert.Equal(0ul, oxrmc.Trigger);
        }

        [Fact]
        public void WithoutCompensationTheHeadingHoldsAndTheUserIsToldOnce()
        {
            using var rig = new Rig(oxrmc: "off");
            rig.Turn(0, 90, 180);
            // After 9 s the heading is still 0 and no warning has been given; by 11 s exactly one
            // has.
            rig.Run(9);
            Assert.Equal(0f, rig.Host.InputValues[2]);
            Assert.Equal(0, rig.Count(NotificationType.WARNING, "(OXRMC) is not running"));
            rig.Run(2);
            Assert.Equal(1, rig.Count(NotificationType.WARNING, "(OXRMC) is not running"));
            Assert.Equal(Oxrmc.Initialized, rig.Oxrmc.Status);      // never switched on for the user
        }

        [Fact]
        public void AfterARecenterTheHeadingFollowsAgain()
        {
            using var rig = new Rig();
            // At 30°/s a 3600° turn lasts two minutes, so the Titan keeps turning through the
            // whole test.
            rig.Turn(0, 3600, 30);
            rig.Run(0.5);
            rig.Oxrmc.Recenter();
            rig.Run(1.5);
            Assert.Equal(0ul, rig.Oxrmc.Trigger);
            Assert.NotEqual(0, rig.Oxrmc.Status & Oxrmc.Activated);
            float before = rig.Host.InputValues[2];
            rig.Run(1);
            // One more second at 30°/s should move the heading about 30°, so the test allows
            // 25–35.
            Assert.InRange(rig.Host.InputValues[2] - before, 25f, 35f);
        }
    }
}
