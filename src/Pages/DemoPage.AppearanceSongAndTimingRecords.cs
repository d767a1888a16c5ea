/*
 * Groups the plain data shapes that DemoPage passes between its appearance, song, occlusion,
 * composition and edit-timing steps, all nested in the partial page class. ResolvedAppearance is
 * an immutable record whose trailing members default to null or zero, so a caller sets only the
 * extras it resolved. BringSongOutcome is instead a mutable class that the bring fills in step by
 * step. EditTiming.TotalMs leaves out PoseTableMs: segments of 2, 3, 10, 4, 5 and 1 ms give 15,
 * not 25.
 */
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorroRia.Pattern.Fabric;
using NorroRia.Rbfx;
using NorroRia.Storage;
using NorroRia.Audio;

namespace NorroRia.Pages;

/// <summary>
/// Página de proyecto dentro de la MISMA ventana (sin ventanas aparte): la escena RBFX siempre
/// se envía fullscreen debajo de la hoja de proyecto; DemoPage la oculta y trae la hoja al frente
/// (y al revés) — siempre rellena el cliente, nunca un rectángulo ni una ventana independiente.
/// El editor de partitura va dentro de la barra inferior (último hijo del Grid raíz, para que
/// HitTest el encuentre encima y no reciba el click de la escena ni arrastre el avatar).
/// </summary>
public partial class DemoPage : RbfxHostPage
{
    /// <summary>
    /// Una pose/outfit/estilo/ángulo resuelto, listo para aplicar a la escena. Lo comparten los tres
    /// caminos que disparan un cambio de apariencia (<see cref="LoadFromPatternAsync"/>,
    /// <see cref="LoadFromCatalogItemAsync"/>, <see cref="ApplyMakeupTokenAsync"/>) y
    /// <see cref="QueueCameraAngle"/>.</summary>
    private sealed record ResolvedAppearance(
        NorroRia.Rbfx.BodyMeshLoader.BodyPattern Pattern,
        FaceDataStore.FaceData Face,
        string WigPath,
        MakeupSettingStore.SettingEntry Makeup,
        IReadOnlyList<string> Garments,
        IReadOnlyDictionary<string, (float, float, float)> Colors,
        List<string> Notes,
        (float, float, float)? HairColor = null, float WigPitchDeg = 0,
        IReadOnlyList<JsonNode>? Items = null,
        IReadOnlyDictionary<string, string>? Steps = null,
        IReadOnlyDictionary<string, FabricChoice>? Fabrics = null,
        (float, float, float)? WigOffset = null);

    /// <summary>Resultado de preparar el showcase de una canción (código / archivo / REAPER).</summary>
	private sealed class BringSongOutcome
	{
		/// <summary>
		/// Starts as an empty string rather than null, so reading it before a scene is chosen never
		/// needs a null check.
		/// </summary>
		public string SceneId = "";
		public string Stopped; // null = ok; si no, por qué se detuvo aquí
		public string StoppedDetail; // p. ej. el mensaje concreto que la rechazó
		/// <summary>
		/// Scene and File have no initialiser and stay null until a step assigns them, whereas
		/// Timings and Detail start as empty collections so each step can append without a null
		/// check.
		/// </summary>
		public NorroRia.Audio.SongScene.Result Scene;
		public NorroRia.Audio.SongFile.Info File;
		// Cuánto tardó cada paso del bring.
		public List<(string Step, double Ms)> Timings = new();
		// Extra pequeño a mostrar junto al paso.
		public Dictionary<string, object> Detail = new();
	}

    /// <summary>
    /// Una muestra de los clips usados para un plan diferido de <see cref="MeasureClipJointOcclusion"/>.
    /// <c>Times</c>/<c>Profiles</c> son los instantes y perfiles muestreados, <c>BaseElevationDeg</c>
    /// es la elevación base del pelo y <c>Closed</c> guarda los perfiles del clip de cierre.
    /// </summary>
    private sealed record OcclusionSamples(
        double[] Times, float[][] Profiles, float BaseElevationDeg, float[][] Closed);

    /// <summary>
    /// Unlike the other nested types here this record is public, so it can be used outside the
    /// page; its two lists stay mutable after construction, so holders can still add to them.
    /// </summary>
    public sealed record CompositionResult(List<string> Problems, List<string> Lines, int Checked);

    /// <summary>Telemetría de un Aplicar/Quitar/Nueva garment, segment por segment (no `m_ms` de RBFX, que es por-frame).</summary>
    private sealed partial record EditTiming(double OpMs, double ResolveMs, double PoseTableMs, double PrepareMs, double ApplyMs, double SaveMs)
    {
        /// <summary>Suma de los segmentos, sin PoseTableMs.</summary>
        public double TotalMs => OpMs + ResolveMs + PrepareMs + ApplyMs + SaveMs;
    }
}
