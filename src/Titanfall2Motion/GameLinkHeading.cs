using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using YawGLAPI;

namespace Titanfall2Motion
{
    /// <summary>
    /// GameLink's yaw state. The public API has none of it, so it is found by member name on the
    /// object GameLink hands in; when nothing is found, this is not a GameLink version the plugin
    /// knows.
    /// </summary>
    internal sealed class GameLinkYaw
    {
        public const float SettleDeg = 0.5f;

        readonly object host;
        readonly PropertyInfo gameName;
        readonly PropertyInfo inputs;
        readonly PropertyInfo speedLimit;
        readonly PropertyInfo profile;
        readonly PropertyInfo chairYaw;
        readonly PropertyInfo wrapped;

        public GameLinkYaw(IProfileManager controller)
        {
            host = controller;
            PropertyInfo Find(string name) => controller?.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            gameName = Find("CurrentGame");
            inputs = Find("InputValues");
            speedLimit = Find("YawSpeedLimit");
            profile = Find("ActiveProfile");
            chairYaw = Find("ChairYaw");
            wrapped = Find("YawWrapped");
        }

        public bool GameNameFound => gameName != null;
        public string CurrentGameName => gameName?.GetValue(host) as string;

        /// <summary>Every member of GameLink's yaw state was found.</summary>
        public bool Found => inputs != null && speedLimit != null && profile != null && chairYaw != null && wrapped != null;

        /// <summary>The value GameLink holds for input n, null when it cannot be read.</summary>
        public float? Input(int n) => inputs?.GetValue(host) is float[] a && n >= 0 && n < a.Length ? a[n] : null;
        public float YawSpeedLimit => (float)speedLimit.GetValue(host);
        public IList<Profile_Component> Rows => profile.GetValue(host) as IList<Profile_Component>;
        public float ChairYaw => (float)chairYaw.GetValue(host);
        /// <summary>GameLink wraps the yaw target to ±180 rather than taking unwrapped degrees.</summary>
        public bool Wrapped => (bool)wrapped.GetValue(host);

        /// <summary>The active profile's row that drives the chair's yaw, null when there is none.</summary>
        public Profile_Component YawRow()
        {
            foreach (var row in Rows ?? Array.Empty<Profile_Component>())
            {
                if (string.Equals(row.Output, "yaw", StringComparison.OrdinalIgnoreCase)) return row;
            }
            return null;
        }

        /// <summary>The chair's yaw is at the yaw the held input asks for.</summary>
        public bool ChairAt(float held)
        {
            double gap = ChairYaw - held;
            return Math.Abs(Wrapped ? HullHeading.Wrap180(gap) : gap) <= SettleDeg;
        }

        /// <summary>
        /// Keeps GameLink's yaw within half a turn of home: takes the whole turns out of the held
        /// yaw input and the chair's yaw together, so the chair does not move. Without force it
        /// waits until the chair has settled.
        /// </summary>
        public void KeepInRange(float heading, bool force)
        {
            try
            {
                if (Found == false || !(inputs.GetValue(host) is float[] held))
                {
                    return;
                }
                var yaw = YawRow();
                int n = yaw?.Input ?? -1;
                if (n < 0 || n >= held.Length)
                {
                    return;
                }
                // GameLink's chair loop takes the same lock, so it never sees one moved without the other.
                lock (host)
                {
                    if (force == false && ChairAt(held[n]) == false)
                    {
                        return;
                    }
                    double v = float.IsFinite(heading) ? heading : held[n];
                    if (Math.Abs(v) <= 180)
                    {
                        return;
                    }
                    // The chair turns by what the row makes of the input's turns; a part turn would move it.
                    float turns = (float)HullHeading.NearestTurn(v);
                    float chairTurns = turns * yaw.Multiplier * (yaw.Inverted ? -1f : 1f);
                    if (Math.Abs(chairTurns - HullHeading.NearestTurn(chairTurns)) > SettleDeg)
                    {
                        return;
                    }
                    held[n] -= turns;
                    chairYaw.SetValue(host, ChairYaw - chairTurns);
                }
            }
            catch { /* GameLink torn down */ }
        }
    }

