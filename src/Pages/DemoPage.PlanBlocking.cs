/*
 * Builds the input for a movement planner from the current film set and the motion library, runs
 * the planner, and returns the planned scene JSON together with user-facing notes. Props are
 * turned into top-down obstacle outlines, wall items into wall spots, and doors into swing
 * information with collision boxes. Walk, turn, door and chair-righting clips are parsed from
 * their motion JSON. After planning, the clips named in the result are hashed into a short
 * fingerprint, and a readable summary of the plan is logged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
namespace NorroRia.Pages
{
	public partial class DemoPage : NorroRia.Rbfx.RbfxHostPage
	{
		/// <summary>
		/// Returns the planner's JSON when planning runs, and the unchanged sceneJson when blocking
		/// is off, no set resolves, or the walk clip is missing. Callers should still show the
		/// notes in every case.
		/// </summary>
		async Task<(string Json, List<string> Notes)> PlanBlockingAsync(string sceneJson, NorroRia.Motion.ScenePlayer.Scene scene)
		{
			var notes = new List<string>();
			// Every cached blocking field is cleared before any early return, so a skipped or
			// failed plan never leaves a previous plan's timeline, shapes, doors or chair sizes
			// behind.
			_blocking = null;
			_blockingShapes = new();
			_blkBoxes = null;
			_blkLift.Clear();
			_blkHoldLift.Clear();
			_blkPlanLog = null;
			_blkSeatLowered.Clear();
			_blockingChairSize.Clear();
			_blkDoors = new();
			if (!_blockingScene) return (sceneJson, notes);
			var inv = System.Globalization.CultureInfo.InvariantCulture;
			var set = _setCatalog.Resolve(EffectiveSetRef(scene)).Set;
			if (set == null)
			{
				notes.Add(Localization.Str.Blocking_Note("撮影セットが無いので段取りを解けない（そのまま開く）"));
				return (sceneJson, notes);
			}
			var body = Rbfx.BodyMeshLoader.Patterns[_bodyIndex];
			var bodyId = body.BodyId;
			var sitTargets = SitTargets(sceneJson);
			var items = _propCatalog.Resolve(set).Items;
			var shapes = new List<NorroRia.Motion.Blocking.PropShape>();
			var doors = new List<NorroRia.Motion.Blocking.DoorInfo>();
			var walls = new List<NorroRia.Motion.Blocking.WallSpot>();
			foreach (var resolved in items)
			{
				var placement = resolved.Placement;
				var item = resolved.Item;
				// Every wall-mounted item whose mount resolves becomes a wall spot, keyed by its
				// placement, with its centre and inward direction. This applies whether or not the
				// item is a door.
				if (item.Mount == "wall")
				{
					var m = Rbfx.StageSetBuilder.ResolveMount(set, resolved, out _);
					if (m != null) walls.Add(new NorroRia.Motion.Blocking.WallSpot(placement.Key, m.Center, m.Inward));
				}
				// A door is only usable when its mount gives a pivot and its model bounds can be
				// read. Otherwise the reason from ResolveMount is logged and the door is left
				// static.
				if (item.Mount == "wall" && item.Door is not null)
				{
					var mounted = Rbfx.StageSetBuilder.ResolveMount(set, resolved, out var why);
					if (mounted is { Pivot: { } pivotMaybe } && Rbfx.StageSetBuilder.GlbBounds(item.ModelPath) is { } ab)
					{
						var pivot = pivotMaybe;
						var hall = NorroRia.Motion.WallMount.HallFloor(mounted, item);
						var sounds = item.Sounds?.ToDictionary(k => k.Key, k => (k.Value.File, k.Value.OffsetS), StringComparer.Ordinal);
						// For an outward swing the inward normal is negated, so the planner always
						// gets the side the leaf opens toward.
						doors.Add(new NorroRia.Motion.Blocking.DoorInfo(placement.Key, item.Door.OpenDeg, item.Door.OpenS, item.Door.CloseS,
							pivot, mounted.FreeEdge, mounted.Inward * (mounted.Placed.Swing == "out" ? -1f : 1f), item.Id, mounted.Inward, mounted.Center, hall?.Item1, hall?.Item2, sounds));
						if (sounds != null && sounds.Count > 0)
							Log($"[Blocking] 扉 {placement.Key} の品目の音：{string.Join("・", sounds.Select(k => $"{k.Key}={System.IO.Path.GetFileName(k.Value.File)}"))}");
						// The door leaf boxes and the hall boxes, with hall height taken from the
						// set background height, are stored with the pivot and open sign in
						// _blkDoors.
						var boxes = NorroRia.Motion.WallMount.DoorBoxes(mounted, item, ab.Item1, ab.Item2);
						boxes.AddRange(NorroRia.Motion.WallMount.HallBoxes(mounted, item, NorroRia.Motion.WallMount.HallHeight(mounted, item, set.Background.HeightM)));
						_blkDoors.Add((placement.Key, pivot, mounted.OpenSign, boxes));
						Log($"[Blocking] 扉 {placement.Key}（{item.Id}）：軸 ({pivot.X.ToString("0.000", inv)},{pivot.Y.ToString("0.000", inv)})・開く向きの符号 {mounted.OpenSign.ToString("+0;-0", inv)}・開く {item.Door.OpenDeg.ToString("0.#", inv)}°・開く {item.Door.OpenS.ToString("0.00", inv)} 秒・閉まる {item.Door.CloseS.ToString("0.00", inv)} 秒・箱 " +
							string.Join(" ", boxes.Select(boxLine => boxLine)));
					}
					else Log($"[Blocking] 扉 {placement.Key} を決められない（{why}）。開け閉めしない");
				}
				// A chair the scene sits on, with no size written in the placement, gets a size
				// from the body's AutoSize. That size is remembered per key in _blockingChairSize
				// and also used for this item's outline below.
				if (sitTargets.Contains(placement.Key) && !placement.SizeWritten)
				{
					placement = placement with { Size = Motion.SitPlan.AutoSize(bodyId) };
					_blockingChairSize[placement.Key] = placement.Size;
				}
				// Only items not resting on another item are obstacles, and wall items are
				// excluded here. Doors reach the planner through the door list and halls through
				// their boxes.
				if (placement.On == null)
				{
					if (item.Mount == "wall")
					{
						Log($"[Blocking] 物 {placement.Key} は壁に付く物なので道の障りにしない（扉は扉を通る項目、廊下は廊下の四角を歩く）");
					}
					else
					{
						var bounds = Rbfx.StageSetBuilder.GlbBounds(item.ModelPath);
						// If the model bounds cannot be read, the item is logged and left out of
						// the obstacle list.
						if (bounds is not { } wb) { Log($"[Blocking] 物 {placement.Key} の形を読めない（道の障りにしない）"); continue; }
						var (mn, mx) = wb;
						float unit = item.MetersPerUnit(placement);
						// The combined placement and model-front yaw is converted to radians for
						// the rotation in xfo.
						float yaw = (placement.YawDeg + item.FrontYawDeg) * MathF.PI / 180f;
						float cs = MathF.Cos(yaw), sn = MathF.Sin(yaw);
						// xfo maps a model-space x,z through YawFrom, scales it to metres and
						// rotates it by yaw. It then offsets by the placement position. Example:
						// at yaw 90° a scaled point (1,0) moves to (XM, ZM+1).
						Vector2 xfo(float x, float z) { var (u, v) = item.YawFrom(x, z); return new(placement.XM + u * unit * cs - v * unit * sn, placement.ZM + u * unit * sn + v * unit * cs); }
						Vector3 xfp(KeyValuePair<string, Vector3> a) => NorroRia.Rbfx.StageSetBuilder.AnchorWorldM(placement, item, a.Value);
						// The four corners of the model's bounding-box footprint, in world metres.
						// The top of the obstacle is BaseYM plus the scaled max Y.
						var outline = new[] { xfo(mn.X, mn.Z), xfo(mx.X, mn.Z), xfo(mx.X, mx.Z), xfo(mn.X, mx.Z) };
						var anchors = item.Anchors.ToDictionary(a => a.Key, xfp, StringComparer.Ordinal);
						if (item.Screen is not null)
							anchors["screen"] = NorroRia.Rbfx.StageSetBuilder.ScreenCenterM(placement, item);
						var boxes = new List<(string Key, Vector3 Center, Vector3 Size)>();
						if (item.AnchorBoxes is { } ab)
							foreach (var (bkey, bs) in ab)
							{
								var bp = NorroRia.Rbfx.StageSetBuilder.AnchorWorldM(placement, item, item.Anchors[bkey]);
								var ss = bs * unit;
								// A seat box is shifted down by half its scaled height so that it
								// sits under the seat anchor. Example: a seat box 0.4 m tall has
								// its centre moved 0.2 m lower.
								if (bkey == "seat") bp.Y -= ss.Y * 0.5f;
								boxes.Add((bkey, bp, ss));
							}
						shapes.Add(new NorroRia.Motion.Blocking.PropShape(placement.Key, item.Id, outline, placement.BaseYM + mx.Y * unit, anchors, boxes, placement.YawDeg, placement.YawDeg, new Vector2(placement.XM, placement.ZM)));
						Log($"[Blocking] 物 {placement.Key}（{item.Id}・{placement.Size}）：上から見た隅 {string.Join(" ", outline.Select(f => $"({f.X:0.000},{f.Y:0.000})"))}・上端 {(placement.BaseYM + mx.Y * unit).ToString("0.000", inv)}m・目印の箱 {boxes.Count}");
					}
				}
			}
			_blockingShapes = shapes;
			// The acting area is used if one is given, otherwise the floor size. Walk bounds are
			// inset 0.35 m on every side. Example: a 4 m wide area gives x from -1.65 to 1.65.
			var (fw, fd) = set.StageSizeM ?? (set.Floor.SizeXm, set.Floor.SizeZm);
			Vector2 walkMin = new(-fw / 2 + 0.35f, -fd / 2 + 0.35f), walkMax = new(fw / 2 - 0.35f, fd / 2 - 0.35f);
			// Height is read from a body id starting "h<digits>_". Example: "h158_…" gives 158.
			// Any other id falls back to 165 cm.
			float heightCm = System.Text.RegularExpressions.Regex.Match(bodyId, @"^h(\d+)_") is { Success: true } hm
				? float.Parse(hm.Groups[1].Value, inv) : 165f;
			float pelvisY = 0;
			// pelvisY sits 45% of the way from Pelvis_L's Z toward Coccyx's Z. Example: 10 and 20
			// give 14.5. It stays 0 when either bone is missing.
			if (_scene.BodySkin?.EmptyInAppSpace("Pelvis_L") is { } pelvis
				&& _scene.BodySkin.EmptyInAppSpace("Coccyx") is { } tail)
				pelvisY = (float)(pelvis.Z + (tail.Z - pelvis.Z) * 0.45);
			string path = "tmp_walk_loop.motion.json";
			string? walkText = await Motion.MotionLibrary.TryReadTextAsync(path);
			// Without the walk clip and its blocking_walk block, no plan is attempted and the
			// unchanged scene is returned with a note.
			if (walkText is null || JsonNode.Parse(walkText) is not JsonObject wrJ || wrJ["blocking_walk"] is not JsonObject walkJ)
			{
				notes.Add(Localization.Str.Blocking_Note("歩きの動き tmp_walk_loop が無いので段取りを解けない"));
				return (sceneJson, notes);
			}
			// The WalkCycle is identified by the clip name without the ".motion.json" suffix.
			path = "tmp_walk_loop";
			double walkLen = wrJ["length_s"]!.GetValue<double>();
			// Walk distance is scaled by RootOffsetScale, as the turn clips' end speed is below,
			// so clip travel matches the current body.
			double walkDist = walkJ["distance_m"]!.GetValue<double>() * _scene.RootOffsetScale;
			var walkProg = walkJ["progress"]!.AsArray().Select(x => x!.GetValue<double>()).ToList();
			var walkPass = walkJ["pass_phases"] is JsonArray wpp ? wpp.Select(x => x!.GetValue<double>()).ToList() : null;
			var walk = new NorroRia.Motion.Blocking.WalkCycle(path, walkLen, walkDist, walkProg, walkPass);
			var turns = new List<NorroRia.Motion.Blocking.TurnClip>();
			// 向きを変える：単発の回る振りクリップ群を読む
			float rsL = _scene.RootOffsetScale;
			bool noGo = Environment.GetEnvironmentVariable("EVSALIA_BLOCKING_NO_GO") == "1";
			// Each turn_step_ clip lacking readable JSON or a blocking_turn block is skipped.
			// Missing optional fields default to stand, phase 0, no lead or tail time, and speed
			// "normal".
			foreach (var mi in _motions.Where(m => m.Name.StartsWith("turn_step_", StringComparison.Ordinal)))
			{
				var tj = await Motion.MotionLibrary.TryReadTextAsync(mi.Name + ".motion.json");
				if (tj is null || JsonNode.Parse(tj) is not JsonObject trj || trj["blocking_turn"] is not JsonObject bk) continue;
				turns.Add(new NorroRia.Motion.Blocking.TurnClip(mi.Name,
					bk["angle_deg"]!.GetValue<double>(), trj["length_s"]!.GetValue<double>(),
					bk["steps"]!.GetValue<int>(), bk["fps"]!.GetValue<double>(),
					bk["yaw_deg"]!.AsArray().Select(x => x!.GetValue<double>()).ToList(),
					bk["lead_s"]?.GetValue<double>() ?? 0, bk["tail_s"]?.GetValue<double>() ?? 0,
					bk["start"]?.GetValue<string>() ?? "stand", bk["start_phase"]?.GetValue<double>() ?? 0,
					bk["end"]?.GetValue<string>() ?? "stand", bk["end_phase"]?.GetValue<double>() ?? 0,
					(bk["travel_m"] as JsonArray)?.Select(x => x!.GetValue<double>()).ToList(),
					(bk["end_speed_mps"]?.GetValue<double>() ?? 0) * rsL, bk["speed_name"]?.GetValue<string>() ?? "normal"));
			}
			// With no turn clips, planning still runs and the user is warned that turns will
			// slide.
			if (turns.Count == 0) notes.Add(Localization.Str.Blocking_Note("回る振り turn_step_ が無いので、立ち姿のまま回す（足が滑る）"));
			// 扉の開け閉め：単発の開ける／閉める振りクリップ群を読む
			var dclips = new List<NorroRia.Motion.Blocking.DoorClip>();
			// Door clips need a blocking_door block. Timing fields read through OptionalSeconds
			// may be absent, while the door, start and path fields are read directly.
			foreach (var mi in _motions.Where(m => m.Name.StartsWith("door_", StringComparison.Ordinal)))
			{
				var dj = await Motion.MotionLibrary.TryReadTextAsync(mi.Name + ".motion.json");
				if (dj is null || JsonNode.Parse(dj) is not JsonObject drj || drj["blocking_door"] is not JsonObject bk) continue;
				var door = bk["door"].AsObject(); var start = bk["start"].AsObject();
				dclips.Add(new NorroRia.Motion.Blocking.DoorClip(mi.Name,
					bk["kind"].GetValue<string>(), bk["hand"].GetValue<string>(),
					drj["length_s"]!.GetValue<double>(), bk["fps"].GetValue<double>(),
					bk["path"].AsArray().Select(r => (r[0].GetValue<double>(), r[1].GetValue<double>(), r[2].GetValue<double>())).ToList(),
					start["a_m"].GetValue<double>(), start["n_m"].GetValue<double>(),
					OptionalSeconds("open_at_s", bk), OptionalSeconds("release_s", bk), OptionalSeconds("close_after_s", bk),
					door["open_s"].GetValue<double>(), door["open_deg"].GetValue<double>(), door["item"]?.GetValue<string>() ?? "",
					door["handle_a_m"].GetValue<double>(), door["handle_n_m"].GetValue<double>(), door["handle_y_m"].GetValue<double>(),
					OptionalSeconds("grip_s", bk), OptionalSeconds("close_start_s", bk), OptionalSeconds("close_end_s", bk),
					(bk["handle_path"] as JsonArray)?.Select(r => (r[0].GetValue<double>(), r[1].GetValue<double>())).ToList(),
					(bk["free_edge_right"] as JsonValue)?.TryGetValue<bool>(out var fer) is true ? fer : null,
					bk["after_pass"]?["motion"]?.GetValue<string>(),
					(bk["after_pass"]?["at_s"] as JsonValue)?.TryGetValue<double>(out var aat) is true ? aat : null,
					start["from"]?.GetValue<string>() ?? "stand", (start["phase"] as JsonValue) is JsonValue pvj && pvj.TryGetValue<double>(out var pvd) ? pvd : 0,
					bk["speed_name"]?.GetValue<string>() ?? "normal"));
			}
			// 立たせる振り
			var upright = new List<NorroRia.Motion.Blocking.UprightClip>();
			// Chair-righting clips need a blocking_upright block. Their grip box fraction becomes
			// a Vector3, and build_root_scale defaults to 1.
			foreach (var mi in _motions.Where(m => m.Name.StartsWith("chair_upright_", StringComparison.Ordinal)))
			{
				var uj = await Motion.MotionLibrary.TryReadTextAsync(mi.Name + ".motion.json");
				if (uj is null || JsonNode.Parse(uj) is not JsonObject urj || urj["blocking_upright"] is not JsonObject bk) continue;
				var start = bk["start"].AsObject();
				var chair = bk["chair"].AsObject();
				var fr = chair["grip_box"]!["frac"]!.AsArray();
				upright.Add(new NorroRia.Motion.Blocking.UprightClip(mi.Name, bk["fall"].GetValue<string>(),
					bk["hand"].GetValue<string>(), urj["length_s"]!.GetValue<double>(), bk["fps"].GetValue<double>(),
					bk["path"].AsArray().Select(r => (r[0].GetValue<double>(), r[1].GetValue<double>(), r[2].GetValue<double>())).ToList(),
					start["du_m"].GetValue<double>(), start["dw_m"].GetValue<double>(), start["dyaw_deg"].GetValue<double>(),
					bk["grip_s"].GetValue<double>(), bk["rise_start_s"].GetValue<double>(), bk["rise_end_s"].GetValue<double>(),
					bk["release_s"].GetValue<double>(),
					new Vector3((float)fr[0]!.GetValue<double>(), (float)fr[1]!.GetValue<double>(), (float)fr[2]!.GetValue<double>()),
					bk["grip_path"].AsArray().Select(r => (r[0].GetValue<double>(), r[1].GetValue<double>())).ToList(),
					chair["angle_deg"].GetValue<double>(), bk["build_root_scale"]?.GetValue<double>() ?? 1));
			}
			// A scene with no positive length is planned over 600 seconds.
			double durTotal = scene.LengthSeconds > 0 ? scene.LengthSeconds : 600;
			var tin = new NorroRia.Motion.Blocking.Input(shapes, walkMin, walkMax, heightCm, pelvisY, walk,
				scene.Markers, durTotal, turns, doors, dclips, walls, upright, _scene.RootOffsetScale);
			// The clip and door lists are kept in fields so that later playback can use the same
			// data the planner saw.
			_blkUprights = upright;
			_blkDoorInfos = doors;
			var swT = Stopwatch.StartNew();
			var pl = NorroRia.Motion.Blocking.Plan(sceneJson, tin);
			_blocking = pl.Timeline;
			// Clip names with these prefixes are collected from the plan JSON, de-duplicated and
			// sorted ordinally. This fixes the hash input order no matter where the names appear.
			var refs = Regex.Matches(pl.Json, "\"((?:tmp_|turn_step_|turn_walk_|turn_go_|turn_walkgo_|door_|chair_upright_)[A-Za-z0-9_]+)\"")
				.Select(m => m.Groups[1].Value).Distinct().OrderBy(x => x, StringComparer.Ordinal);
			var sb = new System.Text.StringBuilder();
			foreach (var nm in refs)
			{
				// Names matched in the JSON but absent from the motion list add nothing to the
				// hash.
				var info = _motions.FirstOrDefault(m => m.Name == nm); if (info is null) continue;
				var ani = await Motion.MotionLibrary.LoadAniAsync(info);
				sb.Append(nm);
				// For each key, rotation X, Y, Z and position Y are appended with invariant
				// formatting at fixed precision, so tiny float noise below that precision does not
				// change the fingerprint.
				foreach (var tr in ani.Tracks) foreach (var k in tr.Keys)
					sb.Append(k.Rotation.X.ToString("0.#####", inv)).Append(k.Rotation.Y.ToString("0.#####", inv))
					  .Append(k.Rotation.Z.ToString("0.#####", inv)).Append(k.Position.Y.ToString("0.###", inv));
			}
			// Only the first 6 bytes of the SHA-256 are kept, which gives 12 hex characters.
			_blkAssetHash = System.Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())), 0, 6);
			var sb2 = new StringBuilder();
			sb2.Append($"[Blocking] 段取りを解いた（{swT.Elapsed.TotalMilliseconds.ToString("0.0", inv)}ms・{bodyId}・身長 {heightCm.ToString("0", inv)}cm・腰の骨はノードの {pelvisY.ToString("0.0", inv)}cm 後ろ・床 x {walkMin.X.ToString("0.00", inv)}〜{walkMax.X.ToString("0.00", inv)}・z {walkMin.Y.ToString("0.00", inv)}〜{walkMax.Y.ToString("0.00", inv)}）");
			foreach (var line in pl.Log) sb2.Append("\n  ").Append(line);
			// Segment and door-swing times are appended to the summary only when the planner
			// produced a timeline.
			if (_blocking is { } tlg)
			{
				foreach (var s in tlg.Segs) sb2.Append($"\n  区間 {s.Start.ToString("0.00", inv)}〜{s.End.ToString("0.00", inv)} 秒 {s.Kind}");
				foreach (var sw in tlg.Swings) sb2.Append($"\n  扉 {sw.Key} {sw.Start.ToString("0.00", inv)}〜{sw.End.ToString("0.00", inv)} 秒 {sw.FromDeg.ToString("0.#", inv)}° → {sw.ToDeg.ToString("0.#", inv)}°");
			}
			_blkPlanLog = sb2.ToString();
			Log(_blkPlanLog);
			// Planner notes are both shown to the user and logged, and the planned JSON replaces
			// the input.
			foreach (var n in pl.Notes) { notes.Add(Localization.Str.Blocking_Note(n)); Log($"[Blocking] 注: {n}"); }
			return (pl.Json, notes);
		}
	}
}
