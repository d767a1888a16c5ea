// Tests of the face pages' parts that are joined: the camera preview view and its handler.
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
}
