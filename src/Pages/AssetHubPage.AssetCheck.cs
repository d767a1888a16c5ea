/*
 * Drives the asset page through its own filter state (_kind, _group and Refresh) to check the
 * catalog counts, the card grids, the motion groups, the detail sheets, the 3D views, try-on and
 * sound, and finally re-enters one view three times. Failures go to Ng, progress goes to Log under
 * "[AssetCheck]", and clipped-text counts add up in _clip. Screenshots and stills are written to
 * ShotDir, which is emptied first. Stages run in a fixed order and each one leaves _kind and
 * _group set for the next, so the method restores "set" at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace NorroRia.Pages;

public sealed partial class AssetHubPage : ContentPage
{
	// ============ 自動確認（開発機だけ） ============

	private async Task RunAssetCheckAsync()
	{
		string dir = ShotDir;
		Directory.CreateDirectory(dir);
		// Old files are deleted so the folder holds only this run's screenshots and stills.
		foreach (string file in Directory.GetFiles(dir))
		{
			File.Delete(file);
		}
		await Task.Delay(2000);
		IReadOnlyList<NorroRia.Studio.AssetCatalog.Asset> all = await NorroRia.Studio.AssetCatalog.LoadAsync();
		Log($"[AssetCheck] ===== 開始：言葉 {(NorroRia.Localization.Str.IsEnglish ? "en" : "ja")}・頁 {Width:0}×{Height:0}・下の帯 {NorroRia.Ui.AppChrome.TabTitles()}・{(Content as NorroRia.Ui.AppChrome)?.Placement} =====");
		foreach (string problem in NorroRia.Studio.AssetCatalog.Problems)
		{
			Ng("目録：" + problem);
		}
		// Only kinds listed in ExpectedCounts are counted; other kinds are not checked here.
		foreach (var (kind, expectedCount) in ExpectedCounts)
		{
			int count = all.Count(a => a.Kind == kind);
			if (count != expectedCount)
			{
				Ng($"{kind} が {count} 件（{expectedCount} 件のはず）");
			}
		}
		Log($"[AssetCheck] 目録 {all.Count} 件：{string.Join("・", NorroRia.Studio.AssetCatalog.Kinds.Select(k => $"{NorroRia.Studio.AssetCatalog.KindTitle(k)} {all.Count(a => a.Kind == k)}"))}・問題 {NorroRia.Studio.AssetCatalog.Problems.Count}・サムネイル {all.Count(a => a.Thumb != null)}");
		await CompareNamesAsync(all);

		foreach (string kind in NorroRia.Studio.AssetCatalog.Kinds)
		{
			// Clearing _group before Refresh shows the whole category; motion then gets a 2500 ms
			// wait instead of 1200 ms.
			_kind = kind;
			_group = "";
			Refresh();
			await Task.Delay(kind == "motion" ? 2500 : 1200);
			int clipped = NorroRia.Ui.ChromeCheck.LogClipped(this, "一覧 " + kind, "[AssetCheck]");
			_clip += clipped;
			int cards = _grid.Children.Count;
			// Every shown asset must produce exactly one child in the grid.
			if (cards != _shown.Count)
			{
				Ng($"{kind}：カード {cards}（{_shown.Count} のはず）");
			}
			Log($"[AssetCheck] 一覧 {kind}：{_shown.Count} 件・カード {cards}・列 {_cols}・字の欠け {clipped}");
			await Shot(this, dir, "kind_" + kind);
		}

		_kind = "myset";
		_group = "";
		Refresh();
		await Task.Delay(1200);
		// My sets expect one card more than Mine holds, so three saved sets should give four
		// cards.
		if (_grid.Children.Count != NorroRia.Studio.AssetCatalog.Mine.Count + 1)
		{
			Ng($"マイセット：カード {_grid.Children.Count}（{NorroRia.Studio.AssetCatalog.Mine.Count + 1} のはず）");
		}
		int mineClipped = NorroRia.Ui.ChromeCheck.LogClipped(this, "一覧 マイセット", "[AssetCheck]");
		_clip += mineClipped;
		Log($"[AssetCheck] 一覧 マイセット：{NorroRia.Studio.AssetCatalog.Mine.Count} 本・カード {_grid.Children.Count}・列 {_cols}・字の欠け {mineClipped}");
		await Shot(this, dir, "kind_myset");

		// _kind stays "motion" while each group is applied in turn, and a group showing nothing
		// counts as a failure.
		_kind = "motion";
		foreach (string group in NorroRia.Studio.AssetCatalog.MotionGroups)
		{
			_group = group;
			Refresh();
			await Task.Delay(600);
			if (_shown.Count == 0)
			{
				Ng("振りのまとまり " + group + " が 0 件");
			}
			Log($"[AssetCheck] 振りのまとまり {group}：{_shown.Count} 件");
		}
		// Clearing the group keeps later Refresh calls from being narrowed to the last motion
		// group.
		_group = "";

		foreach (string kind in NorroRia.Studio.AssetCatalog.Kinds)
		{
			// First throws if a kind has no asset, which ends the whole check.
			NorroRia.Studio.AssetCatalog.Asset first = all.First(a => a.Kind == kind);
			_kind = kind;
			Refresh();
			await Task.Delay(500);
			// The detail task is held rather than awaited so the open sheet can be inspected; it
			// is awaited only after CloseAsync.
			Task detail = ShowDetailAsync(first);
			if (!await WaitAsync(() => NorroRia.Ui.BottomSheet.IsOpen, 5))
			{
				Ng(first.Key + "：詳しい画面が出ない");
				continue;
			}
			await Task.Delay(700);
			// Without a sheet body the list is empty, so any expected button is then reported
			// missing.
			List<string> buttons = NorroRia.Ui.BottomSheet.CurrentBody?.GetVisualTreeDescendants().OfType<Button>().Select(b => b.AutomationId).ToList() ?? new List<string>();
			string expected;
			// The button expected depends on the kind: for example "sound" expects asset_listen,
			// and hair, which has no case, falls to asset_tryon.
			switch (kind)
			{
				case "set":
				case "prop":
				case "light":
				case "motion":
					expected = "asset_view3d";
					break;
				case "sound":
					expected = "asset_listen";
					break;
				default:
					expected = "asset_tryon";
					break;
			}
			// An asset flagged "walks" requires no button at all.
			if (first.Flag("walks"))
			{
				expected = "";
			}
			if (expected.Length > 0 && !buttons.Contains(expected))
			{
				Ng($"{first.Key}：詳しい画面に {expected} が無い（{string.Join(",", buttons)}）");
			}
			int clipped = NorroRia.Ui.ChromeCheck.LogClipped(this, "詳しい画面 " + first.Key, "[AssetCheck]");
			_clip += clipped;
			Log($"[AssetCheck] 詳しい画面 {first.Key}「{first.Name.Value}」：押せる物 {string.Join("・", buttons)}・字の欠け {clipped}");
			await Shot(this, dir, "detail_" + kind);
			await NorroRia.Ui.BottomSheet.CloseAsync();
			await detail;
			await Task.Delay(300);
		}

		// Every set, prop and light is viewed, plus three motions: the first pose, the first
		// looping motion that is neither a pose nor walking, and the first non-looping non-pose.
		// Each First throws if nothing matches.
		List<NorroRia.Studio.AssetCatalog.Asset> views = all.Where(a => a.Kind == "set" || a.Kind == "prop" || a.Kind == "light").ToList();
		List<NorroRia.Studio.AssetCatalog.Asset> motions = all.Where(a => a.Kind == "motion").ToList();
		views.Add(motions.First(m => m.Flag("pose")));
		views.Add(motions.First(m => !m.Flag("pose") && m.Flag("loop") && !m.Flag("walks")));
		views.Add(motions.First(m => !m.Flag("pose") && !m.Flag("loop")));
		// A walking motion is only logged and is never opened in 3D.
		NorroRia.Studio.AssetCatalog.Asset? walking = motions.FirstOrDefault(m => m.Flag("walks"));
		if (walking != null && NorroRia.Studio.AssetCatalog.Find(walking.Key) != null)
		{
			Log("[AssetCheck] 3D で見ない：" + walking.Key + "（腰が前へ進む振りは立ったままの作品で扱えない。詳しい画面に「3D で見る」を出さない）");
		}
		// A non-empty variable replaces the whole list with any asset whose Key contains it by
		// ordinal match, of any kind.
		string? only = Environment.GetEnvironmentVariable("EVSALIA_ASSET_VIEWS");
		if (only != null && only.Length > 0)
		{
			views = all.Where(a => a.Key.Contains(only, StringComparison.Ordinal)).ToList();
		}
		foreach (NorroRia.Studio.AssetCatalog.Asset asset in views)
		{
			var (page, seconds) = await OpenViewAsync(asset);
			// A null page skips every check for that asset.
			if (page == null)
			{
				continue;
			}
			if (!page.AssetPreviewChromeForCheck)
			{
				Ng(asset.Key + "：3D で見るの帯の形が違う（タブ・再生の列・書き出しが出ている）");
			}
			if (page.TopNameForCheck != asset.Name.Value)
			{
				Ng($"{asset.Key}：上の帯の名前「{page.TopNameForCheck}」（「{asset.Name.Value}」のはず）");
			}
			int clipped = NorroRia.Ui.ChromeCheck.LogClipped(page, "3D で見る " + asset.Key, "[AssetCheck]");
			_clip += clipped;
			byte[]? still = await page.AssetStillForCheckAsync(384);
			if (still != null)
			{
				await File.WriteAllBytesAsync(Path.Combine(dir, $"view_{asset.Kind}_{asset.Id}.jpg"), still);
			}
			Log($"[AssetCheck] OK 3D で見る {asset.Key}：{seconds:0.0} 秒・3D の初期化 {page.RbfxInitCountNow} 回目・字の欠け {clipped}・{page.StatusForCheck}");
			await BackToAssetsAsync(page, asset.Key);
		}

		foreach (string kind in new[] { "outfit", "hair", "makeup", "item" })
		{
			// Outfit, hair and item use fixed keys, while makeup takes the first makeup asset.
			NorroRia.Studio.AssetCatalog.Asset a = kind switch
			{
				"outfit" => all.First(x => x.Key == "outfit/tshirt+skirt"),
				"hair" => all.First(x => x.Key == "hair/wig_twin_tails_headlocal"),
				"item" => all.First(x => x.Key == "item/cap"),
				_ => all.First(x => x.Kind == kind),
			};
			// The completion source is published on DemoPage before OpenTryOnAsync, so the result
			// string from this try-on lands in this round's source.
			var started = new TaskCompletionSource<string>();
			DemoPage.TailorStarted = started;
			Stopwatch watch = Stopwatch.StartNew();
			_opening = false;
			await OpenTryOnAsync(a);
			// 600000 ms is ten minutes; on timeout the method returns, so the sound and re-entry
			// stages never run.
			if (await Task.WhenAny(started.Task, Task.Delay(600000)) != started.Task)
			{
				Ng(a.Key + "：10 分待っても仕立ての画面が開かない");
				return;
			}
			DemoPage demo = DemoPage.Instance;
			await WaitAsync(() => demo.TailorLookForCheck != null, 60);
			await Task.Delay(800);
			JsonObject? look = demo.TailorLookForCheck;
			// An outfit passes when its garments joined by "+" equal the Id, so ["tshirt","skirt"]
			// matches the Id "tshirt+skirt". Items need only contain the Id, and a null look is
			// never worn.
			bool worn = look != null && kind switch
			{
				"outfit" => string.Join("+", (look["garments"] as JsonArray)?.Select(n => n?.GetValue<string>()) ?? Array.Empty<string>()) == a.Id,
				"hair" => look["wig"]?.GetValue<string>() == a.Id,
				"makeup" => look["makeup"]?.GetValue<string>() == a.Id,
				_ => (look["items"] as JsonArray)?.Any(n => n?.GetValue<string>() == a.Id) ?? false,
			};
			if (!worn)
			{
				Ng(a.Key + "：着せてみたのに外見に入っていない（" + look?.ToJsonString() + "）");
			}
			// Result does not block here because the WhenAny above already saw the task complete.
			if (!started.Task.Result.Contains("着せてみる"))
			{
				Ng(a.Key + "：" + started.Task.Result);
			}
			if (!demo.TailorDirtyForCheck)
			{
				Ng(a.Key + "：着せた後に「＊」（保存していない）が付いていない");
			}
			byte[]? still = await demo.AssetStillForCheckAsync(384);
			if (still != null)
			{
				await File.WriteAllBytesAsync(Path.Combine(dir, "tryon_" + kind + ".jpg"), still);
			}
			Log($"[AssetCheck] {(worn ? "OK" : "NG")} 着せてみる {a.Key}：{watch.Elapsed.TotalSeconds:0.0} 秒・{started.Task.Result}");
			// TailorNameForCheck is "check" only while the back press and the wait run, then it is
			// cleared.
			DemoPage.TailorNameForCheck = "check";
			demo.PressBackHome();
			// The route must start with "//assets" within 15 before the failure is logged.
			if (!await WaitAsync(() => Where.StartsWith("//assets", StringComparison.Ordinal), 15))
			{
				Ng(a.Key + "：着せてみるの ← でアセットの頁に戻らない（" + Where + "）");
			}
			DemoPage.TailorNameForCheck = null;
			await Task.Delay(1200);
		}

		NorroRia.Studio.AssetCatalog.Asset sound = all.First(x => x.Kind == "sound");
		// The sound plays for about 1.5 s before it is stopped.
		if (!await PlaySoundAsync(sound))
		{
			Ng(sound.Key + "：鳴らせない");
		}
		await Task.Delay(1500);
		StopSound();

		NorroRia.Studio.AssetCatalog.Asset pose = motions.First(m => m.Flag("pose"));
		// The same pose is opened and closed three times, with a full collection after each round,
		// so the logged memory shows any growth between rounds.
		for (int round = 1; round <= 3; round++)
		{
			Stopwatch watch = Stopwatch.StartNew();
			var (page, _) = await OpenViewAsync(pose);
			if (page == null)
			{
				// Returning here skips the final restore of the "set" kind.
				return;
			}
			await BackToAssetsAsync(page, pose.Key);
			GC.Collect();
			GC.WaitForPendingFinalizers();
			GC.Collect();
			await Task.Delay(500);
			Log($"[AssetCheck] 出入り {round} 回目：{watch.Elapsed.TotalSeconds:0.0} 秒・戻った後 {NorroRia.Utilities.ProcessMemory.Describe()}");
		}
		_kind = "set";
		_group = "";
		Refresh();
	}
}
