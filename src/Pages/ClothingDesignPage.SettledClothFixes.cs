/*
 * Reads the settled cloth particles, copies them into double-precision Vec3 arrays, and hands them
 * to fixers and reports for the front overlap, collar, lapels and skirt rings. Fixers that move
 * particles copy the edited array back into _clothParticleBuffer and push the whole buffer into
 * the simulation with RbfxBridge.ClothSetParticlePositions, so the buffer and the simulation stay
 * in step. Report methods return text that starts with a newline, or an empty string when a guard
 * fails or an exception is caught, so callers can append the results without checks. The
 * self-intersection check runs on a worker thread and appends its result to
 * _convergenceLastSummary on the main thread.
 */
using System.Diagnostics;
using NorroRia.PageModels;
using NorroRia.Pattern;
using NorroRia.Rbfx;
using RbfxMauiHost.Native;
using NorroRia.Storage;
using NorroRia.Ui;
using System.Runtime.InteropServices;
using System.Numerics;
using System.Text.Json;
using System.Globalization;
using System.Text;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;

namespace NorroRia.Pages;

public partial class ClothingDesignPage : RbfxHostPage, IChromePage
{
    /// <summary>
    /// 体の正中（|x| ≦ 6）で、体の表面のすぐ近くにある粒子を パネルごとに数える（デバッグ出力のみ）。
    /// </summary>
    private void ReportVZoneCensus()
    {
        try
        {
            // Without particles or body vertices there is nothing to count, so the method returns
            // without output.
            if (_clothParticleBuffer == null || _clothBodyWorldVertices.Length == 0)
            {
                return;
            }

            // When there is no lap top height, negative infinity lets every particle pass the
            // height test below.
            double lapTopY = LapTopWorldY() ?? double.NegativeInfinity;
            Dictionary<int, string> panelNames = BuildVertexPanelNames();
            Vec3[] body = _clothBodyWorldVertices;
            var bodyGrid = LayerTuck.BuildPointGrid(body);

            // 高さ 1 単位ごとの、正中付近での体の最小 z。
            var bodyZByRow = new Dictionary<int, double>();
            foreach (Vec3 vertex in body)
            {
                if (Math.Abs(vertex.X) > 6d)
                {
                    continue;
                }
                // Rows are floored heights, so Y = 12.1 and Y = 12.7 both fall in row 12, and Y =
                // -0.3 falls in row -1.
                int row = (int)Math.Floor(vertex.Y);
                // Keeps only the smallest z seen for each row, giving one reference depth per
                // height band.
                bodyZByRow[row] = bodyZByRow.TryGetValue(row, out double rowZ) ? Math.Min(rowZ, vertex.Z) : vertex.Z;
            }

            var census = new Dictionary<string, (int Count, double MinY, double MaxY, double MaxGap)>();
            for (int i = 0; i < _clothParticleBuffer.Length; i++)
            {
                RbfxVector3 particle = _clothParticleBuffer[i];
                // Skips particles at or below the lap top plus FrontLapFixer.LapTopMarginCm, and
                // any particle outside the same |x| band used for the body.
                if (particle.Y <= lapTopY + FrontLapFixer.LapTopMarginCm || Math.Abs(particle.X) > 6d)
                {
                    continue;
                }
                // A particle is skipped when its row has no body vertex near the midline or when
                // its z is more than 0.5 above that row's minimum body z.
                if (!bodyZByRow.TryGetValue((int)Math.Floor(particle.Y), out double bodyZ) || particle.Z > bodyZ + 0.5)
                {
                    continue;
                }

                // The gap is the distance from LayerTuck.Nearest to the body, using the grid built
                // above, and only its maximum per panel is kept.
                double gap = LayerTuck.Nearest(new Vec3(particle.X, particle.Y, particle.Z), body, bodyGrid);
                // Particles with no panel entry are counted together under "?".
                string panel = panelNames.TryGetValue(i, out string? name) ? name : "?";
                // The first particle of a panel seeds the tuple with count 1 and MinY = MaxY = its
                // Y; later ones widen the range and raise MaxGap.
                census[panel] = census.TryGetValue(panel, out var entry)
                    ? (entry.Count + 1, Math.Min(entry.MinY, particle.Y), Math.Max(entry.MaxY, particle.Y), Math.Max(entry.MaxGap, gap))
                    : (1, (double)particle.Y, (double)particle.Y, gap);
            }

            foreach (var (panel, entry) in census)
            {
                // Output goes only to the debug log, and any exception above is swallowed with
                // nothing printed.
                Debug.WriteLine($"[Vゾーン] {panel}: {entry.Count}粒子 y={entry.MinY:F1}〜{entry.MaxY:F1} 体まで最大{entry.MaxGap:F2}");
            }
        }
        catch (Exception)
        {
        }
    }

