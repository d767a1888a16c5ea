/*
 * Dresses the scene's body in the chosen garments. After loading the step tables and putting the
 * body at rest, it builds accessory shells and cards. It then gets garment results from the first
 * source that has them: stored bakes in BakeStore, a precomputed asset, a per-scene live cache
 * entry, or a fresh GarmentBaker bake or LightGarments build. That source fills either bakes
 * (per-garment frame data) or plan (a per-frame live plan), and the rest of the method branches on
 * which one is set. Covered skin triangles are then combined with shell coverage and hidden,
 * reassembling the body if needed, before garments, shells and cards are attached.
 */
using System.Diagnostics;
using NorroRia.Appearance;
using NorroRia.Bake;
using NorroRia.Localization;
using NorroRia.Motion;
using NorroRia.Pattern;
using NorroRia.Rbfx;
using NorroRia.Utilities;
using Microsoft.Maui.Controls;

namespace NorroRia.Pages;

public partial class DemoPage
{
	/// <summary>服を人体へ着せて場面に出す。</summary>
	private async Task<bool> BakeGarmentsAsync(string sceneId, string sceneJson, ScenePlayer player)
	{
		// gen is the engine generation this call belongs to, and it is passed to every later
		// BakeGaveUp and Stale check that runs after an await.
		_bakeGaveUp = false;
		int gen = _engineGen;
		// Blank or whitespace-only entries are dropped, so a list of only blanks takes the
		// shells-only path below.
		var garments = _garments.Where(g => !string.IsNullOrWhiteSpace(g)).ToList();
		// 焼く前に、値の段の表を読んでおく。
		await GarmentSteps.EnsureLoadedAsync(Log);
		await EnsureLowerCoverKnownAsync(garments);
		if (BakeGaveUp(gen, player, "値の段の表を読んだ後")) return false;

		// RemoveGarment runs before every return below, including the failure returns.
		_scene.RemoveGarment();
		// テストの装置は付けた設定のまま着る。
		if (!_testKeepClothHidden) _lastClothHidden = null;
		// 服を焼くには着せる体のスキニングが要る。静止姿勢を当てて取る。
		using (OpSpans.Measure("体のスキニングを用意（静止姿勢）")) { PutBodyAtRest(); _scene.EnsureBodyPose(); }
		var maybePattern = _scene.Pattern;
		var bodySkin = _scene.BodySkin;
		// A scene with no body counts as success because there is nothing to dress, but a body
		// that lacks a pattern or skinning is logged and fails.
		if (maybePattern is not { } pattern || bodySkin == null)
		{
			if (!_scene.HasBody) return true;
			Log("[Dress] 1 人目に服を着せられない："
				+ (maybePattern == null ? "型紙が無い" : "体のスキニングが無い"));
			return false;
		}
		// 覆う部品の殻とカードを、着る服に先だって用意する。
		var shellSpan = OpSpans.Measure("品目の殻・カードを作る");
		// HiddenByShells gets the triangle count as Indices.Length / 3 (for example, 30000 indices
		// give 10000 triangles) and returns the shells' per-triangle hidden flags.
		var shells = BuildShells(bodySkin);
		_lastShells = shells;
		_lastCards = BuildCards();
		var shellHidden = HiddenByShells(shells, bodySkin.Indices.Length / 3);
		// The span is disposed by hand instead of with using, and the ?. allows Measure to return
		// null.
		shellSpan?.Dispose();
		if (_testAbortBakeOnce) { _testAbortBakeOnce = false; Log("[Arms] 確かめ：布を外した後で衣服の組み立てを止めた"); return false; }
		// With no garments, all bake state is cleared and only shells and cards are attached, and
		// the body is reassembled only when the shell-hidden set differs from what is hidden now.
		if (garments.Count == 0)
		{
			_lastBakes = null;
			_lastLivePlan = null;
			_lastStoreDir = "";
			_lastClothHidden = null;
			// Setting ATOI_GARMENT_FIX to "0" turns off skin hiding here and on the garment path;
			// any other value, or no value, hides the triangles the shells cover.
			bool[]? hideBodyNow = Environment.GetEnvironmentVariable("ATOI_GARMENT_FIX") != "0" ? shellHidden : null;
			bool changed = !SameHidden(hideBodyNow, _lastHiddenBody);
			// If ReassembleAsync fails, the || short-circuits and the method returns false without
			// a BakeGaveUp check; on success the check still runs.
			if (changed && (!await ReassembleAsync(player, hideBodyNow) || BakeGaveUp(gen, player, "殻だけで組み直した後"))) return false;
			foreach (var (item, shell) in shells) Log("[Shell] " + AddShellPart(item, shell).Item2);
			foreach (var (item, spec) in _lastCards!) Log("[Cards] " + AddCardsPart(item, spec).Item2);
			ApplyHairHide();
			_scene.UpdateGarment(0); _shownGarmentMode = GarmentMode;
			return true;
		}

		// A held sit with a sit set and no light fallback hands the whole job to
		// HeldGarmentsPrimaryAsync, so the store and the baker are never reached.
		if (_heldSit && _sit != null && !_dressFallbackLight)
			return await HeldGarmentsPrimaryAsync(sceneId, player, garments, shells, shellHidden, gen);

		int leadIn = PoseLeadInFrames;
		bool light = LightMode;
		LightGarments.Level level = LightLevel;
		// dir is where bakes, metadata and hidden-skin flags are read and written, and key is
		// written into the metadata and logged.
		var (dir, key, flare) = BakeStoreFor(pattern.BodyId, sceneId, sceneJson, garments);
		string verb = light ? "軽いで作っ" : "焼い";

		var sw = Stopwatch.StartNew();
		// liveLight means light mode without prebaking: the result is a per-frame plan, so the
		// bake store is not consulted and bakes starts as null.
		bool liveLight = light && LightPrebake == false;
		LightGarments.LivePlan? plan = null;
		var bakes = liveLight ? null : BakeStore.TryLoad(dir, garments);
		// Every cached result is cleared before the build starts, so a run that fails or gives up
		// leaves no old data beside new data.
		_lastBakes = null;
		_lastLivePlan = null;
		_lastPoses = null;
		_lastPrepared = null;
		_lastBakerBody = null;
		_lastBakeSeconds = 0;
		_lastSkinMsPerFrame = double.NaN;
		// When stored bakes load and _keepPoses is set, poses are still recorded, and the body is
		// then put back at frame 0.
		if (bakes != null && _keepPoses)
		{
			_lastPoses = RecordPoses(leadIn, null, null, null, player);
			_animator!.Apply(player.Evaluate(0));
			_scene.ApplyBodyPoseNow();
		}
		bool[]? assetHidden = null;
		string? liveKey = null;
		string? liveBodyKey = null;
		string[]? liveHashes = null;
		bool liveBuilt = false; // この場で作った計画だけ控える（読んだものは、置く段で改めて書かない）
		string how;
		if (bakes == null)
		{
			try
			{
				SetStatus(light ? Str.Main_GarmentLightCollectingPoses(GarmentListText(garments))
					: Str.Main_GarmentBakingCollectingPoses(GarmentListText(garments)), ok: true);
				ProcessMemory.Activity = light ? "衣服：軽いで作る" : "衣服：焼く（布を解く）";
				// ATOI_BAKE_THREADS overrides the worker count when it parses as an integer;
				// otherwise the count is capped at 8, so 12 processors give 8 and 4 give 4.
				int threads = int.TryParse(Environment.GetEnvironmentVariable("ATOI_BAKE_THREADS"), out int bth)
					? bth : Math.Min(8, Environment.ProcessorCount);
				// The progress callback captures gen and the stopwatch, so the progress text shows
				// the elapsed seconds of this run.
				var baker = Stoppable(new GarmentBaker(pattern.BodyId, bodySkin, threads)
				{
					Log = Log, CacheDir = BakeStore.CacheDir,
					// 軽いでは途中の資産を保存しない。
					BakeDir = light ? null : dir, SeatBox = SeatDrapeBox(garments, light),
					FixedWalls = SitWalls(garments, light),
					Report = p => ShowBakeProgress(gen, p, light
						? Str.Main_GarmentLightProgress(BakeStageShown(p.Stage), p.Done, p.Total, sw.Elapsed.TotalSeconds)
						: BakeProgressText(p, sw.Elapsed.TotalSeconds)),
				});
				_lastBodyKey = baker.BodyKey;
				GarmentAssets.Loaded? asset = null;
				// Precomputed assets are looked up only for live light builds, and only while
				// assets are enabled and not being built.
				if (liveLight && GarmentAssets.Enabled && !GarmentAssets.Building)
				{
					using (OpSpans.Measure("前もって作った衣服を探す・読む"))
					{
						string stepTag = GarmentSteps.Tag(garments, _garmentSteps);
						string set = GarmentAssets.SetName(garments, level, stepTag);
						string akey;
						string[] hashes;
						// KeyAsync also returns hashes, which are kept only for writing a
						// live-cache entry later.
						using (OpSpans.Measure("資産の鍵（レシピの値と体の指紋）"))
							(akey, hashes) = await GarmentAssets.KeyAsync(pattern.BodyId, baker.BodyKey, garments, level, g => OverridesFor(g, garments, _garmentSteps));
						if (!GarmentLiveCache.SkipAssets)
							asset = await GarmentAssets.TryLoadAsync(pattern.BodyId, garments, level, akey, Log, stepTag);
						if (asset == null)
						{
							Log($"[Assets] {pattern.BodyId}/{set}：前もって作った衣服が無い（鍵 {akey}{(GarmentLiveCache.SkipAssets ? "、ATOI_GARMENT_ASSETS=skip で読まない" : "")}）");
							if (GarmentLiveCache.Enabled)
							{
								// Stale live-cache entries are purged off the UI thread before the
								// lookup.
								await Task.Run(() => GarmentLiveCache.PurgeStale(Log));
								// liveKey combines the asset key with the store key, and it stays
								// set only when no entry was found; later that tells the method to
								// save the newly built plan under it.
								liveKey = GarmentLiveCache.Key(akey, key);
								liveBodyKey = baker.BodyKey;
								liveHashes = hashes;
								string lk = liveKey;
								var mine = await Task.Run(() => GarmentLiveCache.TryLoad(pattern.BodyId, set, lk, Log));
								if (mine != null)
								{
									asset = mine with { Source = "場面ごとの控え" };
									liveKey = null; // もう控えてある
								}
								else Log($"[Assets] {pattern.BodyId}/{set}：場面ごとの控えも無い（場面 {sceneId}・鍵 {liveKey}）。端末で作る");
							}
							else Log($"[Assets] {pattern.BodyId}/{set}：端末で作る（場面ごとの控えは使わない）");
						}
						if (BakeGaveUp(gen, player, "前もって作った衣服を探した後")) return false;
					}
				}
				// Poses are recorded only for a fresh build or when _keepPoses asks for them. Live
				// light builds instead take samples only on the frames from HideSampleFrames, and
				// keep full poses only under _keepPoses.
				BodyPoses? poses = null, samples = null;
				if (asset == null)
				{
					using (OpSpans.Measure("姿勢を集める（場面の全フレーム）"))
					{
						if (liveLight)
						{
							samples = RecordPoses(leadIn, HideSampleFrames(player, EdgeWatchFrames), null, null, player);
							poses = _keepPoses ? RecordPoses(leadIn, null, null, null, player) : null;
						}
						else poses = RecordPoses(leadIn, null, null, null, player);
					}
				}
				else if (_keepPoses) poses = RecordPoses(leadIn, null, null, null, player);
				_lastPoses = poses;
				_lastSamples = samples;
				// 姿勢を集めた後で、体を姿勢ゼロへ戻す
				_animator!.Apply(player.Evaluate(0));
				_scene.ApplyBodyPoseNow();
				LightGarments.Stats? lightStats = null;
				List<GarmentBaker.Garment> prepared;
				// A loaded asset supplies the plan, the prepared garments and the hidden-skin
				// flags, so nothing is prepared or baked.
				if (asset != null)
				{
					plan = asset.Plan;
					prepared = plan.Garments.Select(x => x.Garment).ToList();
					_lastPrepared = prepared;
					_lastBakerBody = baker.Body;
					_lastSkinMsPerFrame = plan.MsPerFrame;
					assetHidden = asset.Hidden;
					how = $"前もって作った衣服を読んだ {asset.ReadMs:0}ms（{asset.Source}・{asset.PlanBytes / 1024}KB・作った {asset.Meta.Created.ToLocalTime():yyyy-MM-dd HH:mm} {asset.Meta.BuiltOn}・場面 {asset.Meta.Scene}・1 フレーム {plan.MsPerFrame:0.00}ms）";
					Log($"[Assets] {pattern.BodyId}/{asset.Meta.Set}：{how}／検査 {asset.Meta.Verdict}");
				}
				else
				{
					// Garments are prepared one at a time in list order, and each one's overrides
					// depend on the whole garment list and _garmentSteps.
					prepared = new List<GarmentBaker.Garment>();
					foreach (string g in garments)
						using (OpSpans.Measure("衣服の用意 " + g))
							prepared.Add(await baker.PrepareAsync(g, OverridesFor(g, garments, _garmentSteps)));
					_lastPrepared = prepared;
					_lastBakerBody = baker.Body;
					if (liveLight)
					{
						SetStatus(Str.Main_GarmentLightPreparingPerFrame((int)level), ok: true);
						Dictionary<string, (Vec3 Origin, Vec3 Forward)>? restAxes = null;
						// Rest bone axes are passed to the plan only when a rig definition exists.
						if (_rigdef is { } rigDef)
							restAxes = RigLandmarks.BoneAxes(rigDef, RigLandmarks.Evaluate(bodySkin, rigDef));
						using (OpSpans.Measure("毎フレーム方式の計画"))
							plan = await LightGarments.BuildPlanAsync(prepared, level,
								bodySkin.Bones.Select(b => b.Name).ToArray(), baker.Body, samples, Log, restAxes);
						_lastSkinMsPerFrame = plan.MsPerFrame;
						liveBuilt = true;
					}
					else if (light)
					{
						SetStatus(Str.Main_GarmentLightLevel((int)level), ok: true);
						(bakes, lightStats) = await LightGarments.BuildAllAsync(prepared, poses!, level, Log, baker.Body);
						_lastSkinMsPerFrame = lightStats.SkinMsPerFrame;
					}
					else
						using (OpSpans.Measure("焼く（場面の全フレームで布を解く）"))
							bakes = await baker.BakeAllAsync(prepared, poses!);
					// With ATOI_BAKE_HASH=1, fingerprints of poses, bakes and intermediates are
					// logged with ordinally sorted keys, so identical data gives identical lines.
					// This never applies to a live plan, because its bakes are null.
					if (Environment.GetEnvironmentVariable("ATOI_BAKE_HASH") == "1" && bakes != null && poses != null)
						Log("[Bake] 焼きの指紋：姿勢 " + Fp(poses.Matrices) + "／" + string.Join("・", bakes.OrderBy(k => k.Key, StringComparer.Ordinal).Select(k => k.Key + " " + Fp(k.Value.Positions)))
							+ "／途中 " + string.Join("・", baker.Intermediate.OrderBy(k => k.Key, StringComparer.Ordinal).Select(k => k.Key + " " + Fp(k.Value.Positions))));
					// With ATOI_BAKE_DUMP=1, the method writes the poses file into dir: a marker,
					// the frame count, lead-in, bone count, time step, length-prefixed UTF-8 bone
					// names, then every matrix float. It also writes the baker intermediates and
					// one text file per garment, holding a vertex count line and then x y z to six
					// decimals per vertex.
					if (Environment.GetEnvironmentVariable("ATOI_BAKE_DUMP") == "1" && poses != null)
					{
						Directory.CreateDirectory(dir);
						using (var w = new System.IO.BinaryWriter(File.Create(Path.Combine(dir, "poses.bin"))))
						{
							w.Write("ATPOSE1\0"u8.ToArray()); w.Write(poses.Frames); w.Write(poses.LeadIn); w.Write(poses.BoneCount); w.Write(poses.Dt);
							foreach (string b in poses.BoneNames) { var bb = System.Text.Encoding.UTF8.GetBytes(b); w.Write(bb.Length); w.Write(bb); }
							foreach (float f in poses.Matrices) w.Write(f);
						}
						foreach (var (gid, data) in baker.Intermediate)
							BakeFile.Write(Path.Combine(dir, gid + ".bin"), data);
						foreach (var g in prepared)
							await File.WriteAllTextAsync(Path.Combine(dir, g.Input.GarmentId + ".settled.txt"),
								g.Input.VertexCount + "\n" + string.Join("\n",
									Enumerable.Range(0, g.Input.VertexCount).Select(i => $"{g.Settled[i * 3]:F6} {g.Settled[i * 3 + 1]:F6} {g.Settled[i * 3 + 2]:F6}")) + "\n");
					}
					// light holds the stats of whichever light builder ran and is null for a full
					// bake, and live is true only when a plan was built.
					var storeMeta = new
					{
						key = key,
						version = "bake-2026-10-07j",
						mode = light ? ModeLabel : "baked",
						light = lightStats != null ? new { Version = "light-2026-10-23a", SkinMsPerFrame = lightStats.SkinMsPerFrame, Note = lightStats.Note }
							: plan != null ? new { Version = "light-2026-10-23a", SkinMsPerFrame = plan.MsPerFrame, Note = plan.Note }
							: null,
						live = plan != null,
						scene = sceneId,
						body = pattern.BodyId,
						garments,
						leadIn,
						flare,
						created = DateTime.UtcNow,
						seconds = sw.Elapsed.TotalSeconds,
						threads,
						settle = prepared.ToDictionary(x => x.Input.GarmentId, x => new { frames = x.SettleFrames, netCm = x.SettleNetCm, note = x.WeightNote }),
					};
					// A live plan has no bakes to store, so only metadata is saved; otherwise
					// bakes and metadata are saved together.
					if (plan != null)
						BakeStore.SaveMeta(dir, storeMeta);
					else
						BakeStore.Save(dir, bakes, storeMeta);
					how = verb + "た " + sw.Elapsed.TotalSeconds.ToString("0") + " 秒";
					_lastBakeSeconds = sw.Elapsed.TotalSeconds;
				}
			}
			catch (Exception ex)
			{
				// When BakeGaveUp reports the run has ended, the exception is not logged or shown
				// as a failure.
				if (BakeGaveUp(gen, player, "例外 " + ex.GetType().Name + " の後")) return false;
				Log($"[Bake] 失敗: {ex}");
				SetStatus(Str.Main_GarmentBakeFailed(ex.Message), ok: false);
				return false;
			}
			if (BakeGaveUp(gen, player, light ? "軽いで作った後" : "焼いた後")) return false;
		}
		else
		{
			how = verb + "てあったものを読んだ " + sw.ElapsedMilliseconds + "ms";
		}
		_lastStoreDir = dir;

		// hiddenBefore lets the old hiding be undone below when this run hides nothing or hiding
		// is turned off.
		bool[]? hiddenBefore = _lastHiddenBody;
		_lastHiddenBody = null;

		if (Environment.GetEnvironmentVariable("ATOI_GARMENT_FIX") != "0")
		{
			// Hidden skin comes from the asset first, then from dir. Only when both are missing is
			// it computed from the garment layers and saved, with a live plan lending its
			// APoseBakes for the check.
			bool[]? hiddenBody = assetHidden ?? BakeStore.TryLoadHiddenBody(dir);
			if (hiddenBody == null)
			{
				var layers = BakeLayers(garments, bakes ?? plan!.APoseBakes(), plan);
				bool[]? h;
				string info;
				using (OpSpans.Measure("服の下の肌を決める"))
					(h, info) = await Task.Run(() => BakeCheck.HiddenBody(bodySkin, layers));
				if (BakeGaveUp(gen, player, "服の下の肌を決めた後")) return false;
				Log("[Bake] " + info);
				BakeStore.SaveHiddenBody(dir, h!);
				hiddenBody = h;
			}
			_lastClothHidden = hiddenBody;

			// The plan is written to the per-scene cache only when it was built in this run and no
			// entry was found. This happens after the hidden skin is known, so both are saved
			// together, and the values are copied into locals before Task.Run.
			if (liveKey != null && liveBuilt && plan != null)
			{
				string set = GarmentAssets.SetName(garments, level, GarmentSteps.Tag(garments, _garmentSteps));
				string lk = liveKey;
				var keepPlan = plan;
				var keepHidden = hiddenBody;
				var meta = new GarmentAssets.Meta(
					lk, pattern.BodyId, garments.ToArray(), set, (int)level,
					"bake-2026-10-07j", "light-2026-10-23a", "garment-assets-2026-10-23a", "", liveBodyKey ?? "", liveHashes ?? Array.Empty<string>(), sceneId,
					DateTime.UtcNow, $"{Microsoft.Maui.Devices.DeviceInfo.Current.Model} {Microsoft.Maui.Devices.DeviceInfo.Current.Platform} {(IsReleaseBuild ? "Release" : "Debug")}",
					keepPlan.BuildSeconds, keepPlan.MsPerFrame, keepPlan.Garments.Select(g => g.Verts).ToArray(),
					0, "", "端末で作った控え（検査なし）", keepPlan.Note,
					null, null);
				await Task.Run(() => GarmentLiveCache.Save(pattern.BodyId, set, lk, keepPlan, keepHidden, meta, Log));
				if (BakeGaveUp(gen, player, "場面ごとの控えを書いた後")) return false;
			}
			// Shell coverage is OR-ed into the garment flags, and ?? keeps the garment flags when
			// OrHidden returns null.
			hiddenBody = OrHidden(hiddenBody, shellHidden) ?? hiddenBody;
			// An all-false array leaves _lastHiddenBody null, so nothing is hidden and any earlier
			// hiding is reverted below.
			if (hiddenBody.Any(h => h))
			{
				var (done, info) = _scene.SetHiddenBodyTriangles(hiddenBody);
				Log("[Bake] " + info);
				// When the scene cannot hide the triangles in place, the body is reassembled
				// without them and the animator is prepared again, with Stale checked around those
				// awaits.
				if (!done)
				{
					if (Stale(gen)) return false;
					using (OpSpans.Measure("組み立て直す（服の下の肌を外す）"))
					{
						if (!await AssembleAsync(hiddenBody)) return false;
						await _animator!.PrepareAsync(player, _motions, clearOld: true);
						if (Stale(gen)) return false;
						_player = player;
						_scene.EnsureBodyPose();
					}
				}
				_lastHiddenBody = hiddenBody;
			}
		}
		// This runs when nothing is hidden now but something was before, including when
		// ATOI_GARMENT_FIX is "0".
		if (_lastHiddenBody == null && hiddenBefore != null)
		{
			var (done, info) = _scene.SetHiddenBodyTriangles(null);
			Log("[Bake] " + info);
			if (!done)
			{
				if (Stale(gen)) return false;
				if (!await AssembleAsync(null)) return false;
				await _animator!.PrepareAsync(player, _motions, clearOld: true);
				if (Stale(gen)) return false;
				_player = player;
				_scene.EnsureBodyPose();
			}
		}

		// Live plans need their textures and fabric tiles prepared before AddLiveGarments, while
		// baked garments take only colors.
		if (plan != null)
			using (OpSpans.Measure("柄を用意する（裏）")) { await LoadShotAsync("a1_柄の前"); await Task.Run(() => NorroRia.Rbfx.SceneAssembler.PrepareLiveTexturesAsync(plan, true)); await PrepareFabricTilesAsync(_primaryFabrics); }
		if (BakeGaveUp(gen, player, "柄を用意した後")) return false;
		var alreadyOnBody = new List<string>();
		using var attachSpan = OpSpans.Measure("衣服・殻を場面へ出す");
		// A live plan adds every garment in one call. Otherwise each garment needs its own bake,
		// and a missing bake is recorded as NG without stopping the rest.
		if (plan != null)
		{
			var (ok, info) = _scene.AddLiveGarments(plan, g => ColorFor(g, _primaryColors), g => FabricFor(g, _primaryFabrics));
			alreadyOnBody.Add(ok ? info : "NG " + info);
		}
		else
		foreach (string g in garments)
		{
			if (bakes == null || !bakes.TryGetValue(g, out var data)) { alreadyOnBody.Add("NG " + g + "（焼きが無い）"); continue; }
			var (c1, c2, c3) = ColorFor(g, _primaryColors);
			var (ok, info) = _scene.AddBakedGarment(data, g, c1, c2, c3);
			alreadyOnBody.Add(ok ? info : "NG " + info);
		}
		// Shells and cards are attached after the garments on both paths, just as in the
		// shells-only branch.
		foreach (var (item, shell) in shells)
			alreadyOnBody.Add(AddShellPart(item, shell).Item2);
		foreach (var (item, spec) in _lastCards!)
			alreadyOnBody.Add(AddCardsPart(item, spec).Item2);
		ApplyHairHide();
		_scene.UpdateGarment(0);
		// These are set only after everything is attached; plan is set only on the live light
		// path, where bakes stays null, so the two are never both set.
		_lastBakes = bakes;
		_lastLivePlan = plan;
		LogSitClothCheck(bakes);
		LogBlockingClothCheck(bakes);
		_shownGarmentMode = GarmentMode;
		Log($"[Bake] {sceneId}（{ModeLabel}{(plan != null ? "・毎フレーム" : "")}、{GarmentModeSource}、鍵 {key}）: {how}／{string.Join("／", alreadyOnBody)}／{dir}");
		Log("[Mem] 衣服を出した（" + ModeLabel + "）：" + ProcessMemory.Describe());
		return true;
	}

}
