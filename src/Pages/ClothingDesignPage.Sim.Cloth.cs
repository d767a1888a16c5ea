/*
 * Runs the per-frame cloth drape, decides when it has settled or must be abandoned, and tears the
 * cloth down again; the camera and held-layer recolouring handlers also live here. OnRbfxFrame
 * steps the native simulation and fills _clothParticleBuffer, which is the shared hub for
 * everything else. SyncRenderMeshFromPhysics copies that buffer into every panel, guide and patch
 * mesh. UpdateConvergenceState samples the same buffer every fourth frame. On success it runs the
 * collar and lapel fixes, may hand off to the dress skirt stage, and starts the self-intersection
 * check. ClearCloth releases the simulation and resets all drape state so the next drape starts
 * from nothing.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using NorroRia.Pattern;
using NorroRia.Storage;
using Microsoft.Maui.ApplicationModel;
using RbfxMauiHost.Native;

namespace NorroRia.Pages;

public partial class ClothingDesignPage
{
    /// <summary>
    /// 固定窓の単純移動平均を更新する共通ヘルパ。history/sum は呼び出し側が所有する。
    /// history に value を積み、sum を更新してから window 個を超えた分を最古から減らし、
    /// 平均値を返す（history が空なら value そのもの）。
    /// </summary>
    private static float PushMovingAverage(Queue<float> history, ref float sum, float value, int window)
    {
        // Window example with window 3 and values 1, 2, 3, 4: the queue grows to four, 1 is
        // subtracted and dequeued, so sum becomes 9 and the result is 9 / 3 = 3.
        history.Enqueue(value);
        sum += value;
        if (history.Count > window)
        {
            sum -= history.Dequeue();
        }
        return history.Count > 0 ? sum / history.Count : value;
    }

    /// <summary>
    /// async void because it is a UI event handler; any exception from StartDrapeAsync surfaces on
    /// the UI context rather than to a caller.
    /// </summary>
    private async void OnDrapeGarmentClicked(object? sender, EventArgs e)
    {
        await StartDrapeAsync(simulate: true);
    }

    private void OnResetMeshClicked(object? sender, EventArgs e)
    {
        // Reset needs the panels from a previous drape and the snapshot of their starting
        // positions; without both there is nothing to restore.
        if (_clothPanels == null || _clothPanels.Length == 0 || _clothOriginalVertices == null)
        {
            StatusLabel.Text = "先に「衣服をドレープ」を実行してください。";
            return;
        }

        // Stepping is stopped first so the next OnRbfxFrame does not overwrite the restored
        // positions with a fresh simulation step.
        _clothStepping = false;

        // 収束状態をリセット（元メッシュに戻したのでもう未収束）
        ResetConvergenceState("収束状況: 未収束（元メッシュへ復帰）");

        // 物理バッファも原点状態へ戻す（次回ドレープが汚れた状態から始まるのを防ぐ）
        if (_clothParticleBuffer != null)
        {
            // Only the managed particle copy is overwritten here; the render meshes then read from
            // it through SyncRenderMeshFromPhysics.
            Array.Copy(_clothOriginalVertices, _clothParticleBuffer, _clothOriginalVertices.Length);
        }

        SyncRenderMeshFromPhysics();
        StatusLabel.Text = "元のTシャツメッシュ（未ドレープ）に戻しました。再ドレープは「衣服をドレープ」。";
    }

    private void SyncRenderMeshFromPhysics()
    {
        // Does nothing until a drape has created both the panels and the particle buffer, so it is
        // harmless to call before the first drape.
        if (_clothPanels == null || _clothParticleBuffer == null)
        {
            return;
        }

        foreach (var panel in _clothPanels)
        {
            for (int i = 0; i < panel.RenderToPhysics.Length; i++)
            {
                // RenderToPhysics maps each render vertex index to a physics particle index, so
                // the render buffer is rebuilt in render order from the shared particle positions.
                panel.RenderBuffer[i] = _clothParticleBuffer[panel.RenderToPhysics[i]];
            }

            RbfxBridge.DynamicMeshSetPositions(panel.Mesh, panel.RenderBuffer);
        }
        // Appliqués and polo guides are updated after the panels from the same particle buffer, so
        // every overlay stays in step with the cloth in the same frame.
        SyncAppliquePatchesFromPhysics();
        SyncPoloGuidePanelsFromPhysics();
    }

    private void SyncPoloGuidePanelsFromPhysics()
    {
        if (_poloGuidePanels == null || _clothParticleBuffer == null)
        {
            return;
        }
        foreach (var guide in _poloGuidePanels)
        {
            // Guides with no anchors or no render vertices are skipped entirely, so their meshes
            // are never pushed.
            if (guide.AnchorPhysicsIndices.Length == 0 || guide.RenderBuffer.Length == 0)
            {
                continue;
            }
            for (int i = 0; i < guide.AnchorPhysicsIndices.Length; i++)
            {
                int physicsIndex = guide.AnchorPhysicsIndices[i];
                // An out-of-range anchor index leaves that render vertex at its previous position
                // instead of throwing.
                if (physicsIndex < 0 || physicsIndex >= _clothParticleBuffer.Length)
                {
                    continue;
                }
                var anchor = _clothParticleBuffer[physicsIndex];
                var offset = guide.AnchorOffsets[i];
                // Each guide vertex follows its anchor particle at a fixed offset. For example, an
                // anchor at (10, 20, 30) with offset (0, 1, -2) gives (10, 21, 28).
                guide.RenderBuffer[i] = new RbfxVector3
                {
                    X = anchor.X + offset.X,
                    Y = anchor.Y + offset.Y,
                    Z = anchor.Z + offset.Z,
                };
            }
            RbfxBridge.DynamicMeshSetPositions(guide.Mesh, guide.RenderBuffer);
        }
    }

    /// <summary>
    /// 毎フレーム呼ばれる。ドレープ中なら布を1ステップ進め、粒子位置を描画メッシュへ写して収束状態を更新する。
    /// </summary>
    protected override void OnRbfxFrame(double dt)
    {
        // Runs only while a drape is active, a native simulation handle exists, and the particle
        // buffer is allocated.
        if (_clothStepping && _clothSim != 0 && _clothParticleBuffer != null)
        {
            // Frame time is clamped to 1/120 to 1/30 s so a stalled frame cannot feed a huge step.
            // For example, dt = 0.5 becomes 1/30 ≈ 0.0333.
            float stepDt = (float)Math.Clamp(dt, 1d / 120d, 1d / 30d);
            // Free-hanging cloth scales gravity by the world scale; otherwise plain 9.8 is used.
            float gravity = _clothHangsFree ? 9.8f * _clothWorldScale : 9.8f;
            var gravityVector = new RbfxVector3 { X = 0f, Y = -gravity, Z = 0f };
            // Substep count grows with the clamped step so substep length stays near a nominal
            // value, bounded to 1 through 64.
            uint substeps = (uint)Math.Clamp((int)Math.Round(stepDt * NominalInverseSubstepDt), 1, 64);
            // Both branches yield 1, so the loop below runs exactly one step per frame.
            int hangingSliceIterations = _clothHangsFree ? 1 : 1;
            for (int i = 0; i < hangingSliceIterations; i++)
            {
                long stepStart = Stopwatch.GetTimestamp();
                RbfxApiResult result = RbfxBridge.ClothStep(_clothSim, stepDt, gravityVector, substeps, 8);
                // Native step time is accumulated in milliseconds, even for a failing step, and
                // later feeds the average-step and worker-usage figures in the status text.
                _clothStepMsTotal += (Stopwatch.GetTimestamp() - stepStart) * 1000.0 / Stopwatch.Frequency;
                _clothStepCount++;
                if (result != RbfxApiResult.Ok)
                {
                    // On a failed step the frame ends without reading positions or updating
                    // convergence. Stepping stays enabled, so the next frame tries again.
                    return;
                }
                _clothSimulatedSeconds += stepDt;
            }

            // Positions are read back only after stepping, and the meshes and convergence are
            // updated only when that read succeeds.
            if (RbfxBridge.ClothGetParticlePositions(_clothSim, _clothParticleBuffer, out _) == RbfxApiResult.Ok)
            {
                SyncRenderMeshFromPhysics();
                UpdateConvergenceState();
            }
        }
    }

    private void UpdateConvergenceState()
    {
        // Once converged, further calls do nothing, so the success path below runs at most once
        // per drape.
        if (_clothParticleBuffer == null || _clothSim == 0 || _isClothConverged)
        {
            return;
        }

        _convergenceSampleCounter++;
        // Only every fourth frame is a sample, so displacements are measured over four frames. The
        // ring of eight samples therefore spans the 32 frames quoted in the status text.
        if (_convergenceSampleCounter < 4)
        {
            return;
        }
        _convergenceSampleCounter = 0;
        _convergenceTotalSamples++;

        // 前サンプルがない初回は収束判定不能なので、現在位置を保存するだけで終了
        if (_convergencePreviousPositions == null
            || _convergencePreviousPositions.Length != _clothParticleBuffer.Length)
        {
            // A length mismatch also restarts the baseline. Returning here means the first sample
            // never counts toward convergence or the give-up limit beyond
            // _convergenceTotalSamples.
            _convergencePreviousPositions = _clothParticleBuffer.ToArray();
            _convergenceLastSummary = "収束状況: 判定中...";
            UpdateConvergenceUi(_convergenceLastSummary);
            return;
        }

        double totalDisplacement = 0;
        double maxDisplacement = 0;
        int maxDisplacementIndex = -1;
        for (int i = 0; i < _clothParticleBuffer.Length; i++)
        {
            var current = _clothParticleBuffer[i];
            var previous = _convergencePreviousPositions[i];
            double dx = current.X - previous.X;
            double dy = current.Y - previous.Y;
            double dz = current.Z - previous.Z;
            // Per-particle displacement since the previous sample, in the buffer's units (the
            // texts label them cm); the largest one and its index are kept for the report.
            double disp = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            totalDisplacement += disp;
            if (disp > maxDisplacement)
            {
                maxDisplacement = disp;
                maxDisplacementIndex = i;
            }
        }

        float averageDisplacement = _clothParticleBuffer.Length == 0
            ? 0f
            : (float)(totalDisplacement / _clothParticleBuffer.Length);

        // 履歴リングの初期化／頂点数変化時の作り直し（頂点数が変わったら既存履歴は意味を成さないため捨てる）
        if (_convergenceHistory == null
            || _convergenceHistory.Length != 8
            || _convergenceHistory[0].Length != _clothParticleBuffer.Length)
        {
            // Eight full-size snapshots are allocated. Net displacement becomes NaN ("計測前") until
            // the ring has filled again.
            _convergenceHistory = new RbfxVector3[8][];
            for (int i = 0; i < 8; i++)
            {
                _convergenceHistory[i] = new RbfxVector3[_clothParticleBuffer.Length];
            }
            _convergenceHistoryWrite = 0;
            _convergenceHistoryFilled = 0;
            _convergenceNetDisplacementCm = float.NaN;
        }

        // リングが満杯＝「ネット窓より前」の位置が残っているので、今の位置と比べて1位置あたり平均を更新
        if (_convergenceHistoryFilled >= 8)
        {
            // The write slot holds the oldest snapshot, eight samples back, once the ring is full,
            // so it is read before being overwritten below.
            var oldest = _convergenceHistory[_convergenceHistoryWrite];
            double netTotal = 0;
            for (int i = 0; i < _clothParticleBuffer.Length; i++)
            {
                var current = _clothParticleBuffer[i];
                var previous = oldest[i];
                double dx = current.X - previous.X;
                double dy = current.Y - previous.Y;
                double dz = current.Z - previous.Z;
                netTotal += Math.Sqrt(dx * dx + dy * dy + dz * dz);
            }
            // Average straight-line distance per particle over the ring window. Jitter that goes
            // back and forth cancels here, unlike the per-sample average.
            _convergenceNetDisplacementCm = (float)(netTotal / _clothParticleBuffer.Length);
        }

        // リングの書き込み位置へ現在位置を記録して進める。
        Array.Copy(_clothParticleBuffer, _convergenceHistory[_convergenceHistoryWrite], _clothParticleBuffer.Length);
        // Ring index wraps 0 through 7. The filled count saturates at 8, which is what enables the
        // net comparison above.
        _convergenceHistoryWrite = (_convergenceHistoryWrite + 1) % 8;
        if (_convergenceHistoryFilled < 8)
        {
            _convergenceHistoryFilled++;
        }

        // 暴れレポート（収束判定には使わない）: 1サンプルの平均移動量×5 を超えた頂点数と、
        // その頂点の移動量の合計（総変位に対する比で「大きい一部の頂点で均されていないか」を見る）
        int outlierCount = 0;
        double outlierTotal = 0;
        // Example: an average of 0.2 per sample makes the outlier cut 1.0. A particle moving 1.5
        // is counted and adds 1.5 to outlierTotal.
        double typicalDisplacement = averageDisplacement * 5d;
        // When the cloth is essentially still, the scan is skipped and the outlier count stays
        // zero.
        if (typicalDisplacement > 1e-6)
        {
            for (int i = 0; i < _clothParticleBuffer.Length; i++)
            {
                var current = _clothParticleBuffer[i];
                var previous = _convergencePreviousPositions[i];
                double dx = current.X - previous.X;
                double dy = current.Y - previous.Y;
                double dz = current.Z - previous.Z;
                double disp = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                if (disp > typicalDisplacement)
                {
                    outlierCount++;
                    outlierTotal += disp;
                }
            }
        }

        RbfxApiResult strainApiResult =
            RbfxBridge.ClothGetStrainStats(
                _clothSim,
                1f,
                out _,
                out float maxStrain,
                out _,
                out uint overStrainVertices);
        // Failed stats calls are not errors; each check below then treats its criterion as passed.
        bool hasStrainStats = strainApiResult == RbfxApiResult.Ok;

        RbfxApiResult collisionApiResult =
            RbfxBridge.ClothGetMeshCollisionStats(
                _clothSim,
                out _,
                out _,
                out uint insidePanelCount,
                out _,
                out float maxPenetrationDepthCm);
        bool hasCollisionStats = collisionApiResult == RbfxApiResult.Ok;

        // Both histories are updated every sample. Strain is pushed only when its stats were read,
        // so a failed read does not add a value to that average.
        float smoothedAverageDisplacement = PushMovingAverage(
            _convergenceDispHistory, ref _convergenceDispHistorySum, averageDisplacement, 8);
        float smoothedMaxStrain = hasStrainStats
            ? PushMovingAverage(
                _convergenceStrainHistory, ref _convergenceStrainHistorySum, maxStrain, 8)
            : float.NaN;

        // 収束判定: 平均変位とひずみは移動平均でスパイクを均す。
        float effectiveDisplacementThreshold = 1f;
        int strictMaxSamples = ConvergenceMaxSamples;
        bool displacementSettled;
        if (_clothStrictConvergence)
        {
            // The peak is only reported. Strict mode decides by net shape change rather than the
            // per-sample average.
            _convergencePeakDisplacementCm = Math.Max(_convergencePeakDisplacementCm, smoothedAverageDisplacement);
            strictMaxSamples = ConvergenceHangingMaxSamples;
            bool hasNet = !float.IsNaN(_convergenceNetDisplacementCm);
            // A new quietest level counts only if net change drops by more than
            // ConvergenceHangingNoProgressCm. Smaller improvements still lower the record but
            // count as plateau samples.
            if (hasNet && _convergenceNetDisplacementCm < _convergenceQuietestMovingAvgCm - ConvergenceHangingNoProgressCm)
            {
                _convergenceQuietestMovingAvgCm = _convergenceNetDisplacementCm;
                _convergencePlateauSamples = 0;
            }
            else if (hasNet)
            {
                _convergencePlateauSamples++;
                _convergenceQuietestMovingAvgCm = Math.Min(_convergenceQuietestMovingAvgCm, _convergenceNetDisplacementCm);
            }
            // Strict settling needs a minimum sample count and a measured net value. Then either
            // net change ≤ 0.05, or eight plateau samples with net change ≤ 1.0.
            bool hangingStillSettled = _convergenceTotalSamples >= ConvergenceHangingMinSamples
                && hasNet
                && (_convergenceNetDisplacementCm <= 0.05f
                    || (_convergencePlateauSamples >= 8 && _convergenceNetDisplacementCm <= 1.0f));
            displacementSettled = hangingStillSettled;
        }
        else
        {
            // The non-strict test compares the moving-average per-sample displacement with a fixed
            // 1.0.
            displacementSettled = smoothedAverageDisplacement <= effectiveDisplacementThreshold;
        }

        // Example: 20 over-strained vertices out of 1000 particles gives a ratio of 0.02.
        float overStrainVertexRatio = _clothParticleBuffer.Length == 0
            ? 0f
            : (float)overStrainVertices / _clothParticleBuffer.Length;

        // Strain passes if the smoothed maximum is under the main threshold, or if it is at most 4
        // with only a small share of over-strained vertices.
        bool hasConstraintSettled = !hasStrainStats
            || smoothedMaxStrain <= ConvergenceMaxStrainThreshold
            || (smoothedMaxStrain <= 4f
                && overStrainVertexRatio <= ConvergenceMaxOverStrainRatio);

        // Mesh collision passes only when no particle is inside a panel and the deepest
        // penetration is at most 0.05.
        bool hasMeshSettled = !hasCollisionStats
            || (insidePanelCount == 0 && maxPenetrationDepthCm <= 0.05f);
        bool currentConvergenceCandidate = displacementSettled
                                           && hasConstraintSettled
                                           && hasMeshSettled;

        // 既存の UI/ログ用フィールドは移動平均を使う形に同期する
        _lastConvergenceAvgDisplacementCm = smoothedAverageDisplacement;
        _lastConvergenceMaxStrain = hasStrainStats ? smoothedMaxStrain : float.NaN;
        // -1 and NaN mark missing collision stats for the UI and log readers of these fields.
        _lastConvergenceInsideCount = hasCollisionStats ? (int)insidePanelCount : -1;
        _lastConvergenceMaxPenetrationCm = hasCollisionStats ? maxPenetrationDepthCm : float.NaN;

        double outlierShare = totalDisplacement > 1e-9 ? outlierTotal / totalDisplacement : 0d;

        double wallClockSeconds = _clothWallClock.Elapsed.TotalSeconds;
        // Simulated seconds per wall second. For example, 3 s simulated in 6 s of wall time gives
        // ×0.50.
        double simulationSpeed = wallClockSeconds <= 1e-6 ? 0d : _clothSimulatedSeconds / wallClockSeconds;
        double averageStepMs = _clothStepCount <= 0 ? 0d : _clothStepMsTotal / _clothStepCount;
        // Share of wall time spent inside native steps. For example, 2400 ms of steps over 6 s
        // gives 40%.
        double workerUsageRatio = wallClockSeconds <= 1e-6 ? 0d : _clothStepMsTotal / 1000d / wallClockSeconds;
        string netText = float.IsNaN(_convergenceNetDisplacementCm)
            ? "計測前"
            : $"{_convergenceNetDisplacementCm:F3}cm";
        string settledText;
        if (_clothStrictConvergence)
        {
            settledText =
                $"正味の形の変化{netText}/判定{0.05f:F3}cm" +
                $"({32}フレーム前と比較。" +
                $"1サンプルの移動量{averageDisplacement:F3}cm＝震え込み、" +
                $"最も静か{_convergenceQuietestMovingAvgCm:F3}cm、下げ止まり{_convergencePlateauSamples}/{8}、" +
                $"移動平均{smoothedAverageDisplacement:F3}cm、ピーク{_convergencePeakDisplacementCm:F3}cm、" +
                $"実{wallClockSeconds:F1}秒/sim{_clothSimulatedSeconds:F1}秒(実時間比×{simulationSpeed:F2}、" +
                $"1ステップ{averageStepMs:F0}ms×{_clothStepCount}回＝実時間の{workerUsageRatio * 100d:F0}%)" +
                $"、最大{maxDisplacement:F2}cm(頂点{maxDisplacementIndex})、暴れ{outlierCount}頂点が総変位の{outlierShare * 100d:F0}%)";
        }
        else
        {
            settledText =
                $"平均変位{averageDisplacement:F3}cm(移動平均{smoothedAverageDisplacement:F3}cm/しきい値{effectiveDisplacementThreshold:F3}cm、" +
                $"正味の形の変化{netText}＝{32}フレーム前と比較、" +
                $"実{wallClockSeconds:F1}秒/sim{_clothSimulatedSeconds:F1}秒(1ステップ{averageStepMs:F0}ms×{_clothStepCount}回" +
                $"＝実時間の{workerUsageRatio * 100d:F0}%、実時間比×{simulationSpeed:F2})、" +
                $"最大{maxDisplacement:F2}cm(頂点{maxDisplacementIndex})、暴れ{outlierCount}頂点が総変位の{outlierShare * 100d:F0}%)";
        }
        string strainText = hasStrainStats
            ? $"ひずみ最大{maxStrain:F3}(移動平均{smoothedMaxStrain:F3},閾値超え頂点{overStrainVertices},比率{overStrainVertexRatio:P1})"
            : "ひずみN/A";
        // 自己衝突の件数は取れたときだけ状態ログに添える。
        string selfCollisionText =
            RbfxBridge.ClothGetSelfCollisionPairCount(_clothSim, out uint selfPairs) == RbfxApiResult.Ok
            && RbfxBridge.ClothGetSelfCollisionTriangleContactCount(_clothSim, out uint selfTriangleContacts) == RbfxApiResult.Ok
                ? $",自己衝突 頂点{selfPairs}対/三角形{selfTriangleContacts}件" +
                    (RbfxBridge.ClothGetSelfCollisionCrossedContactCount(_clothSim, out uint selfCrossed) == RbfxApiResult.Ok
                        ? $"/表裏の押し戻し{selfCrossed}件"
                        : string.Empty)
                : string.Empty;
        string collisionText = hasCollisionStats
            ? $"貫通inside={insidePanelCount},最大めり込み{maxPenetrationDepthCm:F3}cm/しきい値{0.05f:F3}cm{selfCollisionText}"
            : "貫通N/A" + selfCollisionText;

        if (_clothStrictConvergence && _convergenceTotalSamples % WorstStrainLogIntervalSamples == 0)
        {
            Debug.WriteLine("最悪の拘束: " + DescribeWorstStrainConstraint());
        }

        // Any non-candidate sample resets the streak, so convergence needs four consecutive
        // passing samples, which is at least 16 frames.
        _convergenceStableSamples = currentConvergenceCandidate ? _convergenceStableSamples + 1 : 0;
        bool strictWallClockExhausted = _clothStrictConvergence
            && wallClockSeconds >= ConvergenceStrictMaxWallClockSeconds;
        if (_convergenceStableSamples >= 4)
        {
            _isClothConverged = true;
            _clothStepping = false;
            _clothWallClock.Stop();
            // Each fix is bracketed by a snapshot so ReportVZoneMoves can report what that step
            // alone moved. The exposure fix runs before the gorge snap.
            var convergedIslandPositions = SnapshotParticles();

            string collarExposureFixReport = ApplyCollarExposureFix();
            ReportVZoneMoves("CollarExposureFix", convergedIslandPositions);
            var beforeCollarSnap = SnapshotParticles();
            string collarEndSnapReport = ApplyCollarEndToGorge();
            ReportVZoneMoves("CollarGorgeSnap", beforeCollarSnap);
            LogCollarEndPositions();

            // The meshes are pushed again only if a fix reported something.
            if (collarExposureFixReport.Length + collarEndSnapReport.Length > 0)
            {
                SyncRenderMeshFromPhysics();
            }
            // For the dress bodice the final summary, measurements and self-intersection check are
            // skipped, because stage 2 starts a new drape.
            if (TryBeginDressStage2())
            {
                return;
            }

            _convergenceLastSummary =
                $"収束状況: 収束済み（{settledText}, {strainText}, {collisionText}）";
            string ringText = MeasureRingSmoothness();
            if (ringText != null)
            {
                _convergenceLastSummary += "\n" + ringText;
            }
            UpdateConvergenceUi(_convergenceLastSummary, isConverged: true);
            // Exposure is measured before the front-lap fix. The lapel snapshot brackets the lap
            // fix and its measurements for the V-zone report.
            string layerExposureText = MeasureLayerExposure();
            var beforeLapelSnap = SnapshotParticles();
            string frontLapText = FixFrontLapOrder() + MeasureFrontLap() + MeasureCollarLapelJoin();
            ReportVZoneMoves("FrontLapFixer", beforeLapelSnap);
            ReportVZoneCensus();
            string dumpedCoordinatesNote = DumpConvergedPositions();
            SetStatus(
                "ドレープ収束を検出しました。必要なら「ドレープ状態を保存」を押してください。\n自己交差を検査中…"
                + collarExposureFixReport + collarEndSnapReport + frontLapText + layerExposureText + dumpedCoordinatesNote);

            DumpSkirtNeighbourhood();
            // Self-intersection checking starts last, after every positional fix, so it sees the
            // final shape.
            BeginSelfIntersectionCheck();
        }
        else if (_convergenceTotalSamples >= strictMaxSamples || strictWallClockExhausted)
        {
            _clothStepping = false;
            _clothWallClock.Stop();
            // Lists only the criteria that failed; nulls for passing ones are filtered out. An
            // empty result means the time or sample limit cut in while all criteria passed.
            string reason = string.Join(", ", new[]
            {
                displacementSettled ? null : $"変位>{effectiveDisplacementThreshold:F3}cm",
                hasConstraintSettled ? null : $"ひずみ>{ConvergenceMaxStrainThreshold:F3}",
                hasMeshSettled ? null : $"貫通>{0.05f:F3}cm",
            }.Where(x => !string.IsNullOrWhiteSpace(x)));
            // The worst constraint is described only when strain stats exist and strain is what
            // failed.
            string worstStrainText = hasStrainStats && !hasConstraintSettled
                ? "\n最悪の拘束: " + DescribeWorstStrainConstraint()
                : string.Empty;

            _convergenceLastSummary =
                $"収束状況: 未収束（打ち切り {(strictWallClockExhausted ? $"実時間{ConvergenceStrictMaxWallClockSeconds:F0}秒" : $"{strictMaxSamples}サンプル")}, {settledText}, {strainText}, {collisionText}）";
            string ringText = MeasureRingSmoothness();
            if (ringText != null)
            {
                _convergenceLastSummary += "\n" + ringText;
            }
            UpdateConvergenceUi(_convergenceLastSummary);
            SetStatus("ドレープは未収束のため自動停止しました。要因: " + reason + worstStrainText);
        }
        else
        {
            _convergenceLastSummary =
                $"収束状況: 判定中（{settledText}, {strainText}, {collisionText}, 安定連続{_convergenceStableSamples}/{4}）";
            UpdateConvergenceUi(_convergenceLastSummary);
        }

        // 点の所属・隣接は不変なので並んだ2配列の中身だけ差し替える。
        System.Array.Copy(_clothParticleBuffer, _convergencePreviousPositions, _clothParticleBuffer.Length);
    }

    /// <summary>
    /// ワンピースの段2。収束した身頃にスカートを縫い付け、スカート用の布設定で再ドレープを始める。
    /// 段2を始めたら true。
    /// </summary>
    private bool TryBeginDressStage2()
    {
        // Applies only to the "dress" recipe, and not once stage 2 is already active, so the skirt
        // drape does not chain into another stage.
        if (_viewModel.Recipe?.Id != "dress" || _dressStage2Active)
        {
            return false;
        }
        var stage1 = _dressStage1Garment;
        // The converged buffer must match the stage-1 garment vertex for vertex, because positions
        // are passed to the assembler by index.
        if (stage1 == null || _clothParticleBuffer == null || _clothParticleBuffer.Length != stage1.Vertices.Length)
        {
            return false;
        }

        // Each particle is divided by 100 and its axes are reordered to (X, −Z, Y). For example,
        // (10, 20, 30) becomes (0.1, −0.3, 0.2).
        var converged = _clothParticleBuffer
            .Select(p => new Vec3(p.X / 100d, -p.Z / 100d, p.Y / 100d))
            .ToArray();
        UpdateConvergenceUi("収束状況: 身頃が収束。スカートを縫い付けて段2を準備中");
        // The method returns true immediately; the assembly and the new drape run later on the
        // main thread.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            try
            {
                var front = _generatedPieces.FirstOrDefault(piece => piece.Id == "front");
                var back = _generatedPieces.FirstOrDefault(piece => piece.Id == "back");
                if (front == null || back == null)
                {
                    throw new InvalidOperationException("型紙の前身頃・後ろ見頃がありません。「型紙を生成」を押してください。");
                }
                var skirtDraft = DressSkirtComponent.Draft(front, back, ReadResolvedParameters());
                var assembled = DressAssembler.Build(stage1, converged, skirtDraft);
                var skirtRecipe = await GarmentRecipeCatalog.LoadByRecipeIdAsync("skirt");
                // Only the recipe's "drape." overrides are copied, so the skirt's cloth settings
                // drive stage 2 without its other parameters.
                var drapeOverrides = skirtRecipe.Item1.Overrides
                    .Where(kv => kv.Key.StartsWith("drape.", StringComparison.Ordinal))
                    .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
                // The pending stage-2 data must be set before StartDrapeAsync, which is awaited
                // right after and is expected to pick it up.
                _dressStage2Pending = new DressStage2(
                    assembled.Garment,
                    assembled.BodiceVertexCount,
                    drapeOverrides,
                    assembled.Diagnostics + " / 布の設定: "
                        + string.Join(" ", drapeOverrides.Select(kv => kv.Key + "=" + kv.Value.GetRawText())));
                await StartDrapeAsync(simulate: true);
            }
            catch (Exception ex)
            {
                // On any failure the pending stage is dropped and the bodice result is reported as
                // final, so the screen is not left waiting.
                _dressStage2Pending = null;
                UpdateConvergenceUi("収束状況: 身頃は収束（段2を始められませんでした）", isConverged: true);
                StatusLabel.Text = "ワンピース段2の開始に失敗: " + ex.Message;
            }
        });
        return true;
    }

    /// <summary>
    /// Left and right pass ±20, up and down ±15, and zoom passes 0.85 or 1.18 with no angle change.
    /// 0.85 × 1.18 ≈ 1.003, so one zoom in and one zoom out nearly cancel.
    /// </summary>
    private void OnOrbitLeftClicked(object? sender, EventArgs e) => OrbitCamera(-20f, 0f, 1f);

    private void OnOrbitRightClicked(object? sender, EventArgs e) => OrbitCamera(20f, 0f, 1f);

    private void OnOrbitUpClicked(object? sender, EventArgs e) => OrbitCamera(0f, 15f, 1f);

    private void OnOrbitDownClicked(object? sender, EventArgs e) => OrbitCamera(0f, -15f, 1f);

    private void OnZoomInClicked(object? sender, EventArgs e) => OrbitCamera(0f, 0f, 0.85f);

    private void OnZoomOutClicked(object? sender, EventArgs e) => OrbitCamera(0f, 0f, 1.18f);

    /// <summary>
    /// 保持したレイヤの面材を色替え後のパスへ付け替える。同じ元パスの色替え結果は使い回す。
    /// </summary>
    private void RecolorHeldLayer()
    {
        string choiceRoot = Path.Combine(AppStoragePaths.DataRoot, "layer_recolor");
        int retainedCount = 0;
        // The cache lives for one call only: layers sharing a source path are recoloured once and
        // reuse that path.
        var colorWorkerCache = new Dictionary<string, string>(StringComparer.Ordinal);
        for (int i = 0; i < _heldLayerNodes.Count; i++)
        {
            var (_, _, material, sourcePath) = _heldLayerNodes[i];
            // Entries without a material handle or source path are left unchanged.
            if (material != 0 && sourcePath.Length > 0)
            {
                if (!colorWorkerCache.TryGetValue(sourcePath, out string? recoloredMask))
                {
                    recoloredMask = LayerRecolor.Recolor(sourcePath, choiceRoot);
                    colorWorkerCache[sourcePath] = recoloredMask;
                }

                // A null recolour result is cached too, so that source is not retried within this
                // call.
                if (recoloredMask != null
                    && RbfxBridge.StaticModelSetMaterialPath(material, recoloredMask) == RbfxApiResult.Ok)
                {
                    retainedCount++;
                }
            }
        }
    }

    /// <summary>保持中のレイヤのノードとメッシュを全て破棄する。</summary>
    private void ClearHeldLayers()
    {
        // Native nodes and meshes are destroyed, and zero handles are skipped, before the list is
        // cleared so no handle outlives its entry.
        foreach (var (node, mesh, _, _) in _heldLayerNodes)
        {
            if (node != 0)
            {
                RbfxBridge.DestroyNode(node);
            }
            if (mesh != 0)
            {
                RbfxBridge.DynamicMeshRelease(mesh);
            }
        }
        _heldLayerNodes.Clear();
        _heldClothPanels = Array.Empty<ClothPanelRender>();
    }

    /// <summary>
    /// 布の表示と物理を破棄する。現在の布を保持レイヤに残す指定があれば、先に保持へ回して色替えする。
    /// </summary>
    private void ClearCloth()
    {
        // Stepping stops first so no frame touches the cloth while it is being released.
        _clothStepping = false;
        bool keptCurrentLayer = _keepCurrentAsHeldLayer;
        // The keep flag is one-shot: it is consumed here, so a later clear discards the cloth
        // unless it is set again.
        _keepCurrentAsHeldLayer = false;

        if (keptCurrentLayer)
        {
            if (_poloGuidePanels != null)
            {
                foreach (var guide in _poloGuidePanels)
                {
                    // Guides and patches are passed to ReleaseNodeAndMesh with no component or
                    // material, while panels pass theirs.
                    AddHeldLayerNode(guide.Node, guide.Mesh, 0, "");
                }
            }
            if (_appliquePatches != null)
            {
                foreach (var appliquePatch in _appliquePatches)
                {
                    AddHeldLayerNode(appliquePatch.Node, appliquePatch.Mesh, 0, "");
                }
            }
            if (_clothPanels != null)
            {
                foreach (var panel in _clothPanels)
                {
                    AddHeldLayerNode(panel.Node, panel.Mesh, panel.Component, panel.MaterialPath);
                }
            }
            // The panel array moves to the held slot and the live fields are nulled, so the
            // destroy pass below skips everything that was kept.
            _heldClothPanels = _clothPanels ?? Array.Empty<ClothPanelRender>();
            _poloGuidePanels = null;
            _appliquePatches = null;
            _clothPanels = null;
            // Recolouring runs after the panels are handed over, so it covers every held layer.
            RecolorHeldLayer();
        }

        if (_poloGuidePanels != null)
        {
            foreach (var guide in _poloGuidePanels)
            {
                if (guide.Node != 0)
                {
                    RbfxBridge.DestroyNode(guide.Node);
                }
                if (guide.Mesh != 0)
                {
                    RbfxBridge.DynamicMeshRelease(guide.Mesh);
                }
            }
            _poloGuidePanels = null;
        }
        if (_appliquePatches != null)
        {
            foreach (var appliquePatch in _appliquePatches)
            {
                if (appliquePatch.Node != 0)
                {
                    RbfxBridge.DestroyNode(appliquePatch.Node);
                }
                if (appliquePatch.Mesh != 0)
                {
                    RbfxBridge.DynamicMeshRelease(appliquePatch.Mesh);
                }
            }
            _appliquePatches = null;
        }
        if (_clothPanels != null)
        {
            foreach (var panel in _clothPanels)
            {
                if (panel.Node != 0)
                {
                    RbfxBridge.DestroyNode(panel.Node);
                }
                if (panel.Mesh != 0)
                {
                    RbfxBridge.DynamicMeshRelease(panel.Mesh);
                }
            }
            _clothPanels = null;
        }
        // The native simulation is released whether or not the layer was kept; only its visual
        // meshes survive.
        if (_clothSim != 0)
        {
            RbfxBridge.ClothRelease(_clothSim);
            _clothSim = 0;
        }

        _clothParticleBuffer = null;
        _drapePanelUvs = null;
        _clothPinnedVertices = Array.Empty<int>();
        _sectorPanelByPhysicsIndex = null;
        _drapeSectorPanels = Array.Empty<SectorPanelMesh>();
        _drapeCollarGorgeAnchors = Array.Empty<CollarGorgeAnchor>();
        _drapeLapels = Array.Empty<LapelShape>();
        _drapeLapPairs = Array.Empty<(int, int)>();
        _drapeButtonVertices = Array.Empty<int>();
        _clothVisible = true;
        // With all buffers dropped, the next drape must rebuild everything, and convergence starts
        // over as not started.
        ResetConvergenceState("収束状況: 未開始");
    }
}
