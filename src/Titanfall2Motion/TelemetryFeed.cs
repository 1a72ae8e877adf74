using System;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace Titanfall2Motion
{
    /// <summary>
    /// One published player state, in the game's units: inches, inches per second, degrees. This is
    /// also the frame's layout in the mapping.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct TelemetryFrame
    {
        /// <summary>
        /// 0x1 player present, 0x2 alive, 0x4 in a Titan, 0x8 on the ground, 0x10 crouched,
        /// 0x200 parented (riding or carried by something), 0x400 ejecting.
        /// </summary>
        public uint Flags;
        /// <summary>Nonzero bits, masked with gate_cinematic_mask, mean a cinematic is playing.</summary>
        public int CinematicFlags;
        public Vector3 Position;
        public Vector3 Velocity;
        /// <summary>The body's angles: X pitch, Y yaw, Z roll.</summary>
        public Vector3 Angles;
        /// <summary>The view's angles: X pitch (positive looking down), Y yaw, Z roll.</summary>
        public Vector3 EyeAngles;
        public float Health;
        public float MaxHealth;
        /// <summary>The Titan's dash power, 0 to 100.</summary>
        public float DashPower;
        /// <summary>The publisher's Stopwatch timestamp and frequency.</summary>
        public ulong QpcAtPublish;
        public ulong QpcFrequency;
        /// <summary>The VR mod's turn block; the feed clears it for packages older than 0.3.0.</summary>
        public bool HasTurn;
        public int TurnRecenters;
        public int TurnGunTurn;
        public int TurnSnapTurn;
        public float TurnSpeed;
        /// <summary>The headset's yaw, when the VR mod's yaw could be read.</summary>
        public bool HasVrYaw;
        public float VrYaw;

        public bool AllFinite()
        {
            static bool V(Vector3 v) => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);
            return V(Position) && V(Velocity) && V(Angles) && V(EyeAngles) && float.IsFinite(Health)
                && float.IsFinite(MaxHealth) && float.IsFinite(DashPower) && float.IsFinite(TurnSpeed) && float.IsFinite(VrYaw);
        }
    }

    /// <summary>The mapping's header; the frame follows it.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct FeedHeader
    {
        public const uint MagicValue = 0x32465454;    // "TTF2"
        public const uint LayoutVersion = 1;
        public const uint TurnPackage = 0x000300;      // 0.3.0, the first package with the turn block

        public uint Magic;
        public uint Version;
        public uint FrameSize;
        /// <summary>The publisher's package version, major &lt;&lt; 16 | minor &lt;&lt; 8 | patch.</summary>
        public uint PackageVersion;
        /// <summary>Odd while the publisher writes; 0 before the first frame.</summary>
        public uint Sequence;
        /// <summary>Changes on each level load.</summary>
        public uint Level;
        /// <summary>1 while a level is loaded.</summary>
        public uint LevelLoaded;
        public uint Reserved;         // keeps the frame that follows 8-byte aligned

        public static readonly int Bytes = Unsafe.SizeOf<FeedHeader>();
        public static readonly int FrameBytes = Unsafe.SizeOf<TelemetryFrame>();
        public const int SequenceOffset = 16;
    }

    /// <summary>
    /// Named shared memory, opened by name. Where the OS has none, the same name is a file in the
    /// temp folder, mapped the same way.
    /// </summary>
    internal static class SharedMap
    {
        /// <summary>Null while the mapping does not exist.</summary>
        public static MemoryMappedViewAccessor Open(string name, bool write)
        {
            var access = write ? MemoryMappedFileAccess.ReadWrite : MemoryMappedFileAccess.Read;
            MemoryMappedFile map = null;
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    map = MemoryMappedFile.OpenExisting(name, write ? MemoryMappedFileRights.ReadWrite : MemoryMappedFileRights.Read);
                }
                else
                {
                    string path = Path.Combine(Path.GetTempPath(), name);
                    if (File.Exists(path) == false || new FileInfo(path).Length == 0)
                    {
                        return null;
                    }
                    var fs = new FileStream(path, FileMode.Open, write ? FileAccess.ReadWrite : FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    map = MemoryMappedFile.CreateFromFile(fs, null, 0, access, HandleInheritability.None, false);
                }
                // The view keeps the mapping alive after the map object is disposed.
                var view = map.CreateViewAccessor(0, 0, access);
                map.Dispose();
                return view;
            }
            catch (Exception)
            {
                map?.Dispose();
                return null;
            }
        }
    }

    /// <summary>
    /// Reads the player state the game's motion package publishes. Read-only: the plugin never
    /// writes the mapping.
    /// </summary>
    internal sealed class TelemetryFeed : IDisposable
    {
        const int ReadTries = 4;
        static readonly long StaleHold = Stopwatch.Frequency / 2;   // 0.5 s without a new frame
        const double TooOldS = 1.0;

        readonly string name;
        MemoryMappedViewAccessor view;
        uint lastSeq;
        long seqChangedAt;
        bool haveLive;
        uint lastLevel;

        public TelemetryFeed(string mappingName) => name = mappingName;

        /// <summary>Set by the first frame in a layout this plugin does not know, and kept.</summary>
        public bool Refused { get; private set; }

        public Observation Poll()
        {
            if (view == null)
            {
                view = SharedMap.Open(name, false);
                if (view == null)
                {
                    return new Observation { Status = FeedStatus.NoMapping };
                }
                if (view.Capacity < FeedHeader.Bytes + FeedHeader.FrameBytes)
                {
                    view.Dispose();
                    view = null;
                    return new Observation { Status = FeedStatus.NoMapping };
                }
                lastSeq = 0;
                haveLive = false;
                seqChangedAt = Stopwatch.GetTimestamp();
            }

            view.Read(0, out FeedHeader h);
            // A mapping the publisher has created but not yet filled reads all zero.
            if (h.Magic == 0)
            {
                return new Observation { Status = FeedStatus.NotYetWritten };
            }
            if (h.Magic != FeedHeader.MagicValue || h.Version != FeedHeader.LayoutVersion || h.FrameSize != FeedHeader.FrameBytes)
            {
                Refused = true;
                return new Observation { Status = FeedStatus.WrongAbi };
            }

            // The sequence is odd while the publisher writes: read, then check it did not move.
            TelemetryFrame frame = default;
            bool stable = false;
            for (int i = 0; i < ReadTries && stable == false; i++)
            {
                uint seq = view.ReadUInt32(FeedHeader.SequenceOffset);
                if ((seq & 1) != 0)
                {
                    Thread.SpinWait(100);
                    continue;
                }
                Interlocked.MemoryBarrier();
                view.Read(FeedHeader.Bytes, out frame);
                view.Read(0, out h);
                Interlocked.MemoryBarrier();
                stable = view.ReadUInt32(FeedHeader.SequenceOffset) == seq && h.Sequence == seq;
            }
            if (stable == false)
            {
                return new Observation { Status = FeedStatus.Unstable };
            }
            if (h.Sequence == 0)
            {
                return new Observation { Status = FeedStatus.NotYetWritten };
            }
            if (h.LevelLoaded == 0)
            {
                return new Observation { Status = FeedStatus.NoGame };
            }

            long now = Stopwatch.GetTimestamp();
            bool newSample = h.Sequence != lastSeq;
            if (newSample)
            {
                lastSeq = h.Sequence;
                seqChangedAt = now;
            }
            else if (now - seqChangedAt > StaleHold)
            {
                return new Observation { Status = FeedStatus.Stale };
            }
            if (frame.QpcFrequency != 0 && (double)now / Stopwatch.Frequency - (double)frame.QpcAtPublish / frame.QpcFrequency > TooOldS)
            {
                return new Observation { Status = FeedStatus.TooOld };
            }
            if ((frame.Flags & 0x1u) == 0)
            {
                return new Observation { Status = FeedStatus.NoPlayer };
            }
            if (frame.AllFinite() == false)
            {
                return new Observation { Status = FeedStatus.NonFinite };
            }

            frame.HasTurn = frame.HasTurn && h.PackageVersion >= FeedHeader.TurnPackage;
            bool reset = haveLive == false || h.Level != lastLevel;
            haveLive = true;
            lastLevel = h.Level;
            return new Observation { Status = FeedStatus.Live, Frame = frame, NewSample = newSample, Reset = reset };
        }

        public void Dispose()
        {
            view?.Dispose();
            view = null;
        }
    }
}
