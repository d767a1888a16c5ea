/*
 * Bakes a square face texture from one front photo and its landmark JSON. ReadCapture turns the
 * landmarks into mesh-space and photo-pixel points, and Bake then votes on which sign of the
 * normal's Z faces the camera. Bake estimates a skin colour when the hair test is on, and samples
 * the photo back into every kept UV triangle. It then cancels rejected texels, averages the rest,
 * pull-push fills the face mask and grows a gutter outward. The three Lazy tables depend only on
 * the mesh topology, so they are built once and shared by all calls. BakeCaptureDirectoryAsync
 * chains reading, baking and writing, and times each stage.
 */
using System.Numerics;
using System.Diagnostics;
using System.Text.Json;

using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Image = SixLabors.ImageSharp.Image;

namespace NorroRia;

/// <summary>
/// 正面写真と顔のランドマークから、顔メッシュの UV へテクスチャを焼く。
/// 方式はテクスチャ空間の逆投影で、三角形ごとに写真の画素を双線形で取る。
/// 斜めの三角形・写真の外・口の開口は捨て、輪郭に近い所では髪など肌以外の画素を除き、
/// 残った穴は Pull-Push で埋めて顔の外側へ広げる。
/// </summary>
public static class FrontTextureBaker
{
	/// <summary>焼いたテクスチャの PNG。</summary>
	public const string TextureFileName = "face_texture_front.png";

	/// <summary>入力・設定・判定結果を書いた JSON。</summary>
	public const string MetadataFileName = "face_texture_front.json";

	/// <summary>三角形ごとの判定図。</summary>
	public const string DecisionFileName = "face_texture_front_decision.png";

	/// <summary>アトラス・焼いたテクスチャ・判定図を横に並べた比較図。</summary>
	public const string ComparisonFileName = "face_texture_front_vs_atlas.png";

	/// <summary>正面との cos がこれより小さい三角形は斜めとして使わない。</summary>
	public const double DefaultDiscardCos = 0.35;

	/// <summary>
	/// Size of every per-landmark array. JSON indices outside 0..467 are dropped, and every
	/// topology index must fall below this value.
	/// </summary>
	private const int LandmarkCount = 468;

	/// <summary>顔の輪郭のランドマーク。</summary>
	private static readonly int[] s_faceOval =
	[
		10, 338, 297, 332, 284, 251, 389, 356, 454, 323, 361, 288, 397, 365, 379, 378,
		400, 377, 152, 148, 176, 149, 150, 136, 172, 58, 132, 93, 234, 127, 162, 21,
		54, 103, 67, 109,
	];

	/// <summary>唇の内側の輪。3 頂点ともここにある三角形は口の開口とみなす。</summary>
	private static readonly int[] s_lipsInner =
	[
		78, 191, 80, 81, 82, 13, 312, 311, 310, 415, 308, 324, 318, 402, 317, 14, 87, 178, 88, 95,
	];

	/// <summary>眉のランドマーク。眉に掛かる三角形は髪の判定から外す。</summary>
	private static readonly int[] s_eyebrows =
	[
		46, 53, 52, 65, 55, 70, 63, 105, 66, 107, 276, 283, 282, 295, 285, 300, 293, 334, 296, 336,
	];

	/// <summary>肌の色を取るサンプル点（両頬と額）。</summary>
	private static readonly int[] s_skinSampleLandmarks = [50, 280, 151];

	/// <summary>
	/// 三角形ごとの輪郭からのリング距離（輪郭は 0、内側へ増える）。
	/// メッシュの隣接をたどる幅優先探索で測り、三角形の値は 3 頂点の最小。
	/// </summary>
	private static readonly Lazy<int[]> TriangleRingsFromOval = new(() =>
	{
		// 隣接はメッシュの三角形から作る。
		int[] triangles = FaceMeshTopology.TriangleIndices.ToArray();
		// Adjacency lists per landmark. An edge shared by two triangles is added twice, which only
		// makes the search look at an already visited node again.
		List<int>[] neighbors = new List<int>[LandmarkCount];
		for (int i = 0; i < LandmarkCount; i++)
		{
			neighbors[i] = [];
		}
		// The t + 2 < Length test stops at a trailing incomplete triple instead of reading past
		// the array.
		for (int t = 0; t + 2 < triangles.Length; t += 3)
		{
			int a = triangles[t], b = triangles[t + 1], c = triangles[t + 2];
			neighbors[a].Add(b);
			neighbors[a].Add(c);
			neighbors[b].Add(a);
			neighbors[b].Add(c);
			neighbors[c].Add(a);
			neighbors[c].Add(b);
		}

		// int.MaxValue marks a landmark as unreached. Landmarks never connected to the oval keep
		// this value, so a triangle made only of them never falls within HairTestMaxRing.
		int[] ring = [.. Enumerable.Repeat(int.MaxValue, LandmarkCount)];
		Queue<int> frontier = new();
		// All oval landmarks start at ring 0 together, so the breadth-first search gives each
		// landmark its hop count to the nearest oval point.
		foreach (int seed in s_faceOval)
		{
			ring[seed] = 0;
			frontier.Enqueue(seed);
		}

		while (frontier.Count > 0)
		{
			int current = frontier.Dequeue();
			foreach (int next in neighbors[current])
			{
				// The first visit wins, and in breadth-first order that is already the shortest
				// hop count.
				if (ring[next] == int.MaxValue)
				{
					ring[next] = ring[current] + 1;
					frontier.Enqueue(next);
				}
			}
		}

		int[] triangleRings = new int[triangles.Length / 3];
		for (int i = 0; i < triangleRings.Length; i++)
		{
			// A triangle takes its smallest vertex ring, so one vertex on the oval makes the whole
			// triangle ring 0. Example: vertex rings 2, 1 and 3 give ring 1.
			triangleRings[i] = Math.Min(ring[triangles[i * 3]], Math.Min(ring[triangles[i * 3 + 1]], ring[triangles[i * 3 + 2]]));
		}
		return triangleRings;
	});

