using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Numerics;
using System.Threading;
using Game;
using GameLink;
using Titanfall2Motion;
using YawGLAPI;

// The plugin's tests share the mappings' fixed names, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Titanfall2Plugin.Tests
{
    /// <summary>GameLink running the plugin while the game publishes a scripted Titan at 60 Hz.</summary>
    sealed class Rig : IDisposable
    {
        public const string Name = "Titanfall 2 VR";
        public readonly GameLinkHost Host = new GameLinkHost(19);
        public readonly Dispatcher Gl = new Dispatcher(null, null);
        public readonly YawGLAPI.Game Plugin;
        public readonly Oxrmc Oxrmc;
        public volatile Func<double, TelemetryFrame> Titan = t => Frame(0);
        readonly Publisher feed = new Publisher(0x000300);
        readonly Stopwatch clock = Stopwatch.StartNew();
        readonly Thread game;
        volatile bool running = true;

        public Rig(Action<GameLinkHost> setup = null, string oxrmc = "on", Func<GameLinkHost, IProfileManager> controller = null, bool init = true)
        {
            Oxrmc = new Oxrmc(oxrmc);
            Plugin = PluginLoader.Load(typeof(Titanfall2Plugin).Assembly.Location, Name).Game;
            Plugin.SetReferences(controller?.Invoke(Host) ?? Host, Gl);
            Host.ActiveProfile = Plugin.DefaultProfile();
            setup?.Invoke(Host);
            Host.CurrentGame = Name;
            game = new Thread(() =>
            {
                while (running)
                {
                    feed.Publish(Titan(Now), 1);
                    Oxrmc.Answer();
                    Thread.Sleep(16);
                }
            });
            game.Start();
            if (init)
            {
                Plugin.Init();
                Run(0.3);       // the reader arms; the heading follows turns from then on
            }
        }

        public double Now => clock.Elapsed.TotalSeconds;

        /// <summary>A live Titan on the ground, stamped now; yaw in unwrapped degrees, published wrapped.</summary>
        public static TelemetryFrame Frame(double yaw, float vx = 0, uint flags = 0xF) => new TelemetryFrame
        {
            Flags = flags,
            Angles = new Vector3(0, (float)HullHeading.Wrap180(yaw), 0),
            Velocity = new Vector3(vx, 0, 0),
            Health = 100,
            MaxHealth = 100,
            DashPower = 100,
            QpcAtPublish = (ulong)Stopwatch.GetTimestamp(),
            QpcFrequency = (ulong)Stopwatch.Frequency,
        };

        /// <summary>Turns the Titan from now on, at this rate, up to this many degrees more.</summary>
        public void Turn(double from, double by, double dps, float vx = 0)
        {
            double t0 = Now;
            Titan = t => Frame(from + Math.Sign(by) * Math.Min((t - t0) * dps, Math.Abs(by)), vx);
        }

        /// <summary>Runs GameLink's chair for a while, calling back every 10 ms.</summary>
        public void Run(double seconds, Action each = null)
        {
            double end = Now + seconds, last = Now;
            while (Now < end)
            {
                Thread.Sleep(10);
                Host.Step(Now - last);
                last = Now;
                each?.Invoke();
            }
        }

        public int Count(NotificationType type, string text)
        {
            lock (Gl.Notices) return Gl.Notices.FindAll(n => n.Type == type && n.Text.Contains(text)).Count;
        }

        public void Dispose()
        {
            Plugin.Exit();
            Host.CurrentGame = null;
            running = false;
            game.Join();
            feed.Dispose();
            Oxrmc.Dispose();
            Thread.Sleep(100);
        }
    }
}
