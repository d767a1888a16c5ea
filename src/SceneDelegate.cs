/*
 * Scene startup: after the MAUI base connects the scene, each launch URL and each user activity in
 * the connection options is handed to the app's link handlers, tagged with a launch label.
 */
using Foundation;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Platform;
using Microsoft.Maui.Devices;
using CoreGraphics;
using UIKit;

namespace NorroRia;

[Register("SceneDelegate")]
public class SceneDelegate : MauiUISceneDelegate
{
	public override void WillConnect(UIScene scene, UISceneSession session, UISceneConnectionOptions connectionOptions)
	{
		base.WillConnect(scene, session, connectionOptions);
		// 起動そのものがリンクや引き継ぎで始まった場合は、その処理へ回す。
		var urlContexts = connectionOptions.UrlContexts;
		if (urlContexts != null)
		{
			foreach (var ctx in urlContexts)
			{
				var url = ctx.Url?.AbsoluteString;
				// Contexts without a URL are skipped rather than passed on as empty links.
				if (url != null)
				{
					NorroRia.Pages.DemoPage.HandleIncomingLink(url, "scheme 起動");
				}
			}
		}
		var userActivities = connectionOptions.UserActivities;
		if (userActivities != null)
		{
			foreach (var ua in userActivities)
			{
				NorroRia.Presentation.PresLinkApple.TakeUserActivity(ua, "起動");
			}
		}
	}
}