	/// <summary>眉に掛かる三角形（頂点の 2 点以上が眉のランドマーク）。</summary>
	private static readonly Lazy<bool[]> TrianglesNearEyebrows = new(() =>
	{
		HashSet<int> brow = new(s_eyebrows);
		ReadOnlySpan<int> triangles = FaceMeshTopology.TriangleIndices;
		bool[] result = new bool[FaceMeshTopology.TriangleCount];
		for (int t = 0; t < result.Length; t++)
		{
			// Two or more brow vertices mark the triangle, so a triangle that touches the brow at
			// only one vertex still takes the hair test.
			int hits = (brow.Contains(triangles[t * 3]) ? 1 : 0) + (brow.Contains(triangles[t * 3 + 1]) ? 1 : 0) + (brow.Contains(triangles[t * 3 + 2]) ? 1 : 0);
			result[t] = hits >= 2;
		}
		return result;
	});

	/// <summary>口の開口の三角形（3 頂点とも唇の内側）。</summary>
	private static readonly Lazy<bool[]> MouthGapTriangles = new(() =>
	{
		HashSet<int> lips = new(s_lipsInner);
		ReadOnlySpan<int> triangles = FaceMeshTopology.TriangleIndices;
		bool[] result = new bool[FaceMeshTopology.TriangleCount];
		for (int t = 0; t < result.Length; t++)
		{
			// All three vertices must lie on the inner lip ring; a triangle spanning lip and skin
			// is not treated as mouth gap.
			result[t] = lips.Contains(triangles[t * 3]) && lips.Contains(triangles[t * 3 + 1]) && lips.Contains(triangles[t * 3 + 2]);
		}
		return result;
	});

	/// <summary>
	/// 正規化を戻したメッシュ座標と写真の画素座標。Valid はランドマークが読めたかどうか。
	/// </summary>
	public sealed record FrontCapture(Vector3[] Metric, Vector2[] Pixel, bool[] Valid, int Width, int Height);

	/// <summary>
	/// ランドマーク JSON を読む。normalization の xAspectScale / zAspectScale を戻し、写真の縦横比で座標を揃える。
	/// </summary>
	public static FrontCapture ReadCapture(string json, int imageWidth, int imageHeight)
	{
		using JsonDocument document = JsonDocument.Parse(json);
		JsonElement root = document.RootElement;

		// Both scales stay 1 when normalization or either field is absent or not a number.
		float zScale = 1f;
		float xScale = 1f;
		if (root.TryGetProperty("normalization", out JsonElement normalization)
			&& normalization.ValueKind == JsonValueKind.Object)
		{
			if (normalization.TryGetProperty("xAspectScale", out JsonElement x) && x.ValueKind == JsonValueKind.Number)
			{
				xScale = x.GetSingle();
			}

			if (normalization.TryGetProperty("zAspectScale", out JsonElement z) && z.ValueKind == JsonValueKind.Number)
			{
				zScale = z.GetSingle();
			}
		}

		// A near-zero scale would blow up the divisions below, so it falls back to 1.
		if (Math.Abs(xScale) < 1.0E-5f)
		{
			xScale = 1f;
		}

		if (Math.Abs(zScale) < 1.0E-5f)
		{
			zScale = 1f;
		}

		// Width over height, used to give metric x and z the same units as y. Example: a 1200×1600
		// photo gives 0.75.
		float aspect = (float)imageWidth / imageHeight;
		Vector3[] metric = new Vector3[LandmarkCount];
		Vector2[] pixel = new Vector2[LandmarkCount];
		bool[] valid = new bool[LandmarkCount];

		if (!root.TryGetProperty("landmarks", out JsonElement landmarks) || landmarks.ValueKind != JsonValueKind.Array)
		{
			throw new InvalidDataException("landmarks がない。");
		}

		foreach (JsonElement item in landmarks.EnumerateArray())
		{
			if (!item.TryGetProperty("index", out JsonElement index) || index.ValueKind != JsonValueKind.Number)
			{
				// Entries without a numeric index are skipped. A repeated index overwrites the
				// earlier entry.
				continue;
			}

			int i = index.GetInt32();
			if (i < 0 || i >= LandmarkCount)
			{
				continue;
			}
			// An entry missing any coordinate leaves its landmark invalid. Every triangle using
			// that landmark later becomes NoLandmark.
			if (!item.TryGetProperty("x", out JsonElement sx) || !item.TryGetProperty("y", out JsonElement sy) || !item.TryGetProperty("z", out JsonElement sz))
			{
				continue;
			}

			// x and z are divided by their scales to undo the normalization; y is used as read.
			float normX = sx.GetSingle() / xScale;
			float normY = sy.GetSingle();
			float normZ = sz.GetSingle() / zScale;

			// Example: on a 1200×1600 photo, normX 0.5 becomes metric x 0.375 and pixel x 599.5,
			// since normalized 0..1 maps to 0..width-1.
			metric[i] = new Vector3(normX * aspect, normY, normZ * aspect);
			pixel[i] = new Vector2(normX * (imageWidth - 1), normY * (imageHeight - 1));
			valid[i] = true;
		}

		return new FrontCapture(metric, pixel, valid, imageWidth, imageHeight);
	}

