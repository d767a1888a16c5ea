/*
 * Stands in for MAUI's iOS layer (Microsoft.Maui namespace): the application and scene delegate
 * bases, IPlatformViewHandler, and the iOS lifecycle events (Microsoft.Maui.LifecycleEvents). The
 * application delegate builds the app through CreateMauiApp and opens its window through the
 * stand-in host (AppleHost); the scene delegate hands launch links and activities to the app's
 * lifecycle events.
 */
using System;
using Foundation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.LifecycleEvents;
using UIKit;

namespace Microsoft.Maui
{
    public interface IPlatformViewHandler : IViewHandler
    {
        new UIView? PlatformView { get; }
    }

    public abstract class MauiUIApplicationDelegate : UIApplicationDelegate, IPlatformApplication
    {
        public static MauiUIApplicationDelegate Current { get; private set; } = null!;

        public IServiceProvider Services { get; protected set; } = null!;
        public IApplication Application { get; protected set; } = null!;
        public UIWindow? Window { get; set; }

        protected abstract MauiApp CreateMauiApp();

        /// <summary>Builds the app, gives it a headless handler and opens its first window.</summary>
        public override bool FinishedLaunching(UIApplication application, NSDictionary? launchOptions)
        {
            Current = this;
            IPlatformApplication.Current = this;
            var mauiApp = CreateMauiApp();
            Services = mauiApp.Services;
            var context = new MauiContext(new HostServices(Services));
            Application = Services.GetRequiredService<IApplication>();
            AppleHost.AttachApplication(Application, context);
            Services.GetService<ILifecycleEventService>()?.InvokeEvents<iOSLifecycle.FinishedLaunching>(
                nameof(iOSLifecycle.FinishedLaunching), del => del(application, launchOptions));
            Window = AppleHost.OpenWindow(Application, context);
            return true;
        }

        public override void WillTerminate(UIApplication application)
        {
            Services?.GetService<ILifecycleEventService>()?.InvokeEvents<iOSLifecycle.WillTerminate>(
                nameof(iOSLifecycle.WillTerminate), del => del(application));
        }
    }

    public class MauiUISceneDelegate : UIResponder
    {
        public UIWindow? Window { get; set; }

        public virtual void WillConnect(UIScene scene, UISceneSession session, UISceneConnectionOptions connectionOptions)
        {
            // The scene takes the window the application delegate already opened; MAUI's scene
            // delegate instead builds a new platform window for the scene when it connects.
            Window = MauiUIApplicationDelegate.Current?.Window;
            Lifecycle()?.InvokeEvents<iOSLifecycle.SceneWillConnect>(
                nameof(iOSLifecycle.SceneWillConnect), del => del(scene, session, connectionOptions));
        }

        /// <summary>A link opened while the app runs: each SceneOpenUrl event gets the contexts.</summary>
        public virtual void OpenUrlContexts(UIScene scene, NSSet<UIOpenUrlContext> urlContexts)
            => Lifecycle()?.InvokeEvents<iOSLifecycle.SceneOpenUrl>(
                nameof(iOSLifecycle.SceneOpenUrl), del => del(scene, urlContexts));

        public virtual void ContinueUserActivity(UIScene scene, NSUserActivity userActivity)
            => Lifecycle()?.InvokeEvents<iOSLifecycle.SceneContinueUserActivity>(
                nameof(iOSLifecycle.SceneContinueUserActivity), del => del(scene, userActivity));

        static ILifecycleEventService? Lifecycle()
            => MauiUIApplicationDelegate.Current?.Services?.GetService<ILifecycleEventService>();
    }
}

namespace Microsoft.Maui.LifecycleEvents
{
    public static class iOSLifecycle
    {
        public delegate bool FinishedLaunching(UIApplication application, NSDictionary? launchOptions);
        public delegate void WillTerminate(UIApplication application);
        public delegate void SceneWillConnect(UIScene scene, UISceneSession session, UISceneConnectionOptions connectionOptions);
        public delegate bool SceneOpenUrl(UIScene scene, NSSet<UIOpenUrlContext> urlContexts);
        public delegate bool SceneContinueUserActivity(UIScene scene, NSUserActivity userActivity);
    }

    public interface IiOSLifecycleBuilder : ILifecycleBuilder { }

    public static class iOSLifecycleExtensions
    {
        public static IiOSLifecycleBuilder SceneOpenUrl(this IiOSLifecycleBuilder lifecycle, iOSLifecycle.SceneOpenUrl del)
        {
            lifecycle.AddEvent(nameof(iOSLifecycle.SceneOpenUrl), del);
            return lifecycle;
        }

        public static IiOSLifecycleBuilder SceneContinueUserActivity(this IiOSLifecycleBuilder lifecycle, iOSLifecycle.SceneContinueUserActivity del)
        {
            lifecycle.AddEvent(nameof(iOSLifecycle.SceneContinueUserActivity), del);
            return lifecycle;
        }
    }

    public static class iOSLifecycleBuilderExtensions
    {
        sealed class Builder(ILifecycleBuilder inner) : IiOSLifecycleBuilder
        {
            public void AddEvent<TDelegate>(string eventName, TDelegate action) where TDelegate : Delegate
                => inner.AddEvent(eventName, action);
        }

        public static ILifecycleBuilder AddiOS(this ILifecycleBuilder builder, Action<IiOSLifecycleBuilder> configureDelegate)
        {
            configureDelegate?.Invoke(new Builder(builder));
            return builder;
        }
    }
}
