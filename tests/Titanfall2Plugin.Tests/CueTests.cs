using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Titanfall2Motion;
using Xunit;

namespace Titanfall2Plugin.Tests
{
    /// <summary>The motion cues: through TitanMotion as the reader joins it, and CueState's rules.</summary>
    public class CueTests
    {
        const ulong Freq = 1_000_000;

        /// <summary>A Titan frame at time t seconds.</summary>
        static TelemetryFrame At(double t, double yaw = 0, Vector3 v = default, uint flags = 0xF, float health = 100, float dash = 100)
        {
            var f = Rig.Frame(yaw, 0, flags);
            f.Velocity = v;
            f.Health = health;
            f.DashPower = dash;
            f.QpcAtPublish = (ulong)(t * Freq);
            f.QpcFrequency = Freq;
            return f;
        }

        /// <summary>The engine at 100 Hz, one new sample a tick.</summary>
        sealed class Engine
        {
            public readonly TitanMotion M;
            public readonly float[] Out = new float[19];
            public readonly float[] Max = new float[19], Min = new float[19];
            public double T;

            public Engine(params string[] tuning) => M = new TitanMotion(100, Dials.Parse(tuning)) { HeadingCompensated = true };

            public void Run(double seconds, Func<double, TelemetryFrame> frame)
            {
                for (double end = T + seconds; T < end - 1e-9; T += 0.01)
                {
                    M.Tick(new Observation { Status = FeedStatus.Live, Frame = frame(T), NewSample = true }, Out);
                    for (int i = 0; i < 19; i++)
                    {
                        Max[i] = Math.Max(Max[i], Out[i]);
                        Min[i] = Math.Min(Min[i], Out[i]);
                    }
                }
            }
        }

        [Fact]
        public void AWalkingTurningDashingLandingHitTitanMovesItsSlots()
        {
            var e = new Engine();
            e.Run(0.3, t => At(t));
            double s = e.T;
            e.Run(0.3, t => At(t, v: new Vector3((float)(1000 * (t - s)), 0, 0)));        // to 300 in/s forward
            Assert.True(e.Max[7] > 3f && e.Max[0] > 3f && e.Max[3] > 0.5f);              // lean back, surge
            s = e.T;
            Func<double, double> yaw = t => Math.Min(t - s, 1) * 90;                       // turning left
            Func<double, Vector3> fwd = t => 300 * new Vector3(MathF.Cos((float)(yaw(t) * Math.PI / 180)), MathF.Sin((float)(yaw(t) * Math.PI / 180)), 0);
            e.Run(1.2, t => At(t, yaw(t), fwd(t)));
            Assert.InRange(e.Out[2], 89.9f, 90.1f);
            Assert.True(e.Min[4] < -0.5f && e.Max[9] > 0.1f && e.Min[10] < -0.1f);       // swayed left, striding
            Assert.InRange(e.Out[6], 7.6f, 7.65f);
            Assert.InRange(e.Out[16], 7.6f, 7.65f);
            e.Run(0.5, t => At(t, 90, fwd(t) + new Vector3(600, 0, 0), dash: 67));        // dash to the right
            Assert.True(e.Max[12] > 1f);
            e.Run(0.4, t => At(t, 90, new Vector3(0, 0, -400), 0x7));                      // in the air, falling
            e.Run(0.3, t => At(t, 90));                                                    // landing
            Assert.True(e.Min[13] < -1f);
            e.Run(0.3, t => At(t, 90, health: 70));                                        // hit
            Assert.True(e.Max[14] > 1f && e.Max[15] > 0.5f);
            Assert.True(e.Max[0] <= 8f && e.Min[0] >= -6f && e.Max[1] <= 16f && e.Min[1] >= -16f);
        }

        /// <summary>Feeds CueState 10 ms samples and returns one part's values.</summary>
        static List<float> Feed(CueState cs, CueDials c, double from, double seconds, Func<double, TelemetryFrame> frame, Func<CueState, float> part)
        {
            var d = Dials.Defaults();
            var values = new List<float>();
            for (double t = from; t < from + seconds - 1e-9; t += 0.01)
            {
                Assert.True(cs.Update(frame(t), c, d));
                values.Add(part(cs));
            }
            return values;
        }

        [Theory]
        [InlineData("hit", 2f, 230)]
        [InlineData("land", -1.8f, 290)]
        [InlineData("dash", 3f, 410)]
        public void EnvelopesRiseOverTheAttackAndFallOverTheDecay(string cue, float peak, int ms)
        {
            var cs = new CueState();
            var c = CueDials.TitanDefaults();
            Func<CueState, float> part = cue == "hit" ? x => x.HitP : cue == "land" ? x => x.LandP : x => x.DashR;
            Feed(cs, c, 0, 0.3, t => cue == "land" ? At(t, v: new Vector3(0, 0, -300), flags: 0x7) : At(t), part);
            var v = Feed(cs, c, 0.3, 1, t => cue == "hit" ? At(t, health: 70) : cue == "land" ? At(t) : At(t, v: new Vector3(0, -600, 0), dash: 67), part);
            var on = v.SkipWhile(x => x == 0).TakeWhile(x => x != 0).Select(Math.Abs).ToList();
            int top = on.IndexOf(on.Max());
            Assert.InRange(on.Max(), Math.Abs(peak) * 0.9, Math.Abs(peak) * 1.001);
            Assert.Equal(Math.Sign(peak), Math.Sign(v.First(x => x != 0)));
            Assert.True(on.Take(top + 1).Zip(on.Skip(1)).Take(top).All(p => p.First <= p.Second));   // rises
            Assert.True(on.Skip(top).Zip(on.Skip(top + 1)).All(p => p.First >= p.Second));          // falls
            Assert.InRange(on.Count * 10, ms - 20, ms + 10);
        }

