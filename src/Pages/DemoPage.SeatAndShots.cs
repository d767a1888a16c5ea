/*
 * Helpers of the first half that no other file holds: the motion sync check's smallest movement
 * per track and the angle between two head directions, the broken-scene notice of the record
 * panel, the stills taken and the frame table begun while a scene opens, and the seat parts of the bake key and of the
 * baker (the seat box the skirt drapes over, the garments the seat pulls), and the garment layers
 * that the bake checks measure.
 */
using System.Numerics;
using NorroRia.Bake;
using NorroRia.Motion;
using NorroRia.Rbfx;

namespace NorroRia.Pages;

public partial class DemoPage
{
	/// <summary>演技の目視チェックで「動いた」とみなす最小の動き（頭は度、ほかは cm）。</summary>
	private static double SyncMinCm(string track) => track switch
	{
		"head" => 5.0,
		"full_body" => 3.0,
		_ => 4.0,
	};

	/// <summary>確認用の測り方。</summary>
	private static class VerifyTools
	{
		/// <summary>2 つの向きの間の角度（度）。deadDeg までの揺れは 0 とする。</summary>
		public static float Angle(Vector3 a, Vector3 b, float deadDeg)
		{
			float la = a.Length(), lb = b.Length();
			if (la < 1e-6f || lb < 1e-6f) return 0f;
			float cos = Math.Clamp(Vector3.Dot(a, b) / (la * lb), -1f, 1f);
			float deg = MathF.Acos(cos) * 180f / MathF.PI;
			return Math.Max(0f, deg - deadDeg);
		}
	}

	/// <summary>こわれた場面を選んだ時：理由を知らせに出す（録音の板は開かない）。</summary>
	private void SceneUnfit(string reason) => SetStatus(reason, false);

	/// <summary>開く途中の様子を記す（画は LoadShotsDir があるときだけ撮る）。LogLoadStateAsync がする。</summary>
	private Task LoadShotAsync(string label, string? actorId = null, SceneAssembler? sc = null)
		=> LogLoadStateAsync(label, sc, actorId);

	/// <summary>座面に引かれて垂れる服（スカートとワンピース）。</summary>
	private static bool SeatPulls(string garment) => garment == "skirt" || GarmentKinds.IsDress(garment);

	/// <summary>焼きの鍵に足す、座面に引かれる服の印（軽いときと座らないときは空）。</summary>
	private string SitPullKey(IReadOnlyList<string> garments, bool light)
	{
		if (light || _sit == null) return "";
		var pulled = garments.Where(SeatPulls).ToList();
		return pulled.Count == 0 ? "" : "|pull:" + string.Join("+", pulled);
	}

	/// <summary>スカートを垂らす座面の箱（cm の最小・最大の角）。座面が無い・軽い・垂れる服が無いときは null。</summary>
	private (Vector3 Min, Vector3 Max)? SeatDrapeBox(IReadOnlyList<string> garments, bool light)
	{
		if (light || !SeatDrape.On || _sit == null || !garments.Any(SeatPulls)) return null;
		if (_sitBoxes.Where(b => b.Name == "seat").Select(b => (SitPlan.Box?)b).FirstOrDefault() is not { } seat) return null;
		return (seat.CenterCm - seat.SizeCm * 0.5f, seat.CenterCm + seat.SizeCm * 0.5f);
	}

	/// <summary>
	/// 焼いた服を、内から外の順（衣服の並びのまま）に確かめの層にする。焼きの無い服は飛ばす。
	/// 計画があれば、膨らみ袖の点を縁とみなさない（PuffSeamNotEdge）・noPuffRim なら外す、
	/// フリルのワンピースには首の余白を付ける。
	/// </summary>
	private static List<BakeCheck.Layer> BakeLayers(IEnumerable<string> garments, IReadOnlyDictionary<string, BakeData> bakes,
		LightGarments.LivePlan? plan = null, bool? noPuffRim = null)
	{
		var layers = new List<BakeCheck.Layer>();
		foreach (var g in garments)
		{
			if (!bakes.TryGetValue(g, out var bake)) continue;
			var gp = plan is null ? null : plan.IndexOf(g) is var i and >= 0 ? plan.Garments[i] : null;
			IReadOnlySet<int>? puff = gp is { PuffMap.Length: > 0 } ? gp.PuffMap.ToHashSet() : null;
			double? neck = gp != null && g == "frill_dress" && BakeCheck.FrillNeckMarginCm > 0 ? BakeCheck.FrillNeckMarginCm : null;
			layers.Add(new BakeCheck.Layer(g, bake, BakeCheck.PuffSeamNotEdge ? puff : null, neck, noPuffRim == true ? puff : null));
		}
		return layers;
	}

	// 開き終えた時のフレームの番号（開く途中の表が無ければ -1）。
	private int _loadFramesOpenedFrame = -1;

	/// <summary>場面を開く間に描いたフレームの表を始める（LoadFramesDir があるときだけ）。</summary>
	private void LoadFramesBegin(string sceneId)
	{
		_loadFramesOpenedFrame = -1;
		if (LoadFramesDir is null) return;
		Directory.CreateDirectory(LoadFramesDir);
		_loadFramesOn = true;
		_loadFramesScene = sceneId;
		_loadFrameN = 0;
		_loadFramesImages = 0;
		_loadFrameRows = ["frame\tms\twhat\twho\tbare"];
		SceneAssembler.DrawProbeOn = true;
		Log($"[LoadFrames] {sceneId}：開く間のフレームを記録する → {LoadFramesDir}");
	}

	/// <summary>開き終えた：そのフレームの番号を残す（表はこの後の数フレームまで続ける）。</summary>
	private void LoadFramesOpened()
	{
		if (!_loadFramesOn) return;
		_loadFramesOpenedFrame = _loadFrameN;
		Log($"[LoadFrames] {_loadFramesScene}：開き終えた（フレーム {_loadFrameN}）");
	}
}
