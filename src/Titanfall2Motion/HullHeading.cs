/*
 * Keeps a heading that follows the hull's yaw, ramped over time, and can add a lead taken from
 * recent VR yaw. Follow takes each telemetry frame. It unwraps VR yaw into a timestamped ring
 * buffer through TrackVr, moves end by hull steps (or by VR steps gated by a learned eye-yaw sign
 * when the view is the source), and sets the rate at which Advance walks target toward end on
 * every tick. While the hull turns, Learn compares hull steps with VR yaw changes at eleven delays
 * to learn the sign that links them and the delay at which they line up best. Seed, Rebase,
 * Reanchor and Forget each reset a different subset of this state, and callers read Target, which
 * is target plus lead.
 */
using System;

namespace Titanfall2Motion
{
    internal sealed class HullHeading
    {
        /// <summary>
        /// False until the first Seed; Follow seeds instead of stepping while it is false, so a
        /// first frame never yields a hull step.
        /// </summary>
        bool have;
        float lastHull;
        /// <summary>
        /// Publish time of the last frame whose hull yaw differed from the one before; it sets the
        /// ramp duration and the stillness test that ends a body hold.
        /// </summary>
        ulong lastChangeQpc;
        /// <summary>
        /// end is where the heading is going; target trails it through Advance at rampRate per
        /// second, while view-source steps set both at once.
        /// </summary>
        double end;
        double target;
        /// <summary>
        /// Zero wherever end and target are set equal; Advance moves target by rampRate × tick.
        /// </summary>
        double rampRate;

        const double VrJumpDeg = 15;      // headset yaw step between updates that is re-centering
        const double VrJumpFloorDeg = 3;  // and never below this, even in a still room

        const double SignLearnDeg = 15;               // confidence a sign must reach before it is held...
        const double SignDropDeg = 5;                 // ...and the level it must fall below to be dropped
        const double SignCapDeg = 90;
        const int DelayBins = 11;                     // 25 ms steps, delay 0 through 0.25 s
        const double DelayBinMs = 25;
        /// <summary>
        /// Applied to alignBin on every Learn call, so the delay estimate leans on recent turns
        /// while corrBin keeps a clamped running total.
        /// </summary>
        const double AlignDecay = 0.97;
        const double SignContradictWeight = 2;        // what a contradiction costs against an agreement
        const double SignMinDeg = 0.5;                // amplitude gate

        /// <summary>
        /// Largest single step counted toward any score, so one big swing cannot settle a sign on
        /// its own.
        /// </summary>
        const double SignStepCapDeg = 10;
        /// <summary>
        /// Longest window, in seconds, over which Learn differences VR yaw; it is also the window
        /// used when the frame gap is unknown.
        /// </summary>
        const double SignStepMaxS = 0.25;

        /// <summary>
        /// Shortest stillness that ends a body hold early, and the floor of the stillness needed
        /// before lead relaxes toward zero.
        /// </summary>
        const double RelaxAfterMinS = 0.1;
        const double RawEpsDeg = 0.02;      // below either of these, treated as zero
        const double EyeEpsDeg = 0.01;
        /// <summary>
        /// eyeScore magnitude at which eyeSign is taken.
        /// </summary>
        const double EyeLearnDeg = 5;

        const double EyeScoreCapDeg = 30;
        const double BankMaxDeg = 10;

        /// <summary>
        /// After the view stops being the source, hull steps leave end alone for up to this long.
        /// </summary>
        const double StickToBodyHoldS = 1;
        const double ViewDirHoldS = 0.1;
        /// <summary>
        /// Frame gaps longer than this fall back to the fixed VrJumpDeg threshold.
        /// </summary>
        const double HitchMaxS = 1.0;
        const int VrHistoryLen = 64;

