/*
 * Turns a deck of rendered slide images into engine materials and keeps them applied, as playback
 * time moves, to a stage set's screens and to a full-view overlay attached to the camera. SetPages
 * clears the previous deck, writes one material description file per material and loads it through
 * RbfxBridge. Update and UpdateFull are then called with the current time: they ask
 * ScenePlayer.VisualAt for the bottom page and the fading top layer, and swap materials or write
 * alpha only when these differ from what was last applied. The Shown records and the plate
 * geometry caches hold that last-applied state, so calls may come at any time, forward or
 * backward. Clear destroys everything this instance created, while Abandon only forgets handles
 * the engine has already torn down.
 */
using System.Globalization;
using NorroRia.Media;
using NorroRia.Motion;
using RbfxMauiHost.Native;
using static NorroRia.Motion.ScenePlayer;
using Rendered = NorroRia.Media.SlideRenderer.Rendered;
using Rgb = NorroRia.Motion.StageSet.Rgb;

namespace NorroRia.Rbfx;

/// <summary>
/// この場面に載る束を、場面と一緒に開き、開いた分の材質をこの場面が抱えて持つ。
/// 材質は束ごとに枚数の予約で引いて返す。
/// </summary>
public sealed class SlidePlate
{
	/// <summary>
	/// A deck with more pages than this uses windowed loading unless ATOI_SLIDES_WINDOW overrides
	/// it: 7 pages are windowed, while 6 are all loaded up front.
	/// </summary>
	public const int WindowAbove = 6;

	/// <summary>
	/// Set once KeepWindow has done its loads and unloads for the current center page, and reset
	/// whenever the center changes, so that work runs once per page change rather than every frame.
	/// </summary>
	private bool _windowSettled;

	/// <summary>環境変数 ATOI_SLIDES_WINDOW：all で全枚を常時持ち、window で常に窓の作りにする。</summary>
	private static readonly string? WindowEnv =
		Environment.GetEnvironmentVariable("ATOI_SLIDES_WINDOW");

	/// <summary>
	/// X0..Y1 are fractions of the full view, and Put maps Y0 to the top edge. An Aspect at or
	/// below 0.05 falls back to 16:9, and a FovDeg of zero reads the camera's field of view.
	/// Because this is a record it compares by value, which PlaceFull and UpdateCover rely on to
	/// skip rebuilding geometry.
	/// </summary>
	public sealed record FullLayout(string Screen, float X0, float Y0, float X1, float Y1,
		NorroRia.Motion.StageSet.Rgb Back, float DistanceM, float Aspect, float FovDeg = 0f);

	/// <summary>全面の板一枚分の節・モデル・メッシュ。</summary>
	private sealed class FullPlate
	{
		public ulong Node;
		public ulong Model;
		public ulong Mesh;
		public bool Visible;
	}

	private FullPlate? _fullBack, _fullBottom, _fullTop, _fullCover;
	// 地の色の帯の材質
	private ulong _coverMaterial;
	/// <summary>
	/// Depth, half-height and layout that the cover mesh was last built for; UpdateCover rebuilds
	/// the mesh only when one of these changes.
	/// </summary>
	private (float dist, float halfH, FullLayout layout) _coverGeom;

	/// <summary>
	/// 地の色の帯。全面への変わり目で、近い所に地の色の板を一枚足して絵を覆う。
	/// </summary>
	private ulong _fullRoot, _fullCamera;
	/// <summary>
	/// Preferred cover depth before the ×100 scaling that the plate distances use; UpdateCover
	/// pushes the cover further out when twice the camera's near clip is larger.
	/// </summary>
	public const float CoverDistanceM = 0.3f;

	/// <summary>
	/// VisualAt reports this as the top index when the fading layer is the back colour rather than
	/// a page; PageOf returns null for it because it is negative.
	/// </summary>
	private const int BackTop = -2; // 上の板が背面の窓を指す印

	private ulong _fullBackMaterial;
	/// <summary>
	/// Geometry the overlay plates were last placed for, compared within 0.01% in PlaceFull.
	/// </summary>
	private (float dist, float halfW, float halfH, FullLayout layout) _fullGeom;
	public bool Windowed { get; private set; }
	public int WindowLoads { get; private set; }
	public int WindowUnloads { get; private set; }
	public double WindowLoadMaxMs { get; private set; }
	public int LoadedCount => _pages.Count(p => p.Loaded);

	private sealed class Page
	{
		public required SlideCue Cue;
		public required Rendered Image;
		public ulong Material;          // 不透明（板の表面・動く線の下）
		public ulong AlphaMaterial;     // 透明つき（動くときの上）
		/// <summary>
		/// Load and Unload always set or clear both handles together, so the opaque handle alone
		/// tells whether a page is loaded.
		/// </summary>
		public bool Loaded => Material != 0;
	}

