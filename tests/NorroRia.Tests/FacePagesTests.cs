// Tests of the face pages: the face page's own check run from the start, and the camera preview
// view and its handler.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Graphics;
using NorroRia.Handlers;
using UIKit;
using Xunit;

namespace NorroRia.Tests;

public class FacePagesTests
{
    [Fact]
    public void CameraPreviewStaysBlackWhateverBackgroundTheViewAsks()
    {
        var handler = new CameraPreviewHandler();
        handler.SetMauiContext(new MauiContext(new ServiceCollection().BuildServiceProvider()));
        var view = new CameraPreviewView { Background = Colors.Red };
        handler.SetVirtualView(view);
        view.Background = Colors.Green;

        var platform = Assert.IsType<UIView>(handler.PlatformView);
        Assert.Same(UIColor.Black, platform.BackgroundColor);
    }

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