	/// <summary>
	/// Cos is NaN only for NoLandmark. Kept is true only for Used, and InsideImage is false only
	/// for OutsideImage and NoLandmark.
	/// </summary>
	public readonly record struct TriangleDecision(double Cos, TriangleReason Reason)
	{
		public bool Kept => Reason == TriangleReason.Used;
		public bool InsideImage => Reason is not (TriangleReason.OutsideImage or TriangleReason.NoLandmark);
	}

	public enum TriangleReason
	{
		Used,
		Oblique,
		OutsideImage,
		NoLandmark,
		MouthGap,
	}

	public readonly record struct SkinColor(double Y, double Cb, double Cr, int Samples);

	/// <summary>
	/// Rgba holds TextureSize×TextureSize RGBA texels. FacingSign is ±1, and FacingAgreement is the
	/// share of triangle area on the majority side. CoveredFraction counts face-mask texels that
	/// got a photo sample before filling. NonSkinPixels is the mask after dilation.
	/// </summary>
	public sealed record BakeResult(
		byte[] Rgba,
		int TextureSize,
		TriangleDecision[] Triangles,
		int FacingSign,
		double FacingAgreement,
		double CoveredFraction,
		bool[] NonSkinPixels,
		int NonSkinPixelCount,
		SkinColor? Skin);

	/// <summary>
	/// HairTestMaxRing limits the hair test to triangles within that many rings of the oval.
	/// HairChromaDistance is measured in Cb/Cr units, and HairRejectDilate is a radius in texels.
	/// GutterPixels is the number of one-texel growth passes outside the face mask.
	/// </summary>
	public sealed record Options(
		int TextureSize = 1024,
		double DiscardCos = DefaultDiscardCos,
		int GutterPixels = 8,
		bool DiscardMouthGap = true,
		bool HairTest = true,
		int HairTestMaxRing = 3,
		double HairDarkRatio = 0.55,
		double HairChromaDistance = 18d,
		int HairRejectDilate = 2);

	/// <summary>
	/// 写真を RGBA32 の画素列にして焼く。
	/// </summary>
	public static BakeResult Bake(Image<Rgba32> photo, FrontCapture capture, Options options)
	{
		// The byte overload indexes rows as (y*width+x)*4 with capture.Width and capture.Height,
		// so the capture must have been read with this photo's size.
		byte[] rgba = new byte[photo.Width * photo.Height * 4];
		photo.CopyPixelDataTo(rgba);
		return Bake(rgba, capture, options);
	}

