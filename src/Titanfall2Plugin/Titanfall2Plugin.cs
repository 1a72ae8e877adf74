using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Reflection;
using System.Threading;
using YawGLAPI;
using ts = Titanfall2Motion;

namespace Titanfall2Plugin
{
    [Export(typeof(Game))]
    [ExportMetadata("Name", GameName)]
    [ExportMetadata("Version", "0.1")]
    public class Titanfall2Plugin : Game
    {
        private const string GameName = "Titanfall 2 VR";
        private const int InputCount = 19;    // number of motion inputs written to GameLink
        private const int YawInput = 2;       // the input that carries the heading

        public string PROCESS_NAME => "Titanfall2VRLauncher";
        public int    STEAM_ID     => 0;
        public string AUTHOR       => "EVROVO Studios";
        public bool   PATCH_AVAILABLE => false;

        public string Description =>
            "<h3>Titanfall 2 VR</h3>" +
            "<p>Needs Brassmoor's Titanfall 2 VR mod (campaign) and the EVROVO Motion package for it. Start the game with the EVROVO launcher (Launch-Titanfall2VR.cmd: Brassmoor's <b>Launch in VR</b> plus the motion compensation layer) or from Brassmoor's installer with <b>Launch in VR</b>. GameLink then sees Titanfall2VRLauncher.exe and starts this plugin and the chair by itself, and parks the chair when the game exits (your GameLink auto-start and auto-stop settings). The EVROVO Motion package publishes the player's state and this plugin reads it (read-only).</p>" +
            "<p>The chair moves only while you are in a Titan. Pilot motion is off by default. Yaw follows the Titan's heading (continuous, held through deaths, reloads and cutscenes, never faster than your GameLink yaw speed limit lets through). While walking, a Titan turns to where you aim, and you aim with your head, so the chair turns with your gaze too. Yaw needs headset motion compensation (OXRMC), which the EVROVO launcher loads (Brassmoor's installer alone turns it off): while compensation is off the chair holds its heading, and after a headset recenter the plugin switches compensation back on by itself. Live dials: titanfall2-tuning.cfg beside the plugin.</p>";

        public Stream Logo       => GetStream("logo.png");
        public Stream SmallLogo  => GetStream("recent.png");
        public Stream Background => GetStream("wide.png");

        public List<Profile_Component> DefaultProfile()
            => dispatcher.JsonToComponents(ReadText("defProfile.json"));

        public LedEffect DefaultLED()
            => dispatcher.JsonToLED(ReadText("defProfile.json"));

        public string[] GetInputData() => (string[])ts.Slot.Names.Clone();

        private IProfileManager controller;
        private IMainFormDispatcher dispatcher;
        private Thread readThread;
        private Thread keepThread;            // keeps driving the inputs after the reader has stopped
        private RunFlag run;
        private RunFlag keep;
        private ts.GameLinkYaw gameLink;
        private ts.GameLinkHeading heading;   // writes the heading input; null until SetReferences
        private bool toldHeadingOff;          // one notice when the heading cannot be followed
        private bool toldRowFallback;         // one notice when the yaw row isn't the row we ship
        private readonly float[] lastSent = new float[InputCount]; // last motion state written

        public void SetReferences(IProfileManager controller, IMainFormDispatcher dispatcher)
        {
            this.controller = controller;
            this.dispatcher = dispatcher;
            gameLink = new ts.GameLinkYaw(controller);
            heading  = new ts.GameLinkHeading(gameLink, YawInput);
            gameLink.KeepInRange(float.NaN, true);
            StartKeepalive();
        }

        public void Init()
        {
            // Make sure no previous reader survived (Init can repeat).
            StopKeepalive(500);
            StopReader(1000);
            gameLink?.KeepInRange(float.NaN, true);
            var flag = new RunFlag();
            run = flag;
            readThread = new Thread(() => ReadLoop(flag)) { IsBackground = true, Name = "Titanfall2 reader" };
            readThread.Start();
        }

        public void Exit()
        {
            StopReader(250);
            gameLink?.KeepInRange(float.NaN, true);
            // Keep driving the chair until the game actually closes; the keepalive stops itself when
            // GameLink changes games.
            StartKeepalive();
        }

        // Keeps driving the inputs after the reader stops, easing them back toward zero, and only while
        // this game is still the one GameLink is running.
        private void StartKeepalive()
        {
            StopKeepalive(500);
            var link = gameLink;
            if (link == null || !link.GameNameFound) return;
            var flag = new RunFlag();
            keep = flag;
            // Captured now so the keepalive joins the reader that was current when it was started,
            // not one a later Init creates.
            Thread reader = readThread;
            keepThread = new Thread(() => KeepaliveLoop(flag, reader)) { IsBackground = true, Name = "Titanfall2 keepalive" };
            keepThread.Start();
        }

