/*
 * Holds the motion tuning settings, keeps a live copy in step with a config file, and paces a read
 * loop at a fixed rate. Dials is a set of named settings built from a key table; Parse turns
 * key=value lines into a new Dials, and Enforce clamps every field into range. Tuning checks the
 * file at most once a second and swaps in a freshly parsed Dials when the file's write time or
 * length changes. ReadClock waits on a timer and then spins to meet absolute Stopwatch deadlines,
 * so that WaitNext returns at a steady rate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Titanfall2Motion;

/// <summary>
/// Plain mutable settings object whose fields start at working defaults; only Parse and Defaults
/// return instances that have already been passed through Enforce.
/// </summary>
sealed class Dials
{
    // Every key, its type and its field — parse and set derive from it.
    private enum Kind { Switch, Signed, NonNeg, Int }
    /// <summary>
    /// Built once per process and then only read; it maps each config key to how its value is
    /// checked and which field it sets.
    /// </summary>
    private static readonly Dictionary<string, (Kind, Action<Dials, double>)> Keys = BuildKeys();
    /// <summary>
    /// Adds the flat keys by hand, then registers every per-class dial twice, once with "titan_"
    /// and once with "pilot_". For example, "pilot_dash_deg" sets Pilot.DashDeg.
    /// </summary>
    private static Dictionary<string, (Kind, Action<Dials, double>)> BuildKeys()
    {
        // Ordinal comparison makes keys case-sensitive, so "Pitch_Rate" is an unknown key and is
        // skipped.
        var m = new Dictionary<string, (Kind, Action<Dials, double>)>(StringComparer.Ordinal)
        {
            // Switches (1 = on).
            ["pilot_motion"] = (Kind.Switch, (d, v) => d.PilotMotion = v == 1),
            ["titan_yaw"] = (Kind.Switch, (d, v) => d.TitanYaw = v == 1),
            ["arm_seconds"] = (Kind.NonNeg, (d, v) => d.ArmSeconds = (float)v),
            ["fade_in_s"] = (Kind.NonNeg, (d, v) => d.FadeInS = (float)v),
            ["ease_out_s"] = (Kind.NonNeg, (d, v) => d.EaseOutS = (float)v),
            ["gate_parented"] = (Kind.Switch, (d, v) => d.GateParented = v != 0),
            ["gate_cinematic_mask"] = (Kind.Int, (d, v) => d.GateCinematicMask = (int)(long)v),
            ["pitch_cap_back"] = (Kind.NonNeg, (d, v) => d.PitchCapBack = (float)v),
            ["pitch_cap_fwd"] = (Kind.NonNeg, (d, v) => d.PitchCapFwd = (float)v),
            ["roll_cap_right"] = (Kind.NonNeg, (d, v) => d.RollCapRight = (float)v),
            ["roll_cap_left"] = (Kind.NonNeg, (d, v) => d.RollCapLeft = (float)v),
            ["pitch_rate"] = (Kind.NonNeg, (d, v) => d.PitchRate = (float)v),
            ["roll_rate"] = (Kind.NonNeg, (d, v) => d.RollRate = (float)v),
            ["heading_rate"] = (Kind.NonNeg, (d, v) => d.HeadingRate = (float)v),
            ["heading_ramp_ms"] = (Kind.NonNeg, (d, v) => d.HeadingRampMs = (float)v),
            ["heading_ease_dps2"] = (Kind.NonNeg, (d, v) => d.HeadingEaseDps2 = (float)v),
            // Override lead: 1 = on. sign 1 = lead along stick, -1 = against.
            ["stick_lead"] = (Kind.Switch, (d, v) => d.StickLead = v == 1),
            ["stick_lead_ms"] = (Kind.NonNeg, (d, v) => d.StickLeadMs = (float)v),
            ["stick_lead_max_deg"] = (Kind.NonNeg, (d, v) => d.StickLeadMaxDeg = (float)v),
            ["stick_lead_relax_dps"] = (Kind.NonNeg, (d, v) => d.StickLeadRelaxDps = (float)v),
            ["stick_lead_sign"] = (Kind.Int, (d, v) => d.StickLeadSign = Math.Sign((int)(long)v)),
            ["heading_source"] = (Kind.Int, (d, v) => d.HeadingSource = (int)(long)v != 0 ? 1 : 0),
            ["cue_rate"] = (Kind.NonNeg, (d, v) => d.CueRate = (float)v),
            ["speed_slew"] = (Kind.NonNeg, (d, v) => d.SpeedSlew = (float)v),
            ["pitch_input_sign"] = (Kind.Signed, (d, v) => d.PitchInputSign = (float)v),
            ["roll_input_sign"] = (Kind.Signed, (d, v) => d.RollInputSign = (float)v),
            ["roll_sign_verified"] = (Kind.Switch, (d, v) => d.RollSignVerified = v == 1),
            ["yaw_input_sign"] = (Kind.Signed, (d, v) => d.YawInputSign = (float)v),
            ["lean_sign"] = (Kind.Signed, (d, v) => d.LeanSign = (float)v),
            ["accel_window"] = (Kind.NonNeg, (d, v) => d.AccelWindow = (int)Math.Round(v)),
            ["accel_ms"] = (Kind.NonNeg, (d, v) => d.AccelMs = (float)v),
            ["teleport_in"] = (Kind.NonNeg, (d, v) => d.TeleportIn = (float)v),
            ["hitch_ms"] = (Kind.NonNeg, (d, v) => d.HitchMs = (float)v),
        };
        // The same dial set, one per cue class — keys "titan_x" / "pilot_x".
        (string Prefix, Func<Dials, CueDials> Pick)[] classes =
        {
            ("titan_", d => d.Titan),
            ("pilot_", d => d.Pilot),
        };
        // Each pass captures its own prefix and pick, so the titan_ setters write to d.Titan and
        // the pilot_ setters write to d.Pilot.
        foreach ((string prefix, Func<Dials, CueDials> pick) in classes)
        {
            // Narrows the parsed double to float and resolves the target CueDials from the Dials
            // being filled when the setter runs, not when it is registered.
            void F(string name, Kind kind, Action<CueDials, float> set) =>
                m[prefix + name] = (kind, (d, v) => set(pick(d), (float)v));
            F("lean_pitch_deg_per_g", Kind.Signed, (c, v) => c.LeanPitchDegPerG = v);
            F("lean_roll_deg_per_g", Kind.Signed, (c, v) => c.LeanRollDegPerG = v);
            F("lean_max_deg", Kind.NonNeg, (c, v) => c.LeanMaxDeg = v);
            F("stride_pitch_deg", Kind.Signed, (c, v) => c.StridePitchDeg = v);
            F("stride_roll_deg", Kind.Signed, (c, v) => c.StrideRollDeg = v);
            F("stride_length_in", Kind.NonNeg, (c, v) => c.StrideLengthIn = v);
            F("stride_ref_speed", Kind.NonNeg, (c, v) => c.StrideRefSpeed = v);
            F("stride_min_speed", Kind.NonNeg, (c, v) => c.StrideMinSpeed = v);
            F("dash_deg", Kind.Signed, (c, v) => c.DashDeg = v);
            F("dash_accel_g", Kind.NonNeg, (c, v) => c.DashAccelG = v);
            F("dash_power_drop", Kind.NonNeg, (c, v) => c.DashPowerDrop = v);
            F("dash_attack_ms", Kind.NonNeg, (c, v) => c.DashAttackMs = v);
            F("dash_decay_ms", Kind.NonNeg, (c, v) => c.DashDecayMs = v);
            F("land_deg_per_100ips", Kind.NonNeg, (c, v) => c.LandDegPer100Ips = v);
            F("land_min_speed", Kind.NonNeg, (c, v) => c.LandMinSpeed = v);
            F("land_max_deg", Kind.NonNeg, (c, v) => c.LandMaxDeg = v);
            F("land_min_air_s", Kind.NonNeg, (c, v) => c.LandMinAirS = v);
            F("land_pitch_sign", Kind.Signed, (c, v) => c.LandPitchSign = v);
            F("land_attack_ms", Kind.NonNeg, (c, v) => c.LandAttackMs = v);
            F("land_decay_ms", Kind.NonNeg, (c, v) => c.LandDecayMs = v);
            F("hit_deg_per_frac", Kind.NonNeg, (c, v) => c.HitDegPerFrac = v);
            F("hit_min_frac", Kind.NonNeg, (c, v) => c.HitMinFrac = v);
            F("hit_max_deg", Kind.NonNeg, (c, v) => c.HitMaxDeg = v);
            F("hit_roll_share", Kind.Signed, (c, v) => c.HitRollShare = v);
            F("hit_pitch_sign", Kind.Signed, (c, v) => c.HitPitchSign = v);
            F("hit_attack_ms", Kind.NonNeg, (c, v) => c.HitAttackMs = v);
            F("look_pitch_deg_per_deg", Kind.NonNeg, (c, v) => c.LookPitchDegPerDeg = v);
            F("look_pitch_max_deg", Kind.NonNeg, (c, v) => c.LookPitchMaxDeg = v);
            F("crouch_pitch_deg", Kind.Signed, (c, v) => c.CrouchPitchDeg = v);
            F("crouch_ms", Kind.NonNeg, (c, v) => c.CrouchMs = v);
            F("drop_air_min_speed", Kind.NonNeg, (c, v) => c.DropAirMinSpeed = v);
            F("drop_air_pitch_deg", Kind.NonNeg, (c, v) => c.DropAirPitchDeg = v);
            F("drop_air_roll_deg", Kind.NonNeg, (c, v) => c.DropAirRollDeg = v);
            F("drop_impact_deg", Kind.Signed, (c, v) => c.DropImpactDeg = v);
            F("drop_impact_attack_ms", Kind.NonNeg, (c, v) => c.DropImpactAttackMs = v);
            F("drop_hold_ms", Kind.NonNeg, (c, v) => c.DropHoldMs = v);
            F("drop_rise_ms", Kind.NonNeg, (c, v) => c.DropRiseMs = v);
            F("drop_wobble_deg", Kind.NonNeg, (c, v) => c.DropWobbleDeg = v);
            F("drop_wobble_hz", Kind.NonNeg, (c, v) => c.DropWobbleHz = v);
            F("drop_wobble_s", Kind.NonNeg, (c, v) => c.DropWobbleS = v);
            F("hit_decay_ms", Kind.NonNeg, (c, v) => c.HitDecayMs = v);
        }
        return m;
    }
    // Ceilings/floors — enforced by Enforce().
    public const float PitchBackCeiling = 50f, PitchFwdCeiling = 14f,
        RollRightCeiling = 16f, RollLeftCeiling = 18f,
        AngleRateCeiling = 60f, CueRateCeiling = 20f, SpeedSlewCeiling = 100f,
        HeadingRateCeiling = 180f, HeadingRampMsCeiling = 250f;
    /// <summary>
    /// Lower bounds that stop the rate dials from reaching zero.
    /// </summary>
    public const float AngleRateMin = 2f, CueRateMin = 0.5f, SpeedSlewMin = 1f;

    public bool TitanYaw = true;
    public bool PilotMotion = false;
    public float ArmSeconds = 0f;
    public float FadeInS = 0f;
    public float EaseOutS = 0.75f;
    public bool GateParented = true;
    public int GateCinematicMask = -1;
    public float PitchCapBack = 8f;
    public float PitchCapFwd = 6f;
    public float RollCapRight = 16f;
    public float RollCapLeft = 18f;
    public float PitchRate = 30f;
    public float RollRate = 30f;
    public float CueRate = 6f;
    public float SpeedSlew = 20f;
    public float HeadingRate = 180f;
    public float HeadingRampMs = 0f;
    /// <summary>
    /// For the Switch kind, only exactly 1 turns a setting on, so "pilot_motion 2" turns it off.
    /// gate_parented is the exception: any non-zero value turns it on.
    /// </summary>
    public float HeadingEaseDps2 = 0f;            // drive slews at most this much per second (0 = off)
    // Strafe stick lead.
    public bool StickLead = true;
    public float StickLeadMs = 60f, StickLeadMaxDeg = 20f, StickLeadRelaxDps = 20f;
    public int StickLeadSign = 0; // 1 = lead the motion along the stick (away), -1 = lag behind
    public int HeadingSource = 1; // 1 = body, 0 = env
    public float PitchInputSign = 1f, RollInputSign = 1f, YawInputSign = 1f, LeanSign = 1f;
    public bool RollSignVerified = false;
    public int AccelWindow = 5;
    public float AccelMs = 60f;
    public float TeleportIn = 200f;
    public float HitchMs = 100f;
    public CueDials Titan = CueDials.TitanDefaults();
    public CueDials Pilot = CueDials.PilotDefaults();

    /// <summary>
    /// MemberwiseClone copies the value fields; Titan and Pilot are then replaced with their own
    /// clones so that edits to the copy's per-class dials do not reach this instance.
    /// </summary>
    public Dials Clone()
    {
        var c = (Dials)MemberwiseClone();
        c.Titan = Titan.Clone();
        c.Pilot = Pilot.Clone();
        return c;
    }

    // Clamp to the ceilings/floors; normalize signs.
    public void Enforce()
    {
        // Clamping happens here, after parsing, so out-of-range file values are pulled to the
        // nearest bound instead of being dropped. For example, pitch_rate 500 becomes 60 and
        // pitch_rate 0 becomes 2.
        ArmSeconds = Math.Clamp(ArmSeconds, 0f, 10f);
        FadeInS = Math.Clamp(FadeInS, 0f, 10f);
        // The ease-out never drops below a quarter second, even when the file asks for 0.
        EaseOutS = Math.Clamp(EaseOutS, 0.25f, 5f);
        PitchCapBack = Math.Clamp(PitchCapBack, 0f, PitchBackCeiling);
        PitchCapFwd = Math.Clamp(PitchCapFwd, 0f, PitchFwdCeiling);
        RollCapRight = Math.Clamp(RollCapRight, 0f, RollRightCeiling);
        RollCapLeft = Math.Clamp(RollCapLeft, 0f, RollLeftCeiling);
        PitchRate = Math.Clamp(PitchRate, AngleRateMin, AngleRateCeiling);
        RollRate = Math.Clamp(RollRate, AngleRateMin, AngleRateCeiling);
        HeadingRate = Math.Clamp(HeadingRate, AngleRateMin, HeadingRateCeiling);
        HeadingRampMs = Math.Clamp(HeadingRampMs, 0f, HeadingRampMsCeiling);
        HeadingEaseDps2 = Math.Clamp(HeadingEaseDps2, 0f, 5000f);
        StickLeadMs = Math.Clamp(StickLeadMs, 0f, HeadingRampMsCeiling);
        StickLeadMaxDeg = Math.Clamp(StickLeadMaxDeg, 0f, 90f);
        StickLeadRelaxDps = Math.Clamp(StickLeadRelaxDps, 0f, HeadingRateCeiling);
        // Any value collapses to -1, 0 or 1. For example, 5 becomes 1.
        StickLeadSign = Math.Sign(StickLeadSign);
        HeadingSource = HeadingSource != 0 ? 1 : 0;
        CueRate = Math.Clamp(CueRate, CueRateMin, CueRateCeiling);
        SpeedSlew = Math.Clamp(SpeedSlew, SpeedSlewMin, SpeedSlewCeiling);
        // Signed dials pass Parse with any magnitude up to a million; here they become ±1. Zero
        // and 0.5 both become 1, and -0.2 becomes -1.
        PitchInputSign = PitchInputSign < 0f ? -1f : 1f;
        RollInputSign = RollInputSign < 0f ? -1f : 1f;
        YawInputSign = YawInputSign < 0f ? -1f : 1f;
        LeanSign = LeanSign < 0f ? -1f : 1f;
        // AccelWindow is rounded in its setter, so 4.6 arrives as 5, and the result is then held
        // between 2 and 16 samples.
        AccelWindow = Math.Clamp(AccelWindow, 2, 16);
        AccelMs = Math.Clamp(AccelMs, 0f, 1000f);
        TeleportIn = Math.Clamp(TeleportIn, 10f, 100000f);
        // The lower bound here is CueRateCeiling, which is 20, so the hitch threshold lies between
        // 20 and 240 ms.
        HitchMs = Math.Clamp(HitchMs, CueRateCeiling, 240f);
        Titan.Enforce();
        Pilot.Enforce();
    }

    /// <summary>
    /// Runs Enforce on the field initial values, so defaults obey the same ranges as parsed tuning.
    /// </summary>
    public static Dials Defaults() { var d = new Dials(); d.Enforce(); return d; }

    /// <summary>
    /// Lists every accepted key, including the titan_ and pilot_ forms.
    /// </summary>
    public static IEnumerable<string> KnownKeys => Keys.Keys;

    // Key=value lines; '#' starts a comment. Unknown keys, unparseable values and
    // negative magnitudes are skipped. Result is enforced.
    public static Dials Parse(IEnumerable<string> lines)
    {
        // Starts from field defaults, not from earlier tuning, so a key missing from the file
        // takes its built-in value.
        var d = new Dials();
        foreach (string raw in lines)
        {
            string line = raw;
            int hash = line.IndexOf('#');
            // Everything from the first '#' onward is dropped before tokenizing, so "pitch_rate 30
            // # fast" reads as 30.
            if (hash >= 0) line = line[..hash];
            line = line.Trim();
            if (line.Length == 0) continue;
            // Spaces, tabs and '=' all separate tokens, so "pitch_rate=30", "pitch_rate 30" and
            // "pitch_rate = 30" give the same pair. Tokens after the second are ignored.
            string[] kv = line.Split(new[] { ' ', '\t', '=' }, StringSplitOptions.RemoveEmptyEntries);
            // Lines are applied in order, so when a key appears twice the later line wins.
            if (kv.Length < 2 || !Keys.TryGetValue(kv[0], out var meta)) continue;
            double v;
            // Int keys take whole numbers only; "1.5" fails long.TryParse and the line is skipped.
            if (meta.Item1 == Kind.Int)
            {
                string t = kv[1];
                if (t.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                {   // mask bytes are written as 0xNN — TryParse won't take the prefix
                    if (!uint.TryParse(t.AsSpan(2), NumberStyles.HexNumber,
                            CultureInfo.InvariantCulture, out uint hx)) continue;
                    // The unsigned value is cast to int, so 0xFF gives 255 and 0xFFFFFFFF wraps to
                    // -1, which gate_cinematic_mask then stores as -1.
                    v = (int)hx;
                }
                else if (!long.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out long lv)) continue;
                else v = lv;
            }
            else if (!double.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out v)) continue;
            // double.TryParse accepts "NaN" and turns overlarge input such as "1e400" into
            // infinity, so finiteness is checked separately.
            if (!double.IsFinite(v)) continue;                   // NaN/Inf never reach the writer
            // Int keys skip this check, so a negative stick_lead_sign or mask is still applied.
            if (meta.Item1 == Kind.NonNeg && v < 0) continue;    // negative magnitude = config error
            // Values beyond a million are dropped before the setter runs.
            if (meta.Item1 == Kind.Signed && Math.Abs(v) > 1e6) continue; // garbage through (int) cast
            // Item2 is the setter from the key table; it writes into d only, and d is then clamped
            // as a whole below.
            meta.Item2(d, v);
        }
        d.Enforce();
        return d;
    }
}

// ---------------------------------------------------------------------------
// Live tuning file (titanfall2-tuning.cfg, beside the binary), polled and re-parsed
// when it changes. A deleted file falls back to the built-in defaults.
sealed class Tuning
{
    /// <summary>
    /// The file is looked up in the folder of the path given to the constructor.
    /// </summary>
    public const string FileName = "titanfall2-tuning.cfg";
    private readonly string path;
    /// <summary>
    /// long.MinValue means "never polled", which lets the first Poll check the file straight away.
    /// </summary>
    private long lastTicks = long.MinValue;
    private DateTime lastWrite = DateTime.MinValue;
    /// <summary>
    /// -1 marks "no file loaded". Defaults are restored only when a file that was loaded
    /// disappears, not when the file was never there.
    /// </summary>
    private long lastLength = -1;
    /// <summary>
    /// Poll swaps in a whole new Dials rather than changing the current one, so a reader of Current
    /// gets one complete, enforced set of values.
    /// </summary>
    private volatile Dials current = Dials.Defaults();
    public Tuning(string pathBesideBinary) =>
        path = Path.Combine(Path.GetDirectoryName(pathBesideBinary) ?? ".", FileName);
    /// <summary>
    /// Returns the latest tuning without touching the disk.
    /// </summary>
    public Dials Current => current;

    // Re-stats at most once a second; re-parses on change.
    public Dials Poll()
    {
        // Any I/O or parse exception leaves current as it was. lastTicks is already updated by
        // then, so the next attempt comes about a second later.
        try
        {
            long t = DateTime.UtcNow.Ticks;
            // Between checks, calls only read the clock. For example, a loop polling at 250 Hz
            // touches the disk about once a second.
            if (lastTicks != long.MinValue && t - lastTicks < TimeSpan.TicksPerSecond) return current;
            lastTicks = t;
            if (!File.Exists(path))
            {
                // Deleted = "back to built-in defaults" (not "keep the old values").
                if (lastLength != -1) { current = Dials.Defaults(); lastLength = -1; lastWrite = DateTime.MinValue; }
                return current;
            }
            // Change is detected by write time and length together, so an edit that keeps the same
            // length but updates the write time is still picked up.
            var fi = new FileInfo(path);
            if (fi.LastWriteTimeUtc == lastWrite && fi.Length == lastLength) return current;
            var lines = File.ReadAllLines(path);
            current = Dials.Parse(lines);
            // The stamps are recorded only after a successful parse, so a failed read is retried
            // on a later check.
            lastWrite = fi.LastWriteTimeUtc;
            lastLength = fi.Length;
        }
        catch { /* keep last known good tuning */ }
        return current;
    }

}

