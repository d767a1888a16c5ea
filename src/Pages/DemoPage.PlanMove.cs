/*
 * Edits the props of the current floor plan by writing per-prop JSON objects into the node from
 * PlanPropsNode, then rebuilding with RefreshPlanProps and redrawing with RefreshPlanView.
 * Selection is held in _planSel, one id, and _planMulti, the group of "prop:" ids. PlanTargetKeys
 * turns either of these into the unlocked prop keys that resize, copy and delete act on, and move
 * and turn act on a narrower subset of them. Each of those group edits first snapshots
 * _planOverrides with PushPlanUndo, so PlanUndo can swap a snapshot back and then drop ids that no
 * longer exist.
 */
using System.Globalization;
using System.Numerics;
using System.Text.Json.Nodes;
using NorroRia.Localization;
using NorroRia.Motion;

namespace NorroRia.Pages;

/// <summary>
/// まとめ編集 — 間取りの物を選び、動かす・回す・大きさを変える・写す・消す。
/// <para>直した内容は上書き（props の物ごとの JSON）に書き、1 つ戻すための写しを積む。</para>
/// </summary>
public partial class DemoPage
{
	/// <summary>物を別の物の上に置く（on ＋ offset_m）。</summary>
	private void SetOnOverride(string key, string parentKey, Vector2 w)
	{
		// The offset is worked out against the parent before anything is written, and an existing
		// override object is reused so its other fields stay as they are.
		var off = PlanOffsetOn(parentKey, w);
		var props = PlanPropsNode();
		var o = props[key] as JsonObject ?? new JsonObject();
		// The "/top" suffix matters because PlanDuplicate and PlanDelete split on '/' and read the
		// first part as the parent key.
		o["on"] = parentKey + "/top";
		o["offset_m"] = new JsonArray(Math.Round(off.X, 3), Math.Round(off.Y, 3));
		// 床から上に移した物は向きを 0 に戻す。
		if (_planRaw.TryGetValue(key, out var raw) && raw.On is null) o["yaw_deg"] = 0;
		props[key] = o;
		_planSetDirty = true;
		RefreshPlanProps();
		Log(string.Create(CultureInfo.InvariantCulture, $"[Plan] 物 {key} を {parentKey} の上に置いた（ずれ {off.X:0.000},{off.Y:0.000}）"));
	}

	/// <summary>物を床に置く（at_m ＋ yaw_deg）— on・offset_m は外す。</summary>
	private void SetFloorOverride(string key, Vector2 at, float yawDeg)
	{
		var props = PlanPropsNode();
		var o = props[key] as JsonObject ?? new JsonObject();
		// Assigning null stores an explicit JSON null under "on" and "offset_m" rather than
		// removing those properties.
		o["on"] = null;
		o["offset_m"] = null;
		o["at_m"] = new JsonArray(Math.Round(at.X, 3), Math.Round(at.Y, 3));
		// Positions are rounded to three decimals and yaw to one, so 1.23456 becomes 1.235 and
		// 12.34 becomes 12.3.
		o["yaw_deg"] = Math.Round(yawDeg, 1);
		props[key] = o;
		_planSetDirty = true;
		RefreshPlanProps();
	}

	/// <summary>置いたときの向き（無ければ 0）。</summary>
	private float PlanRelYaw(string key) => _planRaw.TryGetValue(key, out var raw) ? raw.YawDeg : 0f;

	/// <summary>上に置いた物の向きだけを書く。</summary>
	private void SetOnYaw(string key, float relYaw)
	{
		var props = PlanPropsNode();
		var o = props[key] as JsonObject ?? new JsonObject();
		// Only yaw_deg changes here, so on and offset_m are kept.
		o["yaw_deg"] = Math.Round(relYaw, 1);
		props[key] = o;
		_planSetDirty = true;
		RefreshPlanProps();
	}

	/// <summary>まとめて選べる物か — 鍵がかかっておらず、戸口でもない物。</summary>
	private bool PlanGroupable(string id)
	{
		// Ids are matched through FloorPlan.PropId. The result is false when _plan is null or
		// nothing matches, so actor ids never count as groupable.
		var prop = _plan?.Props.FirstOrDefault(p => FloorPlan.PropId(p.Key) == id);
		return prop is not null && prop.Locked is null && prop.Opening is null;
	}