        private void StopKeepalive(int joinMs)
        {
            var flag = keep;
            if (flag != null) flag.On = false;
            Thread th = keepThread;
            if (joinMs > 0 && th != null && th.IsAlive && th != Thread.CurrentThread)
            {
                try { th.Join(joinMs); } catch { /* best effort */ }
            }
        }

        /// <summary>
        /// Returns when its flag is cleared, when GameLink moves from this game to another after
        /// having shown it, or after 60 s of never seeing this game.
        /// </summary>
        private void KeepaliveLoop(RunFlag flag, Thread reader)
        {
            try
            {
                // Wait until the reader has fully stopped, then keep waiting while this game is not (yet)
                // the one running, bounded in case it never is.
                if (reader != null && reader.IsAlive && reader != Thread.CurrentThread)
                {
                    try { reader.Join(); } catch { /* best effort */ }
                }
                // Local copies, so a later SetReferences cannot swap these out from under the loop
                // mid-run.
                var manager = controller;
                var link = gameLink;
                var routed = heading;
                if (manager == null || link == null) return;

                var values = new float[InputCount];
                // Starts from the last state the reader wrote; the lock pairs with the copy in
                // Send, so a half-written array is never read.
                lock (lastSent) Array.Copy(lastSent, values, InputCount);
                bool seenGame = false;
                int waitedMs = 0;
                float parked = float.NaN;
                while (flag.On)
                {
                    if (!string.Equals(link.CurrentGameName, GameName, StringComparison.Ordinal))
                    {
                        if (seenGame) return;                 // the game that parked us has ended
                        waitedMs += 50;
                        // 1200 waits of 50 ms each, about 60 s in all.
                        if (waitedMs > 60000) return;         // the game never came back; stop holding
                        Thread.Sleep(50);
                        continue;
                    }
                    seenGame = true;

                    // Hold the heading at its rest input; ease every other input toward zero.
                    if (float.IsNaN(parked)) parked = routed != null ? routed.RestInput() : 0f;
                    for (int n = 0; n < InputCount; n++)
                    {
                        if (n == YawInput) { manager.SetInput(n, parked); continue; }
                        float target = values[n];
                        // NaN or infinity left over from the reader would otherwise stay stuck on
                        // the input forever.
                        if (!float.IsFinite(target)) target = 0f;
                        // Steps 1.5 toward zero every 50 ms (about 30 per second) and snaps to
                        // zero inside ±1.5; a value of 10 reads 8.5, 7, ... then 0 after seven
                        // ticks.
                        values[n] = target > 1.5f ? target - 1.5f : (target < -1.5f ? target + 1.5f : 0f);
                        manager.SetInput(n, values[n]);
                    }
                    Thread.Sleep(50);
                }
            }
            catch { /* GameLink link missing or torn down */ }
        }

        /// <summary>
        /// Clears the flag before joining, so a reader that outlives the join still leaves its loop
        /// on the next tick; it never joins itself.
        /// </summary>
        private void StopReader(int joinMs)
        {
            var flag = run;
            if (flag != null) flag.On = false;
            Thread th = readThread;
            if (joinMs > 0 && th != null && th.IsAlive && th != Thread.CurrentThread)
            {
                try { th.Join(joinMs); } catch { /* best effort */ }
            }
        }

