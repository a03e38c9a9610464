// The tests' way into the game: a fresh data folder each time and, for the jobs, the scene the
// start builds with its commands, run as a player runs them.
using System;
using System.IO;
using System.Threading;
using WeldeRia.Digging;
using WeldeRia.Example;
using UnityEngine;
using Xunit;

// The engine is one static world: tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WeldeRia.Tests
{
    public sealed class Game
    {
        public readonly Scene Scene;
        public readonly Commands Commands;
        private readonly StringWriter m_Output = new StringWriter();

        private Game()
        {
            Scene = Scene.Build();
            Commands = new Commands(Scene, m_Output);
        }

        /// <summary>A data folder of its own, so no run shares saves or settings.</summary>
        public static string FreshData()
        {
            string folder = Path.Combine(Path.GetTempPath(), "welderia-tests", Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("WELDERIA_DATA", folder);
            SynchronizationContext.SetSynchronizationContext(Engine.Context);
            Engine.Reset();
            return folder;
        }

        /// <summary>The start's scene in a fresh data folder, before its first frame.</summary>
        public static Game Start()
        {
            FreshData();
            return new Game();
        }

        /// <summary>Runs the commands and gives what they printed.</summary>
        public string Run(params string[] lines)
        {
            m_Output.GetStringBuilder().Clear();
            foreach (string line in lines)
                Commands.Run(line);
            return m_Output.ToString();
        }

        public string Screen => Commands.Screen();

        /// <summary>From the menu into a hosted game in slot 1; the local player once spawned.</summary>
        public CoopPlayer Host(string button = "slot1New")
        {
            Run("wait 1", "ui " + button, "wait 1");
            Assert.NotNull(CoopPlayer.Local);
            return CoopPlayer.Local;
        }

        /// <summary>Hosts, then marks the player ready, so the shift is running.</summary>
        public CoopPlayer StartShift()
        {
            CoopPlayer player = Host();
            Run("press Enter", "wait 0.5");
            Assert.Equal(ShiftManager.Phase.Work, ShiftManager.Instance.Current);
            return player;
        }

        /// <summary>Turns the local miner's view onto a point with the mouse (0.12 degrees a pixel).</summary>
        public void LookAt(Vector3 point)
        {
            Transform view = CoopPlayer.Local.View.transform;
            Vector3 from = view.forward, to = (point - view.position).normalized;
            float yaw = Mathf.DeltaAngle(Mathf.Atan2(from.x, from.z) * Mathf.Rad2Deg, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg);
            float pitch = (MathF.Asin(to.y) - MathF.Asin(from.y)) * Mathf.Rad2Deg;
            Run(FormattableString.Invariant($"look {yaw / 0.12f} {pitch / 0.12f}"));
        }
    }
}
