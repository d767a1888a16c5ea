/*
 * Builds a ready-to-wear garment and, for skirts, the extra data used when baking it over
 * animation frames. PrepareAsync builds the cloth mesh, settles it (for dresses, the bodice first
 * and then the whole dress), optionally corrects the collar, extends tiers, copies bone weights
 * from the body, orients the triangles and returns a Garment. SidesFor, ColliderFor and the clear
 * methods later read that Garment and shared body arrays (_bodyXyz, _bodySkinIndices,
 * _bodySkinWeights, _bodyIndices), so PrepareAsync must run first. ClearAsync moves the skirt per
 * frame against body points skinned by Skinned.
 */
using System.Diagnostics;
using System.Globalization;
using System.Numerics;
using System.Text.Json;
using NorroRia.Pattern;
using NorroRia.Utilities;
using RbfxMauiHost.Native;
using static RbfxMauiHost.Native.RbfxBridge;

namespace NorroRia.Bake;

public sealed partial class GarmentBaker
{
  /// <summary>
  /// 型紙から服の網を組み、A姿勢で収束させ、体の骨の重みを写した服を返す。
  /// </summary>
  public async Task<Garment> PrepareAsync(string garmentId, IReadOnlyDictionary<string, JsonElement>? overrides = null)
  {
    StopIfCancelled();
    GarmentSimInput input;
    using (OpSpans.Measure("衣服の型を組む（型紙→網）"))
      input = await GarmentSimInput.BuildAsync(_bodyId, garmentId, _seed, overrides);
    Log?.Invoke($"[Bake] {garmentId}: 頂点 {input.VertexCount}・三角形 {input.SimIndices.Length / 3}・ピン {input.Pins.Length}／{input.Diagnostics.Replace('\n', ' ')}");

    // ワンピースは 身頃だけを先に収束させ その形を渡して網を組み直す。
    string planKey = garmentId;
    // The bodice is settled with the "tshirt" limits, and its result is fed back into BuildAsync,
    // so the second input carries the bodice shape and the later settle uses the "dress-stage2"
    // limits.
    if (GarmentKinds.IsDress(garmentId))
    {
      var (bodiceFrames, bodiceNet) = SettlePlan("tshirt");
      var (bodice, bodiceUsed, bodiceDiff, bodiceFromPackage) = await SettleAsync(input, bodiceFrames, bodiceNet, "dress の身頃を A姿勢で収束", 0);
      Log?.Invoke($"[Bake] dress: 身頃の収束 {bodiceUsed} フレーム（差 平均 {bodiceDiff:F4}cm、上限 {bodiceFrames}）{(bodiceFromPackage ? "（控えを読んだ）" : "")}");
      input = await GarmentSimInput.BuildAsync(_bodyId, garmentId, _seed, overrides, bodice);
      Log?.Invoke($"[Bake] dress 段2: 頂点 {input.VertexCount}（身頃 {input.BodiceVertexCount}）・三角形 {input.SimIndices.Length / 3}・固定 {input.Pins.Length}／{input.Diagnostics.Replace('\n', ' ')}");
      planKey = "dress-stage2";
    }

    var (maxFrames, minNet) = SettlePlan(planKey);
    var sw = Stopwatch.StartNew();
    // A minimum frame count is passed only for frill_dress in its second stage; every other
    // garment passes 0.
    var (settled, used, net, fromPackage) = await SettleAsync(input, maxFrames, minNet, $"{garmentId} を A姿勢で収束", garmentId == "frill_dress" && planKey == "dress-stage2" ? FrillDressMinSettleFrames : 0);
    Log?.Invoke($"[Bake] {garmentId}: 収束 {used} フレーム（32 フレーム前との差 平均 {net:F4}cm、上限 {maxFrames}）{(fromPackage ? "控えを読んだ" : $"{sw.ElapsedMilliseconds}ms")}");

    if (CollarFixOn && input.CollarStand is not null)
    {
      var cFall = input.CollarFall;
      if (cFall is not null)
      {
        // The settled positions are flat x,y,z floats; they are copied into Vec3 so the collar
        // code can move them, and the moved values are read back from w.
        Vec3[] w = new Vec3[input.VertexCount];
        for (int i = 0; i < w.Length; i++) w[i] = new Vec3(settled[i * 3], settled[i * 3 + 1], settled[i * 3 + 2]);
        Vec3[] bodyV = new Vec3[_bodyXyz.Length / 3];
        for (int i = 0; i < bodyV.Length; i++) bodyV[i] = new Vec3(_bodyXyz[i * 3], _bodyXyz[i * 3 + 1], _bodyXyz[i * 3 + 2]);
        int[][] faces = new int[input.SimIndices.Length / 3][];
        for (int i = 0; i < faces.Length; i++) faces[i] = [( int )input.SimIndices[i * 3], ( int )input.SimIndices[i * 3 + 1], ( int )input.SimIndices[i * 3 + 2]];
        // Spans reads w, so this call measures the collar before Apply and the later call measures
        // it after.
        string before = Spans();
        var fix = CollarExposureFixer.Apply(input.CollarStand, cFall, w, bodyV, faces);
        Log?.Invoke($"[Bake] {garmentId}: 襟の行のずれ（中央/最大 mm、付け線→折り目→上襟）前 {before}／後 {Spans()}");
        // 動かしたままにする
        double worst = 0;
        if (fix is not null)
        {
          // Cloning before writing back leaves the array returned by SettleAsync unmodified; only
          // this copy holds the collar correction.
          settled = ( float[] )settled.Clone();
          for (int i = 0; i < w.Length; i++)
          {
            double dx = w[i].X - settled[i * 3], dy = w[i].Y - settled[i * 3 + 1], dz = w[i].Z - settled[i * 3 + 2];
            // worst is the largest single vertex move in centimetres; the log multiplies it by 10
            // to show millimetres.
            worst = Math.Max(worst, Math.Sqrt(dx * dx + dy * dy + dz * dz));
            settled[i * 3] = ( float )w[i].X; settled[i * 3 + 1] = ( float )w[i].Y; settled[i * 3 + 2] = ( float )w[i].Z;
          }
        }
        Log?.Invoke("[Bake] " + garmentId + ": 襟の後処理 " + (fix is null ? $"当てない（台襟 {input.CollarStand.Rows}×{input.CollarStand.Cols}・上襟 {cFall.Rows}×{cFall.Cols}）" : $"{fix}・動かした最大 {worst * 10:F1}mm"));
        string Spans() => CollarExposureFixer.Measure(input.CollarStand, cFall, w, bodyV) is { } m ? $"{m.Center * 10:F1}/{m.Max * 10:F1}" : "（取れない）";
      }
    }

    // 段重ねなら 続きの段の網をこしらえる。
    DressTiers? tiers = null;
    if (input.Tiers is not null)
    {
      // On success the extended input and start positions replace the originals, so every later
      // step, including weight transfer, works on the larger tiered mesh.
      if (DressTiers.Extend(input, settled, out var why) is (var eInput, var eStart, var eTiers))
      {
        input = eInput; settled = eStart; tiers = eTiers;
        Log?.Invoke($"[Bake] {garmentId}: {eTiers.Note}／{eTiers.TrimNote}");
      }
      else Log?.Invoke($"[Bake] {garmentId}: 段重ねを作れなかった（{why}）");
    }

    var cloth = new Vec3[input.VertexCount];
    for (int i = 0; i < cloth.Length; i++)
      cloth[i] = new Vec3(settled[i * 3], settled[i * 3 + 1], settled[i * 3 + 2]);

    // 垂れ下がる服は 骨の重みの写し元を 垂れ下がる部分に掛からない三角形だけに揃える。
    var source = _seed;
    if (input.HangsFree)
    {
      // A source triangle is kept only when none of its three corners is hanging; one hanging
      // corner drops the whole triangle.
      var keptIndices = new List<uint>();
      for (int i = 0; i + 2 < _seed.Indices.Length; i += 3)
        if (!IsHanging(( int )_seed.Indices[i]) && !IsHanging(( int )_seed.Indices[i + 1]) && !IsHanging(( int )_seed.Indices[i + 2]))
        { keptIndices.Add(_seed.Indices[i]); keptIndices.Add(_seed.Indices[i + 1]); keptIndices.Add(_seed.Indices[i + 2]); }
      source = _seed with { Indices = [.. keptIndices] };
    }

    var weightSpan = OpSpans.Measure("骨の重みを写す");
    var transfer = await Task.Run(() => BoneWeightTransfer.Transfer(source, cloth));

    // Normalize yields four bone slots per vertex, so vertex v uses entries v*4 to v*4+3 in both
    // arrays.
    var (skinIdx, skinWt) = Normalize(transfer.BoneIndices, transfer.BoneWeights, input.VertexCount);

    // 身頃の頂点は 身頃用に写し直した重みで上書きする。
    if (input.BodiceVertexCount > 0)
    {
      var hw = await Task.Run(() => BoneWeightTransfer.Transfer(BodicePart(), cloth));
      var (hi, hs) = Normalize(hw.BoneIndices, hw.BoneWeights, input.VertexCount);
      // Copying from index 0 for BodiceVertexCount*4 entries relies on the bodice vertices being
      // the first vertices of the mesh.
      Array.Copy(hi, skinIdx, input.BodiceVertexCount * 4);
      Array.Copy(hs, skinWt, input.BodiceVertexCount * 4);
    }

    // 前腕・手の重みが弱い服（半袖）は その重みを外した軽い重みも別に持つ。
    string sleeveNote = "";
    float[]? fullSkinWeights = null;
    // The check runs for garments that do not hang or that have a bodice, and it stays on unless
    // the variable is exactly "0"; when the variable is unset it runs.
    if ((!input.HangsFree || input.BodiceVertexCount > 0)
        && Environment.GetEnvironmentVariable("ATOI_SLEEVE_UPPERONLY") != "0")
    {
      float worstFore = 0f;
      for (int v = 0; v < input.VertexCount; v++)
      {
        float sum = 0;
        for (int k = 0; k < 4; k++)
          if (skinWt[v * 4 + k] > 0f && IsForeBone(skinIdx[v * 4 + k])) sum += skinWt[v * 4 + k];
        worstFore = Math.Max(worstFore, sum);
      }
      // A peak forearm and hand weight above 0 but under 0.6 counts as a short sleeve; a peak of 0
      // or of 0.6 and above leaves the weights alone.
      if (worstFore > 0f && worstFore < 0.6f)
      {
        int fixedVertices = 0;
        fullSkinWeights = ( float[] )skinWt.Clone();
        var basedOnFull = skinWt;
        skinWt = fullSkinWeights;
        for (int v = 0; v < input.VertexCount; v++)
        {
          float noFore = 0f, fore = 0f;
          for (int k = 0; k < 4; k++)
          {
            if (IsForeBone(skinIdx[v * 4 + k])) fore += skinWt[v * 4 + k];
            else noFore += skinWt[v * 4 + k];
          }
          if (fore <= 0f || noFore <= 0.0001f) continue; // 前腕・手の重みのない点と それだけの点は手をつけない
          if (SleeveForeScale is float sc)
          {
            // With a scale the forearm share is shrunk and all four renormalised, e.g. noFore 0.7,
            // fore 0.3, sc 0.5 gives total 0.85, so fore becomes 0.15/0.85≈0.18 and the rest
            // 0.7/0.85≈0.82.
            float total = noFore + fore * sc;
            for (int k = 0; k < 4; k++)
              skinWt[v * 4 + k] = (IsForeBone(skinIdx[v * 4 + k]) ? skinWt[v * 4 + k] * sc : skinWt[v * 4 + k]) / total;
          }
          else
          {
            // Without a scale the forearm and hand weights become 0 and the rest are divided by
            // noFore, e.g. 0.7 and 0.3 become 1.0 and 0.
            for (int k = 0; k < 4; k++)
              skinWt[v * 4 + k] = IsForeBone(skinIdx[v * 4 + k]) ? 0f : skinWt[v * 4 + k] / noFore;
          }
          fixedVertices++;
        }
        skinWt = basedOnFull;
        sleeveNote = $"／半袖：軽いの重みから前腕・手の重みを外した {fixedVertices} 点（前腕・手の重み 最大 {worstFore:F2}）";
      }
      else sleeveNote = $"／前腕・手の重み 最大 {worstFore:F2}（長袖または袖なしとみなし、そのまま）";

      bool IsForeBone(int bone) => PierceCheck.PartOf(_seed.Bones[bone].Name) is "前腕" or "手";
    }

    // 指定した位置の近くの布の点と その重みを記録する（調べる用）。
    string? probe = Environment.GetEnvironmentVariable("ATOI_DEBUG_CLOTHNEAR");
    if (probe is { Length: > 0 })
    {
      // The variable holds "x,y,z" in invariant-culture floats; vertices within 3 cm of that point
      // are logged.
      float[] p = probe.Split(',').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
      for (int v = 0; v < input.VertexCount; v++)
      {
        float d = MathF.Sqrt((settled[v * 3] - p[0]) * (settled[v * 3] - p[0]) + (settled[v * 3 + 1] - p[1]) * (settled[v * 3 + 1] - p[1]) + (settled[v * 3 + 2] - p[2]) * (settled[v * 3 + 2] - p[2]));
        // The negated test also logs when the distance is NaN, not only when it is 3 or less.
        if (!(d > 3f))
          Log?.Invoke($"[Bake] {garmentId} 近くの布 #{v} 距離 {d:F2} 位置 ({settled[v * 3]:F1},{settled[v * 3 + 1]:F1},{settled[v * 3 + 2]:F1}) 写した相手まで {transfer.DistanceCm[v]:F2}cm 重み " + string.Join("・", Enumerable.Range(0, 4).Where(k => skinWt[v * 4 + k] > 1e-4f).Select(k => $"{_seed.Bones[skinIdx[v * 4 + k]].Name} {skinWt[v * 4 + k]:F2}")));
      }
    }

    int[][] tri = new int[input.SimIndices.Length / 3][];
    for (int i = 0; i < tri.Length; i++) tri[i] = [( int )input.SimIndices[i * 3], ( int )input.SimIndices[i * 3 + 1], ( int )input.SimIndices[i * 3 + 2]];
    // Orientation works on the triangle list built from SimIndices and returns triangles in the
    // same order, so triangle t still matches SimIndices triangle t.
    var (oriented, orientInfo) = MeshOrientation.Orient(cloth, tri);
    var indices = new uint[oriented.Length * 3];
    for (int i = 0; i < oriented.Length; i++) { indices[i * 3] = ( uint )oriented[i][0]; indices[i * 3 + 1] = ( uint )oriented[i][1]; indices[i * 3 + 2] = ( uint )oriented[i][2]; }

    // The collar fall is checked against the oriented indices before the tier triangles overwrite
    // the tail of the array.
    string pierceMark = (CollarFixOn && input.CollarFall is not null) ? "／" + OrientCollarFall(input.CollarFall, settled, indices) : "";

    if (tiers is not null)
      Array.Copy(tiers.ExtraTriangles, 0, indices, indices.Length - tiers.ExtraTriangles.Length, tiers.ExtraTriangles.Length);
    string note = $"写した相手までの距離 最大 {transfer.DistanceCm.Max():F2}cm／{orientInfo}{sleeveNote}{pierceMark}";
    Log?.Invoke("[Bake] " + garmentId + ": 骨の重み " + note);
    // The span is closed only after orientation, so the measured time covers weight transfer,
    // sleeve handling and orientation together.
    weightSpan?.Dispose();
    var collarFall = CollarFallOnlyVertices(input); // 向きを揃えた網の添字を鍵にする
    if (collarFall is not null) CollarFallByIndices.AddOrUpdate(indices, collarFall);
    // LightSkinWeights is null unless the short-sleeve step edited the clone.
    return new Garment(input, settled, used, net, skinIdx, skinWt, indices, note) { LightSkinWeights = fullSkinWeights, Tiers = tiers };
  }