	/// <summary>まとめて選ぶ（群選択）：入れるか切るか。</summary>
	internal void SetPlanMultiMode(bool on)
	{
		// Switching the mode either way also drops any pending add item and clears the card
		// selection.
		_planMultiMode = on;
		_planAddItem = null;
		_planAddCards?.Select(null);
		// 入ったら今選んでいる物を群に入れる。切ったら群の最後の物を選び、群を空にする。
		if (on)
		{
			var head = _planSel;
			// A locked selection or a doorway is left out, so the group can start empty.
			if (head is not null && PlanGroupable(head)) _planMulti.Add(head);
		}
		else if (_planMulti.Count > 0)
		{
			// The last id that _planMulti enumerates becomes the single selection before the group
			// is cleared.
			_planSel = _planMulti.Last();
			_planMulti.Clear();
		}
		Log($"[Plan] まとめて選ぶ：{(on ? "入" : "切")}（{_planMulti.Count} 個）");
		RefreshPlanView();
	}

	/// <summary>物を群に足す／群から外す。</summary>
	private void TogglePlanMulti(string id)
	{
		if (!PlanGroupable(id))
		{
			SetStatus(Str.Plan_NotGroupable(PlanName(id)), ok: true);
			Log($"[Plan] まとめて選べない：{id}");
			return;
		}

		// Remove returns false when the id is absent, so a present id is removed and an absent one
		// is added.
		if (!_planMulti.Remove(id)) _planMulti.Add(id);
		// 選んでいる物は群の最後の物にする。群が空になったら選ぶのも外す。
		_planSel = _planMulti.Count > 0 ? _planMulti.Last() : null;
		Log($"[Plan] まとめて選んだ：{string.Join(",", _planMulti)}");
		RefreshPlanView();
	}

	/// <summary>まとめて選ぶときの舞台の上のクリック：物なら足す／外す、空いたところなら群を動かす。</summary>
	private void PlanMultiTap(Vector2 w, string? hit)
	{
		// A prop hit toggles group membership and never moves the group.
		if (hit is not null && hit.StartsWith("prop:", StringComparison.Ordinal)) { TogglePlanMulti(hit); return; }
		// 人物は群に入れない。
		if (hit is not null && hit.StartsWith("actor:", StringComparison.Ordinal))
		{
			SetStatus(Str.Plan_NotGroupable(PlanName(hit)), ok: true);
			return;
		}

		// 空いたところをクリック＝群を運ぶ。
		if (_planMulti.Count > 0) PlanMoveGroup(w);
	}

	/// <summary>選べる物を全部群に入れる。</summary>
	internal void PlanSelectAll()
	{
		if (_plan is null) return;
		// The mode turns on even when nothing is groupable, and in that case _planSel ends up
		// null.
		_planMultiMode = true;
		_planMulti.Clear();
		foreach (var p in _plan.Props)
			if (PlanGroupable(FloorPlan.PropId(p.Key))) _planMulti.Add(FloorPlan.PropId(p.Key));
		_planSel = _planMulti.LastOrDefault();
		Log($"[Plan] 全部選んだ：{_planMulti.Count} 個");
		RefreshPlanView();
	}

	internal void PlanSelectNone()
	{
		// The group and selection are cleared, but _planMultiMode keeps its value.
		_planMulti.Clear();
		_planSel = null;
		_planAddItem = null;
		_planAddCards?.Select(null);
		Log("[Plan] 選ぶのをやめた");
		RefreshPlanView();
	}

	/// <summary>
	/// 直す物：群があれば群、無ければ選んでいる物 — そのうち物で、鍵のかかっていないものだけ。
	/// </summary>
	private List<string> PlanTargetKeys()
	{
		if (_plan is null) return [];
		// The group takes precedence over the single selection.
		var raw = _planMulti.Count > 0 ? _planMulti.ToList() : (_planSel is null ? new List<string>() : [_planSel]);
		// Non-prop ids, ids missing from the plan and locked props are dropped, and the Prop.Key
		// values are returned rather than the ids. For example, the group {prop:a (locked),
		// prop:b} yields only b's key.
		return raw.Where(id => id.StartsWith("prop:", StringComparison.Ordinal)).Select(id => _plan!.Props.FirstOrDefault(p => FloorPlan.PropId(p.Key) == id))
			.Where(p => p is not null && p!.Locked is null).Select(p => p!.Key).ToList()!;
	}

	/// <summary>動かす群とその真ん中 — 上に置いた物（on）と戸口の物は外す。</summary>
	private (List<FloorPlan.Prop> group, Vector2 center) PlanGroup()
	{
		var keys = PlanTargetKeys();
		// Props stacked with on and doorway props are excluded. The center is the mean of the
		// remaining centers, so (0,0), (2,0) and (1,3) give (1,1).
		var group = _plan!.Props.Where(p => keys.Contains(p.Key) && p.On is null && p.Opening is null).ToList();
		var center = group.Count == 0 ? Vector2.Zero : group.Aggregate(Vector2.Zero, (s, p) => s + p.Center) / group.Count;
		return (group, center);
	}