	/// <summary>
	/// メッシュを UV へ平坦化し、三角形ごとに写真から逆投影する。法線の Z の向きは面積の多数決で決める。
	/// </summary>
	public static BakeResult Bake(byte[] photoRgba, FrontCapture capture, Options options)
	{
		int size = options.TextureSize;
		ReadOnlySpan<int> triangles = FaceMeshTopology.TriangleIndices;
		int triangleCount = FaceMeshTopology.TriangleCount;
		int[] rings = TriangleRingsFromOval.Value;
		bool[] mouthGap = MouthGapTriangles.Value;
		bool[] nearBrow = TrianglesNearEyebrows.Value;

		double[] nz = new double[triangleCount];
		bool[] nzValid = new bool[triangleCount];
		double positiveArea = 0d;
		double negativeArea = 0d;

		for (int t = 0; t < triangleCount; t++)
		{
			int i0 = triangles[t * 3];
			int i1 = triangles[t * 3 + 1];
			int i2 = triangles[t * 3 + 2];

			if (!capture.Valid[i0] || !capture.Valid[i1] || !capture.Valid[i2])
			{
				continue;
			}

			// The cross product of two metric edges has a length of twice the triangle area. Its Z
			// divided by that length is the normal's cosine against the camera axis, up to sign.
			Vector3 cross = Vector3.Cross(capture.Metric[i1] - capture.Metric[i0], capture.Metric[i2] - capture.Metric[i0]);
			float twiceArea = cross.Length();
			// Degenerate triangles keep nzValid false, so they are reported as NoLandmark.
			if (twiceArea <= 1.0E-12f)
			{
				continue;
			}

			nz[t] = cross.Z / twiceArea;
			nzValid[t] = true;
			// Each triangle votes for a facing direction with a weight equal to its area.
			if (cross.Z > 0f)
			{
				positiveArea += twiceArea;
			}
			else
			{
				negativeArea += twiceArea;
			}
		}

		// The side with more area is taken as front-facing, and a tie goes to +1. Example: areas
		// of 0.9 positive and 0.1 negative give sign 1 and agreement 0.9. With no valid triangles,
		// agreement is 0.
		int sign = positiveArea >= negativeArea ? 1 : -1;
		double totalArea = positiveArea + negativeArea;
		double agreement = Math.Max(positiveArea, negativeArea) / Math.Max(totalArea, 1.0E-12d);

		// A null skin turns the hair test off, because testHair requires a skin value.
		SkinColor? skin = options.HairTest ? EstimateSkin(photoRgba, capture) : null;

		// accum sums RGBA over every sample that lands on a texel, from all triangles, and count
		// holds the number of samples. tested marks texels that went through the hair test, which
		// limits how far the rejection can spread later.
		double[] accum = new double[size * size * 4];
		int[] count = new int[size * size];
		bool[] tested = new bool[size * size];
		bool[] nonSkin = new bool[size * size];
		TriangleDecision[] decisions = new TriangleDecision[triangleCount];
		int width = capture.Width;
		int height = capture.Height;

		for (int t = 0; t < triangleCount; t++)
		{
			int i0 = triangles[t * 3];
			int i1 = triangles[t * 3 + 1];
			int i2 = triangles[t * 3 + 2];

			if (!nzValid[t])
			{
				decisions[t] = new TriangleDecision(double.NaN, TriangleReason.NoLandmark);
				continue;
			}

			// The sign is applied so that front-facing triangles get a positive cos.
			double cos = sign * nz[t];
			TriangleReason reason;
			// The checks run in this order: outside image, then mouth gap, then oblique. A
			// mouth-gap triangle with a vertex off the image is therefore reported as
			// OutsideImage.
			if (!IsInsideImage(capture.Pixel[i0], capture) || !IsInsideImage(capture.Pixel[i1], capture) || !IsInsideImage(capture.Pixel[i2], capture))
			{
				reason = TriangleReason.OutsideImage;
			}
			else if (options.DiscardMouthGap && mouthGap[t])
			{
				reason = TriangleReason.MouthGap;
			}
			else if (cos < options.DiscardCos)
			{
				reason = TriangleReason.Oblique;
			}
			else
			{
				reason = TriangleReason.Used;
			}
			decisions[t] = new TriangleDecision(cos, reason);

			if (reason != TriangleReason.Used)
			{
				continue;
			}

			// The hair test applies only near the oval, not to triangles on the brows, and only
			// when a skin colour was found.
			bool testHair = skin is not null && rings[t] <= options.HairTestMaxRing && !nearBrow[t];
			Vector2 p0 = capture.Pixel[i0], p1 = capture.Pixel[i1], p2 = capture.Pixel[i2];

			// Each texel centre inside the UV triangle gets barycentric weights. The same weights
			// applied to the photo-pixel corners give the source point, so the mapping from
			// texture to photo is affine within each triangle.
			RasterizeUvTriangle(size, i0, i1, i2, (index, w0, w1, w2) =>
			{
				Vector2 p = w0 * p0 + w1 * p1 + w2 * p2;
				// A sample that fails the bilinear bounds check is dropped. The texel stays empty
				// unless another triangle covers it.
				if (!TrySampleBilinear(photoRgba, width, height, p.X, p.Y, out double r, out double g, out double b))
				{
					return;
				}
				if (testHair)
				{
					tested[index] = true;
					if (IsNonSkin(r, g, b, skin!.Value, options))
					{
						nonSkin[index] = true;
						return;
					}
				}
				// Alpha adds 255 for each sample, so averaging gives 255 for any covered texel.
				// Texels on a shared edge average the samples of both triangles.
				accum[index * 4] += r;
				accum[index * 4 + 1] += g;
				accum[index * 4 + 2] += b;
				accum[index * 4 + 3] += 255;
				count[index]++;
			});
		}

		// Dilation runs after all triangles so that it also cancels samples other triangles left
		// in tested texels. Zeroed counts leave those texels empty for the fill.
		int nonSkinCount = DilateRejection(nonSkin, tested, count, size, options.HairRejectDilate);
		byte[] baked = new byte[size * size * 4];
		bool[] faceMask = PoseTextureBaker.BuildFaceUvMask(size);
		int faceTotal = 0;
		int faceCovered = 0;

		for (int i = 0; i < count.Length; i++)
		{
			if (faceMask[i])
			{
				faceTotal++;
			}
			// A texel with no samples stays all zero, and its alpha of 0 marks it as empty for the
			// fill steps.
			if (count[i] == 0)
			{
				continue;
			}
			if (faceMask[i])
			{
				faceCovered++;
			}
			for (int c = 0; c < 4; c++)
			{
				baked[i * 4 + c] = ClampByte(accum[i * 4 + c] / count[i]);
			}
		}

		// Pull-push fills holes inside the mask first. The gutter then grows outward from the
		// filled face texels, so both steps see a complete face.
		PullPushFill(baked, faceMask, size);
		DilateOutsideMask(baked, faceMask, size, options.GutterPixels);

		// Coverage is counted before filling, so it reflects only texels sampled from the photo.
		double faceCoverage = faceTotal == 0 ? 0d : (double)faceCovered / faceTotal;
		return new BakeResult(baked, size, decisions, sign, agreement, faceCoverage, nonSkin, nonSkinCount, skin);
	}

	private static SkinColor? EstimateSkin(byte[] rgba, FrontCapture capture)
	{
		// Landmarks 33 and 263 set the patch size. The patch radius is 6% of their pixel distance,
		// with a minimum of 3. Example: a distance of 200 px gives radius 12, a 25×25 patch per
		// sample landmark.
		if (!capture.Valid[33] || !capture.Valid[263])
		{
			return null;
		}

		float extent = Vector2.Distance(capture.Pixel[33], capture.Pixel[263]);
		int radius = Math.Max(3, (int)(extent * 0.06f));
		List<double> y = [], cb = [], cr = [];

		foreach (int landmark in s_skinSampleLandmarks)
		{
			if (!capture.Valid[landmark])
			{
				continue;
			}

			Vector2 center = capture.Pixel[landmark];
			for (int dy = -radius; dy <= radius; dy++)
			{
				for (int dx = -radius; dx <= radius; dx++)
				{
					// The patch centre is truncated to whole pixels, and pixels off the photo are
					// skipped.
					int x = (int)center.X + dx;
					int py = (int)center.Y + dy;
					if (x < 0 || py < 0 || x >= capture.Width || py >= capture.Height)
					{
						continue;
					}
					int offset = (py * capture.Width + x) * 4;
					// Fully transparent photo pixels give no skin sample.
					if (rgba[offset + 3] == 0)
					{
						continue;
					}
					ToYCbCr(rgba[offset], rgba[offset + 1], rgba[offset + 2], out double yy, out double cbb, out double crr);
					y.Add(yy);
					cb.Add(cbb);
					cr.Add(crr);
				}
			}
		}

		// Fewer than 16 samples return null, which turns the hair test off for the whole bake.
		if (y.Count < 16)
		{
			return null;
		}

		// Each channel's median is taken on its own, so the result need not match any single
		// pixel.
		return new SkinColor(Median(y), Median(cb), Median(cr), y.Count);
	}

