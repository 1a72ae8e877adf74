/*
 * Plain enumerations for the motion code: feed verdicts, reasons the motion gate is open or shut,
 * heading modes, pilot or Titan motion, and a three-step phase.
 */
namespace Titanfall2Motion
{
    internal enum Verdict
    {
        Unstable,
        NotYetWritten,
        WrongAbi,
        NoGame,
        Stale,
        TooOld,
        NoPlayer,
        NonFinite,
        Live,
    }

    internal enum GateReason
    {
        Open,
        NoMapping,
        WrongAbi,
        Unstable,
        NotYetWritten,
        NoGame,
        Stale,
        TooOld,
        NoPlayer,
        NonFinite,
        PilotOff,
        Dead,
        Parented,
        Cinematic,
        Ejecting,
        Doomed,
        Reset,
    }

    /// <summary>
    /// The reader seeds the engine's heading from GameLink's current input only in Continuous mode;
    /// Off triggers a one-time warning that the heading won't be followed.
    /// </summary>
    internal enum HeadingMode
    {
        Off,
        Continuous,
        Wrapped,
    }

    internal enum MotionMode
    {
        Pilot,
        Titan,
    }

    internal enum Phase
    {
        Rest,
        Armed,
        Closing,
    }
}
