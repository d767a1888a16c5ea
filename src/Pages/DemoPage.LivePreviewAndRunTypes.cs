/*
 * Holds the nested types that DemoPage uses. A drawable paints a mirrored pose skeleton, hand
 * points and a caption showing face status over a preview. Two mutable state holders track
 * control-board revision timings and a live network session. Records describe learn shots, slide
 * video selections and per-operation speed and memory rows. Draw reads only the Frame, Dark,
 * Mirror and Caption fields, so callers change what is shown by setting those fields before the
 * canvas redraws.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Microsoft.Maui.Graphics;
using NorroRia.LiveNet;
using NorroRia.Motion.Live;
using NorroRia.Rbfx;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    /// <summary>
    /// Pairs a name and a frame string with an action that edits a JsonObject.
    /// </summary>
    private sealed record LearnShot(string Name, string Frame, Action<JsonObject> Apply);

    private sealed class BoardTrack
    {
        public long Rev;
        public int Applied;
        public int Late;
        public int Ignored;
        public double NextPublish;
        public string Core = "";
        /// <summary>
        /// RevAt is keyed by revision number and ConnAt by string. Both are concurrent
        /// dictionaries, so they allow updates from more than one thread; the plain lists below do
        /// not.
        /// </summary>
        public readonly ConcurrentDictionary<long, double> RevAt = new();
        public readonly ConcurrentDictionary<string, double> ConnAt = new();
        /// <summary>
        /// The first row is a tab-separated header with eight columns, so every data row appended
        /// later must keep the same column order.
        /// </summary>
        public readonly List<string> Rows = new() { "種類\t板\t番号\t命令\t押す→受けた ms\t受けた→効いた ms\t押す→効いた ms\t結果" };
        public readonly List<double> PressToApply = new();
        public readonly List<double> Drawn = new();
        /// <summary>
        /// NaN stands for not yet recorded, so any arithmetic on it before it is set yields NaN.
        /// </summary>
        public double StartedAt = double.NaN;
        public string StoppedBy = "";
    }

    private sealed class LiveNetRun
    {
        /// <summary>
        /// These three members are required, so every LiveNetRun must set them in its object
        /// initializer or it will not compile.
        /// </summary>
        public required LiveReceiver Recv;
        public required LiveSolveLoop Loop;
        public required string OutDir;
        public double Start;
        public double StatusAt;
        public bool Calibrated;
        public bool Gone;
        public bool HadConnection;
        public string? LostWhy;
        public bool Ui;
        public bool QrFolded;
        public string? StopBy;
        public int Epoch;
        public long AppliedSeq;
        public (LiveSolveLoop.Result, double)? Pending;
        /// <summary>
        /// Each of these time fields starts as NaN until the matching moment is stored.
        /// </summary>
        public double FirstConnectedAt = double.NaN;
        public double CalibratedAt = double.NaN;
        public double LastConnectedAt = double.NaN;
        public double GoneSince = double.NaN;
        public string Key = "";
        public double StopAt = double.NaN;
        public double ClosedAt = double.NaN;
        public double PeerStopSeenAt = double.NaN;
        public readonly LiveLostWeight Weight = new();
        public readonly List<(LiveSolveLoop.Result, double, double)> Lat = new();
        public readonly List<double> Ticks = new();
        public readonly List<string> WeightRows = new();
        public readonly List<double> WriteMs = new();
    }

    private sealed class LivePreviewDrawable : IDrawable
    {
        public LiveFrame? Frame;
        public bool Dark;
        public bool Mirror = true;
        public string Caption = "";

        /// <summary>
        /// Each pair joins two landmark indices. All indices are below 25, so the length check in
        /// Draw keeps every lookup in range.
        /// </summary>
        private static readonly (int, int)[] Bones =
        {
            (11, 12), (11, 13), (13, 15), (12, 14), (14, 16), (11, 23), (12, 24), (23, 24),
            (0, 2), (0, 5), (2, 7), (5, 8), (9, 10),
        };
        private static readonly Color Line = Color.FromRgba(0, 255, 140, 220);
        private static readonly Color Dot = Color.FromRgba(255, 230, 0, 235);
        private static readonly Color HandL = Color.FromRgba(80, 180, 255, 235);
        private static readonly Color HandR = Color.FromRgba(255, 110, 200, 235);
        private static readonly Color Shade = Color.FromRgba(0, 0, 0, 150);

        public void Draw(ICanvas c, RectF r)
        {
            if (Dark)
            {
                c.FillColor = Colors.Black;
                c.FillRectangle(r);
            }
            c.SaveState();
            c.ClipRectangle(r);
            // Reads the field once, so a Frame swapped during drawing cannot mix two frames.
            var frame = Frame;
            var img = frame?.Image;
            // Draws the skeleton only when there are at least 25 image points and 25 visibility
            // values; a point counts as visible only above 0.5.
            if (img != null && img.Length >= 25 && frame!.Vis is { Length: >= 25 } vis)
            {
                c.StrokeColor = Line;
                c.StrokeSize = 2f;
                foreach (var (a, b) in Bones)
                {
                    if (vis[a] > 0.5 && vis[b] > 0.5)
                        c.DrawLine(Map(img[a], r), Map(img[b], r));
                }
                c.FillColor = Dot;
                for (int i = 0; i < 25; i++)
                {
                    if (vis[i] > 0.5)
                    {
                        var p = Map(img[i], r);
                        c.FillCircle(p.X, p.Y, 3f);
                    }
                }
            }
            if (frame != null)
            {
                // Hand points get no visibility check; any side other than "L" is drawn in HandR.
                foreach (var (side, (points, _)) in frame.Hands)
                {
                    c.FillColor = side == "L" ? HandL : HandR;
                    foreach (var w in points)
                    {
                        var p = Map(w, r);
                        c.FillCircle(p.X, p.Y, 2f);
                    }
                }
            }
            // Restoring here drops the clip and the stroke settings before the caption strip is
            // drawn.
            c.RestoreState();

            var blend = frame?.Blend;
            string face = blend == null || blend.Count <= 0 ? "×" : "○";
            string text = string.Concat(Caption, "・顔 ", face);
            // Characters below 8192 count as 0.55 width units, others as 1. For example, with a
            // width of 108 and 10 units, the size is (108-8)/10 = 10, which stays inside the 7 to
            // 11 clamp.
            double units = text.Sum(ch => ch < 8192 ? 0.55 : 1d);
            float size = (float)Math.Clamp((r.Width - 8f) / units, 7d, 11d);
            c.FillColor = Shade;
            c.FillRectangle(r.X, r.Bottom - size - 7f, r.Width, size + 7f);
            c.FontColor = Colors.White;
            c.FontSize = size;
            c.DrawString(text, r.X + 4f, r.Bottom - size - 6f, r.Width - 8f, size + 5f,
                HorizontalAlignment.Left, VerticalAlignment.Center, TextFlow.ClipBounds, 0f);
        }

        /// <summary>
        /// Maps normalized coordinates into r, flipping x when Mirror is set. For example, p[0]=0.2
        /// with r.X=0 and width 100 gives x=80.
        /// </summary>
        private PointF Map(double[] p, RectF r) =>
            new((float)(r.X + (Mirror ? 1d - p[0] : p[0]) * r.Width), (float)(r.Y + p[1] * r.Height));
    }

    internal sealed record LiveSlideVideoSel(string Src, double Duration, bool Audio, double Volume);

    private sealed record LiveVideoSpec(int Page, string Path, double Duration, bool Audio, double Volume, string File);

    private sealed record OpRow(string Kind, string Name, string Condition, bool Ok,
        double OpMs, double ShownMs, double MaxStallMs,
        double MemBefore, double MemAfter, double MemPeak, string Top, string Note);
}