	private readonly List<Page> _pages = new();
	/// <summary>
	/// Keyed by screen name, holding what each stage screen last received; it is cleared whenever
	/// the bound set changes, so every screen is applied again.
	/// </summary>
	private readonly Dictionary<string, Shown> _shown = new(StringComparer.Ordinal);
	private readonly Dictionary<string, ulong> _backAlpha = new(StringComparer.Ordinal);
	private readonly Action<string> _log;
	private StageSetBuilder? _bound;                 // 記録したのといまのが違ったら作り直す
	/// <summary>
	/// Shared across instances and incremented atomically in SetPages, so each deck's material
	/// names and description files get their own prefix.
	/// </summary>
	private static int _serial;                      // 印の番号
	private int _myserial;                           // この束が使う番号
	private string _dir = "";

	public SlidePlate(Action<string> log) => _log = log;

	public int Count => _pages.Count;

	public IReadOnlyList<SlideCue> Cues => _pages.Select(p => p.Cue).ToList();

	public PresentationSpec Presentation { get; set; } = null!;

	// それぞれの回数
	public int Swaps { get; private set; }
	public int AlphaWrites { get; private set; }
	public bool LogSwaps { get; set; }

	/// <summary>
	/// A computed center is never below -1, so int.MinValue makes the first KeepWindow after
	/// SetPages always count as a change.
	/// </summary>
	private int _windowCenter = int.MinValue;
	private readonly Shown _fullShown = new();
	/// <summary>
	/// -1 makes the first WriteAlpha on the cover always write, because any alpha from 0 upward
	/// differs from it by more than 0.002.
	/// </summary>
	private float _coverAlpha = -1f;

	/// <summary>
	/// この束を材質にして積む。作れなかった枚の知らせを返す。 </summary>
	public List<string> SetPages(IReadOnlyList<(SlideCue cue, Rendered image)> pages)
	{
		// Clear runs first so the previous deck's screens are detached and its materials destroyed
		// before new ones are made.
		Clear();
		var errors = new List<string>();
		_dir = Path.Combine(Microsoft.Maui.Storage.FileSystem.CacheDirectory, "slides", "_materials");
		Directory.CreateDirectory(_dir);
		// 前の場面の材質の記述は要らない
		foreach (var f in Directory.EnumerateFiles(_dir, "*.material.xml"))
		{
			try
			{ File.Delete(f); }
			catch { }
		}

		_myserial = Interlocked.Increment(ref _serial);

		// 窓の入れ方：
		//  - all で常時持つ、window で窓へ移す
		//  - ほかは束の枚数が WindowAbove を超えるときだけ窓にする
		Windowed = WindowEnv switch
		{
			"all" => false,
			"window" => true,
			_ => pages.Count > WindowAbove
		};
		WindowLoads = WindowUnloads = 0;
		WindowLoadMaxMs = 0;
		_windowCenter = int.MinValue;
		_windowSettled = false;
		// 窓の作りは先に作る材質を最初の一枚に抑え、あとは Update で前・いま・次の三枚を持つ
		foreach (var (cue, image) in pages)
		{
			var p = new Page { Cue = cue, Image = image };
			// In windowed mode only the first page that actually loads gets a material here. If
			// page 0 fails, it is dropped, _pages stays empty and the next page tries instead. The
			// remaining pages are added unloaded and are loaded later by KeepWindow, or on demand
			// by MatOf.
			if (!Windowed || _pages.Count == 0)
			{
				if (!Load(p))
				{
					errors.Add($"スライドの {cue.Index} 番目（{cue.Label}）を外す：材質を作れない（err={RbfxBridge.GetLastError()}）");
					// A page whose materials fail is left out of _pages entirely, so VisualAt and
					// PageOf never see its cue.
					continue;
				}
			}
			_pages.Add(p);
		}
		if (Windowed)
		{
			_log($"[Slides] 窓の作り：{_pages.Count} 枚のうち前・いま・次の 3 枚だけ材質を持つ（{WindowAbove} 枚を超える束）");
		}
		return errors;
	}

	// 材質と透明つきの材質を作る
	private bool Load(Page p)
	{
		if (p.Loaded)
		{
			return true;
		}
		var started = System.Diagnostics.Stopwatch.StartNew();
		// Combining the deck serial with the cue index keeps both the written file and the
		// resource name distinct per deck and per page.
		var sharp = MakeMaterial($"slide_{_myserial}_{p.Cue.Index}", "DiffUnlit", p.Image.TgaPath, null);
		var alpha = sharp == 0 ? 0 : MakeMaterial($"slide_{_myserial}_{p.Cue.Index}_alpha",
			"DiffUnlitAlpha", p.Image.TgaPath, null);
		// A page needs both materials. If the alpha one fails, the opaque one is destroyed so that
		// a page is never left half loaded.
		if (sharp == 0 || alpha == 0)
		{
			if (sharp != 0)
			{
				RbfxBridge.MaterialDestroy(sharp);
			}
			return false;
		}
		(p.Material, p.AlphaMaterial) = (sharp, alpha);
		// Load statistics count only windowed decks; the up-front loads of a non-windowed deck are
		// not counted.
		if (Windowed)
		{
			WindowLoads++;
			WindowLoadMaxMs = Math.Max(WindowLoadMaxMs, started.Elapsed.TotalMilliseconds);
		}
		return true;
	}