        private void ReadLoop(RunFlag flag)
        {
            var dials = new ts.Tuning(GetType().Assembly.Location);
            // Read rate from the config, 100 to 250 Hz.
            int hz = 100;
            // An out-of-range or unreadable config value falls back to 100 Hz; 400 becomes 250.
            try { if (dispatcher != null) hz = Math.Clamp(dispatcher.GetConfigObject<Config>().Hz, 100, 250); }
            catch { hz = 100; }
            var motion = new ts.TitanMotion(hz, dials.Poll());

            // Local copy of the field, so the same instance is used for the whole run.
            var routed = heading;
            // First read before the first tick, so the engine starts from GameLink's current heading.
            if (routed != null)
            {
                routed.Restart();
                routed.Poll();
                // Seeding happens only in Continuous mode with a finite last input, and only when
                // the heading is not already tracking.
                if (routed.Mode == ts.HeadingMode.Continuous && !routed.Tracking && routed.LastInput is float start && float.IsFinite(start))
                {
                    motion.SeedHeading(start * motion.YawInputSignLatched);
                }
            }

            var dest = new float[InputCount];
            bool warnedData = false;
            bool warnedPush = false;         // one notice for "headset compensation is not running"
            bool warnedStick = false;        // one notice for "stick lead blocked"
            int heldTicks = 0;               // ticks the heading has been held for compensation
            int blockedTicks = 0;            // ticks the stick lead was wanted but blocked
            ts.ReadClock clock = null;
            try
            {
                using (var feed = new ts.TelemetryFeed("Local\\Titanfall2TelemetryV1"))
                using (var oxrmc = new ts.OxrmcGuard())
                {
                    clock = new ts.ReadClock(hz);
                    while (flag.On)
                    {
                        clock.WaitNext();
                        ts.Observation obs;
                        try
                        {
                            motion.SetDials(dials.Poll());
                            obs = feed.Poll();
                        }
                        catch
                        {
                            obs = new ts.Observation { Status = ts.FeedStatus.NoMapping };
                        }
                        routed?.Poll();
                        // Copied every tick so edits to the tuning file take effect live.
                        if (routed != null) routed.EaseDps2 = motion.CurrentDials.HeadingEaseDps2;
                        motion.HeadingCeiling = routed?.Ceiling ?? 0f;
                        motion.HeadingHomeCeiling = routed?.HomeCeiling ?? 0f;
                        // 'The game is up' is judged from the stream state.
                        bool gameIsUp = obs.Status != ts.FeedStatus.NoMapping && obs.Status != ts.FeedStatus.WrongAbi;
                        try { motion.HeadingCompensated = oxrmc.Tick(gameIsUp); }
                        catch { motion.HeadingCompensated = false; } // keep the reader alive
                        motion.Tick(in obs, dest);
                        // Always called, even with nothing live, so GameLink always gets a full
                        // frame each tick.
                        Send(dest, motion.HeadingFollowing);

                        if (!toldHeadingOff && motion.HeadingFollowing)
                        {
                            if (routed == null || routed.Mode == ts.HeadingMode.Off)
                            {
                                toldHeadingOff = true;
                                Notify(NotificationType.WARNING,
                                    "Titanfall 2 VR: this GameLink version is not one the plugin knows, so the chair will not follow the Titan's heading. Pitch, roll and the other motion cues still work.");
                            }
                        }

                        if (!toldRowFallback && motion.HeadingFollowing && routed != null && routed.RowProblem != null)
                        {
                            toldRowFallback = true;
                            Notify(NotificationType.INFO,
                                "Titanfall 2 VR: the yaw row of your GameLink profile is not the plain 1:1 row this plugin ships (" + routed.RowProblem + "), so the chair follows the Titan's turns at reduced speed (your GameLink yaw speed limit x 0.45). Nothing in your profile or settings is changed.");
                        }

                        heldTicks = motion.HeadingHeldForCompensation ? heldTicks + 1 : 0;
                        // hz * 10 ticks is 10 s at any rate; 1000 ticks at 100 Hz. Any tick not
                        // held resets the count.
                        if (!warnedPush && heldTicks >= hz * 10) // ~10 s held without compensation
                        {
                            warnedPush = true;
                            Notify(NotificationType.WARNING,
                                "Titanfall 2 VR: headset motion compensation (OXRMC) is not running or not switched on, so the chair holds its heading instead of turning with the Titan. Start the game with the EVROVO launcher (Launch-Titanfall2VR.cmd), or switch OXRMC on; the chair then carries on from where it is.");
                        }

                        // Stick lead blocked for ~5 s: say it once.
                        blockedTicks = (motion.HeadingFollowing && motion.StickLeadWanted && motion.StickLeadBlocked) ? blockedTicks + 1 : 0;
                        if (!warnedStick && blockedTicks >= hz * 5)
                        {
                            warnedStick = true;
                            Notify(NotificationType.INFO,
                                "Titanfall 2 VR: the stick lead (the chair starting the moment your hand moves the stick) is off right now: the VR mod's gun turn (tf2vr_titan_gun_turn) or snap turn is on, the EVROVO Motion package in the game is older than 0.3.0, or the VR mod is not the build this plugin knows (its yaw cannot be read). The chair follows the Titan's body heading as before. Nothing of yours is changed.");
                        }

                        // Motion data in a format this plugin does not know: one notice.
                        if (!warnedData && feed.Refused)
                        {
                            warnedData = true;
                            Notify(NotificationType.WARNING,
                                "Titanfall 2 VR: the game's motion data has a format this plugin does not know. The chair stays still. Update the EVROVO Motion package and this plugin together.");
                        }

                        // At rest with no readable game: poll more slowly, then rebase the clock.
                        if (motion.AtRest && (routed?.Settled ?? true))
                        {
                            if (obs.Status == ts.FeedStatus.NoMapping || obs.Status == ts.FeedStatus.WrongAbi)
                            {
                                // Up to 250 ms in 50 ms steps, cut short when the flag drops.
                                for (int slept = 0; slept < 250 && flag.On; slept += 50) Thread.Sleep(50);
                                // Rebasing keeps the clock from firing a burst of catch-up ticks
                                // after the sleep.
                                clock.Rebase();
                            }
                        }
                    }
                }
            }
            catch
            {
                // A missing mapping or a torn-down link ends the loop quietly.
            }

            // Only when the loop ended on its own, such as the mapping failing; a stop request
            // skips the park.
            if (flag.On)
            {
                EaseHome(flag, motion, dest, clock, hz);
            }
            try { clock?.Dispose(); } catch { }
        }

