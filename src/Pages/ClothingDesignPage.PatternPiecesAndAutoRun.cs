/*
 * Lays the generated pattern pieces out flat for the 2D view, splits render triangles that cross a
 * closed UV seam, exports a checker texture for each piece and tests whether the visible cloth
 * covers the body's chest and groin. It also handles 3D start-up and the body picker. An
 * environment-driven unattended run chains these steps in a fixed order: body, recipe, pattern,
 * drape, wait for convergence, then save or take screenshots. Shared state ties the steps
 * together: `_pieceLayout` holds each piece's flat origin, `_selectedBodyIndex` picks the body,
 * and the `_modesty*` fields cache the last coverage result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading.Tasks;
using NorroRia.Pattern;
using NorroRia.Rbfx;
using NorroRia.Ui;
using NorroRia.Utilities;
using RbfxMauiHost.Native;

namespace NorroRia.Pages;

/// <summary>
/// 衣服デザイン画面。3Dビューで人体を読み、型紙を生成してドレープし、保存までここで行う。
/// </summary>
public partial class ClothingDesignPage : RbfxHostPage, IChromePage
{
   /// <summary>
   /// Groups pieces into rows by Id and ignores pieces whose Id is in no group. Each row is centred
   /// within the widest row, and each piece's origin is recorded in `_pieceLayout`. All vertices
   /// are then concatenated into one U/V/triangle set for the drawable.
   /// </summary>
   void DrawPatternPieces(IReadOnlyList<PatternPiece> pieces)
   {
      // Cleared first so that Ids from an earlier pattern do not keep stale origins.
      _pieceLayout.Clear();
      var u = new List<double>();
      var v = new List<double>();
      var triangles = new List<int[]>();
      var collar = pieces.Where(piece => piece.Id is "collar_stand" or "collar_fall" or "collar_fall_right").ToArray();
      var body = pieces.Where(piece =>
         piece.Id is "front" or "skirt" or "front_left" or "front_right" or "back"
         or "pants_front_left" or "pants_back_right" or "pants_front_right" or "pants_back_left").ToArray();
      var small = pieces.Where(piece => piece.Id is "placket" or "pocket").ToArray();
      var sleeves = pieces.Where(piece => piece.Id is "left_sleeve" or "right_sleeve").ToArray();
      var skirt = Array.Empty<PatternPiece>();
      // The skirt gets its own row only when it shares the body group with other pieces. With
      // front, back and skirt, the skirt moves to the bottom row. A lone skirt stays in the body
      // row.
      if (body.Length > 1 && body.Any(piece => piece.Id == "skirt"))
      {
         skirt = body.Where(piece => piece.Id == "skirt").ToArray();
         body = body.Where(piece => piece.Id != "skirt").ToArray();
      }
      // The widest row sets the width that every row is centred against.
      var totalWidth = new[] { RowWidth(collar), RowWidth(sleeves), RowWidth(body), RowWidth(skirt) }.Max();
      var sleeveHeight = sleeves.Length == 0 ? 0 : sleeves.Max(piece => PieceBounds(piece).Item4);
      // `Item4` of the bounds is used as the piece height. The 0.04 gap is added only when there
      // is a skirt, so with no skirt the sleeves start at V = 0.
      var skirtBottom = skirt.Length == 0 ? 0 : skirt.Max(piece => PieceBounds(piece).Item4) + 0.04;
      var markers = new List<(double U, double V)>();
      var rollOnPattern = new List<(double U, double V)[]>();
      var outlineOnPattern = new List<(double U, double V)[]>();
      var buttonsOnPattern = new List<(double U, double V)>();
      var lapelTriOnPattern = new List<(double U, double V)[]>();
      // Places a group side by side from a centred start. If `totalWidth` is 1.0 and the group is
      // 0.6 wide, the first piece starts at U = 0.2. Subtracting the bounds minimum puts each
      // piece's lowest U and V exactly on the offset.
      void Emit(PatternPiece[] group, double offsetV)
      {
         var offsetU = (totalWidth - RowWidth(group)) / 2;
         foreach (var piece in group)
         {
            var (boundsU, boundsV, boundsWidth, _) = PieceBounds(piece);
            var originU = offsetU - boundsU;
            var originV = offsetV - boundsV;
            _pieceLayout[piece.Id] = (originU, originV);
            // Triangle indices refer to the piece's own vertex list, so they are shifted by the
            // vertex count before the append to point into the combined arrays.
            var baseIndex = u.Count;
            u.AddRange(piece.U.Select(x => originU + x));
            v.AddRange(piece.V.Select(y => originV + y));
            triangles.AddRange(piece.Triangles.Select(triangle => triangle.Select(index => index + baseIndex).ToArray()));
            // This 0.04 gap must stay equal to the one used when the front piece's U offset is
            // recomputed below.
            offsetU += boundsWidth + 0.04;
         }
      }
      // 下からスカート、袖、襟、身頃の順に段を積む
      Emit(skirt, 0);
      Emit(sleeves, skirtBottom);
      // The extra 0.04 gap above the sleeves is added only when sleeves exist.
      var topBaseV = skirtBottom + sleeveHeight + (sleeves.Length == 0 ? 0 : 0.04);
      Emit(collar, topBaseV);
      var frontCollarBottom = collar.Length == 0 ? 0 : collar.Max(piece => PieceBounds(piece).Item4);
      // The body row sits above the tallest collar piece plus a 0.04 gap.
      Emit(body, topBaseV + frontCollarBottom + 0.04);
      if (small.Length != 0)
      {
         // 前立て・ポケットは前身頃の位置に重ねて置く
         var frontPiece = body.FirstOrDefault(piece => piece.Id == "front");
         if (frontPiece is not null)
         {
            var frontBounds = PieceBounds(frontPiece);
            // Rebuilds the front piece's U start with the same centring and 0.04 steps that `Emit`
            // used. Changing either formula alone would misalign the placket and pocket.
            var frontOffsetU = (totalWidth - RowWidth(body)) / 2;
            foreach (var piece in body)
            {
               if (piece.Id == "front") break;
               frontOffsetU += PieceBounds(piece).Item3 + 0.04;
            }
            foreach (var piece in small)
            {
               // A placket or pocket with no vertices is skipped and gets no layout entry.
               if (piece.U.Length == 0) continue;
               _pieceLayout[piece.Id] = (frontOffsetU - frontBounds.Item1, topBaseV + frontCollarBottom + 0.04 - frontBounds.Item2);
               var baseIndex = u.Count;
               u.AddRange(piece.U.Select(x => frontOffsetU - frontBounds.Item1 + x));
               v.AddRange(piece.V.Select(y => topBaseV + frontCollarBottom + 0.04 - frontBounds.Item2 + y));
               triangles.AddRange(piece.Triangles.Select(triangle => triangle.Select(index => index + baseIndex).ToArray()));
            }
         }
      }
      _drawable.SetData(u.ToArray(), v.ToArray(), triangles.ToArray());
      _drawable.SetOutlines(PieceOutlines(pieces));
      _drawable.SetSelected(FabricTargets());
      _drawable.SetMarkerPoints(markers.ToArray());
      _drawable.SetFrontGuides(rollOnPattern.ToArray(), outlineOnPattern.ToArray(), buttonsOnPattern.ToArray(), lapelTriOnPattern.ToArray());
      // Redraws only after the data, outlines and selection are all set.
      PatternGraphicsView.Invalidate();
   }

   /// <summary>
   /// 閉じた UV シームを跨ぐ三角形の頂点を一幅ずらした複製頂点に置き換え、
   /// 三角形が UV 上で裂けずに描けるようにする。
   /// </summary>
   static void SplitClosedUvSeam(ref int[] renderToPhysics, ref int[][] renderTriangles,
      ref double[] renderU, ref double[] renderV)
   {
      // The full U range of the mesh is treated as one period of the closed seam. If every U is
      // the same, the mesh is returned unchanged.
      var min = renderU.Min();
      var width = renderU.Max() - min;
      if (width <= 1e-9) return;
      var physicsIndex = renderToPhysics.ToList();
      var u = renderU.ToList();
      var v = renderV.ToList();
      // The key is the vertex plus its shift, so triangles that shift the same vertex the same way
      // share one duplicate.
      var duplicates = new Dictionary<(int Vertex, int Shift), int>();
      var output = new int[renderTriangles.Length][];
      for (var t = 0; t < renderTriangles.Length; t++)
      {
         var source = renderTriangles[t];
         var shifts = new int[source.Length];
         var bestSpan = double.PositiveInfinity;
         var bestShiftCount = int.MaxValue;

         // 三頂点それぞれのずらし方から、三角形の U 幅が最小
         // （同じなら動かす頂点が最少）の組み合わせを選ぶ
         foreach (var a in new[] { 0, -1, 1 })
         foreach (var b in new[] { 0, -1, 1 })
         foreach (var c in new[] { 0, -1, 1 })
         {
            var uA = u[source[0]] + a * width;
            var uB = u[source[1]] + b * width;
            var uC = u[source[2]] + c * width;
            var span = Math.Max(uA, Math.Max(uB, uC)) - Math.Min(uA, Math.Min(uB, uC));
            var shiftCount = Math.Abs(a) + Math.Abs(b) + Math.Abs(c);
            // Ties within 1e-9 go to fewer shifted corners. Because (0,0,0) is tried first,
            // triangles that do not cross the seam keep their original vertices.
            var better = span < bestSpan - 1e-9
               || (Math.Abs(span - bestSpan) <= 1e-9 && shiftCount < bestShiftCount);
            if (better)
            {
               bestSpan = span;
               bestShiftCount = shiftCount;
               shifts[0] = a;
               shifts[1] = b;
               shifts[2] = c;
            }
         }

         var remapped = source.ToArray();
         for (var corner = 0; corner < remapped.Length; corner++)
         {
            var oldIndex = remapped[corner];
            var shift = shifts[corner];
            if (shift == 0) continue;
            var key = (oldIndex, shift);
            if (!duplicates.TryGetValue(key, out var newIndex))
            {
               newIndex = physicsIndex.Count;
               duplicates[key] = newIndex;
               // The copy maps to the same physics vertex and keeps V, so the simulation is
               // unchanged and only the render mesh gains a vertex.
               physicsIndex.Add(physicsIndex[oldIndex]);
               u.Add(u[oldIndex] + shift * width);
               v.Add(v[oldIndex]);
            }
            remapped[corner] = newIndex;
         }
         output[t] = remapped;
      }
      // All four arrays are replaced through `ref` together, keeping the render-to-physics map, U,
      // V and triangles the same length and consistent.
      renderToPhysics = physicsIndex.ToArray();
      renderTriangles = output;
      renderU = u.ToArray();
      renderV = v.ToArray();
   }

   /// <summary>
   /// 型紙の各パーツごとに市松模様のテクスチャを書き出し、付帯ファイルとキャッシュを更新する。
   /// 左袖は "sleeve" と "left_sleeve" の両方の名前で書き出す。
   /// </summary>
   async Task ExportPatternTexturesAsync(IEnumerable<PatternPiece> pieces)
   {
      // Parameters are read once and passed to the cache for every texture.
      var pp = ReadParams();
      foreach (var piece in pieces)
      {
         // Ids not listed map to an empty array, so nothing is exported for them. The left sleeve
         // is exported under two names.
         var textureIds = piece.Id switch
         {
            "front" => new[] { "front" },
            "front_left" => new[] { "front_left" },
            "front_right" => new[] { "front_right" },
            "back" => new[] { "back" },
            "left_sleeve" => new[] { "sleeve", "left_sleeve" },
            "right_sleeve" => new[] { "right_sleeve" },
            "collar_stand" => new[] { "collar_stand" },
            "collar_fall" => new[] { "collar_fall" },
            "collar_fall_right" => new[] { "collar_fall_right" },
            "placket" => new[] { "placket" },
            "pocket" => new[] { "pocket" },
            "skirt" => new[] { "skirt" },
            "pants_front_left" => new[] { "pants_front_left" },
            "pants_front_right" => new[] { "pants_front_right" },
            "pants_back_left" => new[] { "pants_back_left" },
            "pants_back_right" => new[] { "pants_back_right" },
            _ => Array.Empty<string>(),
         };
         foreach (var textureId in textureIds)
         {
            // Each texture is built from the piece's own UVs, not its laid-out position. Dark
            // colour and tile size are chosen by piece Id. The returned path and sizes then feed
            // the sidecars and the cache, one texture at a time.
            var (path, width, height, sizeMm, insetMm) = await ExportCheckerTextureAsync(textureId,
               piece.U, piece.V, piece.Triangles, PatternTextureDirectory(), DarkSquareColor(piece.Id),
               CheckerTileM(piece.Id));
            WritePatternTextureSidecars(textureId, (path, width, height, sizeMm, insetMm), piece.U, piece.V);
            CachePatternTexture(textureId, path, pp);
         }
      }
   }

   /// <summary>
   /// 見えている布（パネルとアップリケの描画頂点）が胸部・股部をそれぞれ 95% 以上覆っているか。
   /// 同じパネルの間は 10 回に 1 回だけ計測し、それ以外は前回の結果を返す。
   /// </summary>
   (bool Chest, bool Groin) ModestyCovered()
   {
      // Fields are copied to locals so the checks below all see one snapshot.
      var panels = _clothPanels;
      var modesty = _modesty;
      if (!_clothVisible || panels is not { Length: > 0 } || modesty is null)
      {
         // Resetting the cached panel reference forces a fresh measurement as soon as the cloth is
         // visible again.
         _modestyPanels = null;
         return (false, false);
      }
      // The cache is keyed on array reference, so a new panel array always measures. After a
      // measurement the tick is 1. Calls with ticks 1 to 9 return the cache, and the tenth call,
      // with a tick of 10, measures again.
      if (panels == _modestyPanels && _modestyTick++ % 10 != 0)
         return _modestyLast;
      _modestyPanels = panels;
      _modestyTick = 1;
      var points = new List<Vector3>();
      // Render-buffer points are divided by `_modestyScale` to match the units of the modesty
      // layout.
      var scale = 1f / _modestyScale;
      foreach (var panel in panels)
      {
         // Nodes whose handles are no longer valid contribute no points.
         if (!RbfxSceneUtilities.IsHandleValid(panel.Node)) continue;
         foreach (var point in panel.RenderBuffer)
            points.Add(new Vector3(point.X * scale, point.Y * scale, point.Z * scale));
      }
      foreach (var patch in _appliquePatches ?? Array.Empty<AppliquePatchRender>())
      {
         if (!RbfxSceneUtilities.IsHandleValid(patch.Node)) continue;
         foreach (var point in patch.RenderBuffer)
            points.Add(new Vector3(point.X * scale, point.Y * scale, point.Z * scale));
      }
      // Chest and groin are judged separately, each needing a covered fraction of at least 0.95.
      _modestyLast = (ModestyCover.CoveredFraction(modesty.Layout.Chest, points) >= 0.95,
         ModestyCover.CoveredFraction(modesty.Layout.Groin, points) >= 0.95);
      return _modestyLast;
   }

   // ==================== body-mesh clothing placement ====================

   protected override Microsoft.Maui.Controls.BoxView RbfxHostSurface => Body3DSurface;

   /// <summary>
   /// Scene handles and cached body data are reset because they belong to the scene that existed
   /// before this initialization.
   /// </summary>
   protected override async void OnRbfxInitialized()
   {
      _bodyNodeHandle = 0UL;
      _bodyStaticModelHandle = 0UL;
      _crossSectionHandles = [];
      _loadedBodyPattern = null;
      _runtimeCanonicalTorso = null;
      _bodyVisible = true;
      StatusLabel.Text = "3D初期化完了。";
      // ATOI_AUTORUN を設定した検証用の自動経路：人体→型紙→ドレープ→収束→保存
      // （garment-shots は保存の代わりに撮影する）
      if (Environment.GetEnvironmentVariable("ATOI_AUTORUN") is not ("garment-save" or "garment-shots"))
      {
         // The normal path starts preparing the actor without awaiting it. The second check below
         // is always true when reached.
         PrepareAsync();
         return;
      }
      if (Environment.GetEnvironmentVariable("ATOI_AUTORUN") is "garment-save" or "garment-shots")
         await AutoSaveGarmentAsync();
   }

   async Task AutoSaveGarmentAsync()
   {
      try
      {
         // An unset or empty variable falls back to the default body or garment.
         var bodyId = Environment.GetEnvironmentVariable("ATOI_BODY") is { Length: > 0 } b ? b : "h165_muscular";
         var garmentId = Environment.GetEnvironmentVariable("ATOI_GARMENT") is { Length: > 0 } g ? g : "tshirt";
         var bodyIndex = BodyMeshLoader.Patterns.ToList().FindIndex(x => x.BodyId == bodyId);
         var garmentIndex = Array.FindIndex(GarmentChoices, c => c.Item2 == garmentId);
         if (bodyIndex < 0 || garmentIndex < 0)
         {
            LogGarmentSave($"体型 {bodyId} か衣服 {garmentId} が無い");
            return;
         }
         // The body is selected and its display refreshed before the recipe loads.
         _selectedBodyIndex = bodyIndex;
         await UpdateBodyDisplayAsync();
         _garmentIndex = garmentIndex;
         await LoadSelectedRecipeAsync();
         // ATOI_PARAMS＝「名前=値」をカンマで並べて衣服のパラメータを上書きする。
         // 読めない組があれば止める
         if (Environment.GetEnvironmentVariable("ATOI_PARAMS") is { Length: > 0 } overrides)
         {
            // Each pair must be exactly one name and one invariant-culture number, so `a=b=c` is
            // rejected. For `len=1e-1` the override is 0.1, round-tripped through JSON and cloned
            // so it outlives the document. Pairs before a bad one stay applied.
            foreach (var pair in overrides.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
               var parts = pair.Split('=');
               if (parts.Length != 2 || !double.TryParse(parts[1], NumberStyles.Float,
                  CultureInfo.InvariantCulture, out var value))
               {
                  LogGarmentSave("ATOI_PARAMS の「" + pair + "」を読めない");
                  return;
               }
               _viewModel.ExplicitOverrides[parts[0]] = JsonDocument.Parse(value.ToString("R",
                  CultureInfo.InvariantCulture)).RootElement.Clone();
            }
            LogGarmentSave($"パラメータの上書き: {overrides}");
         }
         ProcessMemory.Activity = "衣服デザイン：人体を読む";
         LogGarmentSave($"{bodyId} × {garmentId}：人体を読む（管理者＝ネイティブ身長）");
         // A null height with the admin role loads the native height. Success is judged only by
         // the static model handle.
         await LoadBodyAsync(null, "管理者");
         if (!RbfxSceneUtilities.IsHandleValid(_bodyStaticModelHandle))
         {
            LogGarmentSave("人体を読めなかった");
            return;
         }
         ProcessMemory.Activity = "衣服デザイン：型紙";
         // The click handler runs directly, and completion is detected by polling the status text
         // for success or failure. The wait is at most 120 × 250 ms = 30 s, after which the run
         // continues anyway.
         OnGeneratePatternClicked(this, EventArgs.Empty);
         // 型紙の生成が終わるのを待つ
         {
            var waits = 0;
            while (waits++ < 120 && !StatusLabel.Text.Contains("型紙を生成しました") && !StatusLabel.Text.Contains("失敗"))
               await Task.Delay(250);
         }
         LogGarmentSave("型紙: " + StatusLabel.Text.Split('\n')[0]);
         LogGarmentSave("ドレープ開始");
         ProcessMemory.Activity = "ドレープ（収束まで）";
         // The converged flag is polled every 500 ms for up to five minutes.
         await StartDrapeAsync(true);
         var clock = System.Diagnostics.Stopwatch.StartNew();
         while (!_isClothConverged && clock.Elapsed < TimeSpan.FromMinutes(5))
         {
            await Task.Delay(500);
         }
         if (!_isClothConverged)
         {
            LogGarmentSave($"収束しなかった（{clock.Elapsed.TotalSeconds:F0}秒）: {ConvergenceStatusLabel.Text}");
            return;
         }
         ProcessMemory.Activity = "ドレープの後";
         LogGarmentSave($"収束した（{clock.Elapsed.TotalSeconds:F0}秒）: {ConvergenceStatusLabel.Text}");
         LogGarmentSave($"メモリ：{ProcessMemory.Summary()}");
         LogGarmentSave($"ドレープした衣服: {_viewModel.Recipe?.Id}（頂点 {_clothParticleBuffer?.Length}）");
         // Stops if the recipe that was draped differs from the one requested.
         if (_viewModel.Recipe?.Id != garmentId)
         {
            LogGarmentSave($"**選んだ衣服（{garmentId}）と違うものがドレープされた**");
            return;
         }
         // 完成衣装の撮影（ATOI_AUTORUN=garment-shots）＝6 方位から撮り、
         // 保存資産は作らない
         if (Environment.GetEnvironmentVariable("ATOI_AUTORUN") == "garment-shots")
         {
            var dir = Path.Combine(Path.GetTempPath(), "atoi_garment_shots");
            Directory.CreateDirectory(dir);
            var source = RbfxHostPage.VisualProofPath;
            RbfxBridge.NodeGetWorldPosition(_bodyNodeHandle, out var bodyAt);
            // Camera distance scales with the cloth world scale. The near plane is that distance
            // times 0.05, and the far plane is 200 times the distance.
            var dist = 2.6f * _clothWorldScale;
            RbfxBridge.CameraSetPerspective(MainCameraNodeHandle, 40f, dist * 0.05f, dist * 200f);
            var centre = new RbfxVector3
            {
               X = bodyAt.X,
               Y = bodyAt.Y + 0.85f * _clothWorldScale,
               Z = bodyAt.Z,
            };
            var shot = 0;
            // Six azimuths, each given 500 ms to render before capture. `shot` only advances when
            // the proof returns 0 and the file exists, so file numbers stay consecutive. An unset
            // `ATOI_SHOT_TAG` interpolates as empty.
            foreach (var azimuth in new float[] { 0, 45, 90, 180, -90, -45 })
            {
               SetOrbitTarget(centre, dist, azimuth, 0f);
               await Task.Delay(500);
               if (RbfxBridge.SaveVisualProof() == 0 && File.Exists(source))
               {
                  var taken = source;
                  File.Copy(taken, Path.Combine(dir,
                     $"{bodyId}_{garmentId}{Environment.GetEnvironmentVariable("ATOI_SHOT_TAG")}_{shot++:D2}_方位{azimuth:0}.png"), true);
               }
            }
            LogGarmentSave($"{shot} 枚を {dir} に保存（保存資産は作らない）");
         }
         else
         {
            // Waits up to 120 × 500 ms = 60 s for any of the three save outcome messages.
            OnSaveDrapeStateClicked(this, EventArgs.Empty);
            {
               var waits = 0;
               while (waits++ < 120 && !StatusLabel.Text.Contains("ドレープ状態を保存しました")
                  && !StatusLabel.Text.Contains("保存に失敗") && !StatusLabel.Text.Contains("保存失敗"))
                  await Task.Delay(500);
            }
            LogGarmentSave("保存の結果: " + StatusLabel.Text);
         }
      }
      catch (Exception failure)
      {
         // Any exception ends the run as a tracked message instead of escaping the async call.
         LogGarmentSave($"例外: {failure}");
      }
   }

   async void OnBodyPrevClicked(object? sender, EventArgs e)
   {
      var count = BodyMeshLoader.Patterns.Count;
      if (count == 0) return;
      // Wraps backwards: with 5 bodies, index 0 becomes (0 − 1 + 5) % 5 = 4.
      _selectedBodyIndex = (_selectedBodyIndex - 1 + count) % count;
      await UpdateBodyDisplayAsync();
      // Design state is invalidated only after the display has been updated.
      InvalidateDesignState();
   }

   async void OnBodyNextClicked(object? sender, EventArgs e)
   {
      var count = BodyMeshLoader.Patterns.Count;
      if (count == 0) return;
      _selectedBodyIndex = (_selectedBodyIndex + 1) % count;
      await UpdateBodyDisplayAsync();
      InvalidateDesignState();
   }

   async Task UpdateBodyDisplayAsync()
   {
      // With no bodies the method returns early; otherwise the index is used directly. A missing
      // profile leaves the gender as an empty string.
      if (BodyMeshLoader.Patterns.Count == 0) return;
      var pattern = BodyMeshLoader.Patterns[_selectedBodyIndex];
      BodyNameLabel.Text = pattern.MeshName;
      // 体型プロファイルから性別を引く（無ければ空）
      var bodyProfile = await BodyProfileLoader.LoadAsync(pattern.BodyId);
      _autoBodyGender = bodyProfile?.Gender ?? string.Empty;
      RefreshWhoLine();
   }

   // LOAD：入力した身長（無効なら既定）で選択中の人体を読む
   async void OnLoadBodyClicked(object? sender, EventArgs e)
   {
      // The height is parsed with the current culture. Unreadable or non-positive input becomes
      // null, which loads the default height.
      var heightCm = float.TryParse(BodyHeightEntry.Text, out var height) && height > 0f ? height : (float?)null;
      InvalidateDesignState();
      await LoadBodyAsync(heightCm, "第三者ユーザー");
   }

   async void OnLoadBodyAdminClicked(object? sender, EventArgs e)
   {
      // 管理者はネイティブ身長で読む
      await LoadBodyAsync(null, "管理者");
   }
}