    /// <summary>Writes the heading input to GameLink within what GameLink's yaw can follow.</summary>
    internal sealed class GameLinkHeading
    {
        const float RowFallback = 0.45f;   // the share of the yaw speed limit GameLink keeps up with whatever the row

        readonly GameLinkYaw link;
        readonly int input;
        float limit;
        bool haveWritten;
        double written;
        double rateNow;
        long writtenAt;

        public GameLinkHeading(GameLinkYaw link, int input)
        {
            this.link = link;
            this.input = input;
        }

        public HeadingMode Mode { get; private set; }
        /// <summary>Null when the profile's yaw row is the plain 1:1 row the plugin ships.</summary>
        public string RowProblem { get; private set; }
        public float? LastInput { get; private set; }
        public bool Tracking { get; private set; }
        public bool Settled { get; private set; } = true;
        /// <summary>Most the written heading's rate may change each second, deg/s²; 0 = off.</summary>
        public float EaseDps2 { get; set; }

        public float Ceiling => Mode == HeadingMode.Off ? 0f : RowProblem != null ? limit * RowFallback : limit;
        public float HomeCeiling => Mode == HeadingMode.Off ? 0f : limit * RowFallback;

        /// <summary>The yaw input GameLink holds now (0 when unreadable), so the chair stays where it is.</summary>
        public float RestInput() => link.Found ? link.Input(input) ?? 0f : 0f;

        public void Restart()
        {
            Tracking = false;
            haveWritten = false;
            rateNow = 0;
        }

        public void Poll()
        {
            try
            {
                if (link.Found == false)
                {
                    Mode = HeadingMode.Off;
                    LastInput = null;
                    Settled = true;
                    return;
                }
                limit = link.YawSpeedLimit;
                RowProblem = RowCheck(link.YawRow());
                LastInput = link.Input(input);
                Settled = LastInput is not float held || link.ChairAt(held);
                Mode = link.Wrapped ? HeadingMode.Wrapped : HeadingMode.Continuous;
            }
            catch
            {
                Mode = HeadingMode.Off;
                LastInput = null;
                Settled = true;
            }
        }

        string RowCheck(Profile_Component row)
        {
            string N(float v) => v.ToString(CultureInfo.InvariantCulture);
            if (row == null) return "no yaw row";
            if (row.Input != input) return "yaw row reads input " + row.Input;
            if (row.Multiplier != 1f) return "multiplier " + N(row.Multiplier);
            if (row.Offset != 0f) return "offset " + N(row.Offset);
            if (row.Smoothing != 0f) return "smoothing " + N(row.Smoothing);
            if (row.Inverted) return "inverted";
            return null;
        }

        public void Write(IProfileManager d, int n, float v, bool following)
        {
            if (Mode == HeadingMode.Off)
            {
                return;
            }
            long now = Stopwatch.GetTimestamp();
            double dt = haveWritten ? (double)(now - writtenAt) / Stopwatch.Frequency : 0;
            if (EaseDps2 > 0f && dt > 0 && float.IsFinite(v))
            {
                // The rate moves toward what reaches v, braking in time to stop there, by at most
                // EaseDps2 * dt each write.
                double gap = v - written;
                double brake = Math.Sqrt(2 * EaseDps2 * Math.Abs(gap));
                double want = Math.Clamp(gap / dt, -brake, brake);
                rateNow = Math.Clamp(want, rateNow - EaseDps2 * dt, rateNow + EaseDps2 * dt);
                written += rateNow * dt;
            }
            else
            {
                rateNow = dt > 0 ? (v - written) / dt : 0;
                written = v;
            }
            haveWritten = true;
            writtenAt = now;
            d.SetInput(n, Mode == HeadingMode.Wrapped ? (float)HullHeading.Wrap180(written) : (float)written);
            if (following)
            {
                Tracking = true;
            }
        }
    }
}