        // End of life while still running: bring the heading home, bounded by at least 15 s, or by the
        // time a half turn takes at the park's rate plus one second.
        private void EaseHome(RunFlag flag, ts.TitanMotion engine, float[] dest, ts.ReadClock clock, int hz)
        {
            try
            {
                var none = new ts.Observation { Status = ts.FeedStatus.NoMapping };
                // Cleared so the engine does not keep holding the heading for compensation while
                // it parks.
                engine.HeadingCompensated = false;
                engine.RequestHeadingHome();
                float rate = Math.Min(engine.CurrentDials.HeadingRate, engine.HeadingHomeCeiling); // deg per second
                int maxTicks = rate >= 2f
                    ? (int)Math.Max(hz * 15.0, Math.Ceiling((180.0 / rate + 1.0) * hz))
                    : hz * 15;
                for (int i = 0; i < maxTicks && flag.On; i++)
                {
                    // Without a clock, as when the feed never opened, each tick is paced at 10 ms.
                    if (clock != null) clock.WaitNext(); else Thread.Sleep(10);
                    engine.Tick(in none, dest);
                    Send(dest, engine.HeadingFollowing);
                    if (engine.AtRest && (heading?.Settled ?? true))
                    {
                        break;
                    }
                }
            }
            catch { /* GameLink link vanished mid-park */ }
        }

        // Writes the motion state for one read interval: the heading through GameLinkHeading, every
        // other input through the normal set.
        private void Send(float[] v, bool following)
        {
            var d = controller;
            if (d == null) return;
            for (int n = 0; n < InputCount; n++)
            {
                if (n == YawInput && heading != null) heading.Write(d, n, v[n], following);
                else d.SetInput(n, v[n]);
            }
            // Taken under the same lock as the keepalive's copy.
            lock (lastSent) Array.Copy(v, lastSent, InputCount);
        }

        // Each notice on its own thread, so the read loop never waits for it.
        private void Notify(NotificationType type, string text)
        {
            var disp = dispatcher;
            if (disp == null) return;
            try
            {
                // A failed or blocking notification affects only this thread; its exceptions are
                // swallowed.
                new Thread(() => { try { disp.ShowNotification(type, text); } catch { } })
                { IsBackground = true, Name = "Titanfall2 notice" }.Start();
            }
            catch { }
        }

        public void PatchGame() => dispatcher?.ShowNotification(NotificationType.INFO,
            "Titanfall 2 VR needs no patch from this plugin. It needs Brassmoor's Titanfall 2 VR mod and the EVROVO Motion package; start the game with the EVROVO launcher (Launch-Titanfall2VR.cmd) or Brassmoor's 'Launch in VR'. GameLink starts this plugin by itself when it sees the game.");
        public Dictionary<string, ParameterInfo[]> GetFeatures() => null;

        public Type GetConfigBody() => typeof(Config);

        private Stream GetStream(string resourceName)
        {
            var asm = GetType().Assembly;
            return asm.GetManifestResourceStream(asm.GetName().Name + ".Resources." + resourceName)
                ?? throw new FileNotFoundException("embedded resource missing", resourceName);
        }

        private string ReadText(string resourceName)
        {
            using var stream = GetStream(resourceName);
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }

        /// <summary>Loop flag shared between a worker thread and its stopper.</summary>
        private sealed class RunFlag { public volatile bool On = true; }
    }
}
