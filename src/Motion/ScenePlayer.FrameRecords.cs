/*
 * Describes the per-frame state a scene yields and computes the pieces behind it: PlaceSeg turns a
 * time into a floor position over a movement interval, BaseFrom turns elapsed time into the base
 * layer-0 motion state, and GazeTarget gives a display label for a gaze target. These records are
 * nested in ScenePlayer and keep no shared state; each result depends only on its own fields and
 * the time passed in.
 */
using System.Globalization;

namespace NorroRia.Motion;

/// <summary>コマを時刻で引いて描画モデルを返す。</summary>
public sealed partial class ScenePlayer
{
    /// <summary>1フレーム分の状態。Layersは body(layer0)+face(layer1) の合成順。</summary>
    public sealed record Frame(double T,
        IReadOnlyList<LayerState> Layers,
        IReadOnlyDictionary<string, double> Morphs,
        CameraCut Camera,
        LightCue? Lights = null,
        double CameraZoom = 0, GazeState? Gaze = null);

    /// <summary>人物の床(平面)上の位置の移動区間。</summary>
    public sealed record PlaceSeg(double Start, double End, float FromX, float FromZ, float ToX, float ToZ,
        int Axis = 0, Func<double, double>? Progress = null)
    {
        /// <summary>Axis: 0=XとZ、1=Xのみ、2=Zのみ を Progress で進める。</summary>
        public (float X, float Z) At(double t)
        {
            // A zero-length or reversed interval gives p = 1, so the position jumps straight to
            // To.
            var p = End > Start ? Smooth((t - Start) / (End - Start)) : 1;
            var x = p;
            var z = p;
            if (Progress is not null && t >= Start)
            {
                // Progress applies only from Start on, and once End is reached it is forced to 1
                // so that axis ends exactly on its target. Axis 0 moves both axes by it.
                var moving = End > Start && t < End ? Math.Clamp(Progress(t), 0, 1) : 1;
                if (Axis == 1) x = moving;
                else if (Axis == 2) z = moving;
                else x = z = moving;
            }
            return ((float)(FromX + (ToX - FromX) * x), (float)(FromZ + (ToZ - FromZ) * z));
        }
    }

    /// <summary>足下レイヤーの基本状態。毎フレームこの式から基本状態を計算する。</summary>
    public readonly record struct BaseFrom(string Motion, double Time0, double Length,
        bool Loop, double Speed, bool Mirror, double Intensity)
    {
        public LayerState At(double elapsed)
        {
            // The double-mod wraps negative times from a negative Speed: Time0 0, elapsed 1, Speed
            // -1, Length 4 gives -1 % 4 = -1, then (-1 + 4) % 4 = 3. A non-looping motion or a
            // zero Length stays frozen at Time0.
            var t = Loop && Length > 0
                ? ((Time0 + elapsed * Speed) % Length + Length) % Length : Time0;
            // The base state always sits on layer 0 at full weight.
            return new LayerState(Motion, 0, t, Length, 1, Mirror, Intensity);
        }
    }

    /// <summary>視線の標的。種類は なし・人物・点・カメラ の四種。</summary>
    public sealed record GazeTarget(string Kind, string? ActorId = null, double X = 0, double Y = 0, double Z = 0)
    {
        public bool IsNone => Kind == GazeNone;
        /// <summary>
        /// InvariantCulture keeps the decimal point a period in any locale. Any unrecognised Kind
        /// is shown as none.
        /// </summary>
        public override string ToString() => Kind switch
        {
            GazeActor => $"人物 {ActorId}",
            GazePoint => string.Format(CultureInfo.InvariantCulture, "点 ({0:0.##}, {1:0.##}, {2:0.##})m", X, Y, Z),
            GazeCamera => "カメラ",
            _ => "なし",
        };
    }
}
