/*
 * Nested helper types for DemoPage hold edit timings and outcomes, timeline blocks, cloth-fit
 * metrics and progress callbacks, and ExportFrameSource drives the page's scene one frame at a
 * time for export. Apply sets the page clock to a requested time, evaluates the player and then
 * updates pose, garment, crowd, gaze, lighting and slides before reading a mouth morph weight.
 * Tick then advances the engine by one step and logs a probe sample with the clock that Apply last
 * set.
 */
using CommunityToolkit.Maui.Views;

namespace NorroRia.Pages;

public partial class DemoPage : NorroRia.Rbfx.RbfxHostPage
{
	private sealed partial record EditTiming
	{
		public double OpMs { get; init; } = OpMs;
		public double ResolveMs { get; init; } = ResolveMs;
		public double PoseTableMs { get; init; } = PoseTableMs;
		public double PrepareMs { get; init; } = PrepareMs;
		public double ApplyMs { get; init; } = ApplyMs;
		public double SaveMs { get; init; } = SaveMs;

		/// <summary>
		/// Lets callers unpack all six phase timings in declaration order, for example var (op,
		/// resolve, pose, prep, apply, save) = timing.
		/// </summary>
		public void Deconstruct(out double OpMs, out double ResolveMs, out double PoseTableMs, out double PrepareMs, out double ApplyMs, out double SaveMs)
		{
			OpMs = this.OpMs;
			ResolveMs = this.ResolveMs;
			PoseTableMs = this.PoseTableMs;
			PrepareMs = this.PrepareMs;
			ApplyMs = this.ApplyMs;
			SaveMs = this.SaveMs;
		}
	}

	private sealed record EditOutcome(bool Accepted, string? Refusal, IReadOnlyList<string> Problems, EditTiming Timing);

	private sealed record EditBlock(string Track, int Index, string Name, bool IsExpr, double Start, double End, bool Lane2)
	{
		/// <summary>
		/// Lane sits outside the positional parameters, so the record's generated Deconstruct
		/// leaves it out, and it stays 0 unless an object initializer sets it.
		/// </summary>
		public int Lane { get; init; }
	}

	/// <summary>
	/// SkinWorstS and StretchWorstS default to null, so callers may leave them out.
	/// </summary>
	private sealed record StepMetrics(float SkinDepthCm, int SkinMax, float ClothDepthCm, int ClothMax, float StretchCm, int SelfxAPose, int SelfxWorst, int BackPx, double MsPerFrame, double? SkinWorstS = null, double? StretchWorstS = null);

	private sealed record FaceVisit(string Scene, string FaceId, TailorState Keep, string Tab, string Name);

	private sealed class DirectProgress : IProgress<double>
	{
		private readonly Action<double> _report;
		public DirectProgress(Action<double> report) { _report = report; }
		/// <summary>
		/// Calls the delegate at once on the reporting thread, unlike Progress&lt;T&gt;, which
		/// posts to the synchronization context it captured.
		/// </summary>
		public void Report(double value) => _report(value);
	}

	private sealed class ExportFrameSource : NorroRia.Motion.IExportFrameSource
	{
		private readonly DemoPage _page;
		public ExportFrameSource(DemoPage page) { _page = page; }

		public double MouthWeight { get; private set; }
		public StreamWriter? Truth { get; set; }
		public double LipsyncLeadSeconds { get; set; }

		public bool Suspended => _page.EngineSuspended;
		public int SuspendCount => _page.EngineSuspendCount;

		public void Apply(double t)
		{
			var p = _page;
			p._running = false;
			p._clock = t;
			var frame = p.LiveSlidesFrame(p._player.Evaluate(t, LipsyncLeadSeconds));
			// BeginGazeFrame and EndGazeFrame wrap the per-frame updates on the same frame object.
			p.BeginGazeFrame(frame);
			p._animator.Apply(frame);
			p.LiveExportTick(t);
			ApplyScenePlace(p._scene, p._player, t);
			p._scene.ApplyBodyPoseNow();
			p._scene.UpdateGarment(t);
			if (Truth != null)
			{
				p.WriteLiveTruth(Truth, t, frame);
			}
			// The crowd update is skipped while the crowd is empty.
			if (p._crowd.Count > 0)
			{
				p.UpdateCrowd(frame, t, LipsyncLeadSeconds);
			}
			p.EndGazeFrame(frame);
			p.TraceCamera(p._wall.Elapsed.TotalSeconds, 0, t, frame);
			if (p._faceLog != null)
			{
				p.LogFaces(frame, t);
			}
			if (SkirtGapOn)
				p.SkirtGapLog(t);
			p.UpdateLightingCue(frame.Lights);
			p.UpdateSlides(p.LiveSlidesTime(t));
			p._scene.UpdateGroundShadow();
			// Takes the Expr of the first lip entry that has Lipsync set and falls back to
			// "mouthOpen" when none has one; GetValueOrDefault then gives 0 if the frame lacks
			// that morph.
			var pose = p._player.Lips.FirstOrDefault(l => l.Item1.Lipsync != null).Item1?.Lipsync?.Expr ?? "mouthOpen";
			MouthWeight = frame.Morphs.GetValueOrDefault(pose);
		}

		public RbfxMauiHost.Native.RbfxApiResult Tick(double dt)
		{
			var result = _page.TickOnce(dt);
			_page.SyncProbeTick("export", _page._clock, dt);
			return result;
		}

		public void SetBackdropVisible(bool visible)
		{
			_page._backdropForcedHidden = !visible;
			_page._scene.SetStageSetVisible(visible);
		}

		/// <summary>
		/// A null aspect only clears the override, while a value also prepares occlusion samples
		/// for that aspect and hides the caption plate if there is one.
		/// </summary>
		public void SetFrameAspect(float? aspect)
		{
			_page._frameAspectOverride = aspect;
			if (aspect.HasValue)
				_page.PrepareOcclusionSamples(aspect.Value);
			if (aspect.HasValue)
				_page._captionPlate?.Hide();
		}
	}
}
