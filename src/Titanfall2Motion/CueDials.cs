/*
 * Holds one tunable float per cue setting as public mutable fields, grouped by cue. TitanDefaults
 * and PilotDefaults each build a fresh instance, and the Pilot set zeroes the angle-producing
 * values while keeping timings and thresholds. Clone yields an independent copy. Enforce clamps
 * the instance it is called on in place, so a copy taken before Enforce keeps any out-of-range
 * values. Nothing checks values on assignment; they stay as set until Enforce runs.
 */
using System;

namespace Titanfall2Motion;

// Configurable snapshot of every cue's dial values.
// Cross-type differences are expressed as plain data (e.g. LeanPitchDegPerG = 0 disables a channel),
// never as a runtime type branch.
internal sealed class CueDials {
  // lean
  public float LeanPitchDegPerG;
  public float LeanRollDegPerG;
  /// <summary>
  /// Enforce limits this to 0..50, the same range it gives LandMaxDeg, HitMaxDeg and
  /// LookPitchMaxDeg.
  /// </summary>
  public float LeanMaxDeg;
  // stride
  public float StridePitchDeg;
  public float StrideRollDeg;
  public float StrideLengthIn;
  public float StrideRefSpeed;
  public float StrideMinSpeed;
  // dash
  public float DashDeg;
  public float DashAccelG;
  public float DashPowerDrop;
  public float DashAttackMs;
  public float DashDecayMs;
  // land
  public float LandDegPer100Ips;
  public float LandMinSpeed;
  public float LandMaxDeg;
  public float LandMinAirS;
  /// <summary>
  /// After Enforce only the sign survives: any negative value becomes -1, and everything else, zero
  /// included, becomes 1.
  /// </summary>
  public float LandPitchSign;
  public float LandAttackMs;
  public float LandDecayMs;
  // hit
  public float HitDegPerFrac;
  public float HitMinFrac;
  public float HitMaxDeg;
  public float HitRollShare;
  /// <summary>
  /// Enforce reduces this to -1 or 1 the same way as LandPitchSign.
  /// </summary>
  public float HitPitchSign;
  public float HitAttackMs;
  public float HitDecayMs;
  // look
  public float LookPitchDegPerDeg;
  public float LookPitchMaxDeg;
  // crouch
  public float CrouchPitchDeg;
  public float CrouchMs;
  // drop
  public float DropAirMinSpeed;
  public float DropAirPitchDeg;
  public float DropAirRollDeg;
  public float DropImpactDeg;
  public float DropImpactAttackMs;
  public float DropHoldMs;
  public float DropRiseMs;
  public float DropWobbleDeg;
  public float DropWobbleHz;
  public float DropWobbleS;

  /// <summary>
  /// MemberwiseClone copies every field, and all fields are floats, so the clone shares no state
  /// with the source and editing one leaves the other unchanged.
  /// </summary>
  public CueDials Clone() { return (CueDials)MemberwiseClone(); }

  // Per-type shipped defaults: the Titan seat drives every cue; the Pilot seat leaves the
  // angle channels at zero.
  public static CueDials TitanDefaults() => new() {
    LeanPitchDegPerG = 4f, LeanRollDegPerG = 4f, LeanMaxDeg = 4f,
    StridePitchDeg = 0.30f, StrideRollDeg = 0.60f, StrideLengthIn = 130f, StrideRefSpeed = 250f, StrideMinSpeed = 40f,
    DashDeg = 3f, DashAccelG = 3.5f, DashPowerDrop = 15f, DashAttackMs = 60f, DashDecayMs = 350f,
    LandDegPer100Ips = 0.6f, LandMinSpeed = 0f, LandMaxDeg = 3f, LandMinAirS = 0f, LandPitchSign = -1f, LandAttackMs = 40f, LandDecayMs = 250f,
    HitDegPerFrac = 30f, HitMinFrac = 0f, HitMaxDeg = 2f, HitRollShare = 0.5f, HitPitchSign = 1f, HitAttackMs = 30f, HitDecayMs = 200f,
    LookPitchDegPerDeg = 0.2f, LookPitchMaxDeg = 8f,
    CrouchPitchDeg = 3f, CrouchMs = 300f,
    DropAirMinSpeed = 500f, DropAirPitchDeg = 0.8f, DropAirRollDeg = 1.5f,
    DropImpactDeg = 6f, DropImpactAttackMs = 50f, DropHoldMs = 400f, DropRiseMs = 1000f, DropWobbleDeg = 2.5f, DropWobbleHz = 2f, DropWobbleS = 1.2f,
  };