// ---------------------------------------------------------------------------
// A pacing clock that holds its RATE, not its phase. It schedules against an absolute
// deadline (Stopwatch ticks), so a late tick is followed by a shorter one and the rate
// comes back -- unlike Sleep(1000/hz), which then stays one-hz-late for the rest of the run.
// Split waiting (a waitable timer stops ~1ms early) and spinning (for the last stretch).
sealed class ReadClock : IDisposable
{
    /// <summary>
    /// Flag values from the Win32 API, passed to CreateWaitableTimerExW.
    /// </summary>
    private const uint CREATE_WAITABLE_TIMER_HIGH_RESOLUTION = 0x00000002;
    private const uint TIMER_ALL_ACCESS = 0x001F0003;
    /// <summary>
    /// Both are in Stopwatch ticks. For example, with a 10 MHz Stopwatch and 250 Hz, period is
    /// 40,000 ticks (4 ms) and margin is 10,000 ticks (1 ms).
    /// </summary>
    private readonly long period, margin;
    /// <summary>
    /// The absolute deadline for the next return from WaitNext, on the sw time base.
    /// </summary>
    private long next;
    /// <summary>
    /// Zero means no timer; WaitNext then falls back to Sleep(1) polling.
    /// </summary>
    private IntPtr timer;
    private readonly ThreadPriority savedPriority;
    private readonly Thread owner;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr CreateWaitableTimerExW(IntPtr attributes, IntPtr name, uint flags, uint access);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetWaitableTimer(IntPtr timer, ref long dueTime, int period, IntPtr routine, IntPtr arg, bool resume);
    [DllImport("kernel32.dll")]
    private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    public int Hz { get; }

