/*
 * Declares nested state holders for DemoPage: immutable records that capture snapshots and
 * results, and mutable job classes whose fields are filled in over time. PresActorJob follows one
 * actor through fetch, fallback, preparation and commit. In it, -1 and NaN mark timings that have
 * not been recorded yet. ResetForOpen clears the per-open state and advances OpenGen. MotionProbe
 * keeps running totals that can be zeroed without dropping its last sample.
 */
using System.Diagnostics;
using System.Numerics;
using System.Text.Json.Nodes;
using NorroRia.Motion;
using NorroRia.Presentation;
using NorroRia.Rbfx;
using NorroRia.Storage;

namespace NorroRia.Pages;

public partial class DemoPage : NorroRia.Rbfx.RbfxHostPage
{
    private sealed record CrowdLook(string? Wig, MakeupSettingStore.SettingEntry? Makeup, bool Changed);

    private sealed record KeepLook(int Body, int Wig, int Makeup,
                                   IReadOnlyList<JsonNode>? Items, bool ItemsOff);

    /// <summary>「放有没有站住」判定的结果（证据）。</summary>
    public sealed record PlaceCheckResult(bool Ok, string Reason,
        float Badness, float FloorMarginM, float BackdropGapM, int EdgeCuts);

    /// <summary>
    /// Skins is one list created with the job, and the readonly field cannot be reassigned, so all
    /// users of a job share that list. T, MainMs and Chunks start at zero.
    /// </summary>
    private sealed class ReachJob
    {
        public required ulong Body;
        public required ScenePlayer Player;
        public required SkinnedPose Pose;
        public double T;
        public double MainMs;
        public int Chunks;
        public readonly List<Matrix4x4[]> Skins = new List<Matrix4x4[]>();
    }

    private sealed record FollowSnap(List<(string, Vector3[])> Parts, SceneCamera.Pose Camera,
        List<Vector3> Lights, (float, float, float, float, float)? Shadow, float? Toe, Vector2? Feet);

    private sealed class PresActorJob
    {
        public required string Key;
        public required PresActor.Ref Ref;
        public required Uri Url;
        public Task? Fetch;
        public PresActor.Outcome Result;
        public bool UsingFallback;
        public string? RealFace;
        public string? RealMakeup;
        public SceneAssembler.BodySwapPrep? Prep;
        public bool Preparing;
        public bool FailNoted;
        public bool Committed;
        public Task<bool>? PrepareTask;
        public string? PrepareFailed;
        public string? Moment;
        public float DipAtCommit;
        public (double, double) MemBeforePrepare;
        public (double, double) MemAfterPrepare;
        public (double, double) MemAfterCommit;
        public (int, int, double, int, int, double)? PrepStall;
        public int OpenGen;

        /// <summary>
        /// ResetForOpen keeps Key, Ref, Url, Fetch, Result, ReadyMs, FallbackAtMs, Since and the
        /// memory tuples, and clears only the preparation and commit state. OpenGen goes up by one
        /// on each call, so it is 0 before the first reset and 1 after it.
        /// </summary>
        public void ResetForOpen()
        {
            OpenGen++;
            UsingFallback = false;
            RealFace = RealMakeup = null;
            Prep = null;
            Preparing = FailNoted = Committed = false;
            PrepareTask = null;
            PrepareFailed = Moment = null;
            // -1 means a timing not yet taken. CommitClock uses NaN instead, so even a recorded
            // value of -1 stays distinct from unset.
            PrepareStartMs = PreparedMs = CommittedMs = CommitFrameMs = -1;
            CommitClock = double.NaN;
            MemMaxDuring = -1;
            PrepWallStart = PrepWallEnd = -1;
            PrepStall = null;
        }

        /// <summary>
        /// Since starts at construction and is never restarted here, so its readings count from job
        /// creation, not from the latest open.
        /// </summary>
        public readonly Stopwatch Since = Stopwatch.StartNew();
        public long FallbackAtMs = -1;
        public long ReadyMs = -1;
        public long PrepareStartMs = -1;
        public long PreparedMs = -1;
        public long CommittedMs = -1;
        public long CommitFrameMs = -1;
        public double CommitClock = double.NaN;
        public double MemMaxDuring = -1;
        public double PrepWallStart = -1;
        public double PrepWallEnd = -1;
    }

    private sealed class MotionProbe
    {
        public Dictionary<string, RbfxMauiHost.Native.RbfxVector3>? Last;
        public double MaxCm;
        public double SumCm;
        public double Seconds;
        public double MaxSpeed;
        public int Frames;

        /// <summary>
        /// Reset zeroes the totals and the frame count but leaves Last as it was.
        /// </summary>
        public void Reset()
        {
            MaxCm = SumCm = Seconds = MaxSpeed = 0;
            Frames = 0;
        }
    }

    internal sealed partial record PresOpenResult(string Outcome, string Code, string Message, string SceneId,
        long Ms, PresFetch.Result? Fetch, PresPack.InstallResult? Install,
        bool Opened, bool FromCache, bool NotModified);
}