  /// <summary>
  /// Differs from TitanDefaults only in its zeroed angle and gain fields, HitRollShare 0, and
  /// stride tuning (StrideLengthIn 60 vs 130, StrideRefSpeed 240 vs 250).
  /// </summary>
  public static CueDials PilotDefaults() => new() {
    LeanPitchDegPerG = 0f, LeanRollDegPerG = 0f, LeanMaxDeg = 0f,
    StridePitchDeg = 0f, StrideRollDeg = 0f, StrideLengthIn = 60f, StrideRefSpeed = 240f, StrideMinSpeed = 40f,
    DashDeg = 0f, DashAccelG = 3.5f, DashPowerDrop = 15f, DashAttackMs = 60f, DashDecayMs = 350f,
    LandDegPer100Ips = 0f, LandMinSpeed = 0f, LandMaxDeg = 0f, LandMinAirS = 0f, LandPitchSign = -1f, LandAttackMs = 40f, LandDecayMs = 250f,
    HitDegPerFrac = 0f, HitMinFrac = 0f, HitMaxDeg = 0f, HitRollShare = 0f, HitPitchSign = 1f, HitAttackMs = 30f, HitDecayMs = 200f,
    LookPitchDegPerDeg = 0f, LookPitchMaxDeg = 0f,
    CrouchPitchDeg = 0f, CrouchMs = 300f,
    DropAirMinSpeed = 500f, DropAirPitchDeg = 0f, DropAirRollDeg = 0f,
    DropImpactDeg = 0f, DropImpactAttackMs = 50f, DropHoldMs = 400f, DropRiseMs = 1000f, DropWobbleDeg = 0f, DropWobbleHz = 2f, DropWobbleS = 1.2f,
  };

  // Degrade rather than throw on any accidental value.
  internal void Enforce() {
    // Each line touches one field, so the order of the clamps does not matter. Fields not listed
    // here pass through unchanged, such as LeanPitchDegPerG, DashDeg, DashAccelG, DashPowerDrop,
    // LandDegPer100Ips, LandMinSpeed, HitDegPerFrac and HitMinFrac.
    LeanMaxDeg = Math.Clamp(LeanMaxDeg, 0f, 50f);
    StrideLengthIn = Math.Clamp(StrideLengthIn, 0f, 2000f);
    // The floor of 1 keeps the reference speed strictly positive, whereas StrideMinSpeed below may
    // be 0.
    StrideRefSpeed = Math.Clamp(StrideRefSpeed, 1f, 5000f);
    StrideMinSpeed = Math.Clamp(StrideMinSpeed, 0f, 5000f);
    // Attack times floor at 5 ms and decay times at 10 ms, so a dial of 0 ms becomes 5 or 10.
    DashAttackMs = Math.Clamp(DashAttackMs, 5f, 1000f);
    DashDecayMs = Math.Clamp(DashDecayMs, 10f, 3000f);
    LandAttackMs = Math.Clamp(LandAttackMs, 5f, 1000f);
    LandDecayMs = Math.Clamp(LandDecayMs, 10f, 3000f);
    HitAttackMs = Math.Clamp(HitAttackMs, 5f, 1000f);
    HitDecayMs = Math.Clamp(HitDecayMs, 10f, 3000f);
    LandMaxDeg = Math.Clamp(LandMaxDeg, 0f, 50f);
    HitMaxDeg = Math.Clamp(HitMaxDeg, 0f, 50f);
    // The share may be negative; for example, 3 clamps to 2 and -5 clamps to -2.
    HitRollShare = Math.Clamp(HitRollShare, -2.0f, 2.0f);
    LandMinAirS = Math.Clamp(LandMinAirS, 0f, 10f);
    // The strict less-than means 0 maps to 1, while -0.3 maps to -1.
    LandPitchSign = LandPitchSign < 0f ? -1f : 1f;
    HitPitchSign = HitPitchSign < 0f ? -1f : 1f;
    LookPitchDegPerDeg = Math.Clamp(LookPitchDegPerDeg, 0f, 10f);
    LookPitchMaxDeg = Math.Clamp(LookPitchMaxDeg, 0f, 50f);
    // Unlike most degree fields, the crouch and drop-impact angles may go negative, down to -50.
    CrouchPitchDeg = Math.Clamp(CrouchPitchDeg, -50f, 50f);
    CrouchMs = Math.Clamp(CrouchMs, 0f, 5000f);
    DropAirMinSpeed = Math.Clamp(DropAirMinSpeed, 0f, 100000f);
    // Drop air and wobble angles cap at 14 and 16 rather than the 50 used elsewhere.
    DropAirPitchDeg = Math.Clamp(DropAirPitchDeg, 0f, 14f);
    DropAirRollDeg = Math.Clamp(DropAirRollDeg, 0f, 16f);
    DropImpactDeg = Math.Clamp(DropImpactDeg, -50f, 50f);
    // Impact attack and rise times floor at 1 ms, while the hold may be 0.
    DropImpactAttackMs = Math.Clamp(DropImpactAttackMs, 1f, 2000f);
    DropHoldMs = Math.Clamp(DropHoldMs, 0f, 5000f);
    DropRiseMs = Math.Clamp(DropRiseMs, 1f, 10000f);
    DropWobbleDeg = Math.Clamp(DropWobbleDeg, 0f, 16f);
    DropWobbleHz = Math.Clamp(DropWobbleHz, 0f, 10f);
    DropWobbleS = Math.Clamp(DropWobbleS, 0f, 10f);
  }
}