	// 板の材質を二つとも消す
	private void Unload(Page p)
	{
		if (!p.Loaded)
		{
			return;
		}
		RbfxBridge.MaterialDestroy(p.Material);
		RbfxBridge.MaterialDestroy(p.AlphaMaterial);
		(p.Material, p.AlphaMaterial) = (0, 0);
		WindowUnloads++;
	}

	// 材質を持つ。急な行き来で材質のないのを読む時は読み込む
	private ulong MatOf(Page? p, bool alpha)
	{
		// Zero means no material. Update still passes it to SetScreenMaterial, while the top-layer
		// paths skip the swap.
		if (p is null)
		{
			return 0;
		}
		// A fast seek can ask for a page outside the current window. That page is loaded
		// synchronously here, and KeepWindow releases it later if it still lies outside the
		// window.
		if (!p.Loaded && !Load(p))
		{
			return 0;
		}
		return alpha ? p.AlphaMaterial : p.Material;
	}

	// いまが指す枚を真ん中に、前・次だけ材質を持ち、離れた枚を手放す
	private void KeepWindow(double t)
	{
		if (!Windowed || _pages.Count == 0)
		{
			return;
		}
		// The center is the highest-indexed page, across all screens, whose Start is at or before
		// t, with a 1e-9 tolerance. Pages without a Start are skipped, and -1 means none has
		// started yet.
		var center = -1;
		for (var i = 0; i < _pages.Count; i++)
		{
			if (_pages[i].Cue.Start is double s && s <= t + 1e-9)
			{
				center = i;
			}
		}

		if (center != _windowCenter)
		{
			_windowCenter = center;
			_windowSettled = false;
		}
		if (_windowSettled)
		{
			return;
		}
		// 切り替わりの上に足さない
		if (center >= 0)
		{
			// Loads and unloads wait until t passes the center page's Start plus its transition
			// duration; _windowSettled stays false meanwhile, so this check repeats on every
			// Update.
			var tr = TransitionOf(_pages[center].Cue, Presentation);
			if (t < _pages[center].Cue.Start!.Value + tr.DurationSeconds)
			{
				return;
			}
		}
		var started = System.Diagnostics.Stopwatch.StartNew();
		// The window is center-1 to center+1, clipped to the deck. For example, 10 pages with
		// center 4 keep 3, 4 and 5, and a center of -1 keeps only page 0.
		var first = Math.Max(0, center - 1);
		var last = Math.Min(_pages.Count - 1, center + 1);
		var unloaded = 0;
		var loaded = 0;
		for (var i = 0; i < _pages.Count; i++)
		{
			if (i >= first && i <= last)
			{
				if (!_pages[i].Loaded && Load(_pages[i]))
				{
					loaded++;
				}
			}
			else if (_pages[i].Loaded && !IsBound(_pages[i]))
			{
				Unload(_pages[i]);
				unloaded++;
			}
		}
		// 放した分を置き場から外し、減った量を測る
		var trashMb = 0.0;
		// The cache is asked to drop unused resources only when something was unloaded; the byte
		// counts before and after give the freed megabytes for the log.
		if (unloaded > 0 && RbfxBridge.ResourceCacheReleaseUnused(out _,
				out var bytesBefore, out var bytesAfter) == 0)
		{
			trashMb = (bytesBefore - bytesAfter) / (1024.0 * 1024.0);
		}
		// The window is marked settled even when a load failed, so that page is not retried here
		// until the center changes; MatOf still tries it whenever the page is needed for display.
		_windowSettled = true;
		if (LogSwaps && (loaded > 0 || unloaded > 0))
		{
			_log(string.Create(CultureInfo.InvariantCulture,
				$"[Slides] 窓：いま {center + 1} 枚目（{t:0.000} 秒）・読んだ {loaded}・放した {unloaded}" +
				$"（置き場 −{trashMb:0.0}MB）・持っている {LoadedCount} 枚・{started.Elapsed.TotalMilliseconds:0.0} ms"));
		}
	}

	// いずれかの画面がいま持っている枚か
	private bool IsBound(Page p) => _shown.Any(kv =>
		PageOf(kv.Key, kv.Value.Bottom) == p || PageOf(kv.Key, kv.Value.Top) == p);