	/// <summary>
	/// 群を動かす — 真ん中からの形を保ったまま、真ん中をクリックした先へ。各物は床の内に収める。
	/// </summary>
	internal void PlanMoveGroup(Vector2 w)
	{
		if (_plan is null) return;
		var (group, center) = PlanGroup();
		if (group.Count == 0) return;
		// The snapshot is taken only after the empty check, so a click that changes nothing uses
		// no undo slot.
		PushPlanUndo();
		// The target is clamped, then each prop is clamped on its own, so a group pushed against
		// the floor edge can lose its shape. For example, center (1,1) clicked at (3,1) gives a
		// delta of (2,0).
		var delta = _plan.ClampToFloor(w) - center;
		// WriteAt does not refresh, so a single RefreshPlanProps follows the loop.
		foreach (var p in group) WriteAt(p.Key, _plan.ClampToFloor(p.Center + delta), p.YawDeg);
		RefreshPlanProps();
		Log(string.Create(CultureInfo.InvariantCulture, $"[Plan] まとめて動かした {group.Count} 個：真ん中 ({center.X:0.00},{center.Y:0.00}) → ({center.X + delta.X:0.00},{center.Y + delta.Y:0.00})"));
		RefreshPlanView();
	}

	/// <summary>群を回す — 座標は真ん中を中心に回し、向きも回す。</summary>
	private void PlanTurnGroup(float dDeg)
	{
		if (_plan is null) return;
		var (group, center) = PlanGroup();
		if (group.Count == 0) return;
		PushPlanUndo();
		var r = dDeg * MathF.PI / 180f;
		var cos = MathF.Cos(r);
		var sin = MathF.Sin(r);
		foreach (var p in group)
		{
			var off = p.Center - center;
			// With dDeg = 90, cos is 0 and sin is 1, so the offset (1,0) becomes (0,-1) and each
			// yaw grows by 90.
			var at = center + new Vector2(off.X * cos + off.Y * sin, -off.X * sin + off.Y * cos);
			WriteAt(p.Key, _plan.ClampToFloor(at), NormalizeYaw(p.YawDeg + dDeg));
		}
		RefreshPlanProps();
		Log(string.Create(CultureInfo.InvariantCulture, $"[Plan] まとめて回した {group.Count} 個：{dDeg:+0;-0}°（真ん中 {center.X:0.00},{center.Y:0.00}）"));
		RefreshPlanView();
	}

	/// <summary>床の物の位置（at_m）と向き（yaw_deg）を上書きに書く。</summary>
	private void WriteAt(string key, Vector2 at, float yawDeg)
	{
		// Does not push undo, refresh, or touch on and offset_m, so callers must handle those.
		var props = PlanPropsNode();
		var o = props[key] as JsonObject ?? new JsonObject();
		o["at_m"] = new JsonArray(Math.Round(at.X, 3), Math.Round(at.Y, 3));
		o["yaw_deg"] = Math.Round(yawDeg, 1);
		props[key] = o;
		_planSetDirty = true;
	}

	/// <summary>物の大きさをまとめて切り替える — その大きさを持つ物だけ。位置は動かさない。</summary>
	internal void PlanSetSize(string size)
	{
		// Only props whose _planItems entry lists the requested size are changed. When none do,
		// the method returns before taking an undo snapshot.
		var keys = PlanTargetKeys().Where(k => _planItems.TryGetValue(k, out var it) && it.Sizes.ContainsKey(size)).ToList();
		if (keys.Count == 0) return;
		PushPlanUndo();
		var props = PlanPropsNode();
		foreach (var k in keys)
		{
			var o = props[k] as JsonObject ?? new JsonObject();
			o["size"] = size;
			props[k] = o;
		}
		_planSetDirty = true;
		RefreshPlanProps();
		Log("[Plan] 大きさ " + size + "：" + string.Join(",", keys));
		RefreshPlanView();
	}

