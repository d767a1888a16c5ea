/*
 * State of the Create screen that the first half's steps share and that no other state file holds:
 * the crowd's measured sits, the raw plan placements, the record panel's clip lines, the template
 * form (catalogue, chosen template, its labels, field entries and line editors), the crowd places
 * moved on the plan and the speech synthesis gate.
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

	// 録音できる区画の台詞（区画のファイル名ごと）。
	private readonly Dictionary<string, List<string>> _clipTexts = new(StringComparer.Ordinal);

	// 型から作る画面：一覧、選んだ型、見出し、差し込みの欄と台詞の欄。
	private SceneTemplate.Catalog? _tplCatalog;
	private SceneTemplate.Info? _tplInfo;
	private IReadOnlyDictionary<string, string> _tplLabels = new Dictionary<string, string>();
	private readonly List<(SceneTemplate.Field Field, Entry Entry)> _tplFieldEntries = new();
	private readonly List<(Editor Editor, Label Preview)> _tplLineEditors = new();
}