	// 材質の記述を書き出して読み込む。作れなければ 0
	private ulong MakeMaterial(string name, string technique, string? texture, Rgb? color)
	{
		// Invariant culture keeps the colour numbers in dot-decimal form whatever the locale, and
		// Escape keeps the texture path valid inside its XML attribute.
		var xmlPath = Path.Combine(_dir, name + ".material.xml");
		// The colour defaults to white, and the written alpha is always 1; for the fading
		// materials, WriteAlpha later overwrites MatDiffColor with the current alpha.
		var c = color ?? new Rgb(1f, 1f, 1f);
		File.WriteAllText(xmlPath, "<material>\n"
			 + $"    <technique name=\"Techniques/{technique}.xml\" />\n"
			 + (texture is null ? "" : "    <texture unit=\"diffuse\" name=\"" +
				 System.Security.SecurityElement.Escape(texture) + "\" />\n")
			 + "    <parameter name=\"MatDiffColor\" value=\"" +
				 string.Create(CultureInfo.InvariantCulture, $"{c.R} {c.G} {c.B} 1") + "\" />\n"
			 + "    <cull value=\"none\" />\n"
			 + "</material>\n");
		return RbfxBridge.MaterialCreateFromPath(xmlPath, out var material) == 0 ? material : 0;
	}

	// このスライドの背面材質（鍵ごとに一つ作って持つ）
	private ulong BackAlphaFor(string key, Rgb back)
	{
		if (_backAlpha.TryGetValue(key, out var known))
		{
			return known;
		}
		var created = MakeMaterial($"slide_{_myserial}_back_{key}", "NoTextureUnlitAlpha", null, back);
		_backAlpha[key] = created; // 作れなくても印をつける（同じ呼びかけを繰り返さない）
		return created;
	}

	private List<SlideCue> CuesOf(string screen) => _pages.Where(p => p.Cue.Screen == screen)
		.Select(p => p.Cue).ToList();

	/// <summary>
	/// cueIndex is an ordinal among this screen's pages in _pages order, not Cue.Index. Negative
	/// values, BackTop among them, and indices past the end give null.
	/// </summary>
	private Page? PageOf(string screen, int cueIndex)
	{
		if (cueIndex < 0)
		{
			return null;
		}
		var count = 0;
		foreach (var p in _pages)
		{
			if (p.Cue.Screen != screen)
			{
				continue;
			}
			if (count == cueIndex)
			{
				return p;
			}
			count++;
		}
		return null;
	}

	// 面の値
	public SlideVisual VisualAt(string screen, double t) => ScenePlayer.VisualAt(CuesOf(screen), Presentation, t);

	/// <summary>
	/// Last state applied to one screen; the MinValue and -1 starting values act as not-yet-applied
	/// markers, so the first Update applies every field.
	/// </summary>
	private sealed class Shown
	{
		public int Bottom = int.MinValue;
		public int Top = int.MinValue;
		public float Alpha = -1f;
		public bool TopVisible;
		/// <summary>
		/// Snapshot of set.VisibleChanges taken when visibility was last sent, so the top node's
		/// visibility is sent again after the whole set changes visibility.
		/// </summary>
		public int SetVisibleChanges = -1;
	}

	// 場面の時刻で絵だけを動かす。時刻が戻っても同じ。差し替えは変わった分だけなのでどこからでもよい
	public void Update(StageSetBuilder? set, double t)
	{
		// A different or null set makes every cached Shown stale, so the cache is emptied.
		if (!ReferenceEquals(set, _bound))
		{
			_bound = set;
			_shown.Clear();
		}
		if (set is null || _pages.Count == 0)
		{
			return;
		}
		foreach (var s in set.Screens)
		{
			var v = VisualAt(s.Key, t);
			if (!_shown.TryGetValue(s.Key, out var shown))
			{
				_shown[s.Key] = shown = new Shown();
			}
			// Swapping only on a change of index means repeated calls at the same time do no
			// engine work. The index is recorded even when the swap fails, so the failure is
			// logged once.
			if (shown.Bottom != v.Bottom)
			{
				var p = PageOf(s.Key, v.Bottom);
				var ok = set.SetScreenMaterial(s.Key, MatOf(p, false));
				shown.Bottom = v.Bottom;
				Swaps++;
				if (LogSwaps || !ok)
				{
					_log("[Slides] 画面 " + s.Key + "：" + (p is null ? "空（地の色）" : $"{p.Cue.Index} 枚目 {p.Cue.Label}") +
						string.Create(CultureInfo.InvariantCulture, $"（場面 {t:0.000} 秒）") + (ok ? "" : " NG 差し替えられない"));
				}
			}
			if (s.HasTop)
			{
				// The top layer is shown only when the screen has one, the visual asks for it and
				// the whole set is visible.
				var top = v.HasTop && set.Visible;
				if (top)
				{
					var backTop = v.Top == BackTop;
					var m = backTop ? BackAlphaFor(s.Key, s.Spec.Back) : MatOf(PageOf(s.Key, v.Top), true);
					// If no material could be obtained, the previous top stays bound and the index
					// is not recorded, so the swap is tried again on the next Update.
					if (shown.Top != v.Top && m != 0)
					{
						RbfxBridge.StaticModelSetMaterialHandle(s.TopModel, m);
						shown.Top = v.Top;
						shown.Alpha = -1f; // 新しい材質へ濃さを書き直す
					}
					// Alpha is offered every frame the top is shown, but WriteAlpha drops changes
					// of 0.002 or less. The back-colour layer keeps its colour in RGB, while page
					// layers use white.
					WriteAlpha(m, (float)v.TopAlpha, ref shown.Alpha, backTop ? s.Spec.Back : null);
				}
				if (top != shown.TopVisible || (top && shown.SetVisibleChanges != set.VisibleChanges))
				{
					RbfxBridge.NodeSetVisible(s.TopNode, top);
					shown.TopVisible = top;
					shown.SetVisibleChanges = set.VisibleChanges;
				}
			}
		}

		// KeepWindow runs after this frame's materials were obtained, so a page reached by a jump
		// has already been loaded by MatOf and is kept if it falls inside the new window.
		KeepWindow(t);
	}

