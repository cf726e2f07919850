/*
 * Puts every engine-using test class in the "Engine" collection, whose tests never run in
 * parallel. Each test runs the host program end to end with realTime false and checks its text
 * output. One test runs the solo smoke flow; the other scripts typed text and clicks at set times.
 */
using System.IO;
using RaccoonHeist.Host;
using UnityEngine;
using Xunit;
using Assert = Xunit.Assert;

namespace RaccoonHeist.Tests
{
    /// <summary>The engine stand-in is one per process, so tests that run it take turns.</summary>
    [CollectionDefinition("Engine", DisableParallelization = true)]
    public sealed class EngineCollection
    {
    }

    [Collection("Engine")]
    public class HostTests
    {
        [Fact]
        public void TheGameSceneRunsTheSoloSmokeFlowCleanly()
        {
            var output = new StringWriter();
            // Two seconds produce the frame=120 status and profile lines below, which is 60 frames
            // per second.
            var exitCode = Program.Run(new[] { "-heist-smoke", "solo", "-heist-seconds", "2", "-heist-profile" }, output, realTime: false);

            var log = output.ToString();
            Assert.Contains("HEIST_STATUS frame=120 players=1 ping=0 local_view=True", log);
            Assert.Contains("HEIST_PROFILE {\"Frame\":120,\"IsVerified\":true,\"Systems\":[{\"Name\":\"HeistInteractions\",\"Milliseconds\":", log);
            Assert.Contains("HEIST_SMOKE_RESULT mode=solo errors=0", log);
            Assert.DoesNotContain("Exception:", log);
            Assert.Equal(0, exitCode);
        }

        [Fact]
        public void TypedTextReachesTheMenuAndAStrayClickIsDropped()
        {
            var output = new StringWriter();
            // No Cancel is drawn at 0.5 s; if that click waited, it would cancel the join started at 1 s.
            Program.Run(new[] { "-host-screen", "-host-type", "Raccoon=Robin@0.5", "-host-type", "=us-0BADC0DE@0.5", "-host-click", "Cancel@0.5",
                "-host-click", "Join with code@1", "-host-seconds", "3" }, output, realTime: false);

            var log = output.ToString();
            Assert.Contains("[TextField] \"Robin\"", log);
            Assert.Contains("Room 0BADC0DE does not exist.", log);
            // The typed nickname is expected to be stored under "Heist.Nickname" in PlayerPrefs.
            Assert.Equal("Robin", PlayerPrefs.GetString("Heist.Nickname"));
        }
    }
}
