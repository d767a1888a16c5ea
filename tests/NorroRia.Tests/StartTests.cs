// The start: the program launched as the README's start command does, headless on the host
// stand-in; it shows Home (the studio cards and the learn row) and ends cleanly on "quit".
using Xunit;

namespace NorroRia.Tests;

public class StartTests
{
    [Fact]
    public void TheProgramStartsOnHomeAndEndsOnQuit()
    {
        using var run = new AppRun();
        run.WaitFor("[Learn]", 60);
        Assert.Equal(0, run.Quit());
        var lines = run.Lines;
        Assert.Contains(lines, l => l.StartsWith("[Studio] カード 4 枚：Talk・Song・Presentation・Live"));
        Assert.Contains(lines, l => l.StartsWith("[Lifecycle]"));
        Assert.Contains(lines, l => l.StartsWith("[AppLog] ふつうに終わる"));
    }
}
