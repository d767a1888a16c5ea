using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Core;
using Microsoft.Maui.LifecycleEvents;
using Microsoft.Maui.Handlers;
using Microsoft.Extensions.Logging;

namespace NorroRia;

public static class MauiProgram
{
	public static MauiApp CreateMauiApp()
	{
		// 記録を最初に始める：ここから後の例外とコンソールの出力は溜め場に残り、
		// 同意があれば不具合の記録を送る仕組みも動き出す。
		NorroRia.Diagnostics.AppLog.Install();
		NorroRia.Diagnostics.CrashUpload.Start();
		// monkey／midwork の時は、依頼主のデータに触らない作業場所へ移してから組み立てる。
		NorroRia.Diagnostics.MonkeyWorkspace.EnterIfRequested();

		var builder = MauiApp.CreateBuilder();

		// CommunityToolkit.Maui — popup 等のUIツールキット。
		builder.UseMauiCommunityToolkit(options =>
		{
			// ポップアップの既定の背景色をアプリのテーマ(Ui.Theme)に合わせる。
			options.SetPopupDefaults(new DefaultPopupSettings
			{
				BackgroundColor = Ui.Theme.Surface,
			});
			// 角丸と枠線もテーマに合わせる。
			options.SetPopupOptionsDefaults(new DefaultPopupOptionsSettings
			{
				Shape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
				{
					CornerRadius = 10,
					Stroke = Ui.Theme.Line,
					StrokeThickness = 1,
				}
			});
		});

		// CommunityToolkit.Maui.MediaElement：動画の再生。Android では TextureView で描く。
		builder.UseMediaElement(options =>
		{
			options.SetDefaultAndroidViewType(AndroidViewType.TextureView);
		});

		// iOS / Mac Catalyst：URL スキームとユーザーアクティビティからの起動を受け取る。
		builder.ConfigureLifecycleEvents(events =>
		{
#if IOS || MACCATALYST
			events.AddiOS(ios => ios
				.SceneOpenUrl((a, contexts) =>
				{
					bool handled = false;
					foreach (var context in contexts)
					{
						string? url = context.Url?.AbsoluteString;
						if (url != null && NorroRia.Presentation.PresLink.IsForUs(url))
						{
							NorroRia.Pages.DemoPage.HandleIncomingLink(url, "scheme 起動中");
							handled = true;
						}
					}
					return handled;
				})
				.SceneContinueUserActivity((a, b) => NorroRia.Presentation.PresLinkApple.TakeUserActivity(b, "起動中")));
#endif
		});

		// 独自ビューのハンドラ登録。
		builder.ConfigureMauiHandlers(handlers =>
		{
			handlers.AddHandler<RbfxView, NorroRia.Handlers.RbfxViewHandler>();
			handlers.AddHandler<CameraPreviewView, NorroRia.Handlers.CameraPreviewHandler>();
		});

		builder
			.UseMauiApp<App>()
			.ConfigureFonts(fonts =>
			{
				// ZEN Kaku Gothic New — 和文ディスプレイ体
				fonts.AddFont("ZenKakuGothicNew-Regular.ttf", "ZenKaku");               // body / heading / tag / num
				fonts.AddFont("ZenKakuGothicNew-Bold.ttf",    "ZenKakuBold");           // bold
				// 既定のフォント名も同じ和文フォントに割り当てる
				fonts.AddFont("ZenKakuGothicNew-Regular.ttf", "OpenSansRegular");
				fonts.AddFont("ZenKakuGothicNew-Bold.ttf",    "OpenSansSemibold");
				// Fluent System Icons Regular — アイコン用
				fonts.AddFont("FluentSystemIcons-Regular.ttf", "FluentUI");
			});

	#if DEBUG
		builder.Logging.AddDebug();
	#endif

		return builder.Build();
	}
}
