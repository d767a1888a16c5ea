/*
 * Checks whether each live preparation hint fits its banner: it opens the live scene, shows each
 * banner and stage pair in the guide label, measures the height the text needs, compares that with
 * the label's set height, counts the result and saves a PNG of the page content. On iOS and
 * Android this runs once upright and once sideways, and elsewhere it runs once in the current
 * window. The summary is logged in finally, so it appears even after an early return or an
 * exception.
 */
using NorroRia.Motion.Live;
using static NorroRia.Motion.Live.LivePrep;
using NorroRia.Rbfx;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Media;
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Threading.Tasks;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
	/// <summary>
	/// 準備の案内の字が帯に収まるかを見る回。
	/// 携帯では縦と横の両方で、案内を 1 つずつ出して要る丈を測り、画を撮る。
	/// ほかの機では今の窓のまま 1 回だけ回す。
	/// </summary>
	public async Task RunLivePrepTextAsync()
	{
		// ■ 数字の書き方は文化に依らない
		var envCulture = CultureInfo.InvariantCulture;
		Log("[PrepText] ===== 準備の案内の字 開始 =====");
		int okN = 0, ngN = 0;
		try
		{
			// If the scene fails to open, that counts as one NG and the method returns; finally
			// still logs the summary.
			if (!await OpenSceneAsync(LiveSceneId()))
			{
				Log($"[PrepText] NG 場面を開けなかった：{StatusLabel.Text}");
				ngN++;
				return;
			}
			await Task.Delay(1000);          // 開いた直後の字を待つ

			var dir = FreshShotDirectory("evsalia_live_prep_text");

			// ■ 見る向き（携帯では縦と横の両方）
			var portrait = DeviceInfo.Platform == DevicePlatform.iOS
				|| DeviceInfo.Platform == DevicePlatform.Android;
			// Off phones the single pass carries true, so its file names start with "v".
			var orients = portrait
				? new[] { ("縦", true), ("横", false) }
				: new[] { ("今の窓", true) };

			// ■ 撮る案内と段数の並び
			var shots = new[]
			{
				(Banner: "pos_enter",     Stage: 0),
				(Banner: "pos_tilt_down", Stage: 0),
				(Banner: "calm",          Stage: 0),
				(Banner: "calm",          Stage: 3),
				(Banner: "calm",          Stage: 2),
				(Banner: "calm",          Stage: 1),
				(Banner: "hold",          Stage: 0),
				(Banner: "ok",            Stage: 0),
			};

			foreach (var (orName, portr) in orients)
			{
				// ■ 向きを変える
				if (portrait) { RequestUiOrientation(portr); await Task.Delay(2500); }

				// The index restarts for each orientation, so v_3_calm and h_3_calm show the same
				// hint.
				int ixInOrient = 0;
				foreach (var (banner, stage) in shots)
				{
					ixInOrient++;
					// ■ 案内を出して、帯の丈を見る
					LivePrepShow(new Guide("check", banner, stage), false);
					await Task.Delay(700);
					var cap  = LiveGuideLabel.HeightRequest;
					// A surface that is not laid out yet has a width of 0 or -1, so the page width
					// is used instead.
					var guideW = Demo3DSurface.Width > 0 ? Demo3DSurface.Width : this.Width;

					// 箱を開けて要る丈を測る（0.5pt までの入りは見切れと呼ばない）
					var savedReq = LiveGuideLabel.HeightRequest;
					// With the request cleared, Measure returns the natural height rather than the
					// cap; the request is restored at once, so layout is unchanged.
					LiveGuideLabel.HeightRequest = -1;
					var need = LiveGuideLabel.Measure(guideW, double.PositiveInfinity).Height;
					LiveGuideLabel.HeightRequest = savedReq;
					// With cap 60, a need of 60.4 fits and 61 does not; a cap of 0 or less means
					// no fixed height and always counts as OK.
					var fits = cap <= 0 || need <= cap + 0.5;
					if (fits) okN++; else ngN++;

					// § 撮る

					var file = $"{(portr ? "v" : "h")}_{ixInOrient}_{banner}{(stage > 0 ? "_" + stage : "")}";
					// The file name for calm at stage 3, fourth upright, is v_4_calm_3; stage 0
					// adds no suffix.
					Log("[PrepText] " + string.Create(envCulture, $"{(fits ? "OK" : "NG")} {orName} {banner}{(stage > 0 ? "・" + stage : "")}：要る高さ {need:0}・帯 {cap:0}・幅 {guideW:0}・頁 {this.Width:0}×{this.Height:0}"));
					try
					{
						var target = Content;
						if (target != null)
						{
							// Capture failures are only logged and do not change the counts.
							var screenshot = await target.CaptureAsync();
							if (screenshot != null)
							{
								await using var stream = await screenshot.OpenReadAsync(ScreenshotFormat.Png, 100);
								await using var dest = File.Create(Path.Combine(dir, $"{file}.png"));
								await stream.CopyToAsync(dest);
							}
						}
					}
					catch (Exception ex) { Log($"[PrepText] 画を撮れない {file}：{ex.Message}"); }
				}

				// 案内を隠す
				LivePrepShow(null, false);
				// The guide is hidden before the next orientation starts.
				await Task.Delay(500);
			}

			// 向きを戻す
			if (portrait) { RequestUiOrientation(true); await Task.Delay(1500); }
			Log($"[PrepText] 画：{dir}");
		}
		catch (Exception ex) { ngN++; Log($"[PrepText] {$"NG 例外 {ex}"}"); }
		finally { Log($"[PrepText] {$"まとめ：OK {okN}・NG {ngN}"}"); Log("[PrepText] ===== 準備の案内の字 終わり ====="); }
	}
}