	private static bool IsNonSkin(double r, double g, double b, SkinColor skin, Options options)
	{
		ToYCbCr(r, g, b, out double y, out double cb, out double cr);
		// A texel darker than HairDarkRatio × skin Y is rejected. One at or above skin Y is kept
		// whatever its hue. One in between is rejected only when its Cb/Cr distance exceeds
		// HairChromaDistance. Example: skin Y 160 with ratio 0.55 rejects Y below 88 and keeps Y
		// 160 or more.
		if (y < skin.Y * options.HairDarkRatio)
		{
			return true;
		}
		if (y >= skin.Y)
		{
			return false;
		}
		double dCb = cb - skin.Cb;
		double dCr = cr - skin.Cr;
		return dCb * dCb + dCr * dCr > options.HairChromaDistance * options.HairChromaDistance;
	}

	private static void ToYCbCr(double r, double g, double b, out double y, out double cb, out double cr)
	{
		// Full-range BT.601 (JPEG) conversion on 0..255 values; Cb and Cr are centred on 128.
		y = 0.299d * r + 0.587d * g + 0.114d * b;
		cb = 128d - 0.168736d * r - 0.331264d * g + 0.5d * b;
		cr = 128d + 0.5d * r - 0.418688d * g - 0.081312d * b;
	}

	private static double Median(List<double> values)
	{
		// Sorts the caller's list in place. For an even count this takes the upper middle value;
		// for example, 4 values give index 2.
		values.Sort();
		return values[values.Count / 2];
	}

	/// <summary>
	/// 肌以外の画素を周りの判定済み画素へ広げ、その画素の採用を取り消す。戻り値は取り消した画素数。
	/// </summary>
	private static int DilateRejection(bool[] nonSkin, bool[] tested, int[] count, int size, int radius)
	{
		// Reads the original mask and writes into a copy, so the spread does not chain from newly
		// marked texels. Radius 2 covers a 5×5 square. Only tested texels are marked, so untested
		// neighbours keep their samples.
		bool[] expanded = (bool[])nonSkin.Clone();
		for (int y = 0; y < size; y++)
		{
			for (int x = 0; x < size; x++)
			{
				if (!nonSkin[y * size + x])
				{
					continue;
				}
				for (int dy = -radius; dy <= radius; dy++)
				{
					for (int dx = -radius; dx <= radius; dx++)
					{
						int nx = x + dx;
						int ny = y + dy;
						if (nx < 0 || ny < 0 || nx >= size || ny >= size)
						{
							continue;
						}
						int index = ny * size + nx;
						if (tested[index])
						{
							expanded[index] = true;
						}
					}
				}
			}
		}

		int kept = 0;
		for (int i = 0; i < expanded.Length; i++)
		{
			nonSkin[i] = expanded[i];
			if (expanded[i])
			{
				// Zeroing the count drops the texel's accumulated samples. The returned total
				// includes the texels that were rejected before the spread.
				count[i] = 0;
				kept++;
			}
		}
		return kept;
	}

	private static bool IsInsideImage(Vector2 p, FrontCapture capture)
	{
		// 写真の外周 4 画素には触れさせない。
		return p.X >= 4 && p.Y >= 4 && p.X < capture.Width - 4 && p.Y < capture.Height - 4;
	}

	private static Vector2 UvPixel(int landmark, int size)
	{
		FaceMeshUvTable.TryGetUv(landmark, out float u, out float v);
		// V is flipped so that v = 1 lands on the top row. Example: with size 1024, u 0.5 maps to
		// x 511.5.
		return new Vector2(u * (size - 1), (1f - v) * (size - 1));
	}

	/// <summary>
	/// 各画素の中心でテクスチャ三角形の内外を確定させる（内外判定）。
	/// </summary>
	private static void RasterizeUvTriangle(int size, int i0, int i1, int i2, Action<int, float, float, float> visit)
	{
		Vector2 a = UvPixel(i0, size);
		Vector2 b = UvPixel(i1, size);
		Vector2 c = UvPixel(i2, size);

		// The bounding box is widened to whole texels and clamped to the texture.
		int minX = Math.Max(0, (int)MathF.Floor(MathF.Min(a.X, MathF.Min(b.X, c.X))));
		int maxX = Math.Min(size - 1, (int)MathF.Ceiling(MathF.Max(a.X, MathF.Max(b.X, c.X))));
		int minY = Math.Max(0, (int)MathF.Floor(MathF.Min(a.Y, MathF.Min(b.Y, c.Y))));
		int maxY = Math.Min(size - 1, (int)MathF.Ceiling(MathF.Max(a.Y, MathF.Max(b.Y, c.Y))));

		// Signed, twice the UV area. Dividing by the signed area keeps the weights positive inside
		// the triangle for either winding.
		float area = Cross(b - a, c - a);
		if (MathF.Abs(area) < 1.0E-8f)
		{
			return;
		}

		for (int y = minY; y <= maxY; y++)
		{
			for (int x = minX; x <= maxX; x++)
			{
				Vector2 p = new(x + 0.5f, y + 0.5f);
				float w0 = Cross(b - p, c - p) / area;
				float w1 = Cross(c - p, a - p) / area;
				float w2 = 1f - w0 - w1;

				// A small tolerance lets a texel centre lying exactly on a shared edge be visited
				// by both triangles rather than by neither.
				if (w0 < -1.0E-5f || w1 < -1.0E-5f || w2 < -1.0E-5f)
				{
					continue;
				}

				visit(y * size + x, w0, w1, w2);
			}
		}
	}