        /// <summary>
        /// Count of valid samples in the ring; zeroing it on a jump, recentre, sign change or VR
        /// loss makes VrAt and the lead see only continuous history.
        /// </summary>
        int vrCount;
        int vrHead;
        bool haveVr;
        float lastVrRaw;
        /// <summary>
        /// Running VR yaw without wrap; steps judged as jumps are left out, so it stays continuous
        /// across them.
        /// </summary>
        double vrUnwrapped;
        /// <summary>
        /// vrQ and vrY form a parallel ring buffer of publish time and unwrapped yaw, and vrHead is
        /// the next slot to write.
        /// </summary>
        readonly ulong[] vrQ = new ulong[VrHistoryLen];
        readonly double[] vrY = new double[VrHistoryLen];
        /// <summary>
        /// Publish time of the previous Follow; zero means unknown, which makes the elapsed time 0.
        /// </summary>
        ulong lastSampleQpc;

        int signPrev;
        double lead;
        double rawPrev;
        /// <summary>
        /// target as it stood at the end of the previous Follow; the difference includes the
        /// Advance ticks in between.
        /// </summary>
        double targetAtLastFollow;
        /// <summary>
        /// Learned sign between hull turns and VR yaw: +1, -1, or 0 for none yet.
        /// </summary>
        int signHeld;
        ulong lastBodyMoveQpc;
        int lastRecenters;
        bool haveRecenters;
        bool leadBlocked;
        bool viewSource;
        bool haveEye;
        float lastEyeYaw;

        int viewDir;
        ulong lastViewMoveQpc;

        /// <summary>
        /// Running agreement between VR and eye-yaw step directions, clamped to ±EyeScoreCapDeg;
        /// positive means they turn the same way.
        /// </summary>
        double eyeScore;
        int eyeSign;

        /// <summary>
        /// VR movement, in eye direction, seen while eye yaw stood still; it is released when the
        /// eye moves the same way.
        /// </summary>
        double bank;
        /// <summary>
        /// VR steps gathered before eyeSign is known, handed to bank once the sign is known and the
        /// direction matches.
        /// </summary>
        double learnBankRaw;
        /// <summary>
        /// Deadline during which hull steps do not move end; zero when no hold is active.
        /// </summary>
        ulong bodyHoldUntilQpc;

        /// <summary>
        /// Per-delay scores: corrBin is a clamped running agreement total that decides the sign,
        /// and alignBin is a decaying total that picks the delay.
        /// </summary>
        readonly double[] corrBin = new double[DelayBins];
        readonly double[] alignBin = new double[DelayBins];
        int bestBin = -1;

        /// <summary>
        /// Drops any pending ramp by putting end and target on the given value; lead and learned
        /// state are kept.
        /// </summary>
        public void Reanchor(double at)
        {
            end = target = targetAtLastFollow = at;
            rampRate = 0;
        }

        public double End => end;
        /// <summary>
        /// target plus lead, so a lead appears at once while the ramped target catches up
        /// underneath it.
        /// </summary>
        public double Target => target + lead;
        public double Lead => lead;
        public bool StickIsSource => viewSource;
        public int ViewDir => viewSource ? viewDir : 0;
        public bool LeadBlocked => leadBlocked;

        /// <summary>
        /// A non-zero dial forces the sign; 0 uses the learned signHeld.
        /// </summary>
        public int StickSign(in Dials d) => d.StickLeadSign == 0 ? signHeld : d.StickLeadSign;

        /// <summary>
        /// -1 while no sign is held; otherwise the best bin × 25 ms, so bin 3 reads 75 ms.
        /// </summary>
        public double MeasuredDelayMs => signHeld == 0 || bestBin < 0 ? -1 : bestBin * DelayBinMs;

        /// <summary>
        /// Clears frame-to-frame tracking so the next Follow reseeds; end, target, signHeld,
        /// eyeSign and the delay bins are kept.
        /// </summary>
        public void Forget()
        {
            have = false;
            haveVr = false;
            vrCount = 0;
            lead = 0;
            lastSampleQpc = 0;
            haveEye = false;
            viewDir = 0;
            bank = 0;
            learnBankRaw = 0;
            bodyHoldUntilQpc = 0;
            viewSource = false;
        }

