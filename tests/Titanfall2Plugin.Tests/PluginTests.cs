/*
 * Loads the plugin through PluginLoader the way GameLink does and checks the page it lists: its
 * version, process name, 19 inputs, default profile, LED, images, config type and patch notice.
 * The other tests use Rig, which publishes a scripted Titan from a game thread while the test
 * steps GameLinkHost's chair. They check the inputs and chair yaw that result: walking speed,
 * heading under the yaw speed limit, wrapped yaw, a scaled yaw row, an unknown profile manager,
 * Init with whole turns taken out, the keepalive after Exit, a profile manager that throws, and a
 * tuning file changed while running.
 */
using System;
using System.IO;
using System.Linq;
using GameLink;
using Titanfall2Motion;
using Xunit;
using YawGLAPI;

namespace Titanfall2Plugin.Tests
{
    /// <summary>The plugin as GameLink joins it: its page, the reader, the heading and the hand-overs.</summary>
    public class PluginTests
    {
        [Fact]
        public void PageShowsWhatGameLinkLists()
        {
            var (game, meta) = PluginLoader.Load(typeof(Titanfall2Plugin).Assembly.Location, Rig.Name);
            // Collects the notices that PatchGame posts, so they can be checked below.
            var gl = new Dispatcher(null, null);
            game.SetReferences(new GameLinkHost(19), gl);

            Assert.Equal("0.1", meta["Version"]);
            Assert.Equal("Titanfall2VRLauncher", game.PROCESS_NAME);
            Assert.Equal(19, game.GetInputData().Length);
            Assert.Equal(new[] { "Pitch", "Roll", "Heading" }, game.GetInputData().Take(3));
            var rows = game.DefaultProfile();
            // The default rows map inputs 0, 1 and 2 to pitch, roll and yaw, all with neutral
            // settings.
            Assert.Equal(new[] { "0 pitch", "1 roll", "2 yaw" }, rows.Select(r => r.Input + " " + r.Output));
            Assert.All(rows, r => Assert.True(r.Multiplier == 1f && r.Offset == 0f && r.Smoothing == 0f && !r.Inverted));
            Assert.Equal("Off", game.DefaultLED().Effect);
            Assert.All(new[] { game.Logo, game.SmallLogo, game.Background }, s => Assert.True(s.Length > 0));
            Assert.Equal(typeof(Config), game.GetConfigBody());
            game.PatchGame();
            Assert.Contains(gl.Notices, n => n.Type == NotificationType.INFO && n.Text.Contains("needs no patch"));
        }

        [Fact]
        public void ReaderTurnsAWalkingTitanIntoInputs()
        {
            using var rig = new Rig();
            rig.Titan = t => Rig.Frame(0, 300);
            rig.Run(1);
            // 300 × 0.0254 = 7.62 m/s.
            Assert.InRange(rig.Host.InputValues[6], 7.5f, 7.7f);       // 300 in/s in m/s
            Assert.InRange(rig.Host.InputValues[16], 7.5f, 7.7f);      // all of it forward
            Assert.NotEqual(0f, rig.Host.InputValues[9] + rig.Host.InputValues[10]);   // striding
        }

        [Fact]
        public void HeadingFollowsTheTitanWithinTheYawSpeedLimit()
        {
            using var rig = new Rig(h => h.YawSpeedLimit = 90);
            double t0 = rig.Now, reached = 0;
            rig.Turn(0, 270, 270);
            // Records the first time the heading reaches 265.
            rig.Run(4, () => { if (reached == 0 && rig.Host.InputValues[2] >= 265) reached = rig.Now - t0; });
            Assert.InRange(rig.Host.InputValues[2], 269.5f, 270.5f);
            Assert.InRange(rig.Host.ChairYaw, 269.5f, 270.5f);
            // The Titan finishes its turn in 1 s, but at the 90 limit reaching 265 takes 265/90 ≈
            // 2.94 s, which the test checks with 5 % slack.
            Assert.InRange(reached, 265 / 90.0 * 0.95, 4);
        }

        [Fact]
        public void WrappedGameLinkGetsTheHeadingWithinHalfATurn()
        {
            using var rig = new Rig(h => h.YawWrapped = true);
            rig.Turn(0, 270, 180);
            bool inRange = true;
            // Every written value must stay in (-180, 180], not only the last one.
            rig.Run(2.5, () => inRange &= rig.Host.InputValues[2] > -180f && rig.Host.InputValues[2] <= 180f);
            Assert.True(inRange);
            // 270° unwrapped is −90° wrapped.
            Assert.InRange(rig.Host.InputValues[2], -90.5f, -89.5f);
            Assert.InRange(rig.Host.ChairYaw, -90.5f, -89.5f);
        }

        [Fact]
        public void AnotherYawRowSlowsTheHeadingAndSaysSoOnce()
        {
            using var rig = new Rig(h => h.ActiveProfile[2].Multiplier = 0.5f);
            double t0 = rig.Now, reached = 0;
            rig.Turn(0, 180, 360);
            rig.Run(3, () => { if (reached == 0 && rig.Host.InputValues[2] >= 178) reached = rig.Now - t0; });
            // The heading reaches 178 no sooner than 178/81 ≈ 2.2 s, less 5 %, while the chair
            // gets 180 × 0.5 = 90.
            Assert.InRange(reached, 178 / 81.0 * 0.95, 3);           // 180 deg/s x 0.45
            Assert.InRange(rig.Host.ChairYaw, 89.5f, 90.5f);
            Assert.Equal(1, rig.Count(NotificationType.INFO, "(multiplier 0.5)"));
        }