	/// <summary>
	/// 写す — 元の物を写し、少しずらして置く（上に置いた物はずれ、壁の物は壁沿い、床の物は床の上）。
	/// 写した鍵を返す。
	/// </summary>
	internal List<string> PlanDuplicate()
	{
		var fork = new List<string>();
		if (_plan is null) return fork;
		var keys = PlanTargetKeys();
		if (keys.Count == 0) return fork;
		// 物は 40 個まで。
		if ((_plan.Props.Count + keys.Count) > 40)
		{
			SetStatus(Str.Plan_TooMany(40), ok: true);
			return fork;
		}
		// Each copy starts from the stage set's own props JSON, and its position fields are
		// overwritten afterwards.
		if (_setCatalog!.Resolve(EffectiveSetRef(_player?.Source)).Item1?.Raw["props"] is not JsonObject src) return fork;
		PushPlanUndo();
		var rename = new Dictionary<string, string>(StringComparer.Ordinal);
		var props = PlanPropsNode();
		// 親を先に写す — 子が親の写しの上に乗れるように。
		foreach (var key in keys.OrderBy(PlanLevel))
		{
			// Keys that lack a source object or a _planRaw entry are skipped and do not appear in
			// the result.
			if (src[key] is not JsonObject copy || !_planRaw.TryGetValue(key, out var ep)) continue;
			var dup = (JsonObject)copy.DeepClone();
			var nk = NewPropKey(ep.Item);
			props[nk] = dup;
			// rename maps each original key to its copy so that later children can be redirected.
			rename[key] = nk;
			if (ep.On is { } onRef)
			{
				var parts = onRef.Split('/');
				// When the parent was also copied, "a/top" becomes "<copy of a>/top" and the
				// offset is kept. Otherwise the copy stays on the original parent, shifted 0.12
				// along X.
				if (rename.TryGetValue(parts[0], out var np)) dup["on"] = np + "/" + parts[1];
				else dup["offset_m"] = new JsonArray(Math.Round(ep.OffsetXM + 0.12f, 3), Math.Round(ep.OffsetZM, 3));
			}
			else if (ep.Wall is not null) dup["along_m"] = Math.Round(ep.AlongM + PlanCopyShiftWallM, 2);
			else
			{
				// Floor copies move by PlanCopyShiftM along X and are clamped to the floor.
				var at = _plan.ClampToFloor(new Vector2(ep.XM + PlanCopyShiftM, ep.ZM));
				dup["at_m"] = new JsonArray(Math.Round(at.X, 3), Math.Round(at.Y, 3));
			}
			fork.Add(nk);
		}

		_planSetDirty = true;
		RefreshPlanProps();
		_planMulti.Clear();
		// A single copy becomes the plain selection. Several copies turn on group mode and form
		// the new group, with the last copy selected.
		if (fork.Count > 1)
		{
			_planMultiMode = true;
			foreach (var k in fork) _planMulti.Add(FloorPlan.PropId(k));
		}
		_planSel = fork.Count > 0 ? FloorPlan.PropId(fork[^1]) : null;
		Log("[Plan] 写した：" + string.Join(",", rename.Select(r => $"{r.Key}→{r.Value}")));
		RefreshPlanView();
		return fork;
	}

	/// <summary>消す（上に置いてある物も）。消した鍵を返す。</summary>
	internal List<string> PlanDelete()
	{
		var removed = new List<string>();
		if (_plan is null) return removed;
		var keys = PlanTargetKeys();
		if (keys.Count == 0) return removed;
		PushPlanUndo();
		var gone = new HashSet<string>(keys, StringComparer.Ordinal);
		for (var grew = true; grew;)
		{
			grew = false;
			foreach (var p in _plan.Props)
			{
				var parent = p.On?.Split('/')[0];
				// Props resting on a deleted parent are deleted with it.
				if (parent is not null && gone.Contains(parent) && gone.Add(p.Key)) grew = true;
			}
		}
		var props = PlanPropsNode();
		// Each deleted key receives a JSON null in the overrides node.
		foreach (var g in gone) { props[g] = null; removed.Add(g); }
		_planSetDirty = true;
		_planMulti.Clear();
		_planSel = null;
		RefreshPlanProps();
		Log("[Plan] 消した：" + string.Join(",", removed));
		RefreshPlanView();
		return removed;
	}

	// ── 1 つ戻す — 直した内容の写しを積む（20 まで）──
	private void PushPlanUndo()
	{
		// The deep clone keeps the snapshot separate from later edits. Only 20 are kept, and the
		// oldest is dropped first.
		_planUndo.Add((JsonObject)_planOverrides.DeepClone());
		if (_planUndo.Count > 20) _planUndo.RemoveAt(0);
	}

	internal bool PlanUndo()
	{
		if (_planUndo.Count == 0) return false;
		// The snapshot object itself becomes the live overrides and is removed from the stack.
		_planOverrides = _planUndo[^1];
		_planUndo.RemoveAt(_planUndo.Count - 1);
		_planSetDirty = true;
		RefreshPlanProps();       // 戻した内容で作り直す
		// 戻した床に無い物は群からも選ぶのからも外す。
		var have = _plan?.Props.Select(p => FloorPlan.PropId(p.Key)).ToHashSet() ?? [];
		_planMulti.RemoveWhere(id => !have.Contains(id));
		if (_planSel is { } sel && sel.StartsWith("prop:", StringComparison.Ordinal) && !have.Contains(sel)) _planSel = null;
		Log($"[Plan] 1 つ戻した（残り {_planUndo.Count}）：{_planOverrides.ToJsonString()}");
		RefreshPlanView();
		return true;
	}
}
