using System.Text.RegularExpressions;
using Xunit;
using static Tests.HostRun;

namespace Tests
{
    // Boot and restart, each run by the built host on a fresh data folder.
    public class StartTests
    {
        // Boot picks the scene from the platform; a simulated platform wins only in debug mode.
        [Theory]
        [InlineData("", "", "Desktop")]
        [InlineData("--platform Android", "", "Mobile")]
        [InlineData("--debug", "set Config simulatePlatform Mobile\n", "Mobile")]
        [InlineData("", "set Config simulatePlatform Mobile\n", "Desktop")]
        public void BootLoadsSceneOfPlatformWithLoginScreen(string args, string pre, string scene)
        {
            var o = HostRun.Host(HostRun.TempDir(), pre + "wait 0.5\nshow\nquit", args + " --version 2.3.4");
            Assert.Contains($"[Log] シーン[{scene}をロード", o);
            Assert.Contains($"[show] scene {scene} ", o);
            Assert.Contains("Canvas/Prepare/Login/LoginButton [button]", o);
            Assert.Contains("Canvas/Prepare/Login/Version [\"v2.3.4\"]", o);
        }

        // First start: cover, version saved, restart; resume from the background restarts the restarted app; the third
        // run hides the cover (the engine's OnApplicationPause(false) at start restarts nothing).
        // Each `wait 20` is cut short by the restart (the new process reads the next line).
        [Fact]
        public void FirstStartAndResumeRestartTheApp()
        {
            var o = HostRun.Host(HostRun.TempDir(), "wait 0.3\nshow\nwait 20\nwait 1\npause\nresume\nwait 20\nwait 10\nshow\nquit",
                "--platform Android", timeoutSeconds: 90);
            var shows = Regex.Matches(o, @"\[show\] scene Mobile[^\n]*\n(.*?)\[show\] end", RegexOptions.Singleline);
            Assert.Equal(2, shows.Count);
            Assert.Contains("Canvas/RestartCover", shows[0].Groups[1].Value);
            Assert.DoesNotContain("Canvas/RestartCover", shows[1].Groups[1].Value);
            Assert.Contains("Canvas/Prepare/Login/LoginButton [button]", shows[1].Groups[1].Value);
            Assert.Matches(@"(?s)current=1\.0\.0 saved=Default.*Startのアプリ再起動.*Application.version=1.0.0を保存.*"
                + @"バックグラウンドから復帰時のアプリ再起動.*シーン\[Mobileをロード.*current=1\.0\.0 saved=1\.0\.0.*再起動は不要", o);
            Assert.Equal(2, Count(o, "再起動は不要"));
            Assert.Equal(3, Count(o, "シーン[Mobileをロード"));
            Assert.Equal(1, Count(o, "[Host] quit"));
        }
    }
}
