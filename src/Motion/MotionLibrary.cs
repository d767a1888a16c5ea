/*
 * Builds the motion catalogue from the app package and merges in installed downloads. An index
 * names each bundled clip, and each clip's JSON description is parsed and checked into an Info
 * record. Downloads then join the list: a download with a new name is added, and one whose name
 * matches an existing entry replaces it only when its version is higher. Parse is the one path
 * from description text to Info; its helpers each read one optional field, return null or a
 * default when the field is absent, and throw InvalidDataException when it is present but
 * malformed. The rig and the clip files are opened separately, and all bundled reads go through
 * the package's "motions" folder.
 */
using System.Text.Json;
using NorroRia.Storage;
using Microsoft.Maui.Storage;

namespace NorroRia.Motion;

/// <summary>
/// 動きの台帳（motions/index.json と各 *.motion.json）を読む。
/// </summary>
public static partial class MotionLibrary
{
    /// <summary>動きの置き場（アプリ同梱のアセット）。</summary>
    public const string Folder = "motions";

    // ===============================================================
    // 台帳と骨
    // ===============================================================

    public static async Task<IReadOnlyList<Info>> LoadAllAsync()
    {
        // index.json must hold a "motions" array (the same name as Folder); a bundled description
        // that fails Parse aborts the whole load, unlike a download, which is skipped on its own.
        using var index = JsonDocument.Parse(await ReadTextAsync("index.json"));
        var names = index.RootElement.GetProperty(Folder).EnumerateArray()
            .Select(e => e.GetString()!).ToList();
        var list = new List<Info>();
        // Descriptions are awaited one at a time, so the bundled part of the list keeps index.json
        // order; downloads are appended after it or swapped in place.
        foreach (var name in names)
            list.Add(Parse(await ReadTextAsync(name + ".motion.json")));
        // Must run after all bundled entries are in the list, because replacement finds its target
        // by Name in this list.
        AddDownloaded(list);
        return list;
    }