	private void WriteAlpha(ulong m, float a, ref float last, Rgb? color = null)
	{
		// Example: with last at 0.5, a new value of 0.501 is skipped and 0.503 is written; a zero
		// material is never written.
		if (m == 0 || Math.Abs(a - last) <= 0.002f)
		{
			return;
		}
		var c = color ?? new Rgb(1f, 1f, 1f);
		RbfxBridge.MaterialSetShaderParameterVector4(m, "MatDiffColor", new RbfxVector4(c.R, c.G, c.B, a));
		last = a;
		AlphaWrites++;
	}

	/// <summary>
	/// Gives the Cue.Index of the bottom page last applied to the screen, or 0 when nothing has
	/// been applied or the bottom is empty.
	/// </summary>
	public int ShownIndex(string screen) => _shown.TryGetValue(screen, out var s) &&
		PageOf(screen, s.Bottom) is { } p ? p.Cue.Index : 0;

	/// <summary>
	/// The stored -1 marker is clamped to 0, and a hidden cover reports 0.
	/// </summary>
	public float CoverAlpha => _fullCover?.Visible == true ? Math.Max(0f, _coverAlpha) : 0f;
	public bool FullVisible => _fullBack?.Visible == true;

	/// <summary>
	/// 全面の板。面の時間割は軸と同じで読む。
	/// main が偽なら全面の板は隠し、cover の濃さで地の色の帯だけを出す。
	/// </summary>
	public void UpdateFull(ulong cameraNode, double t, FullLayout? layout, bool main = true, float cover = 0f)
	{
		// Without a layout, pages or a valid camera the overlay is hidden, but it stays built for
		// later calls.
		if (layout is null || _pages.Count == 0 || !RbfxSceneUtilities.IsHandleValid(cameraNode))
		{
			HideFull();
			return;
		}
		// A new camera would leave the plates under the wrong node, so all four are destroyed and
		// rebuilt under it; if building fails, nothing is shown on this call.
		if (cameraNode != _fullCamera || _fullBack is null)
		{
			DestroyFull();
			if (!BuildFull(cameraNode))
			{
				return;
			}
		}
		if (!PlaceFull(layout))
		{
			HideFull();
			return;
		}
		// The cover is updated before the main check so that it can fade while the slide plates
		// are hidden.
		UpdateCover(layout, cover);
		if (!main)
		{
			SetFullVisible(_fullBack!, false);
			SetFullVisible(_fullBottom!, false);
			SetFullVisible(_fullTop!, false);
			return;
		}
		var v = VisualAt(layout.Screen, t);
		var bottom = PageOf(layout.Screen, v.Bottom);
		if (_fullShown.Bottom != v.Bottom)
		{
			// With no bottom page, the plate takes the opaque back-colour material and shows plain
			// background.
			var m = bottom is null ? FullBackMaterial(layout.Back) : MatOf(bottom, false);
			RbfxBridge.StaticModelSetMaterialHandle(_fullBottom!.Model, m);
			_fullShown.Bottom = v.Bottom;
			Swaps++;
		}
		var hasTop = v.HasTop;
		if (hasTop)
		{
			var backTop = v.Top == BackTop;
			// The _full_ prefix gives the overlay its own back-colour material, separate from the
			// stage screen's, so alpha written here leaves the stage layer unchanged.
			var m = backTop ? BackAlphaFor("_full_" + layout.Screen, layout.Back) : MatOf(PageOf(layout.Screen, v.Top), true);
			if (_fullShown.Top != v.Top && m != 0)
			{
				RbfxBridge.StaticModelSetMaterialHandle(_fullTop!.Model, m);
				_fullShown.Top = v.Top;
				_fullShown.Alpha = -1f;
			}
			WriteAlpha(m, (float)v.TopAlpha, ref _fullShown.Alpha, backTop ? layout.Back : null);
		}
		SetFullVisible(_fullBack!, true);
		SetFullVisible(_fullBottom!, true);
		SetFullVisible(_fullTop!, hasTop);
	}

