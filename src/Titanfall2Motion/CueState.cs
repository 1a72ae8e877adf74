using System;
using System.Numerics;

namespace Titanfall2Motion
{
    /// <summary>
    /// The motion cues of one player, fed one published sample at a time. Time comes from the
    /// samples' publish timestamps. Pitch is positive tilting back, roll positive to the right.
    /// </summary>
    internal sealed class CueState
    {
        const double InchToMetre = 0.0254;
        const double InchPerS2PerG = 386.09;
        const int MaxWindow = 16;

        public float LeanP, LeanR, StrideP, StrideR, DashP, DashR, LandP, HitP, HitR, LookP, CrouchP, DropP, DropR;
        public float SurgeG, SwayG, HeaveG, SpeedMps, VF, VR, VU;

        /// <summary>From the start of a drop's fall until its rise and wobble are over.</summary>
        public bool DropActive => dropStage != DropStage.None;

        enum DropStage { None, Air, Impact }

        /// <summary>A one-shot: rises linearly over the attack, falls linearly over the decay.</summary>
        struct Envelope
        {
            double age;
            bool on;
            public float Amp;

            public void Start(float amp) { Amp = amp; age = 0; on = true; }

            public float Advance(double dt, float attackMs, float decayMs)
            {
                if (on == false)
                {
                    return 0f;
                }
                age += dt;
                double a = attackMs / 1000.0, dcy = decayMs / 1000.0;
                if (age < a) return (float)(age / a);
                if (age < a + dcy) return (float)(1 - (age - a) / dcy);
                on = false;
                return 0f;
            }

            public bool On => on;
        }

        bool have;
        double lastT;
        Vector3 lastPos;
        float lastVz;
        float lastHealth;
        bool lastGround;
        double airSince;
        readonly double[] winT = new double[MaxWindow];
        readonly Vector3[] winV = new Vector3[MaxWindow];
        readonly float[] winDash = new float[MaxWindow];
        int winCount;
        int winHead;
        double accF, accR, accU;

        double strideSteps;
        Envelope dash, land, hit;
        float dashDirF, dashDirR;
        DropStage dropStage;
        double dropAge;
        float dropFrom;

        public void Reset()
        {
            have = false;
            winCount = 0;
            accF = accR = accU = 0;
            strideSteps = 0;
            dash = default;
            land = default;
            hit = default;
            dropStage = DropStage.None;
            LeanP = LeanR = StrideP = StrideR = DashP = DashR = LandP = HitP = HitR = LookP = CrouchP = DropP = DropR = 0f;
            SurgeG = SwayG = HeaveG = SpeedMps = VF = VR = VU = 0f;
        }

