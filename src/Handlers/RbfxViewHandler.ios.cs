#if IOS || MACCATALYST
using Microsoft.Maui.Handlers;
using UIKit;

namespace NorroRia.Handlers;

public sealed class RbfxViewHandler : ViewHandler<RbfxView, UIView>
{
    private static readonly PropertyMapper<RbfxView, RbfxViewHandler> Mapper = new(ViewHandler.ViewMapper);
    
    public RbfxViewHandler() : base(Mapper) { }

    protected override UIView CreatePlatformView()
    {
        var platformView = new UIView
        {
            UserInteractionEnabled = true,
            MultipleTouchEnabled = true,
            BackgroundColor = UIColor.Clear
        };

        return platformView;
    }

    public bool TryGetApplePlatformView(out UIView? platformView, out string source)
    {
        if (PlatformView is not null)
        {
            platformView = PlatformView;
            source = $"{nameof(RbfxViewHandler)}.PlatformView";
            return true;
        }

        platformView = null;
        source = $"{nameof(RbfxViewHandler)}.PlatformView (pending)";
        return false;
    }
}
#endif