	private static float Cross(Vector2 u, Vector2 v) => u.X * v.Y - u.Y * v.X;

	private static bool TrySampleBilinear(byte[] rgba, int width, int height, float x, float y, out double r, out double g, out double b)
	{
		r = g = b = 0d;
		// The upper bound of width-1 keeps x0+1 and y0+1 inside the photo, and integer coordinates
		// are pixel positions. Example: x 10.25 and y 5.5 give weights 0.375, 0.125, 0.375 and
		// 0.125.
		if (x < 0f || y < 0f || x >= width - 1 || y >= height - 1)
		{
			return false;
		}

		int x0 = (int)x;
		int y0 = (int)y;
		double fx = x - x0;
		double fy = y - y0;

		int p00 = (y0 * width + x0) * 4;
		int p10 = p00 + 4;
		int p01 = p00 + width * 4;
		int p11 = p01 + 4;

		double w00 = (1d - fx) * (1d - fy);
		double w10 = fx * (1d - fy);
		double w01 = (1d - fx) * fy;
		double w11 = fx * fy;

		r = rgba[p00] * w00 + rgba[p10] * w10 + rgba[p01] * w01 + rgba[p11] * w11;
		g = rgba[p00 + 1] * w00 + rgba[p10 + 1] * w10 + rgba[p01 + 1] * w01 + rgba[p11 + 1] * w11;
		b = rgba[p00 + 2] * w00 + rgba[p10 + 2] * w10 + rgba[p01 + 2] * w01 + rgba[p11 + 2] * w11;
		return true;
	}

	/// <summary>
	/// 顔の範囲で写真から埋まらなかった画素を Pull-Push で埋める。
	/// </summary>
	private static void PullPushFill(byte[] rgba, bool[] faceMask, int size)
	{
		// Only face-mask texels that have alpha count as coverage. Sampled texels outside the mask
		// never feed the fill.
		float[] planes = new float[size * size * 3];
		float[] coverage = new float[size * size];

		for (int i = 0; i < coverage.Length; i++)
		{
			if (faceMask[i] && rgba[i * 4 + 3] != 0)
			{
				coverage[i] = 1f;
				for (int c = 0; c < 3; c++)
				{
					planes[i * 3 + c] = rgba[i * 4 + c];
				}
			}
		}

		// Afterwards, only empty face texels are read back from planes, so sampled texels keep
		// their exact bytes.
		PullPush.Fill(planes, coverage, size, 3);

		for (int i = 0; i < size * size; i++)
		{
			if (!faceMask[i] || rgba[i * 4 + 3] != 0)
			{
				continue;
			}
			for (int c = 0; c < 3; c++)
			{
				rgba[i * 4 + c] = ClampByte(planes[i * 3 + c]);
			}
			rgba[i * 4 + 3] = 255;
		}
	}

	/// <summary>
	/// 顔の外側の画素を、埋まった 4 近傍の平均で指定の画素数だけ広げて埋める。
	/// </summary>
	private static void DilateOutsideMask(byte[] rgba, bool[] faceMask, int size, int pixels)
	{
		// Seeds come only from face-mask texels with alpha. Texels outside the mask count as empty
		// even when sampled, so those within reach are overwritten by the neighbour average.
		bool[] filled = new bool[size * size];
		for (int i = 0; i < filled.Length; i++)
		{
			filled[i] = faceMask[i] && rgba[i * 4 + 3] > 0;
		}

		for (int pass = 0; pass < pixels; pass++)
		{
			// Each pass reads the previous pass's filled state, so the filled area grows exactly
			// one texel per pass. Border rows and columns are skipped so that the four neighbour
			// indices stay in range.
			bool[] next = (bool[])filled.Clone();
			for (int y = 1; y < size - 1; y++)
			{
				for (int x = 1; x < size - 1; x++)
				{
					int index = y * size + x;
					if (filled[index])
					{
						continue;
					}

					int r = 0, g = 0, b = 0, n = 0;
					void Add(int ni)
					{
						if (!filled[ni])
						{
							return;
						}
						r += rgba[ni * 4];
						g += rgba[ni * 4 + 1];
						b += rgba[ni * 4 + 2];
						n++;
					}

					Add(index - 1);
					Add(index + 1);
					Add(index - size);
					Add(index + size);

					if (n == 0)
					{
						continue;
					}

					// Integer division truncates the average.
					rgba[index * 4] = (byte)(r / n);
					rgba[index * 4 + 1] = (byte)(g / n);
					rgba[index * 4 + 2] = (byte)(b / n);
					rgba[index * 4 + 3] = 255;
					next[index] = true;
				}
			}
			filled = next;
		}
	}