    /// <summary>ダウンロードした振りを一覧へ足す。同じ名の振りより版が新しければ置き換える。</summary>
    private static void AddDownloaded(List<Info> list)
    {
        // These counters only feed the summary line at the end.
        int added = 0, replaced = 0, older = 0;
        foreach (var dl in AssetDownloads.InstalledOf("motion"))
        {
            // Each download is guarded on its own, so a missing or broken description is logged
            // and skipped without affecting the others.
            try
            {
                var info = Parse(File.ReadAllText(Path.Combine(dl.Dir, dl.Id + ".motion.json")));
                // The description's name must equal the download id, and the ani name must be a
                // bare file name, so the Path.Combine below stays in dl.Dir; for example
                // "sub/a.ani" gives GetFileName "a.ani" and is rejected.
                if (info.Name != dl.Id || Path.GetFileName(info.AniFileName) != info.AniFileName)
                    throw new InvalidDataException("名前が合わない");
                // The version in the description is overwritten by the download's version, and a
                // non-null Downloaded marks the entry as a download.
                info = info with
                {
                    ExternalAniPath = Path.Combine(dl.Dir, info.AniFileName),
                    Downloaded = dl.Version,
                    Version = dl.Version
                };
                // Duplicate download ids compare against whichever entry already holds the name,
                // so the later one wins only with a strictly higher version.
                var i = list.FindIndex(x => x.Name == info.Name);
                if (i < 0)
                {
                    list.Add(info);
                    added++;
                }
                else if (dl.Version > list[i].Version)
                {
                    // ReplacesBundled becomes true when the replaced entry was bundled, and it
                    // carries over when a newer download replaces a download that had itself
                    // replaced a bundled clip, so ChoreoAuto stays true down the chain; a download
                    // with no bundled counterpart keeps it false.
                    list[i] = info with { ReplacesBundled = list[i].Downloaded == null || list[i].ReplacesBundled };
                    replaced++;
                }
                else
                {
                    older++;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a missing file or a field error thrown by Parse, ends up
                // here and only this download is dropped.
                Console.WriteLine("[AssetDl] NG ダウンロードの振り " + dl.Id + " を読めない：" + ex.Message);
            }
        }
        // Failed downloads are not counted, so the summary appears only if at least one download
        // parsed.
        if (added + replaced + older > 0)
            Console.WriteLine($"[AssetDl] 振りの一覧：ダウンロードの物 足す {added}・同梱を置き換え {replaced}・同梱の方が新しい {older}");
    }

    public static async Task<(IReadOnlyList<MotionImporter.RigBone>, float)> LoadRigAsync()
    {
        using var doc = JsonDocument.Parse(await ReadTextAsync("rig.json"));
        // Every bone needs "name" and "parent"; a null or empty parent both become null, meaning a
        // root. rest_dir is read only when it is an array, and an array with fewer than three
        // items throws.
        var bones = doc.RootElement.GetProperty("bones").EnumerateArray().Select(b =>
        {
            var name = b.GetProperty("name").GetString()!;
            var parent = b.GetProperty("parent").GetString();
            System.Numerics.Vector3? restDir = b.TryGetProperty("rest_dir", out var rd) && rd.ValueKind == JsonValueKind.Array
                ? new System.Numerics.Vector3(rd[0].GetSingle(), rd[1].GetSingle(), rd[2].GetSingle())
                : null;
            return new MotionImporter.RigBone(name, string.IsNullOrEmpty(parent) ? null : parent, restDir);
        }).ToList();
        // The rig's reference hip height is returned together with the bones as the second tuple
        // item.
        return (bones, doc.RootElement.GetProperty("reference_hip_height_cm").GetSingle());
    }

    public static async Task<AniFile> LoadAniAsync(Info info)
    {
        // Downloaded clips are read straight from their folder on disk; bundled clips have no
        // ExternalAniPath and use the package.
        if (info.ExternalAniPath is { } path)
        {
            await using var file = File.OpenRead(path);
            return AniFile.Read(file);
        }
        // The package stream is copied into memory, so AniFile.Read receives a seekable
        // MemoryStream.
        await using var stream = await FileSystem.OpenAppPackageFileAsync("motions/" + info.AniFileName);
        using var buffer = new MemoryStream();
        await stream.CopyToAsync(buffer);
        // CopyToAsync leaves the buffer at its end; without rewinding, Read would start past all
        // the data.
        buffer.Position = 0;
        return AniFile.Read(buffer);
    }

    /// <summary>
    /// Returns null instead of throwing when the file is missing or unreadable;
    /// FileNotFoundException and DirectoryNotFoundException are both IOExceptions, so any
    /// IOException qualifies and other errors still propagate.
    /// </summary>
    public static async Task<string?> TryReadTextAsync(string file)
    {
        try
        {
            return await ReadTextAsync(file);
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// The name is always resolved under the package's "motions/" folder.
    /// </summary>
    private static async Task<string> ReadTextAsync(string file)
    {
        await using var stream = await FileSystem.OpenAppPackageFileAsync("motions/" + file);
        using var reader = new StreamReader(stream);
        return await reader.ReadToEndAsync();
    }

    public static Info Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var r = doc.RootElement;
        // The format string must match exactly; a missing "format" throws KeyNotFoundException
        // rather than InvalidDataException.
        if (r.GetProperty("format").GetString() != "atoi-motion-1")
            throw new InvalidDataException("動きの形式が違う: " + r.GetProperty("format").GetString());

        // Both pose references are optional; see ParsePoseRef for what a malformed one yields.
        var (endPose, endPoseMaxAngle) = ParsePoseRef(r, "end_pose");
        var (startPose, startPoseMaxAngle) = ParsePoseRef(r, "start_pose");

        var contacts = new List<Contact>();
        if (r.TryGetProperty("contacts", out var cs))
        {
            foreach (var c in cs.EnumerateArray())
            {
                // Each interval takes the first two numbers of its inner array, and max_slip_cm
                // becomes -1 when absent.
                contacts.Add(new Contact(
                    c.GetProperty("foot").GetString()!,
                    c.GetProperty("rbfx_bone").GetString()!,
                    c.GetProperty("intervals").EnumerateArray()
                        .Select(iv => (iv[0].GetSingle(), iv[1].GetSingle())).ToList(),
                    c.TryGetProperty("max_slip_cm", out var slip) ? slip.GetSingle() : -1f));
            }
        }

        // root_offset_cm.end is required, but its length is not checked here.
        var rootEnd = r.GetProperty("root_offset_cm").GetProperty("end").EnumerateArray()
            .Select(v => v.GetSingle()).ToArray();

        // Required fields are name, kind, ani, length_s, loop and reference.hip_height_cm. Version
        // falls back to 1 unless it is an integer of at least 1, so 0, -3 and 2.5 all become 1.
        return new Info(
            r.GetProperty("name").GetString()!,
            r.GetProperty("kind").GetString()!,
            r.GetProperty("ani").GetString()!,
            r.GetProperty("length_s").GetSingle(),
            r.GetProperty("loop").GetBoolean(),
            r.GetProperty("reference").GetProperty("hip_height_cm").GetSingle(),
            rootEnd,
            endPose,
            endPoseMaxAngle,
            contacts,
            Owns: r.TryGetProperty("owns", out var owns) && owns.ValueKind == JsonValueKind.Array
                ? owns.EnumerateArray().Select(x => x.GetString()!).ToList()
                : null,
            Layer: r.TryGetProperty("layer", out var layer) && layer.ValueKind == JsonValueKind.Number ? layer.GetInt32() : 0,
            OwnsGroups: r.TryGetProperty("owns_groups", out var groups) && groups.ValueKind == JsonValueKind.Array
                ? groups.EnumerateArray().Select(x => x.GetString()!).ToList()
                : null,
            HasHorizontalRootMotion: HorizontalRootMotion(r),
            ExternalAniPath: null,
            Side: ParseSide(r),
            Beat: ParseBeat(r, r.GetProperty("length_s").GetSingle()),
            Tags: CheckTagAxes(
                r.TryGetProperty("tags", out var tags) && tags.ValueKind == JsonValueKind.Array
                    ? tags.EnumerateArray().Select(x => x.GetString()!).ToList()
                    : null,
                r),
            Travel: ParseTravel(r),
            Display: ParseDisplay(r),
            Params: ParseParams(r),
            StartPose: startPose,
            StartPoseMaxAngleDeg: startPoseMaxAngle,
            HandTouch: ParseHandTouch(r),
            Gaze: ParseGaze(r),
            Version: r.TryGetProperty("version", out var ver) && ver.ValueKind == JsonValueKind.Number
                     && ver.TryGetInt32(out var v) && v >= 1 ? v : 1);
    }

    /// <summary>
    /// gaze defaults to 1 when absent; when present it must be a number from 0 to 1 inclusive, so
    /// 1.2 or "1" throws.
    /// </summary>
    private static double ParseGaze(JsonElement r)
    {
        if (!r.TryGetProperty("gaze", out var g)) return 1;
        if (g.ValueKind != JsonValueKind.Number || g.GetDouble() is < 0 or > 1)
            throw new InvalidDataException(r.GetProperty("name").GetString() + "：gaze は 0〜1 の数");
        return g.GetDouble();
    }

    /// <summary>
    /// A hand_touch that is not an array gives null without error, while an array with any value
    /// other than "right" or "left" throws; an empty array gives an empty list, and duplicates are
    /// kept.
    /// </summary>
    private static IReadOnlyList<string>? ParseHandTouch(JsonElement r)
    {
        if (!r.TryGetProperty("hand_touch", out var h) || h.ValueKind != JsonValueKind.Array) return null;
        var hands = h.EnumerateArray().Select(x => x.GetString()!).ToList();
        if (hands.Any(s => s is not ("right" or "left")))
            throw new InvalidDataException(r.GetProperty("name").GetString() + "：hand_touch は right・left");
        return hands;
    }

    /// <summary>
    /// A missing key gives (null, null); otherwise the name and the angle each become null on their
    /// own when their type is wrong.
    /// </summary>
    private static (string?, float?) ParsePoseRef(JsonElement r, string key)
    {
        if (!r.TryGetProperty(key, out var pose)) return (null, null);
        var name = pose.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : null;
        float? maxAngle = pose.TryGetProperty("max_angle_deg", out var d) && d.ValueKind == JsonValueKind.Number
            ? d.GetSingle()
            : null;
        return (name, maxAngle);
    }

    /// <summary>
    /// display must be an object of non-empty strings and must include "ja", which DisplayName
    /// relies on as its fallback; a JSON null value becomes null here and is rejected as empty.
    /// </summary>
    private static IReadOnlyDictionary<string, string>? ParseDisplay(JsonElement r)
    {
        if (!r.TryGetProperty("display", out var d)) return null;
        if (d.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException(r.GetProperty("name").GetString() + "：display は言語 → 名前の組");
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var prop in d.EnumerateObject())
        {
            var value = prop.Value.GetString();
            if (string.IsNullOrEmpty(value))
                throw new InvalidDataException(r.GetProperty("name").GetString() + "：display の " + prop.Name + " が空");
            map[prop.Name] = value;
        }
        if (!map.ContainsKey("ja"))
            throw new InvalidDataException(r.GetProperty("name").GetString() + "：display に ja が無い");
        return map;
    }

    /// <summary>
    /// Only speed, intensity and repeat are allowed; repeat needs an integer max of at least 1, and
    /// a "pose" clip may carry intensity but not speed or repeat.
    /// </summary>
    private static MotionParams? ParseParams(JsonElement r)
    {
        if (!r.TryGetProperty("params", out var p)) return null;
        var name = r.GetProperty("name").GetString();
        if (p.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException(name + "：params は組");
        foreach (var prop in p.EnumerateObject())
        {
            if (prop.Name is not ("speed" or "intensity" or "repeat"))
                throw new InvalidDataException(name + "：params の " + prop.Name + " は分からない（speed・intensity・repeat）");
        }
        int? repeatMax = p.TryGetProperty("repeat", out var rep) ? rep.GetProperty("max").GetInt32() : null;
        if (repeatMax is < 1)
            throw new InvalidDataException(name + "：params の repeat の max は 1 以上");
        if (r.GetProperty("kind").GetString() == "pose" && (p.TryGetProperty("speed", out _) || repeatMax.HasValue))
            throw new InvalidDataException(name + "：ポーズは speed・repeat を持たない");
        return new MotionParams(ParseRange("speed"), ParseRange("intensity"), repeatMax);

        // A local function that shares p and name with the method. For example, min 0.5, default
        // 1, max 2 passes; min 0 fails; default 3 with max 2 fails.
        ParamRange? ParseRange(string key)
        {
            if (!p.TryGetProperty(key, out var el)) return null;
            var range = new ParamRange(
                el.GetProperty("min").GetDouble(),
                el.GetProperty("max").GetDouble(),
                el.GetProperty("default").GetDouble());
            if (!(range.Min > 0 && range.Min <= range.Default && range.Default <= range.Max))
                throw new InvalidDataException($"{name}：params の {key} は 0 < min ≤ default ≤ max（{range.Min}・{range.Default}・{range.Max}）");
            return range;
        }
    }

    /// <summary>
    /// dir must be forward, back or side, and distance_m is required. A missing progress becomes
    /// [0, 1], so At maps fractions straight through; progress values are not checked.
    /// </summary>
    private static MotionTravel? ParseTravel(JsonElement r)
    {
        if (!r.TryGetProperty("travel", out var t) || t.ValueKind != JsonValueKind.Object) return null;
        var dir = t.GetProperty("dir").GetString();
        if (dir is not ("forward" or "back" or "side"))
            throw new InvalidDataException("travel の dir は forward・back・side（" + dir + "）");
        var progress = t.TryGetProperty("progress", out var pr) && pr.ValueKind == JsonValueKind.Array
            ? pr.EnumerateArray().Select(x => x.GetDouble()).ToList()
            : new List<double> { 0, 1 };
        return new MotionTravel(dir, t.GetProperty("distance_m").GetDouble(), progress);
    }

    /// <summary>
    /// mirror is true only for a JSON literal true, and a lead of any type other than string is
    /// treated as absent.
    /// </summary>
    private static MotionSide? ParseSide(JsonElement r)
    {
        if (!r.TryGetProperty("side", out var s) || s.ValueKind != JsonValueKind.Object) return null;
        var mirror = s.TryGetProperty("mirror", out var m) && m.ValueKind == JsonValueKind.True;
        var lead = s.TryGetProperty("lead", out var l) && l.ValueKind == JsonValueKind.String ? l.GetString() : null;
        if (lead != null && lead != "right" && lead != "left")
            throw new InvalidDataException("side の lead は right か left（" + lead + "）");
        return new MotionSide(mirror, lead);
    }

    /// <summary>
    /// beats and tempo are required, and beats_per_bar defaults to 4; lengthSeconds comes from the
    /// caller's own read of length_s.
    /// </summary>
    private static MotionBeat? ParseBeat(JsonElement r, float lengthSeconds)
    {
        if (!r.TryGetProperty("beat", out var b) || b.ValueKind != JsonValueKind.Object) return null;
        var beats = b.GetProperty("beats").GetInt32();
        var marks = b.TryGetProperty("marks_s", out var ms) && ms.ValueKind == JsonValueKind.Array
            ? ms.EnumerateArray().Select(x => x.GetDouble()).ToList()
            : null;
        // A matching entry in the environment override replaces the marks from the file, even when
        // the file has none.
        var overridden = MarksOverride(r.GetProperty("name").GetString());
        if (overridden != null) marks = overridden;
        var tempo = b.GetProperty("tempo").GetDouble();
        var beatsPerBar = b.TryGetProperty("beats_per_bar", out var bpb) ? bpb.GetInt32() : 4;
        IReadOnlyList<int> strong = b.TryGetProperty("strong", out var st) && st.ValueKind == JsonValueKind.Array
            ? st.EnumerateArray().Select(x => x.GetInt32()).ToList()
            : Array.Empty<int>();
        // The warp is built from the final marks, after any override.
        return new MotionBeat(tempo, beats, beatsPerBar, strong, marks, new BeatWarp(beats, lengthSeconds, marks));
    }

    public sealed partial record Info(
        string Name,
        string Kind,
        string AniFileName,
        float LengthSeconds,
        bool Loop,
        float ReferenceHipHeightCm,
        float[] RootOffsetEndCm,
        string? EndPose,
        float? EndPoseMaxAngleDeg,           // 終わりが絶対動作と重なるチェック（任意）
        IReadOnlyList<Contact> Contacts,
        /// <summary>持つ骨（名前解決済み）。null = 全骨が持つ。</summary>
        IReadOnlyList<string>? Owns = null,
        /// <summary>層。0＝骨丸ごとの上書き、1以上＝この骨の集合だけ重ねて動かす。</summary>
        int Layer = 0,
        /// <summary>上書きに持たせる骨の集合（グループ名）。Owns と合わさる。</summary>
        IReadOnlyList<string>? OwnsGroups = null,
        /// <summary>水平のルート移動を持つ。滑りの検査から外し、実機で確かめる物の一覧へ回す。</summary>
        bool HasHorizontalRootMotion = false,
        /// <summary>ダウンロードした動きの ani の置き場。null ならアプリ同梱の（motions）。</summary>
        string? ExternalAniPath = null,
        /// <summary>向きの扱い — mirror（左右反転してよいか）と先に動く手 lead を動作ごとに持つ。</summary>
        MotionSide? Side = null,
        /// <summary>何拍の動き（テンポ・拍・強い拍・印の時刻）。</summary>
        MotionBeat? Beat = null,
        /// <summary>この動きのタグ（強さ・長さ・カテゴリ）。null は素の動き。</summary>
        IReadOnlyList<string>? Tags = null,
        /// <summary>この振りが立ち位置を動かす向きと距離。null はその場に立つ振り。</summary>
        MotionTravel? Travel = null,
        /// <summary>画面に出る振りの名・言語 → 名前。null の振りは骨の名のまま。</summary>
        IReadOnlyDictionary<string, string>? Display = null,
        /// <summary>調整つまみ（速さ・強さ・繰り返しの幅）。null＝置けない。</summary>
        MotionParams? Params = null,
        /// <summary>入りのポーズ。null＝指定なし。</summary>
        string? StartPose = null,
        float? StartPoseMaxAngleDeg = null,  // 始まりが絶対動作と重なるチェック（任意）
        /// <summary>手打ちする手。'right'・'left'（無ければ手打ちは無い）。</summary>
        IReadOnlyList<string>? HandTouch = null,
        /// <summary>視線の重み（0〜1・既定 1）。</summary>
        double Gaze = 1,
        /// <summary>振りの版（1 以上）。</summary>
        int Version = 1,
        /// <summary>ダウンロードした振りの版。内蔵の振りは null。</summary>
        int? Downloaded = null,
        /// <summary>ダウンロードした振りが内蔵の振りを置き換えた印。</summary>
        bool ReplacesBundled = false)
    {
        /// <summary>振付に呼んでよいか（内蔵の振り、または内蔵を置き換えたダウンロードの振り）。</summary>
        public bool ChoreoAuto => Downloaded == null || ReplacesBundled;

        /// <summary>ポーズの動作。</summary>
        public bool IsPose => Kind == "pose";

        /// <summary>上の層の動き（層 1 以上）。</summary>
        public bool IsOverlay => Layer > 0;

        /// <summary>
        /// The requested language is tried first, then "ja", then Name; for example, with Display
        /// {ja, en} and lang "fr", the ja value is returned.
        /// </summary>
        public string DisplayName(string lang = "ja")
            => Display != null && (Display.TryGetValue(lang, out var v) || Display.TryGetValue("ja", out v))
                ? v
                : Name;
    }

    /// <summary>調整つまみ（速さ・強さの幅と繰り返しの上限）。</summary>
    public sealed record MotionParams(ParamRange? Speed, ParamRange? Intensity, int? RepeatMax);

    // params の一つの幅（0 < min ≤ default ≤ max）。
    public sealed record ParamRange(double Min, double Max, double Default);

    /// <summary>向きの扱い。mirror は向きを左右反転してよいか、lead は先に動く手（right・left）。</summary>
    public sealed record MotionSide(bool Mirror, string? Lead);

    /// <summary>何拍の振り（上の Beat）。Strong は 0 始まりの強い拍、Marks は動作内の秒。</summary>
    public sealed record MotionBeat(double Tempo, int Beats, int BeatsPerBar,
                                    IReadOnlyList<int> Strong, IReadOnlyList<double>? Marks,
                                    BeatWarp Warp);

    // tags に使える軸（強さ・長さ・カテゴリ）。
    public static readonly string[] TagStrengths = ["calm", "mid", "big"];
    public static readonly string[] TagLengths = ["count4", "count8"];
    public static readonly string[] TagCategories = ["wait", "greeting", "explain", "reaction"];

    public sealed record Contact(string Foot, string RbfxBone,
                                 IReadOnlyList<(float Start, float End)> Intervals,
                                 float MaxSlipCm);

    /// <summary>立ち位置の移動（dir は forward・back・side、DistanceM はメートル）。</summary>
    public sealed record MotionTravel(string Dir, double DistanceM, IReadOnlyList<double> Progress)
    {
        /// <summary>動作内の進み（0〜1）から 0〜1 の歩みへ。
        /// Progress の線形の区切り目（Progress[k] ＝ k 番目の区切りの歩み）。</summary>
        public double At(double frac)
        {
            // With fewer than two points there is no segment, so the fraction itself, clamped to
            // 0..1, is the progress.
            if (Progress.Count < 2) return Math.Clamp(frac, 0, 1);
            // Scales the clamped fraction onto the point indices; with Progress [0, 0.2, 1] and
            // frac 0.75, f = 1.5.
            var f = Math.Clamp(frac, 0, 1) * (Progress.Count - 1);
            // Min keeps frac 1 on the last segment: f = 2 becomes k = 1, which yields Progress[2]
            // exactly instead of reading past the end.
            var k = Math.Min((int)f, Progress.Count - 2);
            // Linear interpolation inside segment k; continuing the example, 0.2 + (1 − 0.2) × 0.5
            // = 0.6.
            return Progress[k] + (Progress[k + 1] - Progress[k]) * (f - k);
        }
    }

    /// <summary>環境変数 ATOI_BEAT_MARKS（名前:秒,秒;…）から動作の印の時刻を引く。
    /// 名前が一覧に無ければ null。</summary>
    private static List<double>? MarksOverride(string? name)
    {
        // The variable is read on every call and skipped when the name is null; for example, with
        // "wave:0.5,1;bow:2" the name "bow" yields [2].
        var v = name is null ? null : Environment.GetEnvironmentVariable("ATOI_BEAT_MARKS");
        if (v is null or { Length: 0 }) return null;
        foreach (var group in v.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var i = group.IndexOf(':');
            // i > 0 rejects groups with an empty name, and the first matching group wins; a number
            // that fails invariant-culture parsing throws FormatException out of Parse.
            if (i > 0 && group[..i] == name)
                return group[(i + 1)..].Split(',')
                    .Select(s => double.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToList();
        }
        return null;
    }

    /// <summary>root_offset_cm のどれかが 0.5cm 超で横（X・Z）へ動くか。</summary>
    /// <returns>水平のルート移動を持つか（持つ物は滑りの検査から外し、実機の観測へ回す）。</returns>
    private static bool HorizontalRootMotion(JsonElement r)
    {
        // Every property under root_offset_cm is checked, not only "end", and only arrays with at
        // least three items count.
        if (!r.TryGetProperty("root_offset_cm", out var offsets)) return false;
        foreach (var off in offsets.EnumerateObject())
        {
            // Index 0 is X and index 2 is Z, and Y is ignored; for example, [0.3, 10, -0.6]
            // returns true because |-0.6| exceeds 0.5.
            if (off.Value.ValueKind == JsonValueKind.Array && off.Value.GetArrayLength() >= 3
                && (Math.Abs(off.Value[0].GetSingle()) > 0.5f ||
                    Math.Abs(off.Value[2].GetSingle()) > 0.5f))
                return true;
        }
        return false;
    }
}
