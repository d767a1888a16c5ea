/*
 * State of the Create screen that the first half's steps share and that no other state file holds:
 * the crowd's measured sits, the raw plan placements, the record panel's clip lines, the template
 * form (catalogue, chosen template, its labels, field entries and line editors), the crowd places
 * moved on the plan, the speech synthesis gate and the hair colour swatches.
 */
using NorroRia.Motion;

namespace NorroRia.Pages;

public partial class DemoPage
{
	// 合成は一度に一つしか走らせない（場面を開くたびの合成が重ならないように）。
	static readonly SemaphoreSlim SpeechSynthGate = new(1, 1);

	// 2 人目からの座る人ごとに、その人の体で測った座り。
	private readonly Dictionary<string, SitFit> _crowdSits = new();

	// 平面図の置き物の、置き場から読んだままの置き方（キーごと）。
	private readonly Dictionary<string, StageSet.PropPlacement> _planRaw = new(StringComparer.Ordinal);

	// 平面図で置き直した、並んでいる人たちの場所（役者の番号ごと）。
	private readonly Dictionary<int, ScenePlayer.Place> _planCrowdPlaces = new();

	// 録音できる区画の台詞（区画のファイル名ごと、場面の組み立てが持つ）。
	private Dictionary<string, List<string>> _clipTexts => _scene.ClipTexts;

	// 速さを測る合成に渡す台詞（読みの形の文）。
	private readonly List<string> _speechTexts = new();

	// 型から作る画面：一覧、選んだ型、見出し、差し込みの欄と台詞の欄。
	private SceneTemplate.Catalog? _tplCatalog;
	private SceneTemplate.Info? _tplInfo;
	private IReadOnlyDictionary<string, string> _tplLabels = new Dictionary<string, string>();
	private readonly List<(SceneTemplate.Field Field, Entry Entry)> _tplFieldEntries = new();
	private readonly List<(Editor Editor, Label Preview)> _tplLineEditors = new();

	// 髪のよく使う色：鍵・名前・hair_color に書く [色相°, 彩度, 明度]（none は色を外す）。
	private static readonly (string Id, Func<string> Name, float[]? Hsv)[] HairSwatches =
	[
		("none", () => Localization.Str.Tailor_ColorDefault, null),
		("black", () => Localization.Str.Tailor_HairBlack, [30f, 20f, 12f]),
		("darkbrown", () => Localization.Str.Tailor_HairDarkBrown, [25f, 55f, 24f]),
		("brown", () => Localization.Str.Tailor_HairBrown, [28f, 60f, 40f]),
		("blonde", () => Localization.Str.Tailor_HairBlonde, [45f, 45f, 82f]),
		("silver", () => Localization.Str.Tailor_HairSilver, [220f, 5f, 80f]),
		("red", () => Localization.Str.Tailor_HairRed, [5f, 75f, 55f]),
		("pink", () => Localization.Str.Tailor_HairPink, [340f, 45f, 85f]),
		("green", () => Localization.Str.Tailor_HairGreen, [140f, 50f, 45f]),
		("blue", () => Localization.Str.Tailor_HairBlue, [220f, 60f, 50f]),
		("purple", () => Localization.Str.Tailor_HairPurple, [280f, 45f, 50f]),
	];
}
