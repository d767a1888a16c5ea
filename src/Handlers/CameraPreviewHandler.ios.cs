/*
 * Maps CameraPreviewView to a plain black UIView. The view's Background property is routed to an
 * empty mapper so that it does not replace the black colour, and no commands are mapped.
 */
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Platform;
using Microsoft.Maui;
using UIKit;

namespace NorroRia.Handlers;

public class CameraPreviewHandler : ViewHandler<CameraPreviewView, UIView>
{
    public static readonly PropertyMapper<CameraPreviewView, CameraPreviewHandler> PropertyMapper = new(ViewHandler.ViewMapper)
    {
        [nameof(View.Background)] = MapBackground,
    };

    public static readonly CommandMapper<CameraPreviewView, CameraPreviewHandler> CommandMapper = new();

    private static void MapBackground(CameraPreviewHandler handler, CameraPreviewView view)
    {
    }

    public CameraPreviewHandler() : base(PropertyMapper, CommandMapper)
    {
    }

    protected override UIView CreatePlatformView()
    {
        return new UIView { BackgroundColor = UIColor.Black };
    }
}
