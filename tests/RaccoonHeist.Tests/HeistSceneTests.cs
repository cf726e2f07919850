/*
 * Base class for tests that load the heist scene. The constructor resets the engine host, sends
 * its output to a private log, registers and loads the scene, then runs one frame. Dispose shuts
 * the host down and fails the test if the log contains "Exception:" or "Error:". The helpers step
 * the host at a fixed 1/60 s.
 */
using System;
using System.IO;
using System.Linq;
using RaccoonHeist.Host;
using UnityEngine;
using Xunit;
using Assert = Xunit.Assert;

namespace RaccoonHeist.Tests
{
    /// <summary>
    /// Loads the host's heist scene in-process for one test; the test fails if anything logged an
    /// exception or an error.
    /// </summary>
    [Collection("Engine")]
    public abstract class HeistSceneTests : IDisposable
    {
        readonly StringWriter log = new StringWriter();
        protected readonly HeistSession session;

        protected HeistSceneTests()
        {
            EngineHost.Reset();
            // Output is set before Register and Load so that anything they log reaches the log
            // checked in Dispose.
            EngineHost.Output = log;
            GameScene.Register();
            session = GameScene.Load();
            Frames(1);
        }

        public void Dispose()
        {
            // The host is shut down before the log is read, so anything logged during shutdown is
            // checked as well.
            EngineHost.Shutdown();
            EngineHost.Output = null;
            Assert.DoesNotContain("Exception:", log.ToString());
            Assert.DoesNotContain("Error:", log.ToString());
        }

        protected static void Frames(int count)
        {
            for (var i = 0; i < count; i++) EngineHost.RunFrame(1f / 60f);
        }

        protected static void Until(Func<bool> condition, int frames = 900)
        {
            // The condition is polled before each frame, so it may already hold with no frame run.
            // The default of 900 frames is 15 s at the 1/60 s step; the final assert fails the
            // test if the condition never became true.
            for (var i = 0; i < frames && !condition(); i++) Frames(1);
            Assert.True(condition());
        }

        protected static bool Shows(string text) => EngineHost.ScreenLines.Any(line => line.Contains(text));
    }
}