        public void Seed(in TelemetryFrame f)
        {
            // The change time moves only on a first frame or a real yaw change, so reseeding on
            // every tick keeps the measured gap to the last real turn.
            if (have == false || f.Angles.Y != lastHull)
            {
                lastChangeQpc = f.QpcAtPublish;
            }
            lastHull = f.Angles.Y;
            have = true;
            // Keeps the VR ring buffer current with the fixed jump threshold while the hull is not
            // being followed.
            TrackVr(in f, VrJumpDeg, false);
            lead = 0;
            lastSampleQpc = 0;
            lastEyeYaw = f.EyeAngles.Y;
            haveEye = true;
            viewDir = 0;
            bank = 0;
            learnBankRaw = 0;
            bodyHoldUntilQpc = 0;
            viewSource = false;
            // Set only once, so later seeds do not hide how long the body has really been still.
            if (lastBodyMoveQpc == 0)
            {
                lastBodyMoveQpc = f.QpcAtPublish;
            }
        }

        /// <summary>
        /// Puts the heading on a given value and clears lead and view state, but keeps hull, VR and
        /// eye tracking.
        /// </summary>
        public void Rebase(double from)
        {
            end = target = targetAtLastFollow = from;
            rampRate = 0;
            lead = 0;
            lastSampleQpc = 0;
            viewDir = 0;
            bank = 0;
            learnBankRaw = 0;
            bodyHoldUntilQpc = 0;
            viewSource = false;
        }

