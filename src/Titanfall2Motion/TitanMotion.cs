/*
 * Turns each tick's telemetry observation into 19 output values copied to a caller's array. Tick
 * applies pending dials, decides whether the feed is usable and records why not, updates CueState
 * on new samples, and drives a Rest → Armed → Closing → Rest phase machine that fades cues in and
 * out. Heading is handled apart from the cue slots. In Titan mode, with yaw on and compensation
 * reported, it follows a HullHeading; otherwise it holds still or homes to the nearest full turn.
 * Each slot moves toward its target no faster than its rate, and pitch, roll and heading are
 * multiplied by input signs that are re-latched only at rest.
 */
using System;

namespace Titanfall2Motion
{
    /// <summary>
    /// The whole pipeline, one tick at a time.
    /// </summary>
    internal sealed class TitanMotion
    {
        /// <summary>
        /// Consecutive Unstable ticks that may keep an already open gate open.
        /// </summary>
        public const int UnstableHoldTicks = 3;

        /// <summary>
        /// Slot 0 is pitch, 1 roll and 2 heading; slots 3 to 18 get their rates in Rates and their
        /// limits in AssembleCues.
        /// </summary>
        const int SlotCount = 19;
        const int PitchSlot = 0;
        const int RollSlot = 1;
        const int HeadingSlot = 2;

        public readonly int Hz;
        readonly float tick;
        Dials d;
        /// <summary>
        /// Set by SetDials and swapped in at the start of the next Tick, so dials never change
        /// partway through a tick.
        /// </summary>
        Dials pending;

        Phase phase;
        /// <summary>
        /// Seconds the gate has been open without interruption; it arms once it reaches ArmSeconds.
        /// </summary>
        double openTimer;
        /// <summary>
        /// inT counts time since arming for the fade-in, and fadeT counts time since closing began.
        /// </summary>
        double inT;
        double fadeT;
        bool haveMode;
        MotionMode mode;
        int unstableTicks;
        bool lastGateOk;

        float sPitch;
        float sRoll;
        float sYaw;
        bool sRollVerified;

        /// <summary>
        /// head is the heading output and headTarget is what it slews toward.
        /// </summary>
        double head;
        double headTarget;
        bool following;
        /// <summary>
        /// Set by RequestHeadingHome and cleared only when following starts.
        /// </summary>
        bool homeRequested;
        bool heldForCompensation;

        /// <summary>
        /// Per-slot arrays: outp holds current outputs, target this tick's goal, cue the assembled
        /// cues, from the outputs at close start, and rate the units per second.
        /// </summary>
        readonly float[] outp = new float[SlotCount];
        readonly float[] target = new float[SlotCount];
        readonly float[] cue = new float[SlotCount];
        readonly float[] from = new float[SlotCount];
        readonly float[] rate = new float[SlotCount];
        readonly CueState cs = new CueState();
        /// <summary>
        /// Fade length copied at close start, so a dial change partway through does not stretch or
        /// cut the fade.
        /// </summary>
        float closeEase = 1f;
        /// <summary>
        /// Starts true so the first Live frame is handled as a reset.
        /// </summary>
        bool rejectedSinceLive = true;
        readonly HullHeading hull = new HullHeading();

        public GateReason LastReason { get; private set; } = GateReason.NoMapping;

        public float HeadingCeiling { get; set; } = float.PositiveInfinity;
        public float HeadingHomeCeiling { get; set; } = float.PositiveInfinity;

        public TitanMotion(int hz, Dials dials)
        {
            // Clamped to 50–250; 300 becomes 250 and gives a 0.004 s tick.
            Hz = Math.Clamp(hz, 50, 250);
            tick = 1f / Hz;
            d = dials;
            // Latched once, while nothing is held: flipping an inversion dial mid-hold
            // would otherwise double-negate a value already sitting in the channel.
            sPitch = d.PitchInputSign;
            sRoll = d.RollInputSign;
            sYaw = d.YawInputSign;
            sRollVerified = d.RollSignVerified;
        }

        public void SetDials(Dials dials) => pending = dials;
        public Dials CurrentDials => d;