    /// <summary>
    /// Started when the object is built and never reset; every deadline is measured against it.
    /// </summary>
    private readonly Stopwatch sw = Stopwatch.StartNew();

    public ReadClock(int hz)
    {
        // The requested rate is held between 10 and 250 Hz; for example, 1000 becomes 250.
        Hz = Math.Clamp(hz, 10, 250);
        period = Stopwatch.Frequency / Hz;
        margin = Stopwatch.Frequency / 1000;          // ~1 ms early, then spin the rest
        // Creation can fail and return zero; the catch also covers the import failing to load.
        try { timer = CreateWaitableTimerExW(IntPtr.Zero, IntPtr.Zero, CREATE_WAITABLE_TIMER_HIGH_RESOLUTION, TIMER_ALL_ACCESS); }
        catch { timer = IntPtr.Zero; }
        // Highest priority so the final spin isn't stolen by the game's own threads.
        owner = Thread.CurrentThread;
        // The priority is raised on the constructing thread, so the clock should be built on the
        // thread that will call WaitNext and Dispose.
        savedPriority = owner.Priority;
        try { owner.Priority = ThreadPriority.Highest; } catch { /* cosmetic */ }
        // The first deadline is one period after construction, not at construction.
        next = sw.ElapsedTicks + period;
    }