        /// <summary>
        /// Per-frame update: it seeds if needed, moves end from view or hull steps, sets the ramp,
        /// feeds Learn, and then updates the lead from VR yaw over the StickLeadMs window.
        /// </summary>
        public void Follow(in TelemetryFrame f, double rampMaxS, in Dials d)
        {
            if (have == false)
            {
                Seed(in f);
                return;
            }

            // Seconds since the previous Follow; it is 0 right after Seed or Rebase, when the
            // clock is unknown, or if time went backward.
            double since = f.QpcFrequency != 0 && lastSampleQpc != 0 && f.QpcAtPublish > lastSampleQpc
                ? (double)(f.QpcAtPublish - lastSampleQpc) / f.QpcFrequency
                : 0;

            bool recentred = false;
            if (f.HasTurn)
            {
                // A recentre is a change in the recentre counter; the first frame that has turn
                // data only records the counter.
                if (haveRecenters && f.TurnRecenters != lastRecenters)
                {
                    recentred = true;
                }
                lastRecenters = f.TurnRecenters;
                haveRecenters = true;
            }

            leadBlocked = f.HasTurn == false || f.TurnGunTurn != 0 || f.TurnSnapTurn != 0 || f.HasVrYaw == false;

            // Allowed VR step grows with turn speed, for example TurnSpeed 100 × 0.05 s × 2 = 10,
            // but never below 3; without a usable speed and gap it is 15.
            double jumpDeg = f.HasTurn && f.TurnSpeed > 0 && since > 0 && since <= HitchMaxS
                ? Math.Max(VrJumpFloorDeg, f.TurnSpeed * since * 2)
                : VrJumpDeg;

            // Captured before TrackVr so vrStep is the change it applied, which is 0 when the step
            // was thrown out as a jump.
            bool hadVr = haveVr;
            double vrBefore = vrUnwrapped;
            bool vrOk = TrackVr(in f, jumpDeg, recentred);
            if (recentred)
            {
                lead = 0;
            }

            // Lead window in clock ticks; 100 ms on a 10 MHz counter is 1,000,000.
            ulong leadQ = f.QpcFrequency != 0 ? (ulong)(d.StickLeadMs / 1000.0 * f.QpcFrequency) : 0;

            // Wrapped so crossing ±180 reads as a small step: 179 to -179 gives Wrap180(-358) = 2.
            double bodyStep = Wrap180((double)f.Angles.Y - lastHull);
            lastHull = f.Angles.Y;
            double vrStep = hadVr && haveVr ? vrUnwrapped - vrBefore : 0;

            double eyeStep = haveEye ? Wrap180((double)f.EyeAngles.Y - lastEyeYaw) : 0;
            lastEyeYaw = f.EyeAngles.Y;
            haveEye = true;
            // Eye steps from a recentre, larger than the VR jump limit, or non-finite count as no
            // movement.
            if (recentred || Math.Abs(eyeStep) > jumpDeg || double.IsFinite(eyeStep) == false)
            {
                eyeStep = 0;
            }

            bool wasViewSource = viewSource;
            // The view drives the heading only when the dial asks for it, the lead is not blocked
            // and VR yaw is present.
            viewSource = d.HeadingSource == 1 && leadBlocked == false && f.HasVrYaw;
            ulong freq = f.QpcFrequency;
            // When the view stops being the source, hull steps are held off for up to a second.
            if (wasViewSource && viewSource == false && freq != 0)
            {
                bodyHoldUntilQpc = f.QpcAtPublish + (ulong)(StickToBodyHoldS * freq);
            }

            if (viewSource)
            {
                if (Math.Abs(vrStep) > EyeEpsDeg && Math.Abs(eyeStep) > EyeEpsDeg)
                {
                    // Agreement is scored by the smaller step, capped at 10; three agreeing 2°
                    // frames give 6, past EyeLearnDeg, so eyeSign becomes +1.
                    double m = Math.Min(Math.Min(Math.Abs(vrStep), Math.Abs(eyeStep)), SignStepCapDeg);
                    eyeScore = Math.Clamp(eyeScore + (Math.Sign(vrStep) == Math.Sign(eyeStep) ? m : -m), -EyeScoreCapDeg, EyeScoreCapDeg);
                    if (Math.Abs(eyeScore) >= EyeLearnDeg)
                    {
                        eyeSign = Math.Sign(eyeScore);
                    }
                }

                double viewStep = 0;
                if (eyeSign == 0)
                {
                    // Before eyeSign is known, VR steps pile up within ±10 and a still VR frame
                    // empties the pile.
                    learnBankRaw = vrStep != 0 ? Math.Clamp(learnBankRaw + vrStep, -BankMaxDeg, BankMaxDeg) : 0;
                }
                else if (vrStep != 0)
                {
                    // VR step expressed in the eye's direction: when eyeSign is -1 they oppose, so
                    // flipping it lines it up with eyeStep.
                    double signedStep = eyeSign * vrStep;
                    if (learnBankRaw != 0)
                    {
                        if (Math.Sign(eyeSign * learnBankRaw) == Math.Sign(signedStep))
                        {
                            bank += eyeSign * learnBankRaw;
                        }
                        learnBankRaw = 0;
                    }
                    // A reversal throws away banked movement instead of letting it cancel the new
                    // step.
                    if (bank != 0 && Math.Sign(bank) != Math.Sign(signedStep))
                    {
                        bank = 0;
                    }
                    if (Math.Abs(eyeStep) > EyeEpsDeg)
                    {
                        if (Math.Sign(eyeStep) == Math.Sign(signedStep))
                        {
                            // Movement is applied only when the eye moves with VR, and it includes
                            // anything banked: VR +2 with still eye banks 2, then VR +2 with eye
                            // +1 gives 4.
                            viewStep = signedStep + bank;
                        }
                        bank = 0;
                    }
                    else
                    {
                        bank = Math.Clamp(bank + signedStep, -BankMaxDeg, BankMaxDeg);
                    }
                }
                else
                {
                    bank = 0;
                    learnBankRaw = 0;
                }

                // View steps move end and target together with no ramp.
                end += viewStep;
                target = end;
                rampRate = 0;
                if (viewStep != 0)
                {
                    viewDir = Math.Sign(viewStep);
                    lastViewMoveQpc = f.QpcAtPublish;
                }
                else if (freq == 0 || f.QpcAtPublish <= lastViewMoveQpc
                    || (double)(f.QpcAtPublish - lastViewMoveQpc) / freq >= ViewDirHoldS)
                {
                    viewDir = 0;
                }
            }
            else
            {
                bank = 0;
                learnBankRaw = 0;
                viewDir = 0;
            }

            if (bodyHoldUntilQpc != 0)
            {
                // The hold ends at its deadline, or early once the hull has been still for at
                // least 0.1 s.
                if (f.QpcAtPublish >= bodyHoldUntilQpc
                    || (bodyStep == 0 && freq != 0 && f.QpcAtPublish > lastChangeQpc
                        && (double)(f.QpcAtPublish - lastChangeQpc) / freq >= RelaxAfterMinS))
                {
                    bodyHoldUntilQpc = 0;
                }
            }

            bool bodyDrives = viewSource == false && bodyHoldUntilQpc == 0;
            if (bodyStep != 0)
            {
                if (bodyDrives)
                {
                    end += bodyStep;
                }
                double gapS = f.QpcFrequency != 0 && f.QpcAtPublish > lastChangeQpc
                    ? (double)(f.QpcAtPublish - lastChangeQpc) / f.QpcFrequency
                    : 0;
                // Updated even while hull steps do not drive end, so the next gap is measured from
                // this turn.
                lastChangeQpc = f.QpcAtPublish;
                double rampS = Math.Min(gapS, rampMaxS);
                if (bodyDrives)
                {
                    if (!(rampS > 0))
                    {
                        target = end;
                        rampRate = 0;
                    }
                    else
                    {
                        // Sized so target reaches end in rampS: a 3° gap with a 0.05 s frame gap
                        // and rampMaxS 0.1 gives 60 per second.
                        rampRate = Math.Abs(end - target) / rampS;
                    }
                }
                // Learning runs only with usable VR history, an unblocked lead and an automatic
                // sign.
                if (vrOk && leadBlocked == false && d.StickLeadSign == 0 && f.QpcFrequency != 0)
                {
                    Learn(in f, bodyStep, gapS);
                }
            }

            // How far target moved since the last Follow, including Advance ticks; this is the
            // budget the lead may give back.
            double targetStep = target - targetAtLastFollow;
            targetAtLastFollow = target;
            if (targetStep != 0)
            {
                lastBodyMoveQpc = f.QpcAtPublish;
            }

            int sign = StickSign(in d);
            // A new sign in force discards lead and VR history, so the lead restarts from two
            // fresh samples.
            if (sign != signPrev)
            {
                lead = 0;
                vrCount = 0;
                rawPrev = 0;
                signPrev = sign;
            }

            double raw = 0;
            // With the view as the heading source no lead is applied, whatever the view state.
            if (d.HeadingSource == 1)
            {
                lead = 0;
                rawPrev = 0;
                lastSampleQpc = f.QpcAtPublish;
                return;
            }

            if (d.StickLead && vrOk && leadBlocked == false && sign != 0 && d.StickLeadMaxDeg > 0 && vrCount >= 2)
            {
                // raw is the VR yaw change over the lead window, multiplied by the sign and
                // clamped to StickLeadMaxDeg.
                double past = VrAt(f.QpcAtPublish > leadQ ? f.QpcAtPublish - leadQ : 0);
                raw = Math.Clamp(sign * (vrUnwrapped - past), -d.StickLeadMaxDeg, d.StickLeadMaxDeg);
                if (Math.Abs(raw) < RawEpsDeg)
                {
                    raw = 0;
                }
            }

            // A lead grows at once to a larger raw of the same sign; any shrink or reversal goes
            // through the budget below.
            if (lead == 0 || (Math.Sign(raw) == Math.Sign(lead) && Math.Abs(raw) >= Math.Abs(lead)))
            {
                lead = raw;
            }
            else
            {
                // Lead may shrink by as much as target moved its way: lead 5, raw 2 and target +1
                // leave lead 4, so Target does not jump back.
                double budget = Math.Sign(targetStep) == Math.Sign(lead) ? Math.Abs(targetStep) : 0;
                double stillS = f.QpcFrequency != 0 && lastBodyMoveQpc != 0 && f.QpcAtPublish > lastBodyMoveQpc
                    ? (double)(f.QpcAtPublish - lastBodyMoveQpc) / f.QpcFrequency
                    : 0;
                if (raw == 0)
                {
                    // With no raw lead, it relaxes at StickLeadRelaxDps only after the body has
                    // been still for max(0.1 s, twice the lead window).
                    if (stillS >= Math.Max(RelaxAfterMinS, 2 * d.StickLeadMs / 1000.0))
                    {
                        budget += d.StickLeadRelaxDps * since;
                    }
                }
                else if (Math.Sign(raw) != Math.Sign(lead))
                {
                    // When raw flips sign, the lead may also follow raw's change since the
                    // previous frame.
                    budget += Math.Abs(raw - rawPrev);
                }
                double gap = raw - lead;
                lead += Math.Abs(gap) <= budget ? gap : Math.Sign(gap) * budget;
            }

            if (double.IsFinite(lead) == false)
            {
                lead = 0;
            }
            rawPrev = raw;
            lastSampleQpc = f.QpcAtPublish;
        }