    private string FixFrontLapOrder()
    {
        try
        {
            // Requires a positive lap width and exactly one panel id per garment triangle, because
            // the fixer reads both arrays by triangle index.
            if (_drapeLapCm <= 0d || _clothParticleBuffer == null || _drapeGarmentTriangles.Length == 0
                || _drapeTrianglePanels.Length != _drapeGarmentTriangles.Length || _clothBodyWorldVertices.Length == 0)
            {
                return string.Empty;
            }

            var positions = new Vec3[_clothParticleBuffer.Length];
            for (int i = 0; i < positions.Length; i++)
            {
                RbfxVector3 particle = _clothParticleBuffer[i];
                positions[i] = new Vec3(particle.X, particle.Y, particle.Z);
            }

            // The positions array is copied back into the buffer afterwards, so only the edits Fix
            // makes to that array reach the simulation.
            var result = FrontLapFixer.Fix(positions, _drapeGarmentTriangles, _drapeTrianglePanels, _clothBodyWorldVertices,
                _drapeLapPairs, _drapeLapClearanceCm, LapTopWorldY());
            // A null result, or one with no moved particles and no adjusted pairs, leaves the
            // buffer and the simulation unchanged.
            if (result == null || (result.Moved == 0 && result.PairAdjusted == 0))
            {
                return string.Empty;
            }

            for (int i = 0; i < positions.Length; i++)
            {
                _clothParticleBuffer[i] = new RbfxVector3((float)positions[i].X, (float)positions[i].Y, (float)positions[i].Z);
            }
            // The buffer is updated first, so the simulation and the render mesh sync both receive
            // the corrected positions.
            RbfxBridge.ClothSetParticlePositions(_clothSim, _clothParticleBuffer, true);
            SyncRenderMeshFromPhysics();
            return $"\n{result}";
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    private string MeasureCollarLapelJoin()
    {
        try
        {
            // Also needs sector panels, which the collar and lapel report uses on top of the front
            // lap inputs.
            if (_drapeLapCm <= 0d || _clothParticleBuffer == null || _drapeGarmentTriangles.Length == 0
                || _drapeTrianglePanels.Length != _drapeGarmentTriangles.Length || _drapeSectorPanels.Length == 0
                || _clothBodyWorldVertices.Length == 0)
            {
                return string.Empty;
            }

            var positions = new Vec3[_clothParticleBuffer.Length];
            for (int i = 0; i < positions.Length; i++)
            {
                RbfxVector3 particle = _clothParticleBuffer[i];
                positions[i] = new Vec3(particle.X, particle.Y, particle.Z);
            }

            string report = CollarLapelReport.Measure(positions, _drapeGarmentTriangles, _drapeTrianglePanels, _drapeSectorPanels, _clothBodyWorldVertices);
            // The gorge gap line is appended, indented, only when collar gorge anchors exist.
            if (_drapeCollarGorgeAnchors.Length != 0)
            {
                report = report + "\n  " + CollarGorgeGapReport.Measure(positions, _drapeGarmentTriangles, _drapeSectorPanels, _drapeCollarGorgeAnchors, _clothWorldScale);
            }
            return report;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    private string MeasureFrontLap()
    {
        try
        {
            if (_drapeLapCm <= 0d || _clothParticleBuffer == null || _drapeGarmentTriangles.Length == 0
                || _drapeTrianglePanels.Length != _drapeGarmentTriangles.Length || _clothBodyWorldVertices.Length == 0)
            {
                return string.Empty;
            }

            var positions = new Vec3[_clothParticleBuffer.Length];
            for (int i = 0; i < positions.Length; i++)
            {
                RbfxVector3 particle = _clothParticleBuffer[i];
                positions[i] = new Vec3(particle.X, particle.Y, particle.Z);
            }

            // LapTopWorldY may be null, and the report receives it as it is.
            string report = FrontLapReport.Measure(positions, _drapeGarmentTriangles, _drapeTrianglePanels, _clothBodyWorldVertices, _drapeLapCm, LapTopWorldY());
            if (report.Length > 0)
            {
                Debug.WriteLine(report);
            }
            return report;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// いまの粒子位置（メートル、Y 上向き）を この衣服の内層として控える。
    /// 襟とラペルの三角形だけが使う頂点は 内層に含めない。
    /// </summary>
    private void CaptureInnerLayer()
    {
        // Each failed precondition records a reason in _innerLayerWhyNot and returns, leaving any
        // earlier _innerLayer in place.
        if (_clothParticleBuffer == null || _clothParticleBuffer.Length == 0)
        {
            _innerLayerWhyNot = "粒子バッファが空（ドレープが始まっていない）";
            return;
        }
        if (_drapeGarmentTriangles.Length == 0)
        {
            _innerLayerWhyNot = "衣服の三角形が控えられていない（_drapeGarmentTriangles が空）";
            return;
        }
        if (_clothWorldScale <= 1e-06)
        {
            _innerLayerWhyNot = $"ワールド倍率が異常（{_clothWorldScale}）";
            return;
        }

        try
        {
            // Divides by the world scale, so with a scale of 100 a particle X of 50 becomes 0.5.
            double toMeters = 1d / _clothWorldScale;
            var vertices = new Vec3[_clothParticleBuffer.Length];
            for (int i = 0; i < vertices.Length; i++)
            {
                RbfxVector3 particle = _clothParticleBuffer[i];
                // Reorders the axes: the new Y is the negated particle Z and the new Z is the
                // particle Y, each scaled by toMeters.
                vertices[i] = new Vec3(particle.X * toMeters, -particle.Z * toMeters, particle.Y * toMeters);
            }

            bool[] keep = new bool[vertices.Length];
            // The panel filter applies only when there is one panel id per triangle; otherwise
            // every triangle keeps its vertices.
            bool hasPanels = _drapeTrianglePanels.Length == _drapeGarmentTriangles.Length;
            for (int t = 0; t < _drapeGarmentTriangles.Length; t++)
            {
                // Collar and lapel triangles mark nothing, so a vertex is dropped only when every
                // triangle that uses it is one of these; a vertex shared with a body panel stays.
                if (hasPanels && _drapeTrianglePanels[t] is PanelId.LapelLeft or PanelId.LapelRight
                        or PanelId.CollarStand or PanelId.CollarFall or PanelId.CollarFallRight)
                {
                    continue;
                }
                foreach (int index in _drapeGarmentTriangles[t])
                {
                    // Out-of-range indices are ignored instead of throwing.
                    if (index >= 0 && index < keep.Length)
                    {
                        keep[index] = true;
                    }
                }
            }

            // Kept vertex indices are listed in ascending order.
            int[] keptVertices = Enumerable.Range(0, keep.Length).Where(i => keep[i]).ToArray();
            // All vertices and all triangles are stored; keptVertices marks the subset that forms
            // the inner layer, and the recipe id falls back to "unknown".
            _innerLayer = (vertices, _drapeGarmentTriangles, keptVertices, _drapeTrianglePanels, _viewModel.Recipe?.Id ?? "unknown");
            // Records whether the cloth had converged at the moment of capture.
            _innerLayerWasConverged = _isClothConverged;
        }
        catch (Exception ex)
        {
            // Exceptions are stored as type name and message in the reason text instead of being
            // raised.
            _innerLayerWhyNot = "例外: " + ex.GetType().Name + " " + ex.Message;
        }
    }

    private string ApplyCollarEndToGorge()
    {
        // When snapping is off, the debug log notes whether anchors exist and nothing is moved.
        if (!SnapCollarEndToGorge)
        {
            bool hasAnchors = _drapeCollarGorgeAnchors.Length != 0;
            Debug.WriteLine($"[襟先→ゴージ] 無効（アンカー{(hasAnchors ? "あり" : "なし")}）");
            return string.Empty;
        }
        if (_clothSim == 0 || _clothParticleBuffer == null || _clothParticleBuffer.Length == 0 || _drapeCollarGorgeAnchors.Length == 0)
        {
            return string.Empty;
        }

        try
        {
            // Reads fresh positions from the simulation into the buffer first, so the snap starts
            // from the simulation's current state.
            if (RbfxBridge.ClothGetParticlePositions(_clothSim, _clothParticleBuffer, out _) != RbfxApiResult.Ok)
            {
                return string.Empty;
            }

            var positions = new Vec3[_clothParticleBuffer.Length];
            for (int i = 0; i < positions.Length; i++)
            {
                positions[i] = new Vec3(_clothParticleBuffer[i].X, _clothParticleBuffer[i].Y, _clothParticleBuffer[i].Z);
            }

            // The gap is measured before Apply, because Apply changes the positions array.
            string before = CollarGorgeGapReport.Measure(positions, _drapeGarmentTriangles, _drapeSectorPanels, _drapeCollarGorgeAnchors, _clothWorldScale);
            var snap = CollarGorgeSnapper.Apply(_drapeCollarGorgeAnchors, _drapeSectorPanels, _drapeGarmentTriangles, positions, _clothWorldScale, _clothBodyWorldVertices);
            if (snap == null)
            {
                return string.Empty;
            }

            // Tracks the largest straight-line displacement; a move of (3, 4, 0) counts as 5.
            double maxMove = 0d;
            for (int i = 0; i < positions.Length; i++)
            {
                RbfxVector3 old = _clothParticleBuffer[i];
                double dx = positions[i].X - old.X;
                double dy = positions[i].Y - old.Y;
                double dz = positions[i].Z - old.Z;
                maxMove = Math.Max(maxMove, Math.Sqrt(dx * dx + dy * dy + dz * dz));
                _clothParticleBuffer[i] = new RbfxVector3((float)positions[i].X, (float)positions[i].Y, (float)positions[i].Z);
            }

            // The result of the write is only logged; the report is returned either way.
            RbfxApiResult setResult = RbfxBridge.ClothSetParticlePositions(_clothSim, _clothParticleBuffer, true);
            Debug.WriteLine($"[襟先→ゴージ] 最大移動={maxMove:F3} 書き戻し={setResult}");
            string after = CollarGorgeGapReport.Measure(positions, _drapeGarmentTriangles, _drapeSectorPanels, _drapeCollarGorgeAnchors, _clothWorldScale);
            // The report shows the snap result, then the gorge gap before and after it.
            return $"\n{snap}\n  合わせる前: {before}\n  合わせた後: {after}";
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    private string ApplyCollarExposureFix()
    {
        if (_clothSim == 0 || _clothParticleBuffer == null || _clothParticleBuffer.Length == 0)
        {
            return string.Empty;
        }

        // The first CollarStand sector panel and the merged fall panels are both needed, or the
        // fix is skipped.
        SectorPanelMesh? stand = _drapeSectorPanels.FirstOrDefault(x => x.Id == PanelId.CollarStand);
        SectorPanelMesh? fall = SectorPanelMesh.MergeCollarFall(_drapeSectorPanels);
        if (stand == null || fall == null)
        {
            return string.Empty;
        }

        try
        {
            if (RbfxBridge.ClothGetParticlePositions(_clothSim, _clothParticleBuffer, out _) != RbfxApiResult.Ok)
            {
                return string.Empty;
            }

            var positions = new Vec3[_clothParticleBuffer.Length];
            for (int i = 0; i < positions.Length; i++)
            {
                positions[i] = new Vec3(_clothParticleBuffer[i].X, _clothParticleBuffer[i].Y, _clothParticleBuffer[i].Z);
            }

            var fix = CollarExposureFixer.Apply(stand, fall, positions, _clothBodyWorldVertices, _drapeGarmentTriangles);
            // When nothing was moved or lifted, no positions are written back.
            if (fix == null || (fix.Moved == 0 && fix.Lifted == 0))
            {
                return string.Empty;
            }

            double maxMove = 0d;
            for (int i = 0; i < positions.Length; i++)
            {
                RbfxVector3 old = _clothParticleBuffer[i];
                double dx = positions[i].X - old.X;
                double dy = positions[i].Y - old.Y;
                double dz = positions[i].Z - old.Z;
                double move = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                if (move > maxMove)
                {
                    maxMove = move;
                }
                _clothParticleBuffer[i] = new RbfxVector3((float)positions[i].X, (float)positions[i].Y, (float)positions[i].Z);
            }

            RbfxBridge.ClothSetParticlePositions(_clothSim, _clothParticleBuffer, true);
            // maxMove is multiplied by 10 for the mm figure, so a move of 0.25 units is shown as
            // 2.5.
            return $"\n{fix}\n  表示へ送った実変位の最大={maxMove * 10d:F1}mm"
                + $"（0なら書き戻しが効いていない。ワールド倍率={_clothWorldScale:F1}ユニット/m）";
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// 収束後の粒子位置を テキストファイル（1 行目に個数、以降 1 行 1 頂点）に書き出す。
    /// </summary>
    private string DumpConvergedPositions()
    {
        if (_clothParticleBuffer == null || _clothParticleBuffer.Length == 0)
        {
            return string.Empty;
        }

        try
        {
            // Files go to drape_dumps under the data root and are named recipe_body.txt, so a new
            // dump for the same recipe and body replaces the old one.
            string directory = Path.Combine(AppStoragePaths.DataRoot, "drape_dumps");
            Directory.CreateDirectory(directory);
            string bodyId = _loadedBodyPattern?.BodyId ?? "unknown";
            string recipeId = _viewModel.Recipe?.Id ?? "unknown";
            string path = Path.Combine(directory, recipeId + "_" + bodyId + ".txt");

            var builder = new StringBuilder();
            // The first line holds the particle count, so a reader can size its array before
            // parsing.
            builder.Append(_clothParticleBuffer.Length).Append('\n');
            foreach (RbfxVector3 particle in _clothParticleBuffer)
            {
                // Invariant culture keeps '.' as the decimal mark; each line holds X, Y and Z with
                // six decimals, separated by spaces.
                builder.Append(particle.X.ToString("F6", CultureInfo.InvariantCulture)).Append(' ')
                    .Append(particle.Y.ToString("F6", CultureInfo.InvariantCulture)).Append(' ')
                    .Append(particle.Z.ToString("F6", CultureInfo.InvariantCulture)).Append('\n');
            }
            File.WriteAllText(path, builder.ToString());
            return "\n収束後の頂点位置: " + path;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    private string? MeasureRingSmoothness()
    {
        // The threshold is in mm and is compared with DevRangeM after dividing by 1000, so 8 mm
        // becomes 0.008.
        const double roughThresholdMm = 8d;

        // Needs both the skirt grid and the ring axis; without either, null tells the caller to
        // omit the line.
        if (_skirtGrid is not { } grid || _skirtRingAxisM is not { } axis || _clothParticleBuffer == null)
        {
            return null;
        }
        var (rings, columns) = grid;
        // The grid must cover the buffer exactly, for example 20 rings by 64 columns for 1280
        // particles.
        if (rings * columns != _clothParticleBuffer.Length)
        {
            return null;
        }

        // Particles are divided by 100 and reordered the same way as in CaptureInnerLayer before
        // measuring.
        RingSmoothnessStat[] stats = RingSmoothness.MeasureAll(
            _clothParticleBuffer.Select(v => new Vec3(v.X / 100d, -v.Z / 100d, v.Y / 100d)).ToArray(),
            rings, columns, axis.Item1, axis.Item2, 5);
        // リング0 はピン留めなので除く。
        RingSmoothnessStat[] measured = stats.Skip(1).ToArray();
        // A grid with only ring 0 leaves nothing to measure.
        if (measured.Length == 0)
        {
            return null;
        }

        // The worst ring is picked from rings 1 and up, while the hem is the last ring of the full
        // list.
        RingSmoothnessStat worst = measured.OrderByDescending(stat => stat.DevRangeM).First();
        RingSmoothnessStat hem = stats[^1];
        // A ring with DevRangeM of 0.009 counts as rough against the 0.008 threshold.
        int roughRings = measured.Count(stat => stat.DevRangeM > roughThresholdMm / 1000d);
        // The debug log lists every ring, ring 0 included.
        foreach (RingSmoothnessStat stat in stats)
        {
            Debug.WriteLine($"[リング平滑度] リング{stat.Ring} p-p={stat.DevRangeM * 1000d:F1}mm(~{stat.ApproxWaves}波)");
        }

        return $"リング平滑度: 最悪=リング{worst.Ring} p-p={worst.DevRangeM * 1000d:F1}mm(~{worst.ApproxWaves}波)、"
            + $"裾=リング{hem.Ring} p-p={hem.DevRangeM * 1000d:F1}mm(~{hem.ApproxWaves}波)、{roughThresholdMm:F0}mm超のリング{roughRings}/{measured.Length}本"
            + $"（リング0＝ピン留めは体の断面そのものなので対象外）";
    }

    private string DescribeCrossingDistribution(MeshSelfIntersection.Result result)
    {
        if (result.Crossings == 0 || result.CrossingsByVertex.Length == 0)
        {
            return string.Empty;
        }

        // スカートの格子なら リングごとに集計する。
        if (_skirtGrid is { } grid && grid.Item1 * grid.Item2 == result.CrossingsByVertex.Length)
        {
            var (rings, columns) = grid;
            int[] byRing = new int[rings];
            for (int v = 0; v < result.CrossingsByVertex.Length; v++)
            {
                // Vertices are laid out ring by ring, so with 64 columns vertex 130 belongs to
                // ring 2.
                byRing[v / columns] += result.CrossingsByVertex[v];
            }
            int total = byRing.Sum();
            if (total == 0)
            {
                return string.Empty;
            }

            // Takes the five largest rings and then drops any with zero crossings, so fewer than
            // five may be listed.
            var topRings = byRing
                .Select((count, ring) => (Ring: ring, Count: count))
                .OrderByDescending(entry => entry.Count)
                .Take(5)
                .Where(entry => entry.Count > 0);
            // The waist half is the first rings / 2 rings; with 21 rings that is rings 0 to 9.
            int waistHalf = byRing.Take(rings / 2).Sum();
            return "\n交差の場所: "
                + string.Join("、", topRings.Select(entry => $"リング{entry.Ring}={entry.Count * 100d / total:F0}%"))
                + $"（ウエスト側の半分＝リング0〜{rings / 2 - 1}で{waistHalf * 100d / total:F0}%）";
        }

        // Labels come from the sector panel map first; panel UV mappings fill only vertices that
        // are still unlabeled.
        string?[] labels = new string?[result.CrossingsByVertex.Length];
        if (_sectorPanelByPhysicsIndex != null)
        {
            foreach (var (index, panel) in _sectorPanelByPhysicsIndex)
            {
                if (index >= 0 && index < labels.Length)
                {
                    labels[index] = PanelIdToLabel(panel);
                }
            }
        }
        if (_drapePanelUvs != null)
        {
            foreach (CachedPanelUv panelUv in _drapePanelUvs)
            {
                foreach (int index in panelUv.LocalToPhysics)
                {
                    if (index >= 0 && index < labels.Length && labels[index] == null)
                    {
                        labels[index] = PanelIdToLabel(panelUv.Id);
                    }
                }
            }
        }

        var byPanel = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int v = 0; v < result.CrossingsByVertex.Length; v++)
        {
            if (result.CrossingsByVertex[v] != 0)
            {
                // Vertices with no label are grouped as "不明".
                string label = labels[v] ?? "不明";
                byPanel[label] = byPanel.GetValueOrDefault(label) + result.CrossingsByVertex[v];
            }
        }
        if (byPanel.Count == 0)
        {
            return string.Empty;
        }

        // Percentages are shares of all crossings counted here, so they add up to about 100 after
        // rounding.
        int panelTotal = byPanel.Values.Sum();
        return "\n交差の場所: " + string.Join("、", byPanel
            .OrderByDescending(pair => pair.Value)
            .Select(pair => $"{pair.Key}={pair.Value * 100d / panelTotal:F0}%"));
    }

    /// <summary>
    /// 収束した布の自己交差を バックグラウンドで検査し、結果を収束表示に追記する。
    /// </summary>
    private void BeginSelfIntersectionCheck()
    {
        if (_clothParticleBuffer == null || _clothOriginalTriangles == null)
        {
            return;
        }

        // Copies the particles before starting the task, so the worker reads its own array and not
        // the live buffer.
        Vec3[] vertices = _clothParticleBuffer.Select(v => new Vec3(v.X, v.Y, v.Z)).ToArray();
        int[][] triangles = _clothOriginalTriangles;
        _ = Task.Run(() =>
        {
            string text;
            var stopwatch = Stopwatch.StartNew();
            MeshSelfIntersection.Result? result = null;
            try
            {
                // A failure becomes a message, and the result stays null so no distribution is
                // added.
                result = MeshSelfIntersection.Check(vertices, triangles, null);
                text = $"{result}（{stopwatch.ElapsedMilliseconds}ms）";
            }
            catch (Exception ex)
            {
                text = $"自己交差: 検査に失敗しました（{ex.GetType().Name}: {ex.Message}）";
            }

            // The distribution and the summary update run on the main thread, since they read and
            // write page fields and the UI.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (result != null)
                {
                    text += DescribeCrossingDistribution(result);
                }
                // The result is appended to the existing summary instead of replacing it.
                _convergenceLastSummary = _convergenceLastSummary + "\n" + text;
                UpdateConvergenceUi(_convergenceLastSummary, true);
            });
        });
    }

    private string DescribePanelOf(uint physicsIndex)
    {
        int index = (int)physicsIndex;
        // The sector panel map takes precedence over the UV mappings, in the same order
        // DescribeCrossingDistribution uses.
        if (_sectorPanelByPhysicsIndex != null && _sectorPanelByPhysicsIndex.TryGetValue(index, out PanelId panel))
        {
            return PanelIdToLabel(panel);
        }
        if (_drapePanelUvs != null)
        {
            foreach (CachedPanelUv panelUv in _drapePanelUvs)
            {
                // A linear search through each panel's mapping; the first panel that contains the
                // index wins.
                if (Array.IndexOf(panelUv.LocalToPhysics, index) >= 0)
                {
                    return PanelIdToLabel(panelUv.Id);
                }
            }
        }
        return "不明";
    }

    /// <summary>
    /// Any id not listed falls back to its enum name.
    /// </summary>
    private static string PanelIdToLabel(PanelId id) => id switch
    {
        PanelId.Front => "前身頃",
        PanelId.FrontLeft => "左前身頃",
        PanelId.FrontRight => "右前身頃",
        PanelId.LapelLeft => "ラペル(左)",
        PanelId.LapelRight => "ラペル(右)",
        PanelId.Back => "後ろ見頃",
        PanelId.LeftSleeve => "左袖",
        PanelId.RightSleeve => "右袖",
        PanelId.CollarStand => "台襟",
        PanelId.CollarFall => "上襟",
        PanelId.CollarFallRight => "上襟(右)",
        PanelId.Skirt => "スカート",
        PanelId.PantsFrontLeft => "前パンツ(左)",
        PanelId.PantsFrontRight => "前パンツ(右)",
        PanelId.PantsBackLeft => "後ろパンツ(左)",
        PanelId.PantsBackRight => "後ろパンツ(右)",
        _ => id.ToString(),
    };

    private void TryApplyPoloGuideConstraints(ulong sim, CachedPanelUv[] solvedPanels, RbfxVector3[] worldVertices, out string diagnostics)
    {
        // Only sets the diagnostics text that callers receive; no particle is pinned or
        // constrained here.
        diagnostics = "ポロ拘束: 前身頃の過剰ピン固定は無効化（ガイドはUVアンカー追従で縫合表現）";
    }
}