	/// <summary>
	/// Created once, with the back colour of the first call, and reused until Clear destroys it.
	/// </summary>
	private ulong FullBackMaterial(NorroRia.Motion.StageSet.Rgb back)
		=> _fullBackMaterial != 0 ? _fullBackMaterial
			: (_fullBackMaterial = MakeMaterial($"slide_{_myserial}_fullback", "NoTextureUnlit", null, back));

	/// <summary>カメラの節の下へ、画面の形の板を四枚立てる。</summary>
	private bool BuildFull(ulong cameraNode)
	{
		// The root sits at the camera's origin with identity rotation (w first), so plate
		// coordinates are camera-space and the overlay follows the camera with no per-frame
		// placement.
		if (RbfxBridge.CreateNode("SlidesFull", out _fullRoot) != 0)
		{
			_log("[Slides] 全面の節を作れない（err=" + RbfxBridge.GetLastError() + "）");
			return false;
		}
		RbfxBridge.NodeSetParent(_fullRoot, cameraNode);
		RbfxBridge.NodeSetPosition(_fullRoot, new RbfxVector3(0f, 0f, 0f));
		RbfxBridge.NodeSetRotation(_fullRoot, new RbfxQuaternion(1f, 0f, 0f, 0f));
		_fullCamera = cameraNode;
		_fullBack = MakePlate("SlidesFullBack");
		_fullBottom = MakePlate("SlidesFullBottom");
		_fullTop = MakePlate("SlidesFullTop");
		_fullCover = MakePlate("SlidesFullCover", CoverIndices);
		// All four plates are required; a partial set is torn down.
		if (_fullBack is null || _fullBottom is null || _fullTop is null || _fullCover is null)
		{
			DestroyFull();
			return false;
		}
		// Resetting the geometry caches and shown state makes the next PlaceFull, UpdateCover and
		// material swaps run in full on the new plates.
		_fullGeom = default;
		_coverGeom = default;
		_coverAlpha = -1f;
		if (_coverMaterial != 0)
		{
			RbfxBridge.StaticModelSetMaterialHandle(_fullCover.Model, _coverMaterial);
		}
		_fullShown.Bottom = _fullShown.Top = int.MinValue;
		_fullShown.Alpha = -1f;
		return true;
	}

	/// <summary>cover != null は縁取り（外の四角と開口の間に上下左右の縁を敷く）。</summary>
	private FullPlate? MakePlate(string name, uint[]? cover = null)
	{
		var p = new FullPlate();
		// A plain plate is one quad whose vertices run top-left, top-right, bottom-left,
		// bottom-right, drawn as two triangles. The cover frame has 8 vertices with zero UVs,
		// because its material has no texture.
		var indices = cover ?? new uint[] { 0, 2, 1, 1, 2, 3 };
		var count = cover is null ? 4 : 8;
		var uvs = cover is null
			? new float[] { 0, 0,  1, 0,  0, 1,  1, 1 }
			: new float[16];
		if (RbfxBridge.DynamicMeshCreate((uint)count, indices, out p.Mesh, uvs, false) != 0
			|| RbfxBridge.CreateNode(name, out p.Node) != 0
			|| RbfxBridge.NodeAttachStaticModel(p.Node, out p.Model) != 0
			|| RbfxBridge.DynamicMeshAttachToStaticModel(p.Mesh, p.Model) != 0)
		{
			_log($"[Slides] 全面の板 {name} を作れない（err={RbfxBridge.GetLastError()}）");
			ReleaseFull(p);
			return null;
		}
		RbfxBridge.NodeSetParent(p.Node, _fullRoot);
		RbfxBridge.NodeSetPosition(p.Node, new RbfxVector3(0f, 0f, 0f));
		RbfxBridge.NodeSetRotation(p.Node, new RbfxQuaternion(1f, 0f, 0f, 0f));
		RbfxBridge.StaticModelSetCastShadows(p.Model, false);
		// Plates start hidden, which matches the false starting value of their Visible flag.
		RbfxBridge.NodeSetVisible(p.Node, false);
		return p;
	}

