/*
 * The timing log and the debug log.
 */
using System.Linq;
using Xunit;

namespace GaldaTro.Tests;

public class LogTests
{
    [Fact]
    public void TimingLogReportsTheCountedPartsEveryFiveSeconds()
    {
        using var game = new Game();
        // The timing window is static, so it is cleared here to keep an earlier test's frames out
        // of this report.
        TimingWindow.Reset();
        // At the 1/60 s pace the Game sets, 340 frames are about 5.7 s, past the five-second
        // window, so one report is written, counting the single placed wall.
        game.Run("player 0 0 0", "set 4 - Testing/Timing log true", "frames 1", "place wall wall 0 0 4", "frames 340");
        var report = game.Log.Split('\n').First(l => l.Contains("[timing]"));
        Assert.Matches(@" moving maps and scheduling \(LateUpdate\) \d+\.\d{3} ms/frame, worst \d+\.\d\d ms;", report);
        Assert.Contains(" piece spawned/streamed 1;", report);
    }

    [Fact]
    public void DebugNotesAppearOnlyWhileTheDebugLogIsOn()
    {
        using var game = new Game();
        // Switching with the debug log off must leave no debug note; only between the two switches
        // below is it on.
        game.Run("set 1 - General/Enabled false");
        Assert.DoesNotContain("Lighting shader: game's own", game.Log);
        game.Run("set 4 - Testing/Debug log true", "set 1 - General/Enabled true");
        Assert.Contains("Lighting shader: rebuilt", game.Log);
        game.Run("set 4 - Testing/Debug log false", "set 1 - General/Enabled false");
        Assert.DoesNotContain("Lighting shader: game's own", game.Log);
    }
}