        [Fact]
        public void StrideStepsOncePerStrideLengthOnTheGroundOnly()
        {
            var cs = new CueState();
            var c = CueDials.TitanDefaults();
            var walk = new Vector3(250, 0, 0);                                              // StrideRefSpeed
            var bob = Feed(cs, c, 0, 2.6, t => At(t, v: walk), x => x.StrideP);            // 650 in, 5 steps
            var sway = Feed(new CueState(), c, 0, 2.6, t => At(t, v: walk), x => x.StrideR);
            int bumps = bob.Zip(bob.Skip(1)).Zip(bob.Skip(2)).Count(p => p.First.Second > p.First.First && p.First.Second >= p.Second);
            int sides = sway.Zip(sway.Skip(1)).Count(p => Math.Sign(p.First) != Math.Sign(p.Second) && p.Second != 0);
            Assert.Equal(5, bumps);
            Assert.InRange(sides, 4, 5);
            Assert.InRange(bob.Max(), 0.29f, 0.3f);
            Assert.InRange(sway.Max(), 0.59f, 0.6f);
            Assert.All(Feed(cs, c, 3, 0.5, t => At(t, v: new Vector3(30, 0, 0)), x => x.StrideP + x.StrideR), x => Assert.Equal(0f, x));
            Assert.All(Feed(cs, c, 4, 0.5, t => At(t, v: walk, flags: 0x7), x => x.StrideP + x.StrideR), x => Assert.Equal(0f, x));
        }

        [Fact]
        public void DropTiltsInTheAirThenImpactsHoldsRisesAndLiftsTheParentedGate()
        {
            var cs = new CueState();
            var c = CueDials.TitanDefaults();
            var air = Feed(cs, c, 0, 0.5, t => At(t, v: new Vector3(0, 0, -600), flags: 0x7), x => x.DropP);
            Assert.True(cs.DropActive);
            Assert.All(air, x => Assert.Equal(0.8f, x));
            var down = Feed(cs, c, 0.5, 1.4, t => At(t), x => x.DropP);
            Assert.Equal(6f, down[6]);                                                      // after the 50 ms attack
            Assert.Equal(6f, down[44]);                                                     // held 400 ms
            Assert.InRange(down[95], 2.9f, 3.1f);                                          // half way back up
            Assert.True(cs.DropActive);
            Feed(cs, c, 1.9, 0.1, t => At(t), x => x.DropP);
            Assert.False(cs.DropActive);
            Assert.Equal(0f, cs.DropP);

            var e = new Engine();
            e.Run(0.3, t => At(t, flags: 0x20F));
            Assert.Equal(GateReason.Parented.ToString(), e.M.LastReason.ToString());
            e.Run(0.3, t => At(t, v: new Vector3(0, 0, -600), flags: 0x207));
            Assert.Equal(GateReason.Open.ToString(), e.M.LastReason.ToString());
        }

        [Fact]
        public void LookAndCrouchTiltTheSeat()
        {
            var cs = new CueState();
            var c = CueDials.TitanDefaults();
            var f = At(0);
            f.EyeAngles.X = -20;                                                            // looking up
            Assert.Equal(4f, Feed(cs, c, 0, 0.1, t => { f.QpcAtPublish = (ulong)(t * Freq); return f; }, x => x.LookP).Last());
            var crouch = Feed(cs, c, 0.1, 0.4, t => At(t, flags: 0x1F), x => x.CrouchP);
            Assert.InRange(crouch[15], 1.4f, 1.61f);
            Assert.Equal(3f, crouch[35]);
            c.CrouchPitchDeg = 0;                                                           // tuned off while crouched
            Assert.Equal(0f, Feed(cs, c, 0.5, 0.4, t => At(t, flags: 0x1F), x => x.CrouchP).Last());
        }

        [Fact]
        public void ATeleportOrNonFiniteFrameResets()
        {
            var e = new Engine();
            e.Run(0.3, t => At(t));
            Assert.Equal("Open", e.M.LastReason.ToString());
            e.Run(0.01, t => { var f = At(t); f.Position.X = 500; return f; });
            Assert.Equal("Reset", e.M.LastReason.ToString());
            e.Run(0.3, t => { var f = At(t); f.Position.X = 500; return f; });
            e.Run(0.01, t => At(t, health: float.NaN));
            Assert.Equal("Reset", e.M.LastReason.ToString());
        }

        [Fact]
        public void AHitchGivesNoAccelerationSpike()
        {
            var c = CueDials.TitanDefaults();
            foreach (var (gap, spike) in new[] { (0.3, false), (0.01, true) })
            {
                var cs = new CueState();
                Feed(cs, c, 0, 0.1, t => At(t), x => x.SurgeG);
                float g = Feed(cs, c, 0.1 + gap, 0.01, t => At(t, v: new Vector3(300, 0, 0)), x => x.SurgeG)[0];
                Assert.Equal(spike, g > 1f);
            }
        }

        [Fact]
        public void PilotDefaultsGiveNoAngle()
        {
            var e = new Engine("pilot_motion 1");
            e.Run(0.3, t => At(t, flags: 0xB));
            e.Run(0.5, t => At(t, v: new Vector3((float)(600 * t), 0, 0), flags: 0xB));
            e.Run(0.3, t => At(t, v: new Vector3(0, 0, -600), flags: 0x3));
            e.Run(0.3, t => At(t, flags: 0xB, health: 50));
            Assert.True(e.Max[6] > 1f);
            Assert.All(new[] { 0, 1, 7, 8, 9, 10, 11, 12, 13, 14, 15 }, i => Assert.True(e.Max[i] == 0f && e.Min[i] == 0f));
        }
    }
}