        /// <summary>
        /// Takes one sample. False when it cannot be used (a float not finite, or a teleport); the
        /// caller then resets.
        /// </summary>
        public bool Update(in TelemetryFrame f, CueDials c, Dials d)
        {
            if (f.AllFinite() == false || (have && Vector3.Distance(f.Position, lastPos) > d.TeleportIn))
            {
                return false;
            }
            double t = f.QpcFrequency != 0 ? (double)f.QpcAtPublish / f.QpcFrequency : 0;
            double dt = have && t > lastT ? t - lastT : 0;
            bool ground = (f.Flags & 0x8u) != 0;
            bool crouched = (f.Flags & 0x10u) != 0;

            // Body frame from the body yaw (Source angles: yaw counter-clockwise seen from above):
            // forward (cos, sin), right (sin, -cos), up +z.
            double yaw = f.Angles.Y * Math.PI / 180;
            double fx = Math.Cos(yaw), fy = Math.Sin(yaw);
            Vector3 v = f.Velocity;
            double vf = v.X * fx + v.Y * fy, vr = v.X * fy - v.Y * fx;
            VF = (float)(vf * InchToMetre);
            VR = (float)(vr * InchToMetre);
            VU = (float)(v.Z * InchToMetre);
            double speed = Math.Sqrt(v.X * v.X + v.Y * v.Y);
            SpeedMps = (float)(speed * InchToMetre);

            // Acceleration over the window; a hitch restarts the window so no spike spans it.
            if (have == false || dt * 1000 > d.HitchMs)
            {
                winCount = 0;
            }
            int window = Math.Clamp(d.AccelWindow, 2, MaxWindow);
            winT[winHead] = t;
            winV[winHead] = v;
            winDash[winHead] = f.DashPower;
            winHead = (winHead + 1) % MaxWindow;
            winCount = Math.Min(winCount + 1, window);
            float dashFell = 0f;
            if (winCount >= 2)
            {
                int old = (winHead - winCount + MaxWindow) % MaxWindow;
                double span = t - winT[old];
                Vector3 dv = v - winV[old];
                dashFell = winDash[old] - f.DashPower;
                if (span > 0)
                {
                    double af = (dv.X * fx + dv.Y * fy) / span, ar = (dv.X * fy - dv.Y * fx) / span, au = dv.Z / span;
                    double k = d.AccelMs > 0 ? 1 - Math.Exp(-dt * 1000 / d.AccelMs) : 1;
                    accF += (af / InchPerS2PerG - accF) * k;
                    accR += (ar / InchPerS2PerG - accR) * k;
                    accU += (au / InchPerS2PerG - accU) * k;
                }
            }
            SurgeG = (float)accF;
            SwayG = (float)accR;
            HeaveG = (float)accU;

            // Lean: accelerating forward tilts back (+pitch), accelerating right rolls right.
            LeanP = Math.Clamp(d.LeanSign * c.LeanPitchDegPerG * SurgeG, -c.LeanMaxDeg, c.LeanMaxDeg);
            LeanR = Math.Clamp(d.LeanSign * c.LeanRollDegPerG * SwayG, -c.LeanMaxDeg, c.LeanMaxDeg);

            // Stride: one step per StrideLengthIn walked; the bob peaks once a step and the sway
            // changes side each step.
            if (ground && speed >= c.StrideMinSpeed && c.StrideLengthIn > 0)
            {
                strideSteps += speed * dt / c.StrideLengthIn;
                double amp = Math.Min(speed / c.StrideRefSpeed, 1);
                double s = Math.Sin(Math.PI * strideSteps);
                StrideP = (float)(c.StridePitchDeg * amp * s * s);
                StrideR = (float)(c.StrideRollDeg * amp * s);
            }
            else
            {
                strideSteps = 0;
                StrideP = StrideR = 0f;
            }

            // Dash: a hard horizontal push while the dash power fell. Forward dashes tilt back and
            // dashes to the right roll right.
            double push = Math.Sqrt(accF * accF + accR * accR);
            if (have && dash.On == false && push >= c.DashAccelG && push > 0 && dashFell >= c.DashPowerDrop)
            {
                dashDirF = (float)(accF / push);
                dashDirR = (float)(accR / push);
                dash.Start(c.DashDeg);
            }
            float e = dash.Advance(dt, c.DashAttackMs, c.DashDecayMs);
            DashP = dash.Amp * e * dashDirF;
            DashR = dash.Amp * e * dashDirR;

            // Land: touching down after long enough in the air, at the speed it was falling.
            if (have && ground && lastGround == false)
            {
                double fall = -lastVz;
                if (t - airSince >= c.LandMinAirS && fall >= c.LandMinSpeed && fall > 0)
                {
                    land.Start((float)Math.Min(c.LandDegPer100Ips * fall / 100, c.LandMaxDeg));
                }
            }
            if (ground == false && (lastGround || have == false))
            {
                airSince = t;
            }
            LandP = c.LandPitchSign * land.Amp * land.Advance(dt, c.LandAttackMs, c.LandDecayMs);

            // Hit: the share of max health lost in one sample.
            if (have && f.MaxHealth > 0 && f.Health < lastHealth)
            {
                double frac = (lastHealth - f.Health) / f.MaxHealth;
                if (frac >= c.HitMinFrac)
                {
                    hit.Start((float)Math.Min(c.HitDegPerFrac * frac, c.HitMaxDeg));
                }
            }
            float h = hit.Amp * hit.Advance(dt, c.HitAttackMs, c.HitDecayMs);
            HitP = c.HitPitchSign * h;
            HitR = c.HitRollShare * h;

            // Look: the view's pitch is positive looking down; looking up tilts back.
            LookP = (float)Math.Clamp(-HullHeading.Wrap180(f.EyeAngles.X) * c.LookPitchDegPerDeg, -c.LookPitchMaxDeg, c.LookPitchMaxDeg);

            // Crouch: toward CrouchPitchDeg while crouched, back to 0 when not, over CrouchMs; at once
            // from beyond a dial lowered live.
            float crouchTo = crouched ? c.CrouchPitchDeg : 0f;
            float crouchStep = c.CrouchMs > 0 && Math.Abs(CrouchP) <= Math.Abs(c.CrouchPitchDeg) ? (float)(Math.Abs(c.CrouchPitchDeg) * dt * 1000 / c.CrouchMs) : float.PositiveInfinity;
            CrouchP = Math.Clamp(crouchTo, CrouchP - crouchStep, CrouchP + crouchStep);

            Drop(ground, -v.Z, dt, c);

            have = true;
            lastT = t;
            lastPos = f.Position;
            lastVz = v.Z;
            lastHealth = f.Health;
            lastGround = ground;
            return true;
        }

        /// <summary>
        /// A Titan falling onto the field: a tilt and a sway in the air, then the impact, a hold,
        /// the rise back and a dying wobble.
        /// </summary>
        void Drop(bool ground, double fall, double dt, CueDials c)
        {
            if (dropStage == DropStage.None && ground == false && fall >= c.DropAirMinSpeed)
            {
                dropStage = DropStage.Air;
                dropAge = 0;
            }
            if (dropStage == DropStage.Air && ground)
            {
                dropStage = DropStage.Impact;
                dropAge = 0;
                dropFrom = DropP;
            }
            if (dropStage == DropStage.None)
            {
                DropP = DropR = 0f;
                return;
            }
            dropAge += dt;
            double wave = Math.Sin(2 * Math.PI * c.DropWobbleHz * dropAge);
            if (dropStage == DropStage.Air)
            {
                DropP = c.DropAirPitchDeg;
                DropR = (float)(c.DropAirRollDeg * wave);
                return;
            }
            double attack = c.DropImpactAttackMs / 1000.0, hold = c.DropHoldMs / 1000.0, rise = c.DropRiseMs / 1000.0;
            double p;
            if (dropAge < attack) p = dropFrom + (c.DropImpactDeg - dropFrom) * dropAge / attack;
            else if (dropAge < attack + hold) p = c.DropImpactDeg;
            else if (dropAge < attack + hold + rise) p = c.DropImpactDeg * (1 - (dropAge - attack - hold) / rise);
            else p = 0;
            DropP = (float)p;
            DropR = dropAge < c.DropWobbleS ? (float)(c.DropWobbleDeg * wave * (1 - dropAge / c.DropWobbleS)) : 0f;
            if (dropAge >= attack + hold + rise && dropAge >= c.DropWobbleS)
            {
                dropStage = DropStage.None;
                DropP = DropR = 0f;
            }
        }
    }
}