	public static Image<Rgba32> DrawDecisionMap(BakeResult result, double discardCos)
	{
		int size = result.TextureSize;
		byte[] map = new byte[size * size * 4];
		for (int i = 0; i < size * size; i++)
		{
			// Dark grey marks texels that no triangle covers.
			map[i * 4] = 24;
			map[i * 4 + 1] = 24;
			map[i * 4 + 2] = 24;
			map[i * 4 + 3] = 255;
		}

		ReadOnlySpan<int> triangles = FaceMeshTopology.TriangleIndices;
		for (int t = 0; t < result.Triangles.Length; t++)
		{
			TriangleDecision decision = result.Triangles[t];
			// The oblique shade rises as cos goes from -0.2 up to discardCos. The used shade rises
			// as cos goes from discardCos up to 1. Example: discardCos 0.35 and cos 0.675 give
			// used 0.5 and the colour (120, 190, 50).
			double oblique = Math.Clamp((decision.Cos + 0.2d) / (discardCos + 0.2d), 0d, 1d);
			double used = Math.Clamp((decision.Cos - discardCos) / Math.Max(1d - discardCos, 1.0E-6d), 0d, 1d);
			(byte R, byte G, byte B) color = decision.Reason switch
			{
				TriangleReason.NoLandmark => ((byte)110, (byte)110, (byte)110),
				TriangleReason.OutsideImage => ((byte)170, (byte)60, (byte)200),
				TriangleReason.MouthGap => ((byte)60, (byte)200, (byte)220),
				TriangleReason.Oblique => ((byte)(120d + 120d * oblique), (byte)(30d + 40d * oblique), (byte)30),
				_ => ((byte)(210d - 180d * used), (byte)(220d - 60d * used), (byte)(60d - 20d * used)),
			};

			// Where triangles overlap, the later triangle's colour wins.
			RasterizeUvTriangle(size, triangles[t * 3], triangles[t * 3 + 1], triangles[t * 3 + 2], (index, _, _, _) =>
			{
				map[index * 4] = color.R;
				map[index * 4 + 1] = color.G;
				map[index * 4 + 2] = color.B;
			});
		}

		// Rejected non-skin texels are painted over the triangle colours, and triangle edges are
		// drawn last on top of both.
		for (int i = 0; i < size * size; i++)
		{
			if (result.NonSkinPixels[i])
			{
				map[i * 4] = 40;
				map[i * 4 + 1] = 90;
				map[i * 4 + 2] = 255;
			}
		}

		for (int t = 0; t < result.Triangles.Length; t++)
		{
			int i0 = triangles[t * 3];
			int i1 = triangles[t * 3 + 1];
			int i2 = triangles[t * 3 + 2];
			DrawLine(map, size, UvPixel(i0, size), UvPixel(i1, size));
			DrawLine(map, size, UvPixel(i1, size), UvPixel(i2, size));
			DrawLine(map, size, UvPixel(i2, size), UvPixel(i0, size));
		}

		return Image.LoadPixelData<Rgba32>(map, size, size);
	}

	/// <summary>タイルを同じ大きさに揃えて横に並べる。透明な画素は黒にする。</summary>
	public static Image<Rgba32> SideBySide(int tileSize, params Image<Rgba32>[] tiles)
	{
		// A null tile leaves its slot fully zero, alpha included.
		int width = tileSize * tiles.Length;
		byte[] result = new byte[width * tileSize * 4];
		byte[] scratch = new byte[tileSize * tileSize * 4];

		for (int i = 0; i < tiles.Length; i++)
		{
			Image<Rgba32>? tile = tiles[i];
			if (tile is null)
			{
				continue;
			}

			using Image<Rgba32> normalized = tile.Width == tileSize && tile.Height == tileSize
				? tile.Clone()
				: tile.Clone(context => context.Resize(tileSize, tileSize));

			// The tile is always copied first, so the using disposes only the copy and never the
			// caller's image.
			normalized.CopyPixelDataTo(scratch);
			for (int y = 0; y < tileSize; y++)
			{
				int source = y * tileSize * 4;
				int target = (y * width + i * tileSize) * 4;
				for (int x = 0; x < tileSize; x++)
				{
					// Alpha 0 becomes opaque black. Any other alpha keeps its colour but is
					// written opaque.
					bool hit = scratch[source + 3] != 0;
					result[target] = hit ? scratch[source] : (byte)0;
					result[target + 1] = hit ? scratch[source + 1] : (byte)0;
					result[target + 2] = hit ? scratch[source + 2] : (byte)0;
					result[target + 3] = 255;
					source += 4;
					target += 4;
				}
			}
		}

		return Image.LoadPixelData<Rgba32>(result, width, tileSize);
	}