        public Phase Phase => phase;
        public MotionMode Mode => mode;
        public CueState Cues => cs;
        public float TickSeconds => tick;
        /// <summary>
        /// Largest change a slot may make in one tick.
        /// </summary>
        public float MaxStep(int slot) => rate[slot] * tick;
        /// <summary>
        /// Not armed, every cue slot at zero, and heading settled.
        /// </summary>
        public bool AtRest => phase != Phase.Armed && AllZeroButHeading() && HeadingStill;
        public float Physical(int slot) => outp[slot];

        public float HeadingRateNow
        {
            get
            {
                float ceiling = following ? HeadingCeiling : HeadingHomeCeiling;
                // The ceiling depends on whether the heading is following; with the default
                // infinite ceilings the dial rate stands, and a negative ceiling stops heading
                // motion.
                return Math.Min(d.HeadingRate, ceiling >= 0f ? ceiling : 0f);
            }
        }

        public double Heading => head;
        public float YawInputSignLatched => sYaw;

        public void SeedHeading(double h)
        {
            // Takes effect only while head and headTarget are both still exactly zero, and sets
            // the output directly with no slew.
            if (double.IsFinite(h) == false || head != 0 || headTarget != 0)
            {
                return;
            }
            head = headTarget = h;
            outp[HeadingSlot] = (float)h;
        }

        public double HullHeadingEnd => hull.End;
        public double StickLead => hull.Lead;
        public int StickSignInForce => hull.StickSign(in d);
        public bool StickLeadBlocked => hull.LeadBlocked;
        public int StickSourceState => hull.StickIsSource ? 1 : 0;
        public double StickDelayMs => hull.MeasuredDelayMs;
        public bool StickLeadWanted => d.StickLead;

        public bool HeadingCompensated { get; set; }
        public bool HeadingFollowing => following;
        public bool HeadingHeldForCompensation => heldForCompensation;
        public bool HeadingHoming => following == false && (d.TitanYaw == false || homeRequested);
        /// <summary>
        /// A NaN or zero rate counts as still, since the heading cannot move.
        /// </summary>
        public bool HeadingStill => head == headTarget || !(HeadingRateNow > 0f);

        public void RequestHeadingHome() => homeRequested = true;

        public bool RollSidesVerified => sRollVerified && d.RollSignVerified;

        /// <summary>
        /// Unless both the latched and the current dial mark roll signs as verified, each side uses
        /// the smaller cap: right 8 and left 5 give ±5.
        /// </summary>
        public float RollCapRightNow => RollSidesVerified ? d.RollCapRight : Math.Min(d.RollCapRight, d.RollCapLeft);
        public float RollCapLeftNow => RollSidesVerified ? d.RollCapLeft : Math.Min(d.RollCapRight, d.RollCapLeft);

        public float CloseEaseSeconds => closeEase;