        [Fact]
        public void UnknownGameLinkLeavesTheHeadingAloneAfterOneWarning()
        {
            // Input 2 is preset to 33 so the test can see that the heading is never written.
            using var rig = new Rig(h => h.InputValues[2] = 33f, controller: h => new BareController(h));
            rig.Turn(0, 90, 180);
            rig.Run(1.5);
            Assert.Equal(33f, rig.Host.InputValues[2]);
            Assert.Equal(1, rig.Count(NotificationType.WARNING, "not one the plugin knows"));
        }

        [Fact]
        public void InitTakesWholeTurnsOutAndSeedsFromTheHeldHeading()
        {
            // The test calls Init itself, with 725 already held on both the input and the chair.
            using var rig = new Rig(h => { h.InputValues[2] = 725f; h.ChairYaw = 725f; }, init: false);
            rig.Plugin.Init();
            Assert.Equal(5f, rig.Host.InputValues[2]);
            Assert.Equal(5f, rig.Host.ChairYaw);
            rig.Run(0.5);
            Assert.Equal(5f, rig.Host.InputValues[2]);                 // seeded, no jump home
            rig.Turn(0, 90, 180);
            rig.Run(1);
            rig.Plugin.Init();
            float least = float.MaxValue;
            rig.Run(0.5, () => least = Math.Min(least, rig.Host.InputValues[2]));
            // The second Init starts from the held heading, 5 + 90 = 95, and never dips back
            // toward 5.
            Assert.InRange(least, 94.5f, 95.5f);
        }

        [Fact]
        public void AfterExitTheKeepaliveEasesAllButTheHeadingUntilGameLinkMovesOn()
        {
            using var rig = new Rig();
            // The 400 forward speed gives input 6 a value that can then be seen easing out.
            rig.Turn(0, 90, 180, 400);
            rig.Run(1);
            rig.Plugin.Exit();
            float least = float.MaxValue, between = 0;
            rig.Run(0.6, () =>
            {
                least = Math.Min(least, rig.Host.InputValues[2]);
                // Catches input 6 partway down to 0.
                if (rig.Host.InputValues[6] is > 0.5f and < 9f) between = rig.Host.InputValues[6];
            });
            Assert.Equal(0f, rig.Host.InputValues[6]);
            Assert.NotEqual(0f, between);                                 // eased, not dropped
            Assert.InRange(least, 89.5f, 90.5f);
            rig.Host.CurrentGame = "Another game";
            // Once another game is current, the plugin stops writing, so the 5 written next stays.
            rig.Run(0.2);
            rig.Host.InputValues[6] = 5f;
            rig.Run(0.2);
            Assert.Equal(5f, rig.Host.InputValues[6]);
        }

        [Fact]
        public void ReaderEndingOnItsOwnParksTheHeading()
        {
            TearingHost link = null;
            using var rig = new Rig(controller: h => link = new TearingHost(h));
            // The Titan turns 170° and walks forward, so both the heading and input 6 have
            // somewhere to return from.
            rig.Turn(0, 170, 180, 400);
            rig.Run(1.2);
            rig.Host.YawSpeedLimit = 24;                                  // parks at 24 x 0.45 deg/s: 16 s
            rig.Run(0.1);
            link.Tear = true;
            // 170° at 24 × 0.45 = 10.8°/s takes about 15.7 s; 18 s leaves room for the heading to
            // reach 0.
            rig.Run(18);
            Assert.InRange(rig.Host.InputValues[2], -0.5f, 0.5f);
            Assert.Equal(0f, rig.Host.InputValues[6]);
        }

        [Fact]
        public void TuningFileChangesTheDialsLive()
        {
            // The tuning file sits beside the plugin assembly; the finally block deletes it so
            // other tests see the defaults.
            string cfg = Path.Combine(Path.GetDirectoryName(typeof(Titanfall2Plugin).Assembly.Location), Tuning.FileName);
            try
            {
                using var rig = new Rig();
                File.WriteAllText(cfg, "heading_rate = 30 # slow\n");
                // Gives the running plugin 1.2 s to read the file before the turn starts.
                rig.Run(1.2);
                rig.Turn(0, 90, 180);
                rig.Run(2);
                // At 30°/s a 90° turn has covered about 60° after 2 s.
                Assert.InRange(rig.Host.InputValues[2], 50f, 65f);
            }
            finally
            {
                File.Delete(cfg);
            }
        }

        /// <summary>A GameLink whose profile manager fails once, as when it is torn down.</summary>
        sealed class TearingHost : IProfileManager
        {
            readonly GameLinkHost h;
            /// <summary>
            /// Set from the test; SetInput clears it on the throw.
            /// </summary>
            public volatile bool Tear;
            public TearingHost(GameLinkHost h) => this.h = h;
            public string CurrentGame => h.CurrentGame;
            public float[] InputValues => h.InputValues;
            public float YawSpeedLimit => h.YawSpeedLimit;
            public System.Collections.Generic.List<Profile_Component> ActiveProfile => h.ActiveProfile;
            public float ChairYaw { get => h.ChairYaw; set => h.ChairYaw = value; }
            public bool YawWrapped => h.YawWrapped;

            /// <summary>
            /// Throws one ObjectDisposedException, then passes every later call through to the
            /// host.
            /// </summary>
            public void SetInput(int index, float value)
            {
                if (Tear)
                {
                    Tear = false;
                    throw new ObjectDisposedException("GameLink");
                }
                h.SetInput(index, value);
            }
        }
    }
}
