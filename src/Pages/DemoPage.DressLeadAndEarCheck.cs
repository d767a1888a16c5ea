/*
 * Dresses the lead performer in clothing and hides them if every attempt fails. It runs an
 * ear-height check: every actor is stood at rest, the measured points are saved as JSON, and
 * portraits are taken for each azimuth and elevation, with each camera's position and rotation
 * recorded. It also sorts camera views, once, into those whose on-stage screens fit the 16:9 safe
 * area and those to exclude. Later checks read that table to choose target points and to work out
 * how far the camera must pull back. The pull-back is a half-angle tangent, which FovOfTan turns
 * back into a field of view.
 */
using System.Numerics;
using System.Globalization;
using System.Text.Json;
using NorroRia.Motion;
using NorroRia.Localization;
using NorroRia.Rbfx;
using RbfxMauiHost.Native;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
	// ------------------------------------------------------------------ 着せ替え（布を着せる工程）
	// 体の板を着せる場面（デモの 1 人目）を、布を着せた姿で読み直す。

	private async Task<bool> DressPrimaryAsync(string sceneId, string sceneJson, ScenePlayer player, List<string>? notes = null)
	{
		var done = await BakeGarmentsAsync(sceneId, sceneJson, player);
		// The fallback runs only after an ordinary failure; once _bakeGaveUp is set, no further
		// attempt is made and the performer is not hidden either.
		if (!done && !_bakeGaveUp) done = await DressPrimaryFallbackAsync(sceneId, sceneJson, player, notes ?? []);
		if (done)
		{
			// Only a hide that this method made is undone, so a hide set elsewhere on BuildHidden
			// stays in place.
			if (_hiddenUndressed)
			{
				_hiddenUndressed = false;
				_scene.BuildHidden = false;
				Log("[Dress] 服を着せたので 1 人目をまた見せる");
			}
			return true;
		}
		// 服を着せられずに裸のまま踊らせないよう、1 人目を隠す（2 人目の芝居は見せる）
		if (!_bakeGaveUp && _scene.HasBody && !_scene.BuildHidden)
		{
			_scene.BuildHidden = true;
			_hiddenUndressed = true;
			Log("[Dress] 着せられなかった：服なしで残さないよう 1 人目を隠した");
		}
		return false;
	}

	/// <summary>
	/// 体の板を布で作り直すのに失敗したとき、軽い布で着せ直し、それでもだめなら体型に合う別の組で着せ直す。
	/// 着せられた組は notes に記録する。どれもだめなら元の組に戻す。
	/// </summary>
	private async Task<bool> DressPrimaryFallbackAsync(string sceneId, string sceneJson, ScenePlayer player, List<string> notes)
	{
		// The current outfit and steps are kept so they can be restored if the other outfit also
		// fails.
		var keepGarments = _garments;
		var keepSteps = _garmentSteps;
		_dressFallbackLight = true; // へや 2：軽い布を高く付けない
		try
		{
			Log("[Dress] 1 人目の布を焼けなかった → 軽いの布で着せ直す（" + string.Join("+", _garments) + "）");
			if (await BakeGarmentsAsync(sceneId, sceneJson, player))
			{
				notes.Add(Str.Main_GarmentBakeFailed("→ 軽い"));
				return true;
			}
			// Nothing has been swapped yet at this point, so returning needs no restore.
			if (_bakeGaveUp) return false;
			var alt = await FallbackOutfitAsync(_scene.Pattern?.BodyId, _garments); // 体型に合う別の組（なければ null）
			if (alt is null)
			{
				Log("[Dress] 体型に合う下のある別の組が無い：1 人目は隠したまま");
				return false;
			}
			Log($"[Dress] 軽いの布でも着せられない → 別の組で着せる（{string.Join("+", _garments)} → {string.Join("+", alt)}）");
			_garments = alt;
			// The steps belonged to the old outfit and would not match the new one.
			_garmentSteps = null; // 衣装の場所の細かい指定は着る組のもの
			if (await BakeGarmentsAsync(sceneId, sceneJson, player))
			{
				notes.Add(Str.Main_GarmentBakeFailed("→ " + string.Join("+", alt)));
				return true;
			}
			Log("[Dress] 別の組でも着せられない：1 人目は隠したまま");
			// A successful other outfit stays in _garments; only total failure brings back the
			// original set.
			_garments = keepGarments;
			_garmentSteps = keepSteps;
			return false;
		}
		finally
		{
			// The finally block clears the light flag even when a bake throws, so later bakes are
			// not left in light mode.
			_dressFallbackLight = false;
		}
	}

	/// <summary>
	/// デモ場面を開き、演者を直立に置いて耳の高さを量る。点と、方位・仰角ごとの顔まわりの写真とカメラの場所を保存する。
	/// </summary>
	private async Task EarHeightCheckAsync()
	{
		// デモ場面を、体を直立で置き骨を持たせ直してから量る。
		Log("[Ears] ===== 耳の高さ 開始 =====");
		if (!await OpenSceneAsync())
		{
			Log("[Ears] 場面を開けなかった: " + StatusLabel.Text);
			Log("[Ears] ===== 耳の高さ 終了 =====");
			return;
		}
		// Stopping playback and scene-driven camera moves keeps the poses still and the manual
		// camera cuts in place during the check.
		_running = false; _cameraFollowsScene = false;
		// The lead actor falls back to the id "a1" when there is no player, and crowd actors
		// follow in order.
		var actors = new List<(string Id, SceneAssembler Scene)> { (_player?.ActorId ?? "a1", _scene) };
		actors.AddRange(_crowd.Select(x => (x.Id, Scene: x.Scene)));
		var dir = FreshShotDirectory("atoi_demo_ears");
		var inv = CultureInfo.InvariantCulture;
		// _recordingPoses stays set for the whole check and is cleared in the finally block, even
		// if a file write throws.
		_recordingPoses = true;
		try
		{
			// はじめの姿。すべての人を直立で置き、骨を体に持たせ直す
			foreach (var (_, s) in actors)
			{
				PutBodyAtRest(s);
				s.UpdateShells();
			}
			// The wait gives the rest pose and rebound bones time to settle before measuring.
			await Task.Delay(1500);
			foreach (var (id, s) in actors)
			{
				RbfxBridge.NodeGetWorldPosition(s.HeadNode, out var boneNow);
				var seedNow = s.LoadedSeedPath;
				// Actors without a seed path or a face mesh are skipped with a log line, and the
				// other actors are still measured.
				if (seedNow is null || s.FaceSource is not { } surfaceNow) { Log("[Ears] " + id + "：シードか顔メッシュが無い"); continue; }
				var m = EarHeightProbe.Measure($"{id}（{s.Pattern?.BodyId}・{s.FaceNote}・頭幅 {s.HeadWidthScale:0.000}）", s.BodyNode, s.EarNodes, s.EarModels, seedNow, surfaceNow, out var why);
				if (m is null) { Log($"[Ears] {id}：測れない（{why}）"); continue; }
				foreach (var l in m.Lines) Log(l);
				var frame = EarHeightProbe.ToJson(m, s.BodyNode);
				frame["actor"] = id; frame["body"] = s.Pattern?.BodyId ?? ""; frame["head_width_scale"] = s.HeadWidthScale;
				RbfxBridge.NodeGetWorldPosition(s.HeadNode, out var boneWorld03);
				frame["head_node_world"] = new[] { boneWorld03.X, boneWorld03.Y, boneWorld03.Z };
				// A failed write is logged and the loop goes on to the next actor.
				try { File.WriteAllText(Path.Combine(dir, $"points_{id}.json"), JsonSerializer.Serialize(frame)); }
				catch (Exception ex) { Log($"[Ears] {id}：点を書けない（{ex.Message}）"); }
			}
			// 方位（と仰角）ごとに顔まわりを撮る。撮った枚数・場所・各像の原点（カメラの場所と回転）を残す
			var azsEnv = Environment.GetEnvironmentVariable("ATOI_EARS_AZS") is { Length: > 0 } a ? a : "0,45,90,-90";
			// Entries are comma-separated, each an azimuth with an optional ":elevation" in
			// invariant culture. For example "0,45:20" gives (0,0) and (45,20).
			var azs = azsEnv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(x => x.Split(':')).Select(f => (Az: float.Parse(f[0], inv), El: f.Length > 1 ? float.Parse(f[1], inv) : 0f)).ToArray();
			var cams = new List<Dictionary<string, object?>>();
			foreach (var (id, s) in actors)
			{
				// _hatActorId names the actor being shot for the length of that actor's portraits
				// and is cleared afterwards.
				_hatActorId = id;
				foreach (var (az, el) in azs)
				{
					// A zero elevation leaves out the suffix, so az -90 for a1 gives
					// "a1_portrait_az-90".
					var name = el == 0f ? $"{id}_portrait_az{az:0}" : $"{id}_portrait_az{az:0}_el{el:0}";
					FrameCut("portrait", az, el);
					await Task.Delay(1500);
					var saved = RbfxBridge.SaveVisualProof();
					var png = VisualProofPath;
					if (saved != RbfxApiResult.Ok || !File.Exists(png)) { Log($"[Ears] {name}：画面を保存できない（{saved}）"); continue; }
					// The proof image is copied under the shot name and then deleted, so a stale
					// file is not picked up by the next shot's File.Exists check.
					File.Copy(png, Path.Combine(dir, name + ".png"), true); File.Delete(png);
					EarHeightProbe.TryWorld(MainCameraNodeHandle, out var cp, out var cr, out var cs);
					cams.Add(new Dictionary<string, object?>
					{
						["image"] = name + ".png", ["actor"] = id, ["azimuth_deg"] = az, ["elevation_deg"] = el, ["fov_deg"] = 40f,
						["position"] = new[] { cp.X, cp.Y, cp.Z }, ["rotation_xyzw"] = new[] { cr.X, cr.Y, cr.Z, cr.W },
					});
				}
				// 撮り終えたあとの骨も残す
				RbfxBridge.NodeGetWorldPosition(s.HeadNode, out var boneWorld);
				if (s.EarNodes.Count > 0) Log($"[Ears] {id}：撮り終えたときの頭の骨 ({boneWorld.X:0.00},{boneWorld.Y:0.00},{boneWorld.Z:0.00})");
			}
			_hatActorId = null;
			File.WriteAllText(Path.Combine(dir, "cameras.json"), JsonSerializer.Serialize(cams));
			Log($"[Ears] {cams.Count} 枚と点を {dir} に保存（方位:仰角 {string.Join(",", azs.Select(x => $"{x.Az:0}:{x.El:0}"))}）");
		}
		finally
		{
			_recordingPoses = false;
		}
		Log("[Ears] ===== 耳の高さ 終了 =====");
	}

	// ------------------------------------------------------------------ 画面の物の外の目印を置かないカメラ

	private void EdgeClassifyViews()
	{
		// 手順 1：視点を順番に見て、画面の物を入れられる作りかを決める。fit_props の視点は直し方の引き先だから、
		// その目の前の物（screens/screensets）の四隅が 16:9 の安全領域［5%,95%］の内側に入る作りまで見る
		_edgeViewClass.Clear();
		// A stage with no screens leaves the table empty, and EdgeTargetNow then excludes every
		// view.
		var inv = CultureInfo.InvariantCulture;
		var stage = _scene.StageSet?.Screens.Select(s => s.Key).ToList() ?? [];
		if (stage.Count == 0) return;
		const float aspect16 = 16f / 9f;
		var anchors = AnchorsNow;
		var backdrop = CurrentBackdrop();
		var report = new List<string>();
		foreach (var v in _views)
		{
			// 視点が望む画面の物（fit_props。複数あれば画面の物であるものをすべて残す）
			if (v.FitProps is { Count: > 0 } items)
			{
				var found = items.Where(k => ScreenFitPoints(k) is not null).ToList();
				// A fit_props view counts as safe when at least one listed key has fit points, and
				// only those keys are kept.
				_edgeViewClass[v.Id] = (found.Count > 0, found, found.Count > 0 ? "fit_props" : "fit_props が画面の物でない");
			}
			else if (anchors is { } anch)
			{
				var pose = SceneCamera.PlaceView(v, anch, aspect16, backdrop).Pose;
				string? best = null;
				var bestText = "";
				foreach (var key in stage)
				{
					var prj = ScreenFitPoints(key).Select(p => SceneCamera.Project(pose, aspect16, p)).ToList();
					if (prj.Any(p => p is null)) { bestText += $"{key} はカメラの後ろ／"; continue; }
					var x0 = prj.Min(p => p!.Value.X); var x1 = prj.Max(p => p!.Value.X);
					var y0 = prj.Min(p => p!.Value.Y); var y1 = prj.Max(p => p!.Value.Y);
					// All corners must lie within [0.05, 0.95] on both axes. For example x
					// 0.10–0.90 and y 0.20–0.80 is safe, while x 0.03–0.60 is not.
					bool safe = x0 >= 0.05f && x1 <= 0.95f && y0 >= 0.05f && y1 <= 0.95f;
					bestText += string.Create(inv, $"{key} x {x0:0.00}〜{x1:0.00}・y {y0:0.00}〜{y1:0.00}／");
					// The first screen that fits wins and the rest are not checked, so the order
					// of the stage list decides the target.
					if (safe) { best = key; break; }
				}
				bestText = bestText.TrimEnd('／');
				_edgeViewClass[v.Id] = best is not null
					? (true, new[] { best }, $"16:9 で画面の物が安全領域（端から 5%）の内側に入る作り（{bestText}）")
					: (false, Array.Empty<string>(), $"寄り・演者の視点（16:9 で画面の物が安全領域の内側に入らない作り：{bestText}）");
			}
			else
				_edgeViewClass[v.Id] = (false, Array.Empty<string>(), "目印なし");
			var c = _edgeViewClass[v.Id];
			report.Add($"{v.Id}（{v.DisplayName}）＝{(c.Safe ? "入れる" : "除く")}：{c.Reason}");
		}
		Log("[EdgeFit] 視点の扱い（直し方 " + RbfxHostPage.EdgeFitMode + "）：" + string.Join("・", report)
			+ "。視点でない切り替え（frame: upper_body などの寄り・slides_full の全面の板）と、寄る／引くの途中・顔を追う・画面のボタンで動かしたカメラは除く");
	}

	/// <summary>いま動かしているカメラの目印が画面に入るかを見る対象（なければ null）。対象でない場合は skip に理由を入れる</summary>
	private (SceneCamera.View View, List<Vector3> Points)? EdgeTargetNow(out string? skip)
	{
		skip = null;
		SceneCamera.View? view = null;
		string? only = null;
		// If the scene is followed but no cut has been made yet, view stays null and the result is
		// "no view".
		if (_cameraFollowsScene && _lastCut is { } cut)
		{
			// 全面カメラ／寄る・引く／顔を追う経由は対象から外す
			if (cut.SlidesFull) { skip = "全面の板"; return null; }
			if (cut.Zoom is not null) { skip = "寄る／引くの途中"; return null; }
			if (cut.Follow is not null) { skip = "顔を追う"; return null; }
			// 視点を指さない切り替えは除く
			if (cut.View is { } vid) view = _views.FirstOrDefault(v => v.Id == vid);
			else { skip = "視点でない切り替え（" + (cut.Frame ?? "—") + "）"; return null; }
			only = cut.Screen;
		}
		else if (!_cameraFollowsScene && _uiView is { } uv)
			view = _views.FirstOrDefault(v => v.Id == uv);
		if (view is null) { skip = "視点なし"; return null; }
		if (!_edgeViewClass.TryGetValue(view.Id, out var c) || !c.Safe) { skip = $"視点 {view.Id} は除く作り"; return null; }
		// 動かしたカメラ（ボタン・キーで動かした場合）も除く。自動でつけたところまでは見る
		var now = CurrentPose(); var applied = _edgeAppliedPose;
		// A missing applied pose, or a change beyond 0.01 in distance or look point or 0.5° in
		// azimuth (wrapped through NormalizeYaw) or elevation, is treated as a manual move.
		if (applied is null || Math.Abs(applied.Value.Distance - now.Distance) > 0.01f
			|| Math.Abs(NormalizeYaw(applied.Value.AzimuthDeg - now.AzimuthDeg)) > 0.5f
			|| Math.Abs(applied.Value.ElevationDeg - now.ElevationDeg) > 0.5f
			|| Vector3.Distance(applied.Value.Look, now.Look) > 0.01f)
		{ skip = "画面のボタンで動かした"; return null; }
		var pts = new List<Vector3>();
		// A cut that names a screen narrows the targets to that one screen; otherwise all of the
		// view's fit_props are used.
		foreach (var key in only is null ? c.FitProps : new[] { only })
			if (ScreenFitPoints(key) is { } p) pts.AddRange(p);
		if (pts.Count == 0) { skip = "画面の物の四隅なし"; return null; }
		return (view, pts);
	}

	/// <summary>目印が 16:9 の安全領域に収まる引く力（tan）。世界→画面に移せないか、目印がカメラの後ろにあるとき null</summary>
	private double? EdgeNeedTan(List<Vector3> pts, float camFov, float camAspect, float aspect)
	{
		double maxOff = 0;
		foreach (var w in pts)
		{
			if (RbfxBridge.CameraWorldToScreenPoint(MainCameraNodeHandle, ToCm(w), 1, 1, out var sp) != RbfxApiResult.Ok) return null;
			if (sp.Z <= 1f) return null;
			// The horizontal offset is rescaled by camAspect / aspect, so offsets in the camera's
			// own viewport are measured as they would appear in the target aspect.
			maxOff = Math.Max(maxOff, Math.Max(Math.Abs(sp.X - 0.5) * camAspect / aspect, Math.Abs(sp.Y - 0.5)));
		}
		// This scales the half-angle tangent by maxOff / 0.488. For example, a 40° FOV (tan 20° ≈
		// 0.364) with maxOff 0.5 gives about 0.373.
		return Math.Tan(camFov * Math.PI / 360.0) * maxOff / 0.488f;
	}

	/// <summary>
	/// Turns a half-angle tangent back into a full FOV in degrees. For example, 0.373 gives about
	/// 40.9°.
	/// </summary>
	private static float FovOfTan(double t) => (float)(Math.Atan(t) * 360.0 / Math.PI);

	/// <summary>全面移しの開始で、寄りの元の視点の画面の物が 16:9 の安全領域に収まるよう引く力（tan。_slidesMoveNow）。
	/// 移しが進むにつれ元の引きに戻す。引かなくてよいとき null（理由があれば why）</summary>
	private double? EdgeMoveNeedTan(float aspect, out string? why)
	{
		why = null;
		var mv = _slidesMoveNow;
		// Only the Start phase of a slide move is handled; any other phase returns null with no
		// reason.
		if (mv is null || mv.Phase != SceneCamera.SlidesPhase.Push) return null;
		var prevId = mv.Previous.View;
		// 寄りの元のスクリーンX（Zoom）・演者（Follow）・画面の物を入れない作り（safe でない視点＝めだまの拡大など。49）は引かれていない
		if (prevId is null || mv.Previous.Zoom is not null || mv.Previous.Follow is not null) { why = "寄りの元は画面の物を入れない切り替え"; return null; }
		if (!_edgeViewClass.TryGetValue(prevId, out var pc) || !pc.Safe) { why = "寄りの元の視点 " + prevId + " は除く作り"; return null; }
		double worst = 0;
		foreach (var key in mv.Previous.Screen is { } one ? new[] { one } : pc.FitProps)
		{
			foreach (var p in ScreenFitPoints(key) ?? [])
			{
				// A point that cannot be projected stops the whole calculation.
				if (SceneCamera.Project(mv.From, aspect, p) is not { } sp) return null;
				worst = Math.Max(worst, Math.Max(Math.Abs(sp.X - 0.5), Math.Abs(sp.Y - 0.5)));
			}
		}
		double baseTan = Math.Tan(20.0 * Math.PI / 180.0);
		double need = baseTan * worst / 0.488f; // 安全領域（±0.488）に収まる引く力の tan
		// Nothing is needed when the worst offset is at most 0.488. For example, worst 0.6 gives
		// need ≈ 0.364 × 0.6 / 0.488 ≈ 0.448, which is above baseTan.
		if (need <= baseTan) return null; // 画面の物がもとから入る
		why = "全面へ寄る（元 " + prevId + "）";
		// The pull-back blends from need toward baseTan as EaseInOut(K) rises, and reaches baseTan
		// when it equals 1.
		return baseTan + (need - baseTan) * (1d - SceneCamera.EaseInOut(mv.K));
	}
}
