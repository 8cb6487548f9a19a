/*
 * Runs Example.Program.Main in this process with a 0.3-second run limit from the environment. It
 * checks that Main returns 0, that more than three frames ran and that a Main object exists, then
 * restores the variable and the working directory.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;

namespace Blocks.Tests
{
    public class StartTests : TestHost
    {
        [Fact]
        public void StartRunsFramesAndStopsAtTheTimeLimit()
        {
            var cwd = Directory.GetCurrentDirectory();
            Environment.SetEnvironmentVariable("BLOCKS_RUN_SECONDS", "0.3");
            try
            {
                int frames = Time.frameCount;
                Assert.Equal(0, Example.Program.Main(new[] { Path.Combine(AppContext.BaseDirectory, "Game") }));
                Assert.True(Time.frameCount > frames + 3);
                Assert.NotNull(GameObject.Find("Main"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("BLOCKS_RUN_SECONDS", null);
                Directory.SetCurrentDirectory(cwd);
            }
        }
    }
}
