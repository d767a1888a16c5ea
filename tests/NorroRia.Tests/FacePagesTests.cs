// Tests of the face pages: the face page's own check run from the start.
using Xunit;

namespace NorroRia.Tests;

public class FacePagesTests
{
    [Fact]
    public void TheFacePageCheckShowsEachStateInBothLayouts()
    {
        using var run = new AppRun(("EVSALIA_AUTORUN", "face-page"), ("ATOI_AUTORUN", "face-page"));
        Assert.StartsWith("[FacePage] まとめ：NG 0・字の欠け 0", run.WaitFor("[FacePage] まとめ", 60));
        Assert.Equal(0, run.Quit());
        var states = run.Lines.Where(l => l.StartsWith("[FacePage] ") && l.Contains("：題")).ToList();
        Assert.Equal(14, states.Count);
        Assert.Contains(states, l => l.StartsWith("[FacePage] done_tailor_narrow") && l.Contains("Use this face"));
    }
}
