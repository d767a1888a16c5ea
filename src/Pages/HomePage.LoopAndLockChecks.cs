/*
 * Runs two self-checks on the home page by driving the UI through Shell navigation and static
 * hooks on DemoPage and TierLock, then logging or judging what it sees. The loop test saves a
 * screenshot, visits settings and returns home, then alternates samples and logs memory after each
 * return. The import-lock check records counters before each press and compares them after the
 * prompt is shown and again after it is closed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using NorroRia.Billing;
using NorroRia.Ui;
using NorroRia.Utilities;
using Microsoft.Maui.Media;
using IOFile = System.IO.File;

namespace NorroRia.Pages;
public partial class HomePage : ContentPage {
	/// <summary>ホームを写し、隠したページへ移り、見本の再生を繰り返して記憶の量を記す。</summary>
	async Task HomeLoopTestAsync() {
		// An unset or unparsable variable gives one loop, and zero or a negative value skips the
		// sample loop.
		int loops = int.TryParse(Environment.GetEnvironmentVariable("ATOI_HOME_LOOPS"), out var parsed) ? parsed : 1;
		Log($"[Home] ===== 開始：{loops} 回・メニューに見える項目 {(Shell.Current as AppShell)?.VisibleFlyoutTitles() ?? "—"} =====");
		await Task.Delay(1000);
		try {
			var content = Content;
			// Any capture failure is caught below so the test goes on, and a null Content skips
			// saving.
			var shot = content != null ? await Microsoft.Maui.ViewExtensions.CaptureAsync(content) : null;
			if (shot != null) {
				var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "atoi_home");
				System.IO.Directory.CreateDirectory(dir);
				await using var stream = await shot.OpenReadAsync(ScreenshotFormat.Png, 100);
				// Each run overwrites home.png in the same temp folder.
				await using (var file = IOFile.Create(System.IO.Path.Combine(dir, "home.png"))) {
					await stream.CopyToAsync(file);
					Log($"[Home] 画：{shot.Width}×{shot.Height}");
				}
			}
		} catch (Exception ex) {
			Log("[Home] 画を撮れない：" + ex.Message);
		}
		// When this is "1", only the presentation check runs, with no navigation and no samples.
		if (Environment.GetEnvironmentVariable("ATOI_HOME_PRES") == "1") {
			await HomePresCheckAsync();
			return;
		}
		await Shell.Current.GoToAsync("//settings");
		await Task.Delay(800);
		Log($"[Home] 隠したページへ移れる：{Shell.Current.CurrentState.Location}");
		await Shell.Current.GoToAsync("//home");
		await Task.Delay(1000);
		for (int i = 0; i < loops; i++) {
			// Even passes play sing and odd passes play talk, so three loops give sing, talk,
			// sing.
			string mode = i % 2 == 0 ? "sing" : "talk";
			var started = new TaskCompletionSource<string>();
			// The source is set before the unawaited GoAsync call, so DemoPage can complete it
			// when playback starts.
			DemoPage.SampleStarted = started;
			GoAsync(mode);
			// 900000 ms is the 15 minutes named in the log, and a timeout ends the whole loop.
			if (await Task.WhenAny(started.Task, Task.Delay(900000)) != started.Task) {
				Log($"[Home] NG {i + 1} 回目：15 分待っても再生が始まらない");
				break;
			}
			Log($"[Home] {i + 1} 回目 {mode}：{started.Task.Result}");
			await Task.Delay(3000);
			DemoPage.Instance?.PressBackHome();
			await Task.Delay(1500);
			// Collecting again after finalizers have run reclaims what they released before memory
			// is read.
			GC.Collect();
			GC.WaitForPendingFinalizers();
			GC.Collect();
			await Task.Delay(500);
			Log($"[Home] {i + 1} 回目 戻った後：{ProcessMemory.Describe()}");
		}
		Log("[Home] ===== 終わり =====");
	}

	/// <summary>無償の時、取り込みの各行が錠の案内を出し、閉じた後に何も残さないかを試す。</summary>
	async Task IbCheckImportLocksAsync(string when, string shot) {
		(string Row, string Start)[] rows = {
			("import_script", "talk:script"),
			("import_song", "song:bring"),
			("import_record", "talk:record"),
		};
		foreach (var (row, start) in rows) {
			string name = "F21 " + when + "・" + row;
			var feature = DemoPage.LockedStart(start);
			if (!feature.HasValue) {
				IbJudge(false, name + "：無償なのに " + start + " が錠でない");
				continue;
			}
			// These snapshots let the checks below compare differences rather than absolute
			// counts.
			int shownBefore = TierLock.ShownCount;
			int initsBefore = IbInits;
			int pickerBefore = _ibPicker.Count;
			var scenesBefore = IbScenes();
			// If the press helper reports failure, the row gets no lock or close judgement.
			if (!await IbPressImportRowAsync(row, name)) continue;
			await WaitUntil(() => TierLock.Open != null, 20000);
			await Task.Delay(1200);
			Page? openOn = TierLock.OpenOn;
			// Passes only if exactly one prompt for the expected feature opened on this page, the
			// shell is still at home, and no 3D initialisation ran.
			bool lockOk = TierLock.ShownCount == shownBefore + 1
				&& TierLock.LastShown == feature
				&& openOn == this
				&& ShellWhere().Contains("home", StringComparison.Ordinal)
				&& IbInits == initsBefore;
			IbJudge(lockOk, $"{name}：案内 {TierLock.ShownCount - shownBefore} 回・{TierLock.LastShown}（{feature} のはず）・出た所 {openOn?.GetType().Name ?? "—"}（HomePage のはず）・頁 {ShellWhere()}・3D の初期化 {initsBefore}→{IbInits}");
			await IbLook($"F21_{shot}_{row}_lock");
			await IbReadAndCloseLockAsync(name);
			await Task.Delay(3000);
			// After closing, nothing may linger: no pending start, no new file picker, the same
			// scenes and no bottom sheet.
			bool closedOk = IbAtHome
				&& IbInits == initsBefore
				&& DemoPage.PendingStart == null
				&& _ibPicker.Count == pickerBefore
				&& IbScenes().SetEquals(scenesBefore)
				&& !BottomSheet.IsOpen;
			IbJudge(closedOk, $"{name}：閉じて 3 秒後の頁 {ShellWhere()}（スタジオのはず）・3D の初期化 {initsBefore}→{IbInits}・ファイルの窓 {_ibPicker.Count - pickerBefore} 回・板 {(BottomSheet.IsOpen ? "出ている" : "無し")}");
			await IbLook($"F21_{shot}_{row}_closed");
			await IbGoHomeAsync();
		}
	}
}
