// The README's example session, run as a user would: the example host started as a program,
// commands piped in, then started again on the same game folder.
using System;
using System.Diagnostics;
using System.IO;
using Xunit;
using static ChartroomAtSea.Tests.Game;

namespace ChartroomAtSea.Tests
{
    public class ExampleSessionTests
    {
        /// <summary>
        /// Runs the example host as a separate dotnet process on the given game folder. It writes
        /// every command and then closes input so the host reaches the end of its script. All
        /// output is read before waiting, and the process must exit within 60 seconds with code 0.
        /// </summary>
        static string Run(string folder, string commands)
        {
            var start = new ProcessStartInfo("dotnet", "\"" + typeof(Example.GameHost).Assembly.Location + "\" \"" + folder + "\"")
            { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            using (var process = Process.Start(start))
            {
                process.StandardInput.Write(commands);
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        [Fact]
        public void ALocationAddedAndSavedIsThereAfterARestart()
        {
            string folder = Path.Combine(Path.GetTempPath(), "chartroom-example-" + Guid.NewGuid().ToString("N"));
            // Newlines separate the commands. The escaped "\\n" reaches the host as a backslash
            // and n inside the type command, not as a command break.
            string first = Run(folder, "buy\nlook\nkey E\nwait 0.3\nclick 635 886\nclick 1037 700\ntype Harbour\\n\nsave\nquit\n");
            Assert.Contains("[Host] The chart view is open.", first);
            Assert.Contains("Harbour", File.ReadAllText(Path.Combine(folder, "save.json")));
            // The second run reuses the same folder and buys nothing, so Harbour can only come
            // from save.json.
            string second = Run(folder, "look\nkey E\nwait 0.3\nscreen\n");
            Assert.Contains("Harbour", second);
        }

        [Fact]
        public void LookAndScreenFollowTheNewestChart()
        {
            OpenNewChart();
            Host.Key(UnityEngine.KeyCode.Escape);
            // After the first chart is closed, a second one is bought, looked at and opened. Look
            // and E must act on this newer chart.
            var second = Host.Buy();
            Host.Run("look");
            Host.Key(UnityEngine.KeyCode.E);
            Assert.True(ChartMode.Current == second);
            Host.Run("set Chart.Highlight color 2E8B57FF");
            Host.Run("set Chart.Highlight color 801A0EFF");
            // Logged captures the console, so the screen command's printout can be searched for
            // the tool panel's heading.
            Assert.Contains("Chart tools", PluginTests.Logged(() => Host.Run("screen")));
        }
    }
}