        /// <summary>
        /// Scores one hull step against VR yaw changes of the same length at delays 0 to 250 ms,
        /// then updates the held sign with hysteresis and picks the best delay.
        /// </summary>
        void Learn(in TelemetryFrame f, double turn, double since)
        {
            // The window is the frame gap capped at 0.25 s, or 0.25 s when the gap is unknown.
            double stepS = Math.Min(since > 0 ? since : SignStepMaxS, SignStepMaxS);
            ulong stepQ = (ulong)(stepS * f.QpcFrequency);
            for (int i = 0; i < DelayBins; i++)
            {
                ulong d = (ulong)(i * DelayBinMs / 1000.0 * f.QpcFrequency);
                ulong qa = f.QpcAtPublish > d ? f.QpcAtPublish - d : 0;
                // VR yaw change over the window, ending i × 25 ms before this frame.
                double a = VrAt(qa) - VrAt(qa > stepQ ? qa - stepQ : 0);

                double m = Math.Min(Math.Min(Math.Abs(turn), Math.Abs(a)), SignStepCapDeg);

                // Decay happens even for skipped bins, so stale alignment fades while turns are
                // too small to score.
                alignBin[i] *= AlignDecay;
                if (m < SignMinDeg)
                {
                    continue;
                }

                bool agree = Math.Sign(turn) == Math.Sign(a);
                // A contradiction costs double: turn +4 with VR +3 adds 3, while turn +4 with VR
                // -3 takes off 6.
                corrBin[i] = Math.Clamp(corrBin[i] + (agree ? m : -SignContradictWeight * m), -SignCapDeg, SignCapDeg);
                alignBin[i] += agree ? m : -SignContradictWeight * m;
                if (double.IsFinite(corrBin[i]) == false)
                {
                    corrBin[i] = 0;
                }
                if (double.IsFinite(alignBin[i]) == false)
                {
                    alignBin[i] = 0;
                }
            }

            // The highest alignBin gives the delay for a positive sign and the lowest gives it for
            // a negative sign.
            int peak = 0;
            int trough = 0;
            for (int i = 1; i < DelayBins; i++)
            {
                if (alignBin[i] > alignBin[peak]) { peak = i; }
                if (alignBin[i] < alignBin[trough]) { trough = i; }
            }

            // maxConf is the strongest positive corrBin, and minConf is the strongest negative one
            // expressed as a positive number.
            double maxConf = corrBin[0];
            double minConf = -corrBin[0];
            for (int i = 1; i < DelayBins; i++)
            {
                maxConf = Math.Max(maxConf, corrBin[i]);
                minConf = Math.Max(minConf, -corrBin[i]);
            }

            double wantConf = signHeld > 0 ? maxConf : (signHeld < 0 ? minConf : 0);
            double loseConf = signHeld > 0 ? minConf : (signHeld < 0 ? maxConf : 0);

            if (signHeld == 0)
            {
                // A sign is taken at 15, flips only when the held side is under 15 and the other
                // has reached 15, and drops once the held side is under 5.
                if (maxConf >= SignLearnDeg && maxConf >= minConf) { signHeld = 1; }
                else if (minConf >= SignLearnDeg) { signHeld = -1; }
            }
            else if (wantConf < SignLearnDeg && loseConf >= SignLearnDeg)
            {
                signHeld = -signHeld;
            }
            else if (wantConf < SignDropDeg)
            {
                signHeld = 0;
            }

            bestBin = signHeld > 0 ? peak : (signHeld < 0 ? trough : -1);
        }

