/*
 * Builds moving collision boxes for props and doors, frame by frame, and uses them for the cloth
 * bake. BuildBlockingBoxes fills _blkBoxes from the blocking timeline, the stand place and the
 * lift at each frame. The other three methods only read that list: BlockingBakeKey turns it into a
 * cache key, BlockingWalls turns it into triangle walls for the baker, and LogBlockingClothCheck
 * tests baked cloth points against it. BuildBlockingBoxes must run first, because the key method
 * assumes _blkBoxes is set.
 */
namespace NorroRia.Pages;

using System.Globalization;
using System.Numerics;
using System.Text;
using CommunityToolkit.Maui.Storage;
using NorroRia.Bake;
using NorroRia.Motion;
using static NorroRia.Motion.Blocking;
using static NorroRia.Motion.WallMount;
using NorroRia.Rbfx;

partial class DemoPage
{
	// 布の相手になる箱を、持ち物と扉ごとに、コマごとの位置と向きで作る。位置は体の座標（cm）で持つ。
	void BuildBlockingBoxes()
	{
		// Clearing the list first means that an early return leaves no boxes, so BlockingWalls
		// then adds none.
		_blkBoxes = null;
		var tl = _blocking;
		if (tl is null || _player is null)
		{
			return;
		}

		var lead = PoseLeadInFrames;
		// Frames with index below lead all use t = 0. For example, lead 30 and a 2 s scene give 30
		// + 120 + 1 = 151 frames, and frame 90 maps to t = 1.0 s.
		var frames = lead + (int)Math.Round(_player.LengthSeconds * 60d) + 1; // 場面の終わりの後へ 1 コマだけ余分に
		var boxes = new List<(string Name, Vector3[] Pos, Vector3[][] Rot, Vector3 Half)>();
		foreach (var shape in _blockingShapes!.Where(s => s.Boxes.Count > 0))
		{
			// 箱の向きは BoxYawDeg の分だけ回し、倒れる持ち物ならその回転も重ねる。
			var boxAxis = shape.BoxYawDeg * MathF.PI / 180f;
			// These are the box's local X, Y and Z axes after the yaw turn about Y; each frame
			// rotates them further.
			var axis = new[] { new Vector3(MathF.Cos(boxAxis), 0, -MathF.Sin(boxAxis)), Vector3.UnitY, new Vector3(MathF.Sin(boxAxis), 0, MathF.Cos(boxAxis)) };
			// Only the first fall whose PropKey matches is used; a prop with no fall keeps its
			// boxes fixed relative to the world.
			var fall = tl.Falls.FirstOrDefault(f => f.PropKey == shape.Key);
			foreach (var (name, local, half) in shape.Boxes)
			{
				var pos = new Vector3[frames];
				var rot = new Vector3[frames][];
				var center = local;
				if (name == "seat")
				{
					// この椅子の座面を、計った分だけ下げる。
					center.Y -= SeatLoweredFor(shape.Key) / Cm;
				}
				for (var f = 0; f < frames; f++)
				{
					var t = Math.Max(0, (f - lead) / 60d);
					var place = BlockingPlace(t);
					// いま立っている高さから、持ち上げた分を下げる
					var sole = _blkSoleRest - (float)BlockingLift(t);
					var offset = fall is { } ? fall.Move(center, t) : center;
					var q = fall?.RotationAt(t) ?? Quaternion.Identity;
					pos[f] = SitPlan.WorldToBodyCm(offset, place, sole);
					// 座標に合わせた時と同じに、横の座標を鏡に返す
					var yaw = place.YawDeg * MathF.PI / 180f;
					var pc = MathF.Cos(yaw);
					var ps = MathF.Sin(yaw);
					rot[f] =
					[
						.. axis.Select(a =>
						{
							var b = Vector3.Transform(a, q);
							var x = b.X * pc - b.Z * ps;
							var z = b.X * ps + b.Z * pc;
							// Each axis is rotated by the fall, then turned by the stand yaw, then
							// X is negated. The mirror makes the axes agree with the positions
							// from WorldToBodyCm.
							return new Vector3(-x, b.Y, z);
						}),
					];
				}
				// Box names are "propKey/boxName". The half size is scaled by 50 here, so later
				// readers use the scaled value as-is.
				boxes.Add((shape.Key + "/" + name, pos, rot, half * 50f));
			}
		}

		// 扉：枠は動かず、扉の板（Leaf）だけが軸の周りを DoorRotation の分だけ回る。
		foreach (var door in _blkDoors)
		{
			var (key, center, _, parts) = door;
			// The door centre's X and Y become the hinge point's X and Z in the floor plane, at
			// height 0.
			var pivot = new Vector3(center.X, 0, center.Y);
			foreach (var part in parts)
			{
				var partYaw = part.YawDeg * MathF.PI / 180f;
				var partCos = MathF.Cos(partYaw);
				var partSin = MathF.Sin(partYaw);
				var axis = new[] { new Vector3(partCos, 0, -partSin), Vector3.UnitY, new Vector3(partSin, 0, partCos) };
				var pos = new Vector3[frames];
				var rot = new Vector3[frames][];
				for (var f = 0; f < frames; f++)
				{
					var t = Math.Max(0, (f - lead) / 60d);
					var place = BlockingPlace(t);
					var sole = _blkSoleRest - (float)BlockingLift(t);
					var q = part.Leaf ? DoorRotation(door, t) : Quaternion.Identity;
					// Only leaf parts swing their centre about the pivot; frame parts use the
					// identity and stay in place in the world.
					var offset = pivot + Vector3.Transform(part.Center - pivot, q);
					pos[f] = SitPlan.WorldToBodyCm(offset, place, sole);
					var yaw = place.YawDeg * MathF.PI / 180f;
					var pc = MathF.Cos(yaw);
					var ps = MathF.Sin(yaw);
					rot[f] =
					[
						.. axis.Select(a =>
						{
							var b = Vector3.Transform(a, q);
							var x = b.X * pc - b.Z * ps;
							var z = b.X * ps + b.Z * pc;
							return new Vector3(-x, b.Y, z);
						}),
					];
				}
				boxes.Add((key + "/" + part.Name, pos, rot, part.Size * 50f));
			}
		}

		_blkBoxes = boxes;
		Log($"[Blocking] 布の相手の箱 {boxes.Count} 個（毎フレーム {frames} フレーム、助走 {lead}。うち扉と枠 {_blkDoors.Sum(d => d.Item4.Count)}）");
		// 全部の箱の位置と向きと大きさをまとめた指紋を記録に出す。
		using (var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256))
		{
			foreach (var (_, pos, rot, half) in boxes)
			{
				// Raw Vector3 bytes are hashed, so any float change, however small, changes the
				// logged print.
				hash.AppendData(System.Runtime.InteropServices.MemoryMarshal.AsBytes(pos.AsSpan()));
				foreach (var r in rot)
				{
					hash.AppendData(System.Runtime.InteropServices.MemoryMarshal.AsBytes(r.AsSpan()));
				}
				hash.AppendData(System.Runtime.InteropServices.MemoryMarshal.AsBytes(new[] { half }.AsSpan()));
			}
			Log("[Blocking] 座面の箱を下げる（" + (SeatLowerSceneWide ? "場面全体の最大" : "椅子ごと") + "）：" +
				(_blkSeatLowered.Count == 0 ? "座る区間なし" : string.Join("・", _blkSeatLowered.Select(kv => string.Create(CultureInfo.InvariantCulture, $"{kv.Key} {SeatLoweredFor(kv.Key):0.00}cm")))) +
				"／箱の指紋 " + Convert.ToHexString(hash.GetHashAndReset(), 0, 8));
		}
	}

	// 焼いた布の控えに使う骨組みの指紋。箱ごとの大きさと、EdgeWatchFrames コマおきの位置と向きから作る。
	// 長さは 16 桁（64bit）。
	string BlockingBakeKey()
	{
		// The "blk1:" prefix sits both inside the hashed text and on the returned key.
		var sb = new StringBuilder("blk1:");
		foreach (var (name, pos, rot, half) in _blkBoxes!)
		{
			sb.Append(name).Append(string.Create(CultureInfo.InvariantCulture, $"{half.X:0.###},{half.Y:0.###},{half.Z:0.###}"));
			// Only every EdgeWatchFrames-th frame is sampled, starting at 0. Motion between
			// samples, or below the printed rounding, leaves the key unchanged.
			for (var f = 0; f < pos.Length; f += EdgeWatchFrames)
			{
				sb.Append(string.Create(CultureInfo.InvariantCulture, $";{pos[f].X:0.0},{pos[f].Y:0.0},{pos[f].Z:0.0},{rot[f][0].X:0.000},{rot[f][0].Z:0.000},{rot[f][1].Y:0.000}"));
			}
		}
		var hash = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
		// The asset hash is appended outside the hash, so different assets give different keys
		// even when the boxes match.
		return "blk1:" + Convert.ToHexString(hash, 0, 8) + ":tmp" + _blkAssetHash;
	}

	// 骨組みの箱を、コマごとに 8 個の点と 12 枚の三角の面を持つ動く壁にして、焼く布の当たり判定に足す。
	IReadOnlyList<GarmentBaker.Wall> BlockingWalls()
	{
		var walls = new List<GarmentBaker.Wall>();
		if (_blkBoxes is null)
		{
			return walls;
		}
		foreach (var (name, pos, rot, half) in _blkBoxes)
		{
			const int verts = 8;
			float[] xyz = new float[pos.Length * verts * 3];
			for (var f = 0; f < pos.Length; f++)
			{
				for (var corner = 0; corner < verts; corner++)
				{
					// Bits 0, 1 and 2 of the corner index choose the sign along axes 0, 1 and 2.
					// For example, corner 5 (binary 101) is +X, −Y, +Z.
					var p = pos[f] + rot[f][0] * ((corner & 1) != 0 ? half.X : -half.X)
						+ rot[f][1] * ((corner & 2) != 0 ? half.Y : -half.Y)
						+ rot[f][2] * ((corner & 4) != 0 ? half.Z : -half.Z);
					xyz[(f * verts + corner) * 3] = p.X;
					xyz[(f * verts + corner) * 3 + 1] = p.Y;
					xyz[(f * verts + corner) * 3 + 2] = p.Z;
				}
			}
			// Each group of four lists the corners of one face in order around its edge, and each
			// face is split into two triangles sharing the first corner.
			int[][] quads = [[0, 2, 3, 1], [4, 5, 7, 6], [0, 1, 5, 4], [2, 6, 7, 3], [0, 4, 6, 2], [1, 3, 7, 5]];
			// 面の表裏は、最初のコマで箱の中心から外へ向くように決める
			var tris = new List<uint>();
			var vertsV = Enumerable.Range(0, verts).Select(i => new Vector3(xyz[i * 3], xyz[i * 3 + 1], xyz[i * 3 + 2])).ToArray();
			foreach (var q in quads)
			{
				var a = vertsV[q[0]];
				var b = vertsV[q[1]];
				var c = vertsV[q[2]];
				var centre = (vertsV[q[0]] + vertsV[q[1]] + vertsV[q[2]] + vertsV[q[3]]) / 4;
				// If the face normal already points away from pos[0], the order is kept; otherwise
				// it is reversed. Every frame uses the same corner bits, so the choice made on
				// frame 0 holds for all frames.
				int[] order = Vector3.Dot(Vector3.Cross(b - a, c - a), centre - pos[0]) > 0f ? [q[0], q[1], q[2], q[0], q[2], q[3]] : [q[0], q[2], q[1], q[0], q[3], q[2]];
				tris.AddRange(order.Select(i => (uint)i));
			}
			walls.Add(new GarmentBaker.Wall(new BakeData(xyz, pos.Length, 0, verts, 1f / 60f, tris.ToArray()), false, null, -1));
		}
		Log($"[Blocking] 布の相手に動く箱 {walls.Count} 個を足す");
		return walls;
	}

	// 焼いた布の点が、布の相手の箱の中に入っていないかを、コマごとに数えて記録する。布ごとに、
	// いちばん多く入ったコマと、いちばん深く入った箱を出す。
	void LogBlockingClothCheck(IReadOnlyDictionary<string, BakeData>? bakes)
	{
		if (_blkBoxes is null || bakes is null)
		{
			return;
		}
		var ic = CultureInfo.InvariantCulture;
		foreach (var (type, bake) in bakes)
		{
			var worst = 0; // いちばん多く入った点の数と、そのコマ
			var worstFrame = -1;
			var deepest = 0f; // いちばん深く入った深さ（cm）と、その箱
			var deepestProp = "";
			var byProp = new Dictionary<string, (int Count, int Frame, float Depth, int DepthFrame)>(StringComparer.Ordinal);
			// Frames before the bake's own LeadIn are skipped, and reported frames count from the
			// end of that lead-in.
			for (var f = bake.LeadIn; f < bake.Frames; f++)
			{
				var xyz = bake.Frame(f);
				var count = 0;
				var frameByProp = new Dictionary<string, (int Count, float Depth)>(StringComparer.Ordinal);
				for (var v = 0; v < bake.Verts; v++)
				{
					var p = new Vector3(xyz[v * 3], xyz[v * 3 + 1], xyz[v * 3 + 2]);
					foreach (var (key, pos, rot, half) in _blkBoxes)
					{
						// A cloth frame past the box track's end is not tested against that box.
						if (f >= pos.Length)
						{
							continue;
						}
						var d = p - pos[f];
						var lx = Math.Abs(Vector3.Dot(d, rot[f][0]));
						var ly = Math.Abs(Vector3.Dot(d, rot[f][1]));
						var lz = Math.Abs(Vector3.Dot(d, rot[f][2]));
						// The point is projected onto the box's three axes. It counts as inside
						// only if it is strictly within the half size on all three.
						if (lx < half.X && ly < half.Y && lz < half.Z)
						{
							count++;
							// The depth is the distance to the nearest face. For example, half
							// (10,5,8) and offsets (9,1,2) give min(1,4,6) = 1.
							var depth = MathF.Min(half.X - lx, MathF.Min(half.Y - ly, half.Z - lz));
							if (depth > deepest)
							{
								deepest = depth;
								deepestProp = key;
							}
							var had = frameByProp.GetValueOrDefault(key);
							frameByProp[key] = (had.Count + 1, Math.Max(had.Depth, depth));
							// A point is counted once, against the first box in list order that
							// holds it, so later boxes it also sits in are not counted.
							break;
						}
					}
				}
				// The strict comparison keeps the earliest frame when later frames only tie.
				if (count > worst)
				{
					worst = count;
					worstFrame = f - bake.LeadIn;
				}
				foreach (var (key, (n0, n1)) in frameByProp)
				{
					var had = byProp.GetValueOrDefault(key);
					// Count and depth are tracked apart, so a box's peak count frame and its
					// deepest frame can differ.
					if (n0 > had.Count)
					{
						had.Count = n0;
						had.Frame = f - bake.LeadIn;
					}
					if (n1 > had.Depth)
					{
						had.Depth = n1;
						had.DepthFrame = f - bake.LeadIn;
					}
					byProp[key] = had;
				}
			}
			foreach (var (key, had) in byProp.OrderBy(x => x.Key, StringComparer.Ordinal))
			{
				Log(string.Create(ic, $"[Blocking]   {type} の点が {key} の中：最大 {had.Count} 点（{had.Frame / 60d:0.00} 秒）・最深 {had.Depth:0.00}cm（{had.DepthFrame / 60d:0.00} 秒）"));
			}
			// If no point is ever inside, this reports 0 points, frame −1 and the box name "なし".
			Log(string.Create(ic, $"[Blocking] 布の点が箱の中 {type}：最大 {worst} 点（場面のフレーム {worstFrame}・{worstFrame / 60d:0.00} 秒）・最深 {deepest:0.00}cm（{(deepestProp.Length > 0 ? deepestProp : "なし")}）"));
		}
	}
}