        bool AllZeroButHeading()
        {
            for (int i = 0; i < SlotCount; i++)
            {
                if (i != HeadingSlot && outp[i] != 0f)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Smoothstep on [0,1]: 0.25 gives 0.15625 and 0.5 gives 0.5.
        /// </summary>
        static float Smooth01(double x)
        {
            x = Math.Clamp(x, 0, 1);
            return (float)(x * x * (3 - 2 * x));
        }

        /// <summary>
        /// A non-finite goal or start is treated as 0, so a bad cue slews toward zero.
        /// </summary>
        static float Slew(float from, float to, float maxStep)
        {
            if (float.IsFinite(to) == false)
            {
                to = 0f;
            }
            if (float.IsFinite(from) == false)
            {
                from = 0f;
            }
            float diff = to - from;
            if (diff > maxStep)
            {
                return from + maxStep;
            }
            if (diff < -maxStep)
            {
                return from - maxStep;
            }
            return to;
        }

        /// <summary>
        /// Unlike Slew, a non-finite goal keeps the current heading in place.
        /// </summary>
        static double SlewD(double from, double to, double maxStep)
        {
            if (double.IsFinite(to) == false)
            {
                to = from;
            }
            if (double.IsFinite(from) == false)
            {
                from = 0;
            }
            double diff = to - from;
            if (diff > maxStep)
            {
                return from + maxStep;
            }
            if (diff < -maxStep)
            {
                return from - maxStep;
            }
            return to;
        }

        /// <summary>
        /// Units per second per slot; the heading rate is set again after the follow decision,
        /// because following picks the ceiling.
        /// </summary>
        void Rates()
        {
            rate[PitchSlot] = d.PitchRate;
            rate[RollSlot] = d.RollRate;
            rate[HeadingSlot] = HeadingRateNow;
            rate[3] = rate[4] = rate[5] = d.CueRate;
            rate[6] = rate[16] = rate[17] = rate[18] = d.SpeedSlew;
            rate[7] = rate[9] = rate[11] = rate[13] = rate[14] = d.PitchRate;
            rate[8] = rate[10] = rate[12] = rate[15] = d.RollRate;
        }

        void StartClosing()
        {
            phase = Phase.Closing;
            fadeT = 0;
            closeEase = d.EaseOutS;
            // Snapshot of current outputs that the fade scales down from.
            Array.Copy(outp, from, SlotCount);
        }

        public void Tick(in Observation ob, float[] dest)
        {
            // Dials swap here so rates, gating and cues all use the same set for this tick.
            if (pending != null)
            {
                d = pending;
                pending = null;
            }
            Rates();

            bool gateOk;
            bool reset = false;
            GateReason reason;
            bool haveSample = false;
            TelemetryFrame sample = default;

            if (ob.Status == FeedStatus.Unstable)
            {
                unstableTicks++;
                // An Unstable observation keeps the gate open for up to three ticks if it was
                // open; past that, the next Live frame is forced to reset.
                gateOk = lastGateOk && unstableTicks <= UnstableHoldTicks;
                reason = gateOk ? GateReason.Open : GateReason.Unstable;
                if (gateOk == false)
                {
                    rejectedSinceLive = true;
                }
            }
            else if (ob.Status != FeedStatus.Live)
            {
                unstableTicks = 0;
                gateOk = false;
                switch (ob.Status)
                {
                    case FeedStatus.NoMapping: reason = GateReason.NoMapping; break;
                    case FeedStatus.WrongAbi: reason = GateReason.WrongAbi; break;
                    case FeedStatus.NotYetWritten: reason = GateReason.NotYetWritten; break;
                    case FeedStatus.NoGame: reason = GateReason.NoGame; break;
                    case FeedStatus.Stale: reason = GateReason.Stale; break;
                    case FeedStatus.TooOld: reason = GateReason.TooOld; break;
                    case FeedStatus.NoPlayer: reason = GateReason.NoPlayer; break;
                    default: reason = GateReason.NonFinite; break;
                }
                // Every other non-Live status closes the gate and forces the next Live frame to
                // reset.
                rejectedSinceLive = true;
            }
            else
            {
                unstableTicks = 0;
                TelemetryFrame frame = ob.Frame;
                uint flags = frame.Flags;
                // Bit 0x4 selects Titan mode; a change of mode resets cues and closes any armed
                // phase.
                MotionMode newMode = (flags & 0x4u) != 0 ? MotionMode.Titan : MotionMode.Pilot;
                if (ob.Reset || rejectedSinceLive)
                {
                    reset = true;
                }
                if (haveMode && newMode != mode)
                {
                    reset = true;
                }
                rejectedSinceLive = false;
                mode = newMode;
                haveMode = true;

                CueDials cueDials = mode == MotionMode.Titan ? d.Titan : d.Pilot;
                if (reset)
                {
                    cs.Reset();
                }
                if (ob.NewSample || reset)
                {
                    // A failed update clears the cues and makes this tick a reset, which reads as
                    // GateReason.Reset unless an earlier reason applies.
                    if (cs.Update(in frame, cueDials, d) == false)
                    {
                        cs.Reset();
                        reset = true;
                    }
                    haveSample = true;
                    sample = frame;
                }

                // Reasons are checked in order and the first match wins, so a reset tick that is
                // otherwise open reports Reset.
                reason = GateReason.Open;
                if (mode == MotionMode.Pilot && d.PilotMotion == false)
                {
                    reason = GateReason.PilotOff;
                }
                else if ((flags & 0x2u) == 0)
                {
                    reason = GateReason.Dead;
                }
                else if (d.GateParented && (flags & 0x200u) != 0 && cs.DropActive == false)
                {
                    reason = GateReason.Parented;
                }
                else if ((frame.CinematicFlags & d.GateCinematicMask) != 0)
                {
                    reason = GateReason.Cinematic;
                }
                else if ((flags & 0x400u) != 0)
                {
                    reason = GateReason.Ejecting;
                }
                else if (reset)
                {
                    reason = GateReason.Reset;
                }
                gateOk = reason == GateReason.Open;
                // Cues are assembled on every Live tick, even with the gate closed, so arming
                // starts from current values.
                AssembleCues(cueDials);
            }

            LastReason = reason;
            lastGateOk = gateOk;

            // A reset closes an armed phase even when the gate is open, and the arm timer
            // restarts.
            if (gateOk == false || reset)
            {
                openTimer = 0;
                if (phase == Phase.Armed)
                {
                    StartClosing();
                }
            }
            else
            {
                openTimer += tick;
            }

            // Closing ends only once the fade time has passed and the slewed outputs have actually
            // reached zero.
            if (phase == Phase.Closing && fadeT >= closeEase && AllZeroButHeading())
            {
                phase = Phase.Rest;
            }
            // Arming needs the gate open for ArmSeconds straight and all cue slots at zero.
            if (phase == Phase.Rest && gateOk && openTimer >= d.ArmSeconds && AllZeroButHeading())
            {
                phase = Phase.Armed;
                inT = 0;
            }

            bool titanYaw = phase == Phase.Armed && haveMode && mode == MotionMode.Titan && d.TitanYaw;
            bool follow = titanYaw && HeadingCompensated;
            // Titan yaw is wanted but not followed until HeadingCompensated is set; the heading
            // holds in the meantime.
            heldForCompensation = titanYaw && HeadingCompensated == false;

            if (reset)
            {
                hull.Forget();
            }

            if (follow)
            {
                // On entering follow, the hull heading is rebased on the current head so following
                // carries on from where the output already is.
                if (following == false)
                {
                    hull.Rebase(head);
                    homeRequested = false;
                    if (haveSample)
                    {
                        hull.Seed(in sample);
                    }
                }
                else if (haveSample)
                {
                    hull.Follow(in sample, d.HeadingRampMs / 1000.0, in d);
                }
                // Advance runs every tick, so the ramp moves between telemetry samples too.
                hull.Advance(tick);
                headTarget = hull.Target;
            }
            else
            {
                if (haveSample)
                {
                    // Seeding while not following keeps the hull's previous yaw fresh, so the
                    // first step after following starts is a single frame's change.
                    hull.Seed(in sample);
                }
                // Homing goes to the nearest full turn, for example 370 to 360; otherwise the
                // heading holds where it is.
                headTarget = d.TitanYaw == false || homeRequested ? HullHeading.NearestTurn(head) : head;
            }
            following = follow;
            rate[HeadingSlot] = HeadingRateNow;

            if (phase == Phase.Armed)
            {
                inT += tick;
                // With FadeInS 1, cues are at half gain 0.5 s after arming.
                float gain = d.FadeInS > 0f ? Smooth01(inT / d.FadeInS) : 1f;
                for (int i = 0; i < SlotCount; i++)
                {
                    target[i] = gain * cue[i];
                }
            }
            else if (phase == Phase.Closing)
            {
                fadeT += tick;
                float gain = 1f - Smooth01(fadeT / closeEase);
                for (int i = 0; i < SlotCount; i++)
                {
                    target[i] = from[i] * gain;
                }
                // Caps are applied again because they may have shrunk since the snapshot.
                target[PitchSlot] = Math.Clamp(target[PitchSlot], -d.PitchCapFwd, d.PitchCapBack);
                target[RollSlot] = Math.Clamp(target[RollSlot], -RollCapLeftNow, RollCapRightNow);
                for (int i = 0; i < SlotCount; i++)
                {
                    float want = target[i];
                    float now = outp[i];
                    // During the fade each slot only moves toward zero: with output 4, a goal of 5
                    // becomes 4 and a goal of -1 becomes 0.
                    target[i] = now >= 0f ? Math.Clamp(want, 0f, now) : Math.Clamp(want, now, 0f);
                }
            }
            else
            {
                Array.Clear(target);
            }

            // Set after the phase branches so they never touch the heading goal; the heading slews
            // separately below.
            target[HeadingSlot] = (float)headTarget;
            for (int i = 0; i < SlotCount; i++)
            {
                if (i != HeadingSlot)
                {
                    outp[i] = Slew(outp[i], target[i], rate[i] * tick);
                }
            }

            int viewDir = following ? hull.ViewDir : 0;
            // If the heading would move against the direction the view is turning, the hull is
            // re-anchored at the current head, so that pending move is dropped rather than played
            // later.
            if (viewDir != 0 && Math.Sign(headTarget - head) == -viewDir)
            {
                hull.Reanchor(head);
                headTarget = head;
            }
            head = SlewD(head, headTarget, rate[HeadingSlot] * tick);
            outp[HeadingSlot] = (float)head;

            if (AtRest)
            {
                // Signs are relatched only at rest; yaw also waits until head is exactly zero,
                // because a held heading still sits in that channel.
                sPitch = d.PitchInputSign;
                sRoll = d.RollInputSign;
                sRollVerified = d.RollSignVerified;
                if (head == 0)
                {
                    sYaw = d.YawInputSign;
                }
            }

            for (int i = 0; i < SlotCount; i++)
            {
                dest[i] = outp[i];
            }
            // dest must hold at least 19 values; the cue slots are copied as-is and only pitch,
            // roll and heading take the latched signs.
            dest[PitchSlot] = outp[PitchSlot] * sPitch;
            dest[RollSlot] = outp[RollSlot] * sRoll;
            dest[HeadingSlot] = outp[HeadingSlot] * sYaw;
        }

        void AssembleCues(CueDials c)
        {
            // Non-finite values become 0 before clamping.
            float Cap(double v, float lo, float hi) =>
                (float)Math.Clamp(double.IsFinite(v) ? v : 0, lo, hi);

            // Pitch and roll sum their component cues and are then capped by the dials, with roll
            // using the verified-side caps.
            double pitch = cs.LeanP + cs.StrideP + cs.DashP + cs.LandP + cs.HitP + cs.LookP + cs.CrouchP + cs.DropP;
            double roll = cs.LeanR + cs.StrideR + cs.DashR + cs.HitR + cs.DropR;
            cue[PitchSlot] = Cap(pitch, -d.PitchCapFwd, d.PitchCapBack);
            cue[RollSlot] = Cap(roll, -RollCapLeftNow, RollCapRightNow);
            // Heading carries no cue; its output comes from headTarget.
            cue[HeadingSlot] = 0f;
            cue[3] = Cap(cs.SurgeG, -3f, 3f);
            cue[4] = Cap(cs.SwayG, -3f, 3f);
            cue[5] = Cap(cs.HeaveG, -3f, 3f);
            cue[6] = Cap(cs.SpeedMps, 0f, 100f);
            cue[7] = Cap(cs.LeanP, -50f, 50f);
            cue[8] = Cap(cs.LeanR, -50f, 50f);
            cue[9] = Cap(cs.StrideP, -50f, 50f);
            cue[10] = Cap(cs.StrideR, -50f, 50f);
            cue[11] = Cap(cs.DashP, -50f, 50f);
            cue[12] = Cap(cs.DashR, -50f, 50f);
            cue[13] = Cap(cs.LandP, -50f, 50f);
            cue[14] = Cap(cs.HitP, -50f, 50f);
            cue[15] = Cap(cs.HitR, -50f, 50f);
            cue[16] = Cap(cs.VF, -100f, 100f);
            cue[17] = Cap(cs.VR, -100f, 100f);
            cue[18] = Cap(cs.VU, -100f, 100f);
        }
    }
}