        /// <summary>
        /// Unwraps the current VR yaw into the ring buffer and returns true once two continuous
        /// samples exist.
        /// </summary>
        bool TrackVr(in TelemetryFrame f, double jumpDeg, bool recentred)
        {
            if (f.HasVrYaw == false)
            {
                haveVr = false;
                vrCount = 0;
                return false;
            }
            if (haveVr == false)
            {
                vrUnwrapped = f.VrYaw;
                haveVr = true;
                vrCount = 0;
            }
            else
            {
                double step = Wrap180((double)f.VrYaw - lastVrRaw);
                // A jump or recentre resets the history and skips the step, so the unwrapped yaw
                // carries on from its last value.
                if (recentred || Math.Abs(step) > jumpDeg)
                {
                    vrCount = 0;
                }
                else
                {
                    vrUnwrapped += step;
                }
            }
            lastVrRaw = f.VrYaw;
            vrQ[vrHead] = f.QpcAtPublish;
            vrY[vrHead] = vrUnwrapped;
            vrHead = (vrHead + 1) % VrHistoryLen;
            if (vrCount < VrHistoryLen)
            {
                vrCount++;
            }
            return vrCount >= 2 && haveVr;
        }

        /// <summary>
        /// Reads unwrapped VR yaw at a clock time by interpolating between stored samples: samples
        /// at 100 (yaw 10) and 200 (yaw 20) give 15 at time 150.
        /// </summary>
        double VrAt(ulong q)
        {
            if (vrCount == 0)
            {
                return vrUnwrapped;
            }
            int idx = (vrHead - 1 + VrHistoryLen) % VrHistoryLen;
            int newer = -1;
            for (int i = 0; i < vrCount; i++)
            {
                if (vrQ[idx] <= q)
                {
                    // At or after the newest sample, or when times do not increase, the sample
                    // itself is returned.
                    if (newer < 0 || vrQ[newer] <= vrQ[idx])
                    {
                        return vrY[idx];
                    }
                    double span = vrQ[newer] - vrQ[idx];
                    double frac = (q - vrQ[idx]) / span;
                    return vrY[idx] + frac * (vrY[newer] - vrY[idx]);
                }
                newer = idx;
                idx = (idx - 1 + VrHistoryLen) % VrHistoryLen;
            }
            // A time older than every stored sample gets the oldest one.
            return vrY[newer < 0 ? (vrHead - 1 + VrHistoryLen) % VrHistoryLen : newer];
        }

        /// <summary>
        /// Moves target toward end by rampRate × tick and lands exactly on end once within a step;
        /// a NaN gap also lands on end.
        /// </summary>
        public void Advance(double tick)
        {
            double gap = end - target;
            double step = rampRate * tick;
            if (!(Math.Abs(gap) > step))
            {
                target = end;
                return;
            }
            target += Math.Sign(gap) * step;
        }

        /// <summary>
        /// Result lies in (-180, 180]: 190 gives -170, and -540 gives -180, which becomes 180.
        /// </summary>
        public static double Wrap180(double d)
        {
            d %= 360;
            if (d > 180)
            {
                d -= 360;
            }
            else if (d <= -180)
            {
                d += 360;
            }
            return d;
        }

        /// <summary>
        /// Nearest multiple of 360 using midpoint-to-even rounding: 370 gives 360, -200 gives -360,
        /// and 900 gives 720; non-finite input gives 0.
        /// </summary>
        public static double NearestTurn(double h)
        {
            if (double.IsFinite(h) == false)
            {
                return 0;
            }
            return Math.Round(h / 360) * 360;
        }
    }
}
