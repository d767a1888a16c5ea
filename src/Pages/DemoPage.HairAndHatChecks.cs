/*
 * Checks the hair tab (hair colour, level, adjustment, comparison) and the hat controls by
 * pressing buttons, then compares the saved look (TailorLookForCheck) and the scene state against
 * expected values. H3D returns a capture and its difference from a given earlier capture. Each
 * step passes its capture on as the baseline for the next, so steps within a method depend on
 * running in order and on the state that earlier presses left. Passes and failures go out through
 * HOk and HNg. Clipped-control counts add up in _hclip, and screenshots are saved along the way.
 * FreezeForCheck is called before most captures, so a difference between two captures comes from
 * the look rather than from motion.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using NorroRia.Localization;
using NorroRia.Rbfx;
using NorroRia.Ui;
using Microsoft.Maui.Controls;

namespace NorroRia.Pages;

/// <summary>
/// ヘアのタブ（髪型・色味・レベル・整える・見比べ）と小物（帽子）の確認。
/// 押すたびに 3D の画を撮り、前の画との差と外見の値で確かめる。
/// </summary>
public partial class DemoPage
{
	/// <summary>かつらを整えた後に付け直した回数。</summary>
	internal int AdjustReattachCount { get; private set; }

	/// <summary>見比べで最後に並べた画のパス（まだ無ければ null）。</summary>
	internal string? LastCompareImage { get; private set; }

	/// <summary>
	/// Opens the hair tab and waits 1200 ms for its rows to build, then checks the row counts: 9
	/// tones, the level label, 4 adjust values and the compare counter.
	/// </summary>
	async Task HairTabAsync()
	{
		ShowTab("a_hair"); await Task.Delay(1200);
		// A missing tone row counts as 0, so the check fails and logs instead of throwing.
		var tones = _hairToneRow?.BuiltCount ?? 0;
		if (tones == 9 && _hairLevelValue != null
			&& _adjustValues.Count == 4 && _compareCount != null)
			HOk($"ヘアのタブ：髪型 {WigCards.Items.Count}・よく使う色 {_hairColorRow?.Items.Count}・色味 {tones}・レベル・整える 4・見比べ");
		else HNg($"ヘアのタブの行：色味 {tones}・整える {_adjustValues.Count}");
		// Clipped counts are added to _hclip, so they build up across all the hair checks.
		_hclip += ChromeCheck.LogClipped(this, "ヘアのタブ", "[HairCheck]"); await HShot(this, "01_hair_tab");
	}

	async Task HairColorAsync()
	{
		// The head is frozen at -20 and 4 for the baseline and tone captures.
		FreezeForCheck("head", -20f, 4f);
		var (first, _) = await H3D("02_hair_base", null, 900, 24);
		// Both captures show the same frozen scene, so b measures capture noise rather than a
		// change in the look.
		var (p0, b) = await H3D("02_hair_base2", first, 600, 24);
		HLog($"[HairCheck] 止めた画の揺れ（同じ物を 2 回撮った差）{b:P2}");
		// The pass threshold is three times the noise plus 0.001, never below 0.002; for example,
		// b = 0.001 gives 0.004, and b = 0 gives 0.002.
		var need = Math.Max(0.002, b * 3 + 0.001);
		var plus0 = FindButton(this, "hair_level_plus");
		// Six level presses before the tones; the label names level 14 as the target.
		if (plus0 != null) for (var i = 0; i < 6; i++) { await PickWait(() => Click(plus0), "レベル ＋（色味の前に 14 へ）", 120); }
		var (next, _) = await H3D("02_level14", p0, 500, 24);
		var prev = next;
		var changed = 0;
		for (var i = 0; i < 9; i++)
		{
			// If the wait after a tone press fails, the whole colour check stops here.
			if (!await PickWait(() => Click(_hairToneRow!.ButtonOf($"tone{i}")!), "色味 " + HairColorScale.Tones[i].Item1, 120)) { HNg("色味を押した後に空かない"); return; }
			var tl = LevelToneOf(TailorLookForCheck);
			var (f, d) = await H3D($"02_tone{i}", prev, 500, 6);
			// A tone counts only when the look reports tone i; tone 0 is accepted on the look
			// value alone, every other tone also needs a difference above the threshold.
			if (tl?.Item1 == i && (i == 0 || d > need)) changed++;
			else HNg($"色味 {i}：外見 {TailorLookForCheck["hair_color"]?.ToJsonString()}・画の差 {d:P2}（要 {need:P2}）");
			prev = f;
		}
		// Only the all-nine case logs a pass, because each failing tone has already logged its own
		// failure.
		if (changed == 9) HOk($"色味 9 で外見の hair_color（level・tone）と 3D の髪が替わる（要る差 {need:P2}）");

		var minus = FindButton(this, "hair_level_minus"); var plus = FindButton(this, "hair_level_plus");
		if (minus == null || plus == null) { HNg("レベルの −・＋ が無い"); return; }
		// Ten presses down from 14 should reach 4, which the check below expects.
		for (var i = 0; i < 10; i++) { await PickWait(() => Click(minus), "レベル −", 120); }
		var (pl4, _) = await H3D("02_level4", prev, 500, 24);
		var lv4 = LevelToneOf(TailorLookForCheck)?.Item2;
		// Sixteen presses up from 4 reach 20; the extra press after that must leave the level at
		// 20, proving the upper edge holds.
		for (var i = 0; i < 16; i++) { await PickWait(() => Click(plus), "レベル ＋", 120); }
		var (pl20, d20) = await H3D("02_level20", pl4, 500, 24);
		var lv20 = LevelToneOf(TailorLookForCheck)?.Item2;
		await PickWait(() => Click(plus), "レベル ＋（上の端）", 120);
		var lv20Edge = LevelToneOf(TailorLookForCheck)?.Item2;
		if (lv4 == 4 && lv20 == 20 && lv20Edge == 20 && d20 > need && _hairLevelValue?.Text == "20")
			HOk($"レベル 4 → 20（端で止まる）・画の差 {d20:P1}・表示 {_hairLevelValue?.Text}");
		else HNg($"レベル：4 のはず {lv4}・20 のはず {lv20}／{lv20Edge}・差 {d20:P2}・表示 {_hairLevelValue?.Text}");

		// A preset colour replaces hair_color with an array, so LevelToneOf must return null, the
		// level label shows "—" and no tone stays selected.
		await PickWait(() => PressPickForCheck("haircolor", "blonde"), "よく使う色 金", 120);
		var dBlonde = (await H3D("02_blonde", pl20, 500, 24)).Item2;
		if (TailorLookForCheck["hair_color"] is JsonArray && LevelToneOf(TailorLookForCheck) == null && _hairLevelValue?.Text == "—" && _hairToneRow?.Selected == null)
			HOk($"よく使う色（金）：hair_color は [色相, 彩度, 明度]・色味とレベルの選びは外れる・画の差 {dBlonde:P1}");
		else HNg($"よく使う色：{TailorLookForCheck["hair_color"]?.ToJsonString()}・レベル表示 {_hairLevelValue?.Text}・色味 {_hairToneRow?.Selected}");

		// よく使う色の後に色味を押すと、レベルは 8 から始まる（＋4 で 12）
		await PickWait(() => Click(_hairToneRow!.ButtonOf("tone3")!), "色味 アッシュ", 120);
		// Four presses after tone 3 are expected to give level 12.
		for (var i = 0; i < 4; i++) { await PickWait(() => Click(plus), "レベル ＋", 120); }
		var tlA = LevelToneOf(TailorLookForCheck);
		if (tlA?.Item1 == 3 && tlA?.Item2 == 12f) HOk("よく使う色の後に色味を押すとレベル 8 から（アッシュ・レベル 12）");
		else HNg($"アッシュ 12 のはず：{tlA}");
		await HShot(this, "02_hair_color");
	}

	async Task HairAdjustAsync()
	{
		var (p0, _) = await H3D("03_adjust_base", null, 600, 24);
		// The reattach counter is saved so the check can count only the reattaches caused by the
		// presses below.
		var before = AdjustReattachCount;
		var up = FindButton(this, "hair_adjust_up_cm_plus");
		if (up == null) { HNg("整えるの ＋ が無い"); return; }
		// Five presses 80 ms apart; the check below needs up_cm 1.0 (0.2 cm per press) and exactly
		// one reattach.
		for (var i = 0; i < 5; i++) { Click(up); await Task.Delay(80); }
		// 続けて押しても付け直しは最後の 1 回
		if (!await HWait(() => AdjustReattachCount > before && TailorReadyForCheck, 60)) { HNg("整えた後の付け直しが終わらない"); return; }
		var (p1, d1) = await H3D("03_adjust_up", p0, 500, 24);
		var adj = TailorLookForCheck["wig_adjust"] as JsonObject;
		var up1 = TailorNum(adj?["up_cm"]);
		// The look values use a 1e-6 tolerance, while the float scene values use the looser 1e-4.
		if (Math.Abs(up1 - 1.0) < 1e-6 && Math.Abs(_scene.WigUpCm - 1f) < 1e-4 && AdjustReattachCount == before + 1 && d1 > 0.002)
			HOk($"上下 ＋5 回 → wig_adjust.up_cm {up1}・付け直しは最後の 1 回だけ・画の差 {d1:P1}／押し出し：{_scene.WigPushNote}");
		else HNg($"上下：{adj?.ToJsonString()}・場面 {_scene.WigUpCm}・付け直し {AdjustReattachCount - before} 回・差 {d1:P2}");

		// 前後（3 回）・大きさ（3 回）・傾き（4 回）を続けて押す
		before = AdjustReattachCount;
		(string Key, int Times)[] rest = [("fwd_cm_minus", 3), ("scale_plus", 3), ("pitch_deg_plus", 4)];
		// The expected results imply the step sizes: 3 × −0.2 gives fwd_cm −0.6, 3 × 0.01 on 1
		// gives scale 1.03, and 4 × 1 gives pitch_deg 4.
		foreach (var (key, times) in rest)
		{
			var b = FindButton(this, $"hair_adjust_{key}");
			// A missing button is logged and skipped; the combined check after the loop then
			// fails.
			if (b == null) { HNg($"整えるの {key} が無い"); continue; }
			for (var i = 0; i < times; i++) { Click(b); await Task.Delay(80); }
			// The extra 100 ms separates one group of presses from the next.
			await Task.Delay(100);
		}
		if (!await HWait(() => AdjustReattachCount > before && TailorReadyForCheck, 60)) { HNg("整えた後の付け直しが終わらない（2）"); return; }
		var (p2, d2) = await H3D("03_adjust_all", p1, 500, 24);
		adj = TailorLookForCheck["wig_adjust"] as JsonObject;
		if (Math.Abs(TailorNum(adj?["fwd_cm"]) + 0.6) < 1e-6 && Math.Abs(TailorNum(adj?["scale"]) - 1.03) < 1e-6
			&& Math.Abs(TailorNum(adj?["pitch_deg"]) - 4.0) < 1e-6 && d2 > 0.002)
			HOk($"前後 −3・大きさ ＋3・傾き ＋4 → {adj?.ToJsonString()}・画の差 {d2:P1}");
		else HNg($"前後・大きさ・傾き：{adj?.ToJsonString()}・差 {d2:P2}");

		// 衣服を開き直しても、整えた分が場面に出る。着直す先は同じ体の物
		var outfit = OutfitKey(TailorLookForCheck);
		var byBody = await OutfitsByBodyAsync();
		// Picks another outfit for the same body; if there is none, or the body is not listed, it
		// falls back to the current outfit.
		var other = byBody.GetValueOrDefault(TailorLookForCheck["body"]!.GetValue<string>())?.FirstOrDefault(s => s != outfit) ?? outfit;
		await PickWait(() => PressPickForCheck("outfit", other), $"衣服 {other}（開き直し）", 300);
		await PickWait(() => PressPickForCheck("outfit", outfit), $"衣服 {outfit}（戻す）", 300);
		// After switching away and back, the scene must still carry all four adjust values set
		// above.
		if (Math.Abs(_scene.WigUpCm - 1f) < 1e-4 && Math.Abs(_scene.WigFwdCm + 0.6f) < 1e-4
			&& Math.Abs(_scene.WigScale - 1.03f) < 1e-4 && Math.Abs(_scene.WigPitchDeg - 4f) < 1e-4)
			HOk($"開き直しても整えが場面に出る（上下 {_scene.WigUpCm}・前後 {_scene.WigFwdCm}・大きさ {_scene.WigScale}・傾き {_scene.WigPitchDeg}）");
		else HNg($"開き直し：上下 {_scene.WigUpCm}・前後 {_scene.WigFwdCm}・大きさ {_scene.WigScale}・傾き {_scene.WigPitchDeg}");
		// The view is frozen again so the screenshot uses the same head angle as the other saved
		// images.
		FreezeForCheck("head", -20f, 4f);
		await HShot(this, "03_adjust");

		var reset = FindButton(this, "hair_adjust_reset");
		before = AdjustReattachCount;
		if (reset != null) Click(reset);
		// The wait result is not checked; the look and scene checks on the next line decide the
		// outcome.
		await HWait(() => AdjustReattachCount > before && TailorReadyForCheck, 60);
		// A reset removes wig_adjust from the look entirely and turns the scene offset off.
		if (TailorLookForCheck["wig_adjust"] == null && !_scene.WigOffsetOn && _scene.WigPitchDeg == 0) HOk("元に戻す：wig_adjust が外れ、場面の整えも 0");
		else HNg($"元に戻す：{TailorLookForCheck["wig_adjust"]?.ToJsonString()}");
	}

	async Task HairCompareAsync()
	{
		var add = FindButton(this, "hair_compare_add"); var show = FindButton(this, "hair_compare_show");
		if (add == null || show == null) { HNg("見比べのボタンが無い"); return; }
		// With no shots taken, pressing show must not open a panel; the pass message says at least
		// two are needed.
		await PickWait(() => Click(show), "並べて見る（0 枚）", 120);
		if (ItemPanelForCheck == null) HOk("撮る前に「並べて見る」を押しても板は出ない（2 枚以上）");
		else HNg("0 枚で板が出た");
		// 見比べの 3 枚は色味だけで塗り分ける
		(string Id, string Said)[] plan = [("tone0", "haircolor"), ("tone6", "haircolor"), ("tone3", "haircolor")];
		// Each pass picks a tone and then adds it, giving three shots, each in a different colour.
		foreach (var (id, _) in plan)
		{
			await PickWait(() => Click(_hairToneRow!.ButtonOf(id)!), "色味 " + id, 120);
			await PickWait(() => Click(add), "見比べに加える", 120);
		}
		// The counter text must match the localized string for 3.
		if (_compareShots.Count == 3 && _compareCount?.Text == Str.Hair_CompareCount(3))
			HOk($"見比べに 3 枚（{string.Join("／", _compareShots.Select(s => s.Item2))}）");
		else HNg($"見比べ：{_compareShots.Count} 枚・{_compareCount?.Text}");

		await PickWait(() => Click(show), "並べて見る", 120); await Task.Delay(600);
		var path = LastCompareImage;
		if (path == null || !File.Exists(path) || ItemPanelForCheck != "compare") { HNg("並べた画が無い・板 " + ItemPanelForCheck); }
		else using (var shot = SixLabors.ImageSharp.Image.Load(path))
		{
			File.Copy(path, Path.Combine(_hshots, "04_compare.jpg"), true);
			// The joined image must have this exact size, which the pass message gives as three
			// shots plus a text strip.
			if (shot.Width == 1472 && shot.Height == 560)
				HOk($"並べた画 {shot.Width}×{shot.Height}（3 枚・字の帯）・板に出た");
			else HNg($"並べた画の大きさ {shot.Width}×{shot.Height}");
		}
		_hclip += ChromeCheck.LogClipped(this, "見比べの板", "[HairCheck]"); await HShot(this, "04_compare_panel");

		if (FindButton(this, "hair_compare_share") != null)
			HOk("共有のボタンがある（自動確認では押さない）");
		else HNg("共有のボタンが無い");

		var close = FindButton(this, "item_panel_close");
		// The 500 ms delay runs even when the close button is missing.
		if (close != null) Click(close); await Task.Delay(500);
		var clear = FindButton(this, "hair_compare_clear"); if (clear != null) Click(clear);
		if (_compareShots.Count == 0 && ItemPanelForCheck == null) HOk("板を閉じた・やり直すで 0 枚");
		else HNg($"やり直す：{_compareShots.Count}・板 {ItemPanelForCheck}");
	}

	async Task HatAsync()
	{
		// Switches to the wear tab and captures the head with no hat as the first baseline.
		ShowTab("a_wear"); await Task.Delay(800);
		FreezeForCheck("head", -20f, 4f);
		var (p0, _) = await H3D("05_hat_none", null, 700, 24);
		var prev = p0;
		// "cap" is picked from the item cards; every other hat goes through the panel's shape
		// picker.
		foreach (var hat in HatIds)
		{
			// The time read at logging includes the pick and the capture.
			var sw = Stopwatch.StartNew();
			if (hat == "cap")
			{
				ItemCards.Activate();
				var card = ItemCards.ButtonOf(hat);
				if (card == null) { HNg("小物のカードに " + hat + " が無い"); return; }
				await PickWait(() => Click(card), "小物 " + hat, 120);
			}
			else await PanelPick("item_hat_shape", hat);
			var ids = ItemIds(TailorLookForCheck);
			var note = _scene.HairHideNote;
			// Exactly one hat id in the items, and it is this one, so a new hat replaces the old
			// one instead of stacking.
			var one = ids.Count(id => HatIds.Contains(id)) == 1 && ids.Contains(hat);
			// Both phrases must appear in the hair-hide note: "押し込んだ" and "本体の面の外 0".
			var pushed = note.Contains("押し込んだ", StringComparison.Ordinal) && note.Contains("本体の面の外 0", StringComparison.Ordinal);
			var d = (await H3D("05_" + hat, prev, 500, 24)).Item2;
			if (one && pushed && ItemPanelForCheck == hat && d > 0.002)
				HOk($"{hat}：板が出た・帽子は 1 つ・{sw.ElapsedMilliseconds} ms・画の差 {d:P1}／{note}");
			else HNg($"{hat}：items {string.Join(",", ids)}・板 {ItemPanelForCheck}・差 {d:P2}／{note}");
			(float Deg, string Side)[] views = [(0f, "front"), (90f, "side"), (180f, "back")];
			// The front, side and back captures have no baseline and only save images; their
			// differences are not checked.
			foreach (var (deg, side) in views)
			{
				FreezeForCheck("head", deg, 4f);
				await H3D("05_" + hat + "_" + side, null, 500, 24);
			}
			FreezeForCheck("head", -20f, 4f);
			(prev, _) = await H3D("05_" + hat + "_after", null, 500, 24);
			_hclip += ChromeCheck.LogClipped(this, "小物の板（" + hat + "）", "[HairCheck]");
			await HShot(this, "05_" + hat + "_panel");
		}

		string hatSpec = "bucket_hat";
		await PanelPick("item_hat_color", "red");
		var (p1, redDiff) = await H3D("06_hat_red", prev, 500, 24);
		// The colour check reads the "bucket_hat" entry; with part "all", red must reach both
		// crown and brim material colours.
		var crown1 = (LookItem(hatSpec) as JsonNode)?["parts"]?["crown"]?["material"]?["color"] as JsonArray;
		var brim1 = (LookItem(hatSpec) as JsonNode)?["parts"]?["brim"]?["material"]?["color"] as JsonArray;
		if (crown1 != null && brim1 != null && redDiff > 0.002)
			HOk($"帽子の色（全部）赤：本体 {crown1.ToJsonString()}・つば {brim1.ToJsonString()}・画の差 {redDiff:P1}");
		else HNg($"帽子の色：{(LookItem(hatSpec) as JsonNode)?.ToJsonString()}・差 {redDiff:P2}");

		await PanelPick("item_hat_part", "brim");
		await PanelPick("item_hat_color", "navy");
		var (p2, navyDiff) = await H3D("06_hat_brim_navy", p1, 500, 24);
		// Colours chosen per part are read from style.parts by name; the crown must stay red while
		// the brim turns navy.
		var parts2 = (LookItem(hatSpec) as JsonNode)?["style"]?["parts"];
		if (parts2?["crown"]?["color"]?.GetValue<string>() == "red" && parts2?["brim"]?["color"]?.GetValue<string>() == "navy" && navyDiff > 0.002)
			HOk($"部位ごと：つばだけ紺（本体は赤のまま）・画の差 {navyDiff:P1}");
		else HNg($"部位ごと：{parts2?.ToJsonString()}・差 {navyDiff:P2}");

		await PanelPick("item_hat_part", "all"); // 部位ごとの段は元にもどす

		// 柄ごとに撮り、その場で描いた絵が貼られるかを見る
		var p3 = p2;
		var pats = 0;
		string[] patterns = ["check", "stripe", "denim", "knit"];
		foreach (var pattern in patterns)
		{
			await PanelPick("item_hat_pattern", pattern);
			// The texture is read before the capture and must be a generated fabric id.
			var texture = (LookItem(hatSpec) as JsonNode)?["parts"]?["crown"]?["material"]?["texture"]?.GetValue<string>();
			var (shot, dp) = await H3D("06_hat_pat_" + pattern, p3, 500, 24);
			if (texture?.StartsWith("gen:fabric/", StringComparison.Ordinal) == true && dp > 0.002)
				pats++;
			else
				HNg($"帽子の柄 {pattern}：texture {texture}・差 {dp:P2}");
			// Each pattern is compared with the one before it, not with the plain hat.
			p3 = shot;
		}
		if (pats == 4) HOk("帽子の柄 4（チェック・ストライプ・デニム・ニット）：その場で描いた絵（gen:fabric/…）が貼られて画が替わる");
		// Pattern and colour are reset before the hat is removed.
		await PanelPick("item_hat_pattern", "solid");
		await PanelPick("item_hat_color", "none");

		var rm = FindButton(this, "item_panel_remove");
		if (rm != null) await PickWait(() => Click(rm), "帽子を外す", 120);
		await Task.Delay(400);
		// Removing the hat must clear every hat id, close the panel and clear HairHide.
		if (!ItemIds(TailorLookForCheck).Any(id => HatIds.Contains(id)) && ItemPanelForCheck == null && _scene.HairHide == null)
			HOk("外す：帽子が無くなり、板が閉じ、髪は元に戻った");
		else HNg($"外す：items {string.Join(",", ItemIds(TailorLookForCheck))}・板 {ItemPanelForCheck}・帽子の範囲 {_scene.HairHide?.ItemId}");
	}
}
