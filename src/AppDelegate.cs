using System.Runtime.CompilerServices;
using NorroRia.Media;
using Foundation;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Platform;
using Microsoft.Maui.Devices;
using CoreGraphics;
using UIKit;
#if !MacCatalyst
using ObjCRuntime;
#else
using ObjCRuntime;
#endif
namespace NorroRia;

[Register("AppDelegate")]
public class AppDelegate : MauiUIApplicationDelegate
{
	// Apple 側のメディア実装を、共用の MauiProgram から起動前に登録する。
	// 共用の特定クラスへの参照を持たせないため、参照は実行時だけ行われる。
	protected override MauiApp CreateMauiApp()
	{
		Media.VideoEncoders.Factory = () => new AppleVideoEncoder();
		Media.PdfRenderers.Factory = () => new ApplePdfRenderer();
		Media.MediaLibraries.Factory = () => new Media.FolderMediaLibrary();
		Media.VideoProbes.Factory = AppleVideoProbe.DurationAsync;
		Media.VideoClipReaders.Factory = AppleVideoClipReader.Open;
		Media.VideoClipReaders.AudioFactory = AppleVideoClipReader.ReadAudio;
		Media.StreamParts.Encoder = () => new AppleStreamEncoder();
		Media.StreamParts.Mic = () => new MacMicSource();
		Media.StreamParts.Keys = new MacStreamKeyStore();
		Media.StreamParts.KeepAwake = MacKeepAwake.Set;
		return MauiProgram.CreateMauiApp();
	}

	public override UIKeyCommand[] KeyCommands => ApplePresenterKeys.Commands;

	[Export("evsaliaPresenterNext:")]
	public void EvsaliaPresenterNext(UIKeyCommand c) => ApplePresenterKeys.Next();

	[Export("evsaliaPresenterPrevious:")]
	public void EvsaliaPresenterPrevious(UIKeyCommand c) => ApplePresenterKeys.Previous();

	public override void WillTerminate(UIApplication application)
	{
		// 終了操作を受け取れた時はクラッシュ記録を残さず、教材やプロジェクトの保存も試す。
		NorroRia.Diagnostics.AppLog.MarkCleanExit("WillTerminate");
		NorroRia.Rbfx.RbfxHostPage.ShutdownForProcessExit("WillTerminate");
		base.WillTerminate(application);
	}

	public override bool FinishedLaunching(UIApplication application, NSDictionary? launchOptions)
	{
		var ok = base.FinishedLaunching(application, launchOptions);
		// Tab/矢印キーを macOS 標準フォーカス移動として食われる前に拾う
		NorroRia.Platforms.MacCatalyst.MacPresenterMonitor.Install();
		return ok;
	}
}
