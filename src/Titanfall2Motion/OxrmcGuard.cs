using System;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;

namespace Titanfall2Motion
{
    /// <summary>
    /// Watches headset motion compensation (OXRMC) through its own shared memories, and switches it
    /// back on after a headset recenter switched it off.
    /// </summary>
    internal sealed class OxrmcGuard : IDisposable
    {
        // OXRMC's status flags.
        const int Initialized = 1, Activated = 4, Critical = 8, Error = 16;
        const ulong ActivateBit = 1;            // toggles compensation on or off
        const int TriggerOffset = 0, ConfirmOffset = 8;
        static readonly long RetryOpen = Stopwatch.Frequency;          // look for OXRMC once a second
        static readonly long AnswerWait = Stopwatch.Frequency * 3;     // a trigger unanswered this long is given up

        MemoryMappedViewAccessor status;
        MemoryMappedViewAccessor activity;
        long lastTry = long.MinValue;
        bool wasOn;
        bool triggered;         // our Activate bit is set in trigger
        bool waiting;           // waiting for the status to answer a trigger
        long triggeredAt;

        public bool Tick(bool gameIsUp)
        {
            long now = Stopwatch.GetTimestamp();
            if (status == null || activity == null)
            {
                if (lastTry != long.MinValue && now - lastTry < RetryOpen)
                {
                    return false;
                }
                lastTry = now;
                Release();
                status = SharedMap.Open("Local\\OXRMC_Status", false);
                activity = SharedMap.Open("Local\\OXRMC_ActivityInput", true);
                if (status == null || activity == null)
                {
                    Release();
                    wasOn = false;
                    return false;
                }
            }

            int flags = status.ReadInt32(0);
            bool on = (flags & Initialized) != 0 && (flags & Activated) != 0 && (flags & (Critical | Error)) == 0;

            // The handshake: OXRMC confirms, then the trigger bit is cleared.
            if (triggered && (activity.ReadUInt64(ConfirmOffset) & ActivateBit) != 0)
            {
                ClearTrigger();
            }
            if (waiting && (on || now - triggeredAt > AnswerWait))
            {
                waiting = false;
                ClearTrigger();
            }
            // Only a drop from on to off is switched back on: compensation the user never had on
            // stays off.
            if (gameIsUp && wasOn && on == false && waiting == false)
            {
                activity.Write(TriggerOffset, activity.ReadUInt64(TriggerOffset) | ActivateBit);
                triggered = true;
                waiting = true;
                triggeredAt = now;
            }
            wasOn = on;
            return on;
        }

        void ClearTrigger()
        {
            if (triggered)
            {
                activity.Write(TriggerOffset, activity.ReadUInt64(TriggerOffset) & ~ActivateBit);
                triggered = false;
            }
        }

        void Release()
        {
            status?.Dispose();
            activity?.Dispose();
            status = null;
            activity = null;
        }

        public void Dispose()
        {
            try { if (activity != null) ClearTrigger(); }
            catch { /* OXRMC gone */ }
            Release();
        }
    }
}