	// 画面の矩形を視野に沿って置く（カメラの節の下に立つので、向きは要らない）。
	// 地の色の板は一回り大きく伸ばす。
	private bool PlaceFull(FullLayout l)
	{
		float fovV;
		if (l.FovDeg > 0f)
		{
			fovV = l.FovDeg;
		}
		else if (RbfxBridge.CameraGetFov(_fullCamera, out fovV) != 0)
		{
			return false;
		}
		// A zoom above zero narrows the view by dividing the tangent; a failed read or a
		// non-positive zoom counts as 1.
		var vol = RbfxBridge.CameraGetZoom(_fullCamera, out var zoom) == 0 && zoom > 0f ? zoom : 1f;

		var aspect = l.Aspect > 0.05f ? l.Aspect : 16f / 9f;
		// 板は光学中心へ置く
		var dist = l.DistanceM * 100f;
		// fovV·π/360 is half the vertical angle in radians, so tanH·dist is the half-height the
		// view covers at depth dist. For example, 60° with DistanceM 1 gives dist 100, a
		// half-height of about 57.7 and, at 16:9, a half-width of about 102.6.
		var tanH = MathF.Tan(fovV * MathF.PI / 360f) / vol;
		void Put(FullPlate p, float dist, float x0, float y0, float x1, float y1, float bleed)
		{
			var halfH = tanH * dist * bleed;
			var halfW = halfH * aspect;
			var pos = new RbfxVector3[4];
			for (var i = 0; i < 4; i++)
			{
				// Bit 0 of i picks the left or right edge and bit 1 the top or bottom edge.
				// Because v=0 maps to +halfH, Y0 is measured from the top, and x is negated when
				// stored.
				var u = (i & 1) == 0 ? x0 : x1;
				var v = (i & 2) == 0 ? y0 : y1;
				var x = (u * 2f - 1f) * halfW;
				var y = (1f - v * 2f) * halfH;
				pos[i] = new RbfxVector3(-x, y, dist);
			}
			RbfxBridge.DynamicMeshSetPositions(p.Mesh, pos);
		}
		// The rebuild is skipped when the layout matches and all sizes are within 0.01%, so an
		// unchanged view costs no mesh uploads.
		if (_fullGeom.layout == l && Math.Abs(dist - _fullGeom.dist) <= dist * 0.0001f
			&& Math.Abs(tanH * dist - _fullGeom.halfH) <= tanH * dist * 0.0001f
			&& Math.Abs(tanH * dist * aspect - _fullGeom.halfW) <= tanH * dist * aspect * 0.0001f)
		{
			return true;
		}
		_fullGeom = (dist, tanH * dist * aspect, tanH * dist, l);
		// The back plate sits 2% further out and is 5% larger, and since its size scales with its
		// depth it still covers the whole view behind the bottom. The top plate sits 0.5% nearer,
		// so it lies in front of the bottom plate.
		Put(_fullBack!, dist * 1.02f, 0f, 0f, 1f, 1f, 1.05f);
		Put(_fullBottom!, dist, l.X0, l.Y0, l.X1, l.Y1, 1f);
		Put(_fullTop!, dist * 0.995f, l.X0, l.Y0, l.X1, l.Y1, 1f);
		RbfxBridge.StaticModelSetMaterialHandle(_fullBack!.Model, FullBackMaterial(l.Back));
		return true;
	}

	// 地の色の帯を額の縁へ置く：視野と角度は板と同じ式で測り、額だけを一回り
	// 大きく見る。
	private void UpdateCover(FullLayout l, float alpha)
	{
		if (_fullCover is null)
		{
			return;
		}
		// An alpha of zero or below hides the cover and leaves its geometry and material
		// untouched.
		if (alpha <= 0f)
		{
			SetFullVisible(_fullCover, false);
			return;
		}
		float fovV;
		if (l.FovDeg > 0f)
		{
			fovV = l.FovDeg;
		}
		else if (RbfxBridge.CameraGetFov(_fullCamera, out fovV) != 0)
		{
			return;
		}
		var vol = RbfxBridge.CameraGetZoom(_fullCamera, out var zoom) == 0 && zoom > 0f ? zoom : 1f;
		var near = RbfxBridge.CameraGetNearFar(_fullCamera, out var n, out var _) == 0 ? n : 0f;
		var aspect = l.Aspect > 0.05f ? l.Aspect : 16f / 9f;
		// Keeping the depth at least twice the near clip stops the cover from being clipped away.
		// For example, the 0.3 default gives 30, and a near clip of 20 would push it to 40.
		var dist = MathF.Max(CoverDistanceM * 100f, near * 2f);
		// Here tanH already includes dist, so it is the half-height at the cover's depth.
		var tanH = MathF.Tan(fovV * MathF.PI / 360f) / vol * dist;
		// 帯は光学中心へ置く
		if (_coverGeom.layout != l || Math.Abs(_coverGeom.dist - dist) > dist * 0.0001f
			|| Math.Abs(_coverGeom.halfH - tanH) > tanH * 0.0001f)
		{
			_coverGeom = (dist, tanH, l);
			var hw = tanH * aspect;
			RbfxVector3 V(float px, float py) => new(-(px * 2f - 1f) * hw, (1f - py * 2f) * tanH, dist);
			// The outer rectangle reaches 5% past every edge of the view and the inner one is the
			// layout's slide rectangle, so the four bands cover everything outside the slide.
			const float e = 0.05f;
			RbfxBridge.DynamicMeshSetPositions(_fullCover!.Mesh, new[]
			{
				V(-e, -e), V(1 + e, -e), V(-e, 1 + e), V(1 + e, 1 + e),
				V(l.X0, l.Y0), V(l.X1, l.Y0), V(l.X0, l.Y1), V(l.X1, l.Y1)
			});
		}
		// Created on first use with the first layout's back colour; the alpha marker is reset so
		// that the next WriteAlpha reaches the new material.
		if (_coverMaterial == 0)
		{
			// 地の色の帯は透明つきの単色の資材（背面の窓と同じ作り）
			_coverMaterial = MakeMaterial($"slide_{_myserial}_cover", "NoTextureUnlitAlpha",
				null, l.Back);
			_coverAlpha = -1f;
			if (_coverMaterial != 0)
			{
				RbfxBridge.StaticModelSetMaterialHandle(_fullCover!.Model, _coverMaterial);
			}
		}
		WriteAlpha(_coverMaterial, alpha, ref _coverAlpha, l.Back);
		SetFullVisible(_fullCover!, true);
	}

