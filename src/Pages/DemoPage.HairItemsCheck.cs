/*
 * Drives a scripted pass over the dress-up screen. It clears a screenshot folder, opens the first
 * sample actor from the actor list, waits for the tailor screen to signal readiness, then runs
 * each hair and item step in a fixed order. Each stage records a pass or fail through HOk and HNg,
 * and an exception counts as one failure. The finally block returns to the actor list and always
 * logs the folder and the totals.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace NorroRia.Pages;

using NorroRia.Localization;
using NorroRia.Rbfx;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;

public partial class DemoPage: RbfxHostPage
{
	/// <summary>髪・小物まわりを通しで確かめ、結果を HOk／HNg で記録する。</summary>
	public static async Task RunHairItemsCheckAsync()
	{
		// 画の置き場を空にしてから始める
		_hshots = Path.Combine(Path.GetTempPath(), "atoi_hair_items");
		// Creating the folder first lets GetFiles work when the folder does not exist yet, and
		// only the files directly inside it are deleted.
		Directory.CreateDirectory(_hshots);
		foreach(var file in Directory.GetFiles(_hshots))
			File.Delete(file);
		HLog($"[HairCheck] ===== 開始：言葉 {(Str.IsEnglish ? "en" : "ja")}・開発の欄 無し・{DeviceInfo.Current.Platform} {DeviceInfo.Current.Model} {DeviceInfo.Current.VersionString} =====");
		DemoPage? demo = null;
		try
		{
			// バックアップが走る浅瀬に土俵を張らないよう、少しだけ待ってから行く
			await Task.Delay(1500);
			var actors = await NorroRia.Storage.ActorStore.SamplesAsync();
			// An empty sample list throws here, and the catch below reports it as a failure.
			var a = actors[0];
			await Shell.Current.GoToAsync("//actor");
			if(!await HWait(() => Shell.Current.CurrentPage is ActorHubPage, 20))
			{
				HNg("アクターの一覧へ行けない"); return;
			}
			await Task.Delay(1500);   // ラベルの言葉が座って試着の経路へ行けるのを待つ
			var hub = (ActorHubPage)Shell.Current.CurrentPage;
			// 土俵の出来（画が立って名前が嵌まる）を待ち、締めた古い土俵とは取り違えない
			TailorStarted = new TaskCompletionSource<string>();
			var sw0 = Stopwatch.StartNew();
			await hub.OpenAsync(a.Id);
			// The fallback delay is 600000 ms, so the screen has ten minutes to report readiness.
			var opened = await Task.WhenAny(TailorStarted.Task, Task.Delay(600000));
			demo = opened == TailorStarted.Task ? DemoPage.Instance : null;
				if(demo is null) { HNg("仕立ての画面が開かない"); return; }
			// 仕立ての画が座る前に HairTabAsync() しても GraphicsView が無いので「描けない」で落ちる
			if(!await HWait(() => demo.CanDraw && !demo.IdleNow, 160))
			{
				HNg("仕立ての画面が用意できない"); return;
			}
			// Result cannot block here, because WhenAny above showed the task had already
			// finished.
			HOk($"仕立ての画面（{a.Id}）{sw0.Elapsed.TotalSeconds:0.0} 秒：{TailorStarted.Task.Result}");
			await demo.HairTabAsync();
			await demo.HairColorAsync();
			await demo.HairAdjustAsync();
			await demo.HairCompareAsync();      // ← 並べ比べ（済 or NG）
			await demo.HatAsync();              // ← 描く・外す・取り替え
			await demo.GlassesAsync();          // ← めがね・外す・渦が消えて残るか
			await demo.LashesAsync();           // ← まつげ・外す・渦が消えて残るか・上/下
			await demo.ItemsReopenAsync();      // ← 仕立ての入り直しで品が残っているか
			// Any value other than "0", including an unset variable, runs the step.
			if(Environment.GetEnvironmentVariable("ATOI_HAIRCHECK_ROTATE") != "0")
				await demo.HairRotateAsync();   // ← 回して置き直す（向きの列ならその帯の字）
			if(Environment.GetEnvironmentVariable("ATOI_HAIRCHECK_MAKEUP") != "0")
				await demo.LashShortcutAsync(); // ← 目の化粧（目の丸→まつげ）で開いた先が正しい
		}
		catch(Exception e) { HNg($"例外：{e}"); }
		finally
		{
			// An early return before demo is set skips this restore but still reaches the summary
			// logs.
			if(demo is not null && demo._tailor is not null)
			{
				// 開け直さず土俵を保ちつつ、装飾を関わらない薬へ戻す（お返ししてきた損ねを残さない）
				demo.ThawForCheck();
				TailorNameForCheck = "使わない";   // ← 氷の元の記録も無かったことにする
				demo.PressBackHome();   // 締めてから、見ていた本人のシェル名が外へ抜けるまで待つ
				await HWait(() => (Shell.Current?.CurrentState?.Location?.OriginalString ?? "")
					.StartsWith("//actor", StringComparison.Ordinal), 20);
				// This is cleared even if the wait above timed out, because its result is not
				// checked.
				TailorNameForCheck = null;
			}
			HLog("[HairCheck] 画の置き場：" + _hshots);
			HLog($"[HairCheck] まとめ：OK {_hok}・NG {_hng}・字の欠け {_hclip}");
			HLog("[HairCheck] ===== 終わり =====");
		}
	}

}