    /// <summary>
    /// Sleeps until about one margin before the deadline, spins the rest, then moves the deadline
    /// forward by one period.
    /// </summary>
    public void WaitNext()
    {
        // Park until this much short of the deadline.
        long untilDeadline = next - sw.ElapsedTicks;
        // If less than a margin remains, or the call is already late, the sleep is skipped and
        // only the spin runs.
        long sleepTicks = untilDeadline - margin;
        if (sleepTicks > 0)
        {
            if (timer != IntPtr.Zero)
            {
                // A negative due time means a relative delay to SetWaitableTimer, in 100-ns units;
                // this converts Stopwatch ticks to that unit.
                long due = -(long)(sleepTicks * 10_000_000.0 / Stopwatch.Frequency);
                // The wait timeout is the sleep in milliseconds plus 2 (at least 1 ms). It bounds
                // the wait if the timer never signals; after it, the spin still closes the gap.
                if (SetWaitableTimer(timer, ref due, 0, IntPtr.Zero, IntPtr.Zero, false))
                    WaitForSingleObject(timer, (uint)Math.Max(1, (sleepTicks * 1000) / Stopwatch.Frequency + 2));
                else Thread.Sleep(1);
            }
            else
            {
                // No timer: sleep while more than 2 ms remain; the spin is for the final ~2 ms only.
                while (next - sw.ElapsedTicks > Stopwatch.Frequency / 500) Thread.Sleep(1);
            }
        }
        // Spin the rest either way.
        while (sw.ElapsedTicks < next) Thread.SpinWait(20);

        // Moving next by exactly one period keeps the deadline grid fixed, so a tick that finishes
        // 1 ms late is followed by a wait 1 ms shorter.
        long drift = sw.ElapsedTicks - next;
        next += period;
        // With a 4 ms period, finishing 3 ms late is more than half a period, so the schedule
        // restarts from now instead of returning early repeatedly to catch up.
        if (drift > period / 2) next = sw.ElapsedTicks + period; // badly behind — re-base
    }

    /// <summary>
    /// Drops the old schedule and starts a new one a full period from now, so that time spent
    /// outside WaitNext is not made up with a burst of short waits.
    /// </summary>
    public void Rebase()
    {
        next = sw.ElapsedTicks + period;
    }

    public void Dispose()
    {
        // Zeroing the handle makes a second Dispose skip CloseHandle.
        if (timer != IntPtr.Zero) { CloseHandle(timer); timer = IntPtr.Zero; }
        // Priority can only be restored from the owning thread; a call from any other thread
        // leaves it raised.
        try { if (Thread.CurrentThread == owner) owner.Priority = savedPriority; }
        catch { /* cosmetic */ }
    }
}