	/// <summary>
	/// 撮影フォルダの Front.json と Front.png からテクスチャを焼き、テクスチャ・判定図・比較図・JSON を書き出す。
	/// </summary>
	public static async Task<(BakeResult Result, string TexturePath, string Summary)> BakeCaptureDirectoryAsync(string captureDirectory, string outputDirectory, Options options, CancellationToken cancellationToken = default, bool writeComparison = true)
	{
		string jsonPath = Path.Combine(captureDirectory, "Front.json");
		string imagePath = Path.Combine(captureDirectory, "Front.png");
		if (!File.Exists(jsonPath) || !File.Exists(imagePath))
		{
			throw new FileNotFoundException("Front.json / Front.png が無い: " + captureDirectory);
		}

		// Each stage's duration goes into timings through Lap, in order.
		Directory.CreateDirectory(outputDirectory);
		List<(string Stage, long Ms)> timings = [];
		Stopwatch sw = Stopwatch.StartNew();

		using Image<Rgba32> photo = await Image.LoadAsync<Rgba32>(imagePath, cancellationToken);
		FrontCapture capture = ReadCapture(await File.ReadAllTextAsync(jsonPath, cancellationToken), photo.Width, photo.Height);
		Lap(timings, ref sw, "読込");

		BakeResult result = Bake(photo, capture, options);
		Lap(timings, ref sw, "焼き");

		string texturePath = Path.Combine(outputDirectory, TextureFileName);
		using Image<Rgba32> baked = Image.LoadPixelData<Rgba32>(result.Rgba, result.TextureSize, result.TextureSize);
		await baked.SaveAsPngAsync(texturePath, cancellationToken);
		Lap(timings, ref sw, "保存");

		using Image<Rgba32> decision = DrawDecisionMap(result, options.DiscardCos);
		await decision.SaveAsPngAsync(Path.Combine(outputDirectory, DecisionFileName), cancellationToken);
		Lap(timings, ref sw, "判定図");

		if (writeComparison)
		{
			string atlasPath = Path.Combine(captureDirectory, "face_texture_atlas.png");
			// The atlas is used only if it exists and is not older than the photo; otherwise the
			// sheet has two tiles.
			Image<Rgba32>? atlas = File.Exists(atlasPath) && File.GetLastWriteTimeUtc(atlasPath) >= File.GetLastWriteTimeUtc(imagePath)
				? await Image.LoadAsync<Rgba32>(atlasPath, cancellationToken)
				: null;
			using Image<Rgba32>? keepAlive = atlas;
			using Image<Rgba32> sheet = atlas is null
				? SideBySide(result.TextureSize, baked, decision)
				: SideBySide(result.TextureSize, atlas, baked, decision);
			await sheet.SaveAsPngAsync(Path.Combine(outputDirectory, ComparisonFileName), cancellationToken);
			Lap(timings, ref sw, "比較図");
		}

		string summary = Summarize(result, options, timings);
		// Cos becomes null for NaN, because System.Text.Json rejects NaN by default.
		var metadata = new
		{
			generatedAt = DateTimeOffset.Now,
			baker = "FrontTextureBaker v2",
			source = new { json = jsonPath, image = imagePath, width = photo.Width, height = photo.Height },
			options,
			result.FacingSign,
			facingAgreement = Math.Round(result.FacingAgreement, 4),
			coveredFraction = Math.Round(result.CoveredFraction, 4),
			skin = result.Skin,
			nonSkinPixels = result.NonSkinPixelCount,
			timingsMilliseconds = timings.ToDictionary(x => x.Stage, x => x.Ms),
			summary,
			triangles = result.Triangles.Select((d, i) => new { index = i, cos = double.IsNaN(d.Cos) ? (double?)null : Math.Round(d.Cos, 4), reason = d.Reason.ToString() }),
		};
		await File.WriteAllTextAsync(Path.Combine(outputDirectory, MetadataFileName), JsonSerializer.Serialize(metadata, new JsonSerializerOptions { WriteIndented = true }), cancellationToken);

		return (result, texturePath, summary);
	}

	private static void Lap(List<(string, long)> timings, ref Stopwatch sw, string name)
	{
		// Records the milliseconds since the last lap and restarts the stopwatch, so each entry is
		// one stage's duration.
		timings.Add((name, sw.ElapsedMilliseconds));
		sw.Restart();
	}

	public static string Summarize(BakeResult result, Options options, IReadOnlyList<(string Stage, long Ms)> timings)
	{
		// The four listed counts can add up to less than the total; the remainder are NoLandmark.
		int used = result.Triangles.Count(x => x.Reason == TriangleReason.Used);
		int oblique = result.Triangles.Count(x => x.Reason == TriangleReason.Oblique);
		int mouth = result.Triangles.Count(x => x.Reason == TriangleReason.MouthGap);
		int outside = result.Triangles.Count(x => x.Reason == TriangleReason.OutsideImage);
		string skin = result.Skin is { } k ? $"肌 Y{k.Y:0}/Cb{k.Cb:0}/Cr{k.Cr:0}（{k.Samples}画素）、髪など肌以外で捨てた {result.NonSkinPixelCount} 画素。" : "肌の色を取れず髪の判定なし。";
		return $"三角形 {result.Triangles.Length}: 使用 {used}／斜め {oblique}（cos<{options.DiscardCos:0.00}）" +
			$"／口の隙間 {mouth}／写真の外 {outside}。写真で埋まったUV {result.CoveredFraction:P1}。{skin}" +
			$"法線の向きの一致 {result.FacingAgreement:P1}。時間 {string.Join("／", timings.Select(x => $"{x.Stage}{x.Ms}"))}ms。";
	}

	/// <summary>
	/// 2 点の間を画素の線で引く（判定図の三角形の縁）。
	/// </summary>
	private static void DrawLine(byte[] buffer, int size, Vector2 a, Vector2 b)
	{
		// Steps equal the longest axis span plus 1, so consecutive points are at most one texel
		// apart. Example: from (0,0) to (3,1) gives 4 steps and 5 points.
		int steps = (int)MathF.Ceiling(MathF.Max(MathF.Abs(b.X - a.X), MathF.Abs(b.Y - a.Y))) + 1;
		for (int i = 0; i <= steps; i++)
		{
			Vector2 p = Vector2.Lerp(a, b, i / (float)steps);
			int x = (int)MathF.Round(p.X);
			int y = (int)MathF.Round(p.Y);
			if (x < 0 || y < 0 || x >= size || y >= size)
			{
				continue;
			}
			int offset = (y * size + x) * 4;
			buffer[offset] = 15;
			buffer[offset + 1] = 15;
			buffer[offset + 2] = 15;
		}
	}

	/// <summary>
	/// Rounds, then clamps to 0..255. Example: 255.6 rounds to 256 and becomes 255.
	/// </summary>
	private static byte ClampByte(double value) => (byte)Math.Clamp((int)Math.Round(value), 0, 255);
}