  /// <summary>
  /// Returns fallback when the variable is unset or does not parse as an invariant-culture float.
  /// </summary>
  static float EnvF(string name, float fallback)
    => float.TryParse(Environment.GetEnvironmentVariable(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : fallback;

  // ---- スカートの側線の留め方 ----

  /// <summary>
  /// スカートで 体の頂点を布の外側・内側へ振り分け 側線の留め方へ渡す。ON でなければ null。
  /// </summary>
  internal ClothBakeSides? SidesFor(Garment g)
  {
    // Returns null for every garment except "skirt", and when SidesOn is off.
    if (!SidesOn || g.Input.GarmentId != "skirt") return null;
    var vertices = new List<uint>();
    var signs = new List<sbyte>();
    float top = float.MinValue, bottom = float.MaxValue;
    for (int v = 0; v < g.Settled.Length / 3; v++)
    {
      top = Math.Max(top, g.Settled[v * 3 + 1]);
      bottom = Math.Min(bottom, g.Settled[v * 3 + 1]);
    }
    // The waist line sits 60% of the skirt height below its top, e.g. top 100 and bottom 50 give
    // 70; only "lowthigh" uses it.
    float waist = top - (top - bottom) * 0.6f;
    for (int v = 0; v < _seed.VertexCount; v++)
    {
      int best = 0;
      // Each body vertex is assigned to the part of its heaviest bone; on a tie the earlier slot
      // wins.
      for (int k = 1; k < 4; k++) if (_bodySkinWeights[v * 4 + k] > _bodySkinWeights[v * 4 + best]) best = k;
      string bone = _seed.Bones[_bodySkinIndices[v * 4 + best]].Name;
      string part = PierceCheck.PartOf(bone);
      // Hands get sign +1 (outside the cloth) unless the sitting fix is active and hands are
      // already removed from the collider.
      if (SidesParts.Contains("hands") && part == "手" && !(SitFixFor(g) && SkirtNoCollide.Contains("hands"))) { vertices.Add(( uint )v); signs.Add(1); continue; }
      // Hands and forearms count whenever "arms" is set; upper arms count only when "upper" is
      // also set.
      bool arm = SidesParts.Contains("arms") && (part is "手" or "前腕" or "上腕" && (part is "手" or "前腕" || SidesParts.Contains("upper")));
      if (arm) { vertices.Add(( uint )v); signs.Add(1); continue; }
      // Leg parts and any bone whose name starts with "Pelvis" get sign -1 (inside the cloth); the
      // first matching rule wins, so later rules only see vertices not yet added.
      bool leg = SidesParts.Contains("legs") && ((part is "太もも" or "すね・膝" or "足") || bone.StartsWith("Pelvis", StringComparison.Ordinal));
      if (leg) { vertices.Add(( uint )v); signs.Add(-1); continue; }
      bool shin = SidesParts.Contains("shins") && (part is "すね・膝" or "足");
      if (shin) { vertices.Add(( uint )v); signs.Add(-1); continue; }
      if (SidesParts.Contains("lowthigh") && part == "太もも" && _seed.Vertices[v].Y < waist)
      { vertices.Add(( uint )v); signs.Add(-1); continue; }
    }

    // 向きを揃えた三角形が 計算の巻きと同じなら 1、裏返したなら -1。
    int triCount = g.Input.SimIndices.Length / 3;
    var flip = new sbyte[triCount];
    for (int t = 0; t < triCount; t++)
    {
      uint sa = g.Input.SimIndices[t * 3], sb = g.Input.SimIndices[t * 3 + 1], sc = g.Input.SimIndices[t * 3 + 2];
      uint da = g.OrientedIndices[t * 3], db = g.OrientedIndices[t * 3 + 1], dc = g.OrientedIndices[t * 3 + 2];
      // Any rotation of the three source indices keeps the winding; every other order is taken as
      // reversed.
      bool same = (da == sa && db == sb && dc == sc) || (da == sb && db == sc && dc == sa) || (da == sc && db == sa && dc == sb);
      flip[t] = same ? ( sbyte )1 : ( sbyte )-1;
    }

    float[] yard = g.Settled;
    double cx = 0, cz = 0;
    int ysec = yard.Length / 3;
    // The centroid of all cloth vertices in X and Z gives a vertical axis used only for the
    // diagnostic counts below.
    for (int v = 0; v < ysec; v++) { cx += yard[v * 3]; cz += yard[v * 3 + 2]; }
    cx /= ysec; cz /= ysec;
    int outward = 0, orientedSame = 0;
    for (int tt = 0; tt < triCount; tt++)
    {
      int a = ( int )g.OrientedIndices[tt * 3], b = ( int )g.OrientedIndices[tt * 3 + 1], c = ( int )g.OrientedIndices[tt * 3 + 2];
      var pa = new Vector3(yard[a * 3], yard[a * 3 + 1], yard[a * 3 + 2]);
      var pb = new Vector3(yard[b * 3], yard[b * 3 + 1], yard[b * 3 + 2]);
      var pc = new Vector3(yard[c * 3], yard[c * 3 + 1], yard[c * 3 + 2]);
      var fn = Vector3.Cross(pb - pa, pc - pa);
      var cen = (pa + pb + pc) / 3;
      // A triangle counts as outward when its normal, projected to XZ, points away from that axis.
      if (fn.X * (cen.X - cx) + fn.Z * (cen.Z - cz) > 0) outward++;
      if (flip[tt] > 0) orientedSame++;
    }
    Log?.Invoke($"[Bake] {g.Input.GarmentId}: 体の頂点の側 {vertices.Count} 点（外 {signs.Count(x => x > 0)}・内 {signs.Count(x => x < 0)}）／そろえた巻きが軸から外へ向く三角形 {outward}/{triCount}／計算の巻きと同じ向き {orientedSame}/{triCount}");
    return new ClothBakeSides(vertices.ToArray(), signs.ToArray(), SidesMarginCm, SidesWindowCm, SidesSlackCm, SidesMaxStepCm, SidesEvery, flip, SidesNearest, SidesCrossCm, SidesSubframes);
  }

  public (Vector3 Min, Vector3 Max)? SeatBox { get; init; }

  bool SitFixFor(Garment g) => SitFix && SkirtSitFixOn && SidesOn && g.Input.GarmentId == "skirt";
  /// <summary>
  /// Clearing hands needs the skirt sitting fix, sides and the hand switch all on; clearing legs
  /// also needs SkirtLegClear.
  /// </summary>
  bool ClearHandsOn => SkirtHandClear && SitFix && SkirtSitFixOn && SidesOn;
  bool ClearLegsOn => ClearHandsOn && SkirtLegClear;

  /// <summary>
  /// スカートの焼きで 手と前腕に当たる布を 内側へ寄せる。
  /// </summary>
  async Task<BakeData> ClearHandsAsync(BakeData skirt, BodyPoses poses)
  {
    if (!ClearHandsOn) return skirt;
    // Hand and forearm vertices are bucketed into 0.6 cm cells and the lowest index in each cell
    // is kept, e.g. x 1.3 falls in cell floor(1.3/0.6)=2; each is paired with itself so ClearAsync
    // reads it as a single point.
    var points = Enumerable.Range(0, _seed.VertexCount)
      .Where(v => { var p = PartOfVertex(v); return p is "手" or "前腕"; })
      .GroupBy(v => ((int)MathF.Floor(_bodyXyz[v * 3] / 0.6f), (int)MathF.Floor(_bodyXyz[v * 3 + 1] / 0.6f), (int)MathF.Floor(_bodyXyz[v * 3 + 2] / 0.6f)))
      .Select(c => c.Min())
      .OrderBy(v => v).Select(v => ( v, v )) // 0.6cm の升ごとに1点
      .ToArray();
    return await ClearAsync(skirt, poses, points, leg: false, "手と前腕の内側へ寄せた");
  }

  /// <summary>
  /// スカートの焼きで 腿とすね・膝に当たる布を 外へ出す（スカートの高さの半分より下の三角形だけを見る）。
  /// </summary>
  async Task<BakeData> ClearLegsAsync(BakeData skirt, BodyPoses poses)
  {
    if (!ClearLegsOn) return skirt;
    float top = float.MinValue, bottom = float.MaxValue;
    // Frame 0 gives the skirt's height range; stepping from 1 by 3 reads only Y values, and the
    // waist here is half the height.
    float[] sf = skirt.Frame(0).ToArray();
    for (int v = 1; v < sf.Length; v += 3) { top = Math.Max(top, sf[v]); bottom = Math.Min(bottom, sf[v]); }
    float waist = top - (top - bottom) * 0.5f;
    var edges = new HashSet<(int, int)>();
    for (int t = 0; t + 2 < _bodyIndices.Length; t += 3)
    {
      int a = ( int )_bodyIndices[t], b = ( int )_bodyIndices[t + 1], c = ( int )_bodyIndices[t + 2];
      // Only triangles whose three corners are all thigh or shin/knee are used.
      if (PartOfLegVertex(a) is not ("太もも" or "すね・膝") || PartOfLegVertex(b) is not ("太もも" or "すね・膝") || PartOfLegVertex(c) is not ("太もも" or "すね・膝")) continue;
      // A triangle is skipped only when all its corners are above the waist, so one corner at or
      // below it is enough.
      if (Math.Min(_bodyXyz[a * 3 + 1], Math.Min(_bodyXyz[b * 3 + 1], _bodyXyz[c * 3 + 1])) > waist) continue;
      // Each corner is added as a point and each edge with its ends in ascending order, so edges
      // shared by neighbouring triangles appear once in the set.
      foreach (var (x, y) in new[] { (a, a), (b, b), (c, c), (a, b), (b, c), (c, a) })
        edges.Add((Math.Min(x, y), Math.Max(x, y)));
    }
    return await ClearAsync(skirt, poses, [.. edges.OrderBy(x => x)], leg: true, "膝と脚の外へ出した");
  }

  async Task<BakeData> ClearAsync(BakeData skirt, BodyPoses poses, (int End, int Other)[] points, bool leg, string what)
  {
    var sw = Stopwatch.StartNew();
    var r = await Task.Run(() => HandClear.Apply(skirt, points.Length, (f, dst) =>
    {
      // Frames past the last pose reuse the last pose; each bone takes 12 floats.
      var buf = poses.Matrices.AsSpan(Math.Min(f, poses.Frames - 1) * poses.BoneCount * 12, poses.BoneCount * 12);
      for (int i = 0; i < points.Length; i++)
        dst[i] = points[i].End == points[i].Other ? Skinned(points[i].End, buf)
          : (Skinned(points[i].End, buf) + Skinned(points[i].Other, buf)) * 0.5f;
    }, _threads, leg, FinishTick));
    Log?.Invoke($"[Bake] skirt: {what} {sw.Elapsed.TotalSeconds:F1} 秒（{r.Frames}/{skirt.Frames} フレーム・延べ {r.Moved} 点・最大 {r.WorstCm:F2}cm・違う側の体の点 延べ {r.Before}→{r.After}・見た点 {points.Length}）");
    return r.Bake;
  }

  /// <summary>体の頂点を 姿勢の行列で動かした位置。</summary>
  Vector3 Skinned(int v, ReadOnlySpan<float> m)
  {
    // Linear blend skinning: each bone's 12 floats hold three 3-float axis columns followed by the
    // translation, and results are summed by weight without renormalising, so weights that do not
    // sum to 1 scale the point.
    float x = _bodyXyz[v * 3], y = _bodyXyz[v * 3 + 1], z = _bodyXyz[v * 3 + 2];
    float px = 0, py = 0, pz = 0;
    for (int k = 0; k < 4; k++)
    {
      float w = _bodySkinWeights[v * 4 + k];
      if (w <= 0) continue;
      var mm = m.Slice(_bodySkinIndices[v * 4 + k] * 12, 12);
      px += (x * mm[0] + y * mm[3] + z * mm[6] + mm[9]) * w;
      py += (x * mm[1] + y * mm[4] + z * mm[7] + mm[10]) * w;
      pz += (x * mm[2] + y * mm[5] + z * mm[8] + mm[11]) * w;
    }
    return new Vector3(px, py, pz);
  }

  /// <summary>座りのスカートで 衝突の相手から指定した部位の三角形を外した体の網（一度作れば使い回す）。</summary>
  uint[] ColliderFor(Garment g, ClothBakeSides? sides)
  {
    // The full body index array is returned unless a sitting skirt has sides and a non-empty
    // exclusion list.
    if (SkirtNoCollide.Length == 0 || sides is null || !SitFixFor(g)) return _bodyIndices;
    // After the first build the cached array is returned for any later garment.
    if (_skirtCollider is not null) return _skirtCollider;
    var drop = new bool[_seed.VertexCount];
    for (int v = 0; v < drop.Length; v++)
    {
      int best = 0;
      for (int k = 1; k < 4; k++) if (_bodySkinWeights[v * 4 + k] > _bodySkinWeights[v * 4 + best]) best = k;
      string part = PierceCheck.PartOf(_seed.Bones[_bodySkinIndices[v * 4 + best]].Name);
      drop[v] = part switch { "手" => SkirtNoCollide.Contains("hands"), "前腕" => SkirtNoCollide.Contains("fore"), "上腕" => SkirtNoCollide.Contains("upper"), _ => false };
    }
    var kept = new List<uint>(_bodyIndices.Length);
    // A triangle is removed only when all three corners belong to excluded parts; one kept corner
    // keeps it.
    for (int t = 0; t + 2 < _bodyIndices.Length; t += 3)
      if (!drop[( int )_bodyIndices[t]] || !drop[( int )_bodyIndices[t + 1]] || !drop[( int )_bodyIndices[t + 2]])
        { kept.Add(_bodyIndices[t]); kept.Add(_bodyIndices[t + 1]); kept.Add(_bodyIndices[t + 2]); }
    Log?.Invoke($"[Bake] skirt: 衝突の相手から {SkirtNoCollide} の三角形 {(_bodyIndices.Length - kept.Count) / 3} 枚を外した（残り {kept.Count / 3} 枚）");
    return _skirtCollider = [.. kept];
  }
}