	private void SetFullVisible(FullPlate p, bool on)
	{
		if (p.Visible == on)
		{
			return;
		}
		RbfxBridge.NodeSetVisible(p.Node, on);
		p.Visible = on;
	}

	private void HideFull()
	{
		foreach (var p in new[] { _fullBack, _fullBottom, _fullTop, _fullCover })
		{
			if (p is not null)
			{
				SetFullVisible(p, false);
			}
		}
	}

	/// <summary>
	/// Handles a partly built plate: a zero mesh is skipped, and the node is destroyed only while
	/// its handle is still valid.
	/// </summary>
	private static void ReleaseFull(FullPlate p)
	{
		if (p.Mesh != 0)
		{
			RbfxBridge.DynamicMeshRelease(p.Mesh);
		}
		if (RbfxSceneUtilities.IsHandleValid(p.Node))
		{
			RbfxBridge.DestroyNode(p.Node);
		}
		p.Mesh = p.Node = 0;
	}

	private void DestroyFull()
	{
		foreach (var p in new[] { _fullBack, _fullBottom, _fullTop, _fullCover })
		{
			if (p is not null)
			{
				ReleaseFull(p);
			}
		}
		_fullBack = _fullBottom = _fullTop = _fullCover = null;
		if (RbfxSceneUtilities.IsHandleValid(_fullRoot))
		{
			RbfxBridge.DestroyNode(_fullRoot);
		}
		// Zeroing the camera makes the next UpdateFull rebuild the plates.
		_fullRoot = _fullCamera = 0;
		_fullGeom = default;
	}

	// 外の四角（0〜3）と開口（4〜7）の間を上下左右の四本の帯で埋める

	private static readonly uint[] CoverIndices =
	{
		0, 4, 1, 1, 4, 5,   6, 2, 7, 7, 2, 3,   0, 2, 4, 4, 2, 6,
		5, 7, 1, 1, 7, 3
	};

	public void Clear()
	{
		// Screens are pointed at no material and tops are hidden before any material is destroyed,
		// so no screen is left holding a destroyed handle.
		if (_bound is { } b)
		{
			// 差し替えた面とスライドの板を畳む
			foreach (var s in b.Screens)
			{
				b.SetScreenMaterial(s.Key, 0);
				if (s.HasTop)
				{
					RbfxBridge.NodeSetVisible(s.TopNode, false);
				}
			}
		}
		DestroyFull();
		// 資材そのものを消す（この場面が手放すときの所有に合わせる）
		foreach (var p in _pages)
		{
			if (p.Loaded)
			{
				RbfxBridge.MaterialDestroy(p.Material);
				RbfxBridge.MaterialDestroy(p.AlphaMaterial);
			}
		}
		foreach (var m in _backAlpha.Values)
		{
			if (m != 0)
			{
				RbfxBridge.MaterialDestroy(m);
			}
		}
		if (_fullBackMaterial != 0)
		{
			RbfxBridge.MaterialDestroy(_fullBackMaterial);
		}
		_fullBackMaterial = 0;
		if (_coverMaterial != 0)
		{
			RbfxBridge.MaterialDestroy(_coverMaterial);
		}
		_coverMaterial = 0;
		_coverAlpha = -1f;
		_backAlpha.Clear();
		_pages.Clear();
		_shown.Clear();
		// Forgetting the set makes the next Update start from an empty cache.
		_bound = null;
	}

	/// <summary>
	/// Application が区画を畳んだあとに呼ぶ：畳まれた節に立っている
	/// 板を指さず忘れる（材質・モデル・節はもう畳まれているので、
	/// ここで消さない。消すともう一度壊す）
	/// </summary>
	public void Abandon()
	{
		// Windowed, the counters and _dir are left as they are; the next SetPages resets them.
		_pages.Clear();
		_shown.Clear();
		_backAlpha.Clear();
		_fullBack = _fullBottom = _fullTop = _fullCover = null;
		_fullRoot = _fullCamera = 0;
		_fullBackMaterial = _coverMaterial = 0;
		_coverAlpha = -1f;
		_bound = null;
	}
}
