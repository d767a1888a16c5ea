/*
 * The core of GarmentBaker: the body it bakes on (rest positions, triangles and four bone weights
 * per vertex, taken from the body seed once in the constructor), the caller's settings (log,
 * progress, cache and bake folders, fixed walls, seat box), the tuning values of the skirt sides
 * and tucks, and the two native steps every garment goes through: SettleAsync lets the cloth come
 * to rest on the A-pose body, and MotionAsync runs it over the pose frames against the body and
 * any walls. Both report progress, honour Cancel and keep their results in the cache folder under
 * a key of all their inputs.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using NorroRia.Pattern;
using RbfxMauiHost.Native;

namespace NorroRia.Bake;

public sealed partial class GarmentBaker
{
    /// <summary>
    /// Bakes on a body that the constructor flattens once and hashes into BodyKey, which every
    /// cache key here includes. Key turns an ordered list of typed parts into a file name, and
    /// SettleAsync and MotionAsync look for a file under that name before they call the native
    /// cloth step, then write the result back under it. Progress moves through one-slot int arrays:
    /// the native calls write them and ReportLoopAsync polls them. PostBegin records resume paths
    /// in _postPaths, and PostEnd takes each one out and saves it. Every body-part lookup goes
    /// through the heaviest of a body vertex's four bone weights.
    /// </summary>
    readonly string _bodyId;
    /// <summary>
    /// Kept for the bone names, vertex count and triangle indices that the body-part lookups,
    /// BodicePart and the debug dump read later.
    /// </summary>
    readonly BodySeedSkin.Result _seed;
    /// <summary>
    /// Interleaved x, y, z, three floats per seed vertex, cast to float from the seed's vertex
    /// coordinates.
    /// </summary>
    readonly float[] _bodyXyz;
    readonly uint[] _bodyIndices;
    /// <summary>
    /// Four bone slots per body vertex, so vertex v's slots are at v * 4 through v * 4 + 3; the
    /// same layout holds for the weights below.
    /// </summary>
    readonly int[] _bodySkinIndices;
    readonly float[] _bodySkinWeights;
    /// <summary>
    /// Passed as Threads in every native settings struct, but SettingsParts leaves it out, so the
    /// thread count never changes a cache key.
    /// </summary>
    readonly int _threads;
    /// <summary>
    /// StartFinishing replaces this array for each finishing stage, and FinishTick and FinishAdd
    /// raise slot 0 with Interlocked so worker threads can count together.
    /// </summary>
    int[] _finish = new int[1];
    uint[]? _skirtCollider;

    /// <summary>
    /// Copies the seed's vertices into a flat float array but keeps the seed's index and weight
    /// arrays as they are (same references), then builds BodyKey from all of them.
    /// </summary>
    public GarmentBaker(string bodyId, BodySeedSkin.Result seed, int threads)
    {
        _bodyId = bodyId;
        _seed = seed;
        // A thread count of 0 or below becomes 1, so the native side always gets at least one
        // thread.
        _threads = Math.Max(1, threads);
        _bodyXyz = new float[seed.VertexCount * 3];
        for (int v = 0; v < seed.VertexCount; v++)
        {
            _bodyXyz[v * 3] = (float)seed.Vertices[v].X;
            _bodyXyz[v * 3 + 1] = (float)seed.Vertices[v].Y;
            _bodyXyz[v * 3 + 2] = (float)seed.Vertices[v].Z;
        }
        _bodyIndices = seed.Indices;
        _bodySkinIndices = seed.BoneIndices;
        _bodySkinWeights = seed.BoneWeights;
        // The bone names go in as one comma-joined string, so renaming or reordering bones gives a
        // new BodyKey and with it new settle and motion keys.
        BodyKey = Key("body-1", bodyId, _bodyXyz, _bodyIndices, _bodySkinIndices, _bodySkinWeights,
            string.Join(",", seed.Bones.Select(b => b.Name)));
    }

    // ---- 呼び手の設定 ----

    public Action<string>? Log { get; set; }
    /// <summary>
    /// Init-only, so the progress callback can only be chosen when the baker is created.
    /// </summary>
    public Action<Progress>? Report { get; init; }
    /// <summary>動きの控えを置くフォルダ。null なら控えない。</summary>
    public string? CacheDir { get; init; }
    /// <summary>焼いた服を置くフォルダ。null なら後処理の途中を残さない。</summary>
    public string? BakeDir { get; init; }
    /// <summary>どの服の動きにも足す動かない壁（座面など）。</summary>
    public IReadOnlyList<Wall> FixedWalls { get; init; } = [];
    /// <summary>途中の解（".first"・".raw"）。</summary>
    public Dictionary<string, BakeData> Intermediate { get; } = new(StringComparer.Ordinal);
    /// <summary>[0] に 1 を書くと、計算を止める。</summary>
    public int[] Cancel { get; } = new int[1];
    /// <summary>検査用：焼いている最中の数。</summary>
    public static int RunningForCheck;

    /// <summary>軽いで使う体の網：位置・三角形・骨の重みと、腕の頂点（上腕 1・2、前腕 3・4。1・3 は -X 側）。</summary>
    public LightGarments.BodyMesh Body => _body ??= BuildBodyMesh();
    /// <summary>
    /// Built on the first read of Body and reused after that.
    /// </summary>
    LightGarments.BodyMesh? _body;

    /// <summary>
    /// Marks arm vertices and codes each arm side and part. The side is 1 when X is below the mean
    /// X of all seed vertices and 2 otherwise; forearms add 2. For example, a forearm vertex left
    /// of the mean gets 3 and an upper-arm vertex right of it gets 2. Hand vertices count as arm
    /// vertices but get part 0.
    /// </summary>
    LightGarments.BodyMesh BuildBodyMesh()
    {
        int n = _seed.VertexCount;
        // Average throws on an empty sequence, so an empty seed uses 0 instead.
        double cx = n == 0 ? 0 : _seed.Vertices.Average(v => v.X);
        var armVertex = new bool[n];
        var armPart = new sbyte[n];
        for (int v = 0; v < n; v++)
        {
            string part = DominantBodyPart(v);
            armVertex[v] = part is "上腕" or "前腕" or "手";
            sbyte side = (sbyte)(_seed.Vertices[v].X < cx ? 1 : 2);
            armPart[v] = part switch { "上腕" => side, "前腕" => (sbyte)(side + 2), _ => (sbyte)0 };
        }
        return new LightGarments.BodyMesh(_bodyXyz, _bodyIndices, _bodySkinIndices, _bodySkinWeights, armVertex) { ArmPart = armPart };
    }
    /// <summary>体の形と骨の重みの指紋。</summary>
    public string BodyKey { get; }

    // ---- 調整値 ----

    /// <summary>スカートの側線の留め方を使うか。</summary>
    internal static readonly bool SidesOn = Environment.GetEnvironmentVariable("ATOI_BAKE_SIDES") != "0";
    /// <summary>側線で振り分ける体の部位（hands・arms・upper・legs・shins・lowthigh）。</summary>
    internal static readonly string SidesParts = Environment.GetEnvironmentVariable("ATOI_BAKE_SIDES_PARTS") ?? "hands,arms,legs";
    /// <summary>
    /// Like all these tuning values, it is read once when the type initializes, so changing the
    /// environment variable later has no effect on a running process.
    /// </summary>
    internal static readonly float SidesMarginCm = GarmentBaker.EnvF("ATOI_BAKE_SIDES_MARGIN", 0.3f);
    internal static readonly float SidesWindowCm = GarmentBaker.EnvF("ATOI_BAKE_SIDES_WINDOW", 4f);
    internal static readonly float SidesSlackCm = GarmentBaker.EnvF("ATOI_BAKE_SIDES_SLACK", 0.2f);
    internal static readonly float SidesMaxStepCm = GarmentBaker.EnvF("ATOI_BAKE_SIDES_MAXSTEP", 1f);
    /// <summary>
    /// EnvI keeps whatever integer is given, with no range check, so 0 or a negative value reaches
    /// the native side as it is.
    /// </summary>
    internal static readonly int SidesEvery = EnvI("ATOI_BAKE_SIDES_EVERY", 1);
    internal static readonly int SidesNearest = EnvI("ATOI_BAKE_SIDES_NEAREST", 3);
    internal static readonly float SidesCrossCm = GarmentBaker.EnvF("ATOI_BAKE_SIDES_CROSS", -1f);
    internal static readonly int SidesSubframes = EnvI("ATOI_BAKE_SIDES_SUBFRAMES", 1);
    /// <summary>座ったスカートで衝突の相手から外す部位（hands・fore・upper）。</summary>
    internal static readonly string SkirtNoCollide = Environment.GetEnvironmentVariable("ATOI_SKIRT_NOCOLLIDE") ?? "";
    /// <summary>
    /// These flags compare with "0", so an unset variable switches the feature on.
    /// </summary>
    internal static readonly bool SitFix = Environment.GetEnvironmentVariable("ATOI_SITFIX") != "0";
    internal static readonly bool SkirtSitFixOn = Environment.GetEnvironmentVariable("ATOI_SKIRT_SITFIX") != "0";
    internal static readonly bool SkirtHandClear = Environment.GetEnvironmentVariable("ATOI_SKIRT_HANDCLEAR") != "0";
    internal static readonly bool SkirtLegClear = Environment.GetEnvironmentVariable("ATOI_SKIRT_LEGCLEAR") != "0";
    internal static readonly float SkirtBendAlpha = GarmentBaker.EnvF("ATOI_SKIRT_BEND", 0f);
    internal static readonly float SkirtTopGapCm = GarmentBaker.EnvF("ATOI_SKIRT_TOPGAP", -1f);
    /// <summary>
    /// Null when the variable is unset or does not parse, which lets callers tell no value apart
    /// from a value of 0.
    /// </summary>
    internal static readonly float? SkirtTuckReachTry = EnvNullable("ATOI_SKIRT_TUCK_REACH");
    internal static readonly float? SkirtTuckRimTry = EnvNullable("ATOI_SKIRT_TUCK_RIM");
    internal static readonly bool SkirtTuckFoldGuard = Environment.GetEnvironmentVariable("ATOI_SKIRT_TUCK_FOLD") != "0";
    /// <summary>
    /// Unlike the flags above, this one is off unless the variable is exactly "1".
    /// </summary>
    internal static readonly bool SkirtTuckEdgeMid = Environment.GetEnvironmentVariable("ATOI_SKIRT_TUCK_EDGEMID") == "1";
    internal static readonly bool CollarFixOn = Environment.GetEnvironmentVariable("ATOI_BAKE_COLLARFIX") != "0";
    /// <summary>下の服を解きながら上の服も同時に解くか。</summary>
    internal static readonly bool PipelineOn = Environment.GetEnvironmentVariable("ATOI_BAKE_PIPELINE") != "0";
    internal static readonly bool HideBottomUnderOuter = Environment.GetEnvironmentVariable("ATOI_BAKE_HIDEBOTTOM") != "0";
    internal static readonly float DressUnderOuterDepthCm = GarmentBaker.EnvF("ATOI_DRESS_UNDER_DEPTH", 1f);
    internal static readonly float BottomUnderOuterDepthCm = GarmentBaker.EnvF("ATOI_BOTTOM_UNDER_DEPTH", 0.8f);
    /// <summary>前腕・手の重みを外さず縮める倍率。null なら外す。</summary>
    internal static readonly float? SleeveForeScale = EnvNullable("ATOI_SLEEVE_FORESCALE");
    /// <summary>段のあるドレスの段2で、最低これだけは収束させるフレーム数。</summary>
    internal static readonly int FrillDressMinSettleFrames = EnvI("ATOI_FRILL_MINSETTLE", 240);
    /// <summary>上の服の裾を下の服の内へ入れるとき、裾からこの高さまでを入れる [cm]。</summary>
    public static readonly float TuckHemBelowCm = GarmentBaker.EnvF("ATOI_TUCK_HEMBELOW", 3f);

    /// <summary>外側の上の縛りの地図（骨の名前の一部 → 縛りの長さ cm）。</summary>
    internal static readonly IReadOnlyList<(string, float)> OuterTopTetherMap =
        [("Upper_arm", 6f), ("Lower_arm", 4f), ("Hand", 3f), ("Shoulder", 5f)];
    /// <summary>下の服の上に直に着る内側の上の縛りの地図。</summary>
    internal static readonly IReadOnlyList<(string, float)> InnerTopOverBottomTetherMap =
        [("Pelvis", 2f), ("Hips", 2f), ("Spine", 3f)];

    /// <summary>1 コマを進める刻み [s] と、1 刻みの拘束の反復回数。</summary>
    const float StepDt = 1f / 60f;
    /// <summary>
    /// StepDt and Iterations go into every settings struct through ToNative, and from there into
    /// every settle and motion key.
    /// </summary>
    const int Iterations = 10;

    /// <summary>
    /// An unset or non-integer variable gives the fallback.
    /// </summary>
    static int EnvI(string name, int fallback) => int.TryParse(Environment.GetEnvironmentVariable(name), out var v) ? v : fallback;

    /// <summary>
    /// Parses with the invariant culture, so "0.5" reads as one half whatever the machine's locale.
    /// </summary>
    static float? EnvNullable(string name) =>
        float.TryParse(Environment.GetEnvironmentVariable(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>服の種類の役割。</summary>
    public static Role RoleOf(string garmentId) => garmentId switch
    {
        "skirt" or "pants" => Role.Bottom,
        "jacket" or "cardigan" or "vest" => Role.OuterTop,
        _ when GarmentKinds.IsDress(garmentId) => Role.OnePiece,
        _ => Role.InnerTop,
    };

    /// <summary>焼き方の版。組み合わせで焼き方の変わる設定を鍵へ入れる。</summary>
    public static string PlanTag(IReadOnlyList<string> garments) =>
        "|plan:" + string.Join(",", garments.Select(g => $"{g}={RoleOf(g)}"))
        + (garments.Any(g => RoleOf(g) == Role.Bottom) ? $"|sides:{(SidesOn ? SidesParts : "off")}|nc:{SkirtNoCollide}" : "");

    /// <summary>布を解いて焼くときだけの設定（軽いでは使わない）。</summary>
    public static string BakedPlanTag(IReadOnlyList<string> garments, bool withPost = false) =>
        $"|baked:d{DressUnderOuterDepthCm.ToString(CultureInfo.InvariantCulture)}b{BottomUnderOuterDepthCm.ToString(CultureInfo.InvariantCulture)}"
        + $"t{TuckHemBelowCm.ToString(CultureInfo.InvariantCulture)}{(HideBottomUnderOuter ? "h" : "")}{(CollarFixOn ? "c" : "")}"
        + (withPost ? $"|post:{LightGarments.CreaseOnDeg.ToString(CultureInfo.InvariantCulture)}/{LightGarments.HemIters}" : "");

    /// <summary>
    /// Reads Cancel[0] with Volatile.Read so a 1 written by another thread is seen, and throws
    /// OperationCanceledException to unwind the bake.
    /// </summary>
    void StopIfCancelled()
    {
        if (Volatile.Read(ref Cancel[0]) != 0) throw new OperationCanceledException("服の焼きを止めた");
    }

    // ---- 鍵 ----

    /// <summary>部品を順に SHA-256 へ流した鍵（16 進 32 文字）。配列は中身、null は印で区別する。</summary>
    static string Key(params object?[] parts)
    {
        // Each part is written as a type tag byte, then its bytes, then a 0xFF separator. Arrays
        // are hashed as their raw memory, so the same values in a float[] and an int[] still
        // differ by tag.
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        Span<byte> tag = stackalloc byte[1];
        foreach (var p in parts)
        {
            switch (p)
            {
                // Null writes only its tag, so null and an empty string ("" writes tag 1 and no
                // bytes) give different keys.
                case null: tag[0] = 0; h.AppendData(tag); break;
                case string s: tag[0] = 1; h.AppendData(tag); h.AppendData(Encoding.UTF8.GetBytes(s)); break;
                case float[] a: tag[0] = 2; h.AppendData(tag); h.AppendData(MemoryMarshal.AsBytes(a.AsSpan())); break;
                case uint[] a: tag[0] = 3; h.AppendData(tag); h.AppendData(MemoryMarshal.AsBytes(a.AsSpan())); break;
                case int[] a: tag[0] = 4; h.AppendData(tag); h.AppendData(MemoryMarshal.AsBytes(a.AsSpan())); break;
                case sbyte[] a: tag[0] = 5; h.AppendData(tag); h.AppendData(MemoryMarshal.AsBytes(a.AsSpan())); break;
                // Each bool becomes one byte, 0 or 1.
                case bool[] a: tag[0] = 6; h.AppendData(tag); h.AppendData(a.Select(x => (byte)(x ? 1 : 0)).ToArray()); break;
                case ulong[] a: tag[0] = 7; h.AppendData(tag); h.AppendData(MemoryMarshal.AsBytes(a.AsSpan())); break;
                // Numbers and other formattable values are formatted with the invariant culture,
                // so 0.5f hashes the same on every locale. Strings are matched earlier, so they
                // never reach this case.
                case IFormattable f: tag[0] = 8; h.AppendData(tag); h.AppendData(Encoding.UTF8.GetBytes(f.ToString(null, CultureInfo.InvariantCulture))); break;
                default: tag[0] = 9; h.AppendData(tag); h.AppendData(Encoding.UTF8.GetBytes(p.ToString() ?? "")); break;
            }
            // The separator keeps part boundaries in the hash, so ("ab", "c") and ("a", "bc") give
            // different keys.
            tag[0] = 0xFF; h.AppendData(tag);
        }
        // Keeps the first 32 hex characters, that is the first 16 bytes of the digest, in
        // lowercase.
        return Convert.ToHexString(h.GetHashAndReset())[..32].ToLowerInvariant();
    }

    /// <summary>大きな配列の鍵（同じ配列は一度だけ数える）。</summary>
    static string ArrayKey(float[] values) => s_arrayKeys.GetValue(values, a => new StrongBox<string>(Key("array", a))).Value!;
    /// <summary>
    /// Keyed by array reference: the key is worked out on first use for that instance and reused
    /// for later calls with the same instance, and an entry goes away when its array is collected.
    /// </summary>
    static readonly ConditionalWeakTable<float[], StrongBox<string>> s_arrayKeys = new();

    /// <summary>
    /// Lists the same nine values in the same order as the first block of the debug dump.
    /// </summary>
    static IEnumerable<object> SettingsParts(RbfxBridge.ClothBakeSettings s) =>
        [s.BodyMargin, s.Damping, s.BendAlpha, s.SelfCollision, s.SelfTriangles, s.SelfOriented, s.GravityCm, s.StepDt, s.Iterations];

    /// <summary>後処理の入力の指紋：服ごとのコマの位置の指紋。</summary>
    internal ulong[] HashSources(Garment g, BakeData bake)
    {
        // Slot 0 fingerprints the settled shape and slots 1 to Frames fingerprint each frame, so a
        // bake of 120 frames gives 121 hashes.
        var hashes = new ulong[bake.Frames + 1];
        hashes[0] = Fnv(MemoryMarshal.AsBytes(g.Settled.AsSpan()));
        for (int f = 0; f < bake.Frames; f++) hashes[f + 1] = Fnv(MemoryMarshal.AsBytes(bake.Frame(f)));
        return hashes;

        static ulong Fnv(ReadOnlySpan<byte> data)
        {
            // 64-bit FNV-1a: each byte is xored in, then the value is multiplied by the FNV prime.
            ulong h = 14695981039346656037UL;
            foreach (byte b in data) { h ^= b; h *= 1099511628211UL; }
            return h;
        }
    }

    /// <summary>後処理の名前 → PostBegin が開いた控えの置き場。</summary>
    readonly System.Collections.Concurrent.ConcurrentDictionary<string, (string Path, ulong[] Hashes)> _postPaths = new(StringComparer.Ordinal);

    /// <summary>後処理を終えた動きを、PostBegin が開いた控えへ書き、次の回が途中から続けられるようにする。</summary>
    internal void PostEnd(string name, ulong[] hashes, BakeData bake)
    {
        // TryRemove means each opened path is saved at most once; a second PostEnd with the same
        // name finds nothing and returns.
        if (!BakeResume.On || CacheDir == null || !_postPaths.TryRemove(name, out var open)) return;
        // The post-processing name is passed where PostSave expects a garment id, and PostSave
        // uses it to build the bake path.
        PostSave(open.Path, hashes, bake.Positions, bake.Verts, name);
    }

    /// <summary>PostBegin が開いた控え path へ、開いたときの指紋とともに書く。</summary>
    internal void PostEnd(string? path, BakeData bake)
    {
        // With no matching path, FirstOrDefault returns a default pair whose Key is null, so
        // nothing is saved.
        var open = _postPaths.FirstOrDefault(p => p.Value.Path == path);
        if (path != null && open.Key != null) PostEnd(open.Key, open.Value.Hashes, bake);
    }

    static void WriteArray<T>(BinaryWriter w, T[] values) where T : unmanaged => BakeFile.WriteArray(w, values);

    /// <summary>体の頂点の部位の番号（調べる口の書き出し用）。</summary>
    int SeedVertexCode(int v) => DominantBodyPart(v) switch
    {
        "手" => 1, "前腕" => 2, "上腕" => 3, "太もも" => 4, "すね・膝" => 5, "足" => 6, "頭" => 7, _ => 0,
    };

    // ---- 部位 ----

    string PartOfVertex(int v) => DominantBodyPart(v);

    string PartOfLegVertex(int v) => DominantBodyPart(v);

    /// <summary>垂れ下がる体の部位（腕と手）に乗る頂点か。</summary>
    bool IsHanging(int v) => DominantBodyPart(v) is "上腕" or "前腕" or "手";

    /// <summary>胴だけの体（腕・脚・頭の三角形を外した写し元）。</summary>
    BodySeedSkin.Result BodicePart()
    {
        // Copies the seed record with only its indices replaced; the vertices stay the same, so
        // vertex numbers still match the full body.
        var kept = new List<uint>();
        for (int t = 0; t + 2 < _seed.Indices.Length; t += 3)
        {
            // A single non-torso corner drops the whole triangle.
            if (!IsTorso((int)_seed.Indices[t]) || !IsTorso((int)_seed.Indices[t + 1]) || !IsTorso((int)_seed.Indices[t + 2])) continue;
            kept.Add(_seed.Indices[t]); kept.Add(_seed.Indices[t + 1]); kept.Add(_seed.Indices[t + 2]);
        }
        return _seed with { Indices = [.. kept] };

        bool IsTorso(int v) => DominantBodyPart(v) == "胴";
    }

    /// <summary>4 つの骨の重みを頂点ごとに足して 1 にそろえた写し。</summary>
    static (int[] Indices, float[] Weights) Normalize(int[] boneIndices, float[] boneWeights, int vertexCount)
    {
        // The output arrays are sized from vertexCount, so shorter inputs leave the missing slots
        // at zero and longer inputs are cut off.
        var idx = new int[vertexCount * 4];
        var wt = new float[vertexCount * 4];
        Array.Copy(boneIndices, idx, Math.Min(idx.Length, boneIndices.Length));
        Array.Copy(boneWeights, wt, Math.Min(wt.Length, boneWeights.Length));
        for (int v = 0; v < vertexCount; v++)
        {
            float sum = 0;
            // Negative weights count as 0. Weights 0.5, -0.2, 0.3, 0 sum to 0.8 and become 0.625,
            // 0, 0.375, 0; if all four are 0 or negative, the vertex gets all zeros.
            for (int k = 0; k < 4; k++) sum += Math.Max(0f, wt[v * 4 + k]);
            for (int k = 0; k < 4; k++) wt[v * 4 + k] = sum > 0 ? Math.Max(0f, wt[v * 4 + k]) / sum : 0f;
        }
        return (idx, wt);
    }

    // ---- 襟 ----

    /// <summary>向きを揃えた網の添字 → 上襟だけの頂点。</summary>
    public static readonly ConditionalWeakTable<uint[], HashSet<int>> CollarFallByIndices = new();

    /// <summary>上襟の格子だけに属する頂点。上襟が無ければ null。</summary>
    public static HashSet<int>? CollarFallOnlyVertices(GarmentSimInput input)
    {
        // Without a fall panel there is nothing to collect, so null is returned.
        if (input.CollarFall is not { } fall) return null;
        var set = new HashSet<int>();
        for (int r = 0; r < fall.Rows; r++)
            for (int c = 0; c < fall.Cols; c++)
            {
                int v = fall.PhysicsIndices[r * fall.Cols + c];
                // Negative or out-of-range physics indices are skipped, so every vertex in the set
                // is a valid mesh vertex.
                if (v >= 0 && v < input.VertexCount) set.Add(v);
            }
        // Vertices shared with the stand panel are removed, leaving only those that belong to the
        // fall alone.
        if (input.CollarStand is { } stand)
            for (int r = 0; r < stand.Rows; r++)
                for (int c = 0; c < stand.Cols; c++) set.Remove(stand.PhysicsIndices[r * stand.Cols + c]);
        return set.Count > 0 ? set : null;
    }

    /// <summary>上襟の三角形が体から外を向いているかを数える（調べる用の文）。</summary>
    string OrientCollarFall(SectorPanelMesh fall, float[] settled, uint[] indices)
    {
        // Only triangles whose three corners all lie in the fall are counted. The normal follows
        // the triangle's winding and is compared with the direction from the nearest body vertex
        // to the centroid; a positive dot product counts as outward.
        var fallVerts = new HashSet<int>();
        for (int r = 0; r < fall.Rows; r++)
            for (int c = 0; c < fall.Cols; c++) fallVerts.Add(fall.PhysicsIndices[r * fall.Cols + c]);
        int outward = 0, total = 0;
        for (int t = 0; t + 2 < indices.Length; t += 3)
        {
            int a = (int)indices[t], b = (int)indices[t + 1], c = (int)indices[t + 2];
            if (!fallVerts.Contains(a) || !fallVerts.Contains(b) || !fallVerts.Contains(c)) continue;
            var pa = P(settled, a); var pb = P(settled, b); var pc = P(settled, c);
            var n = System.Numerics.Vector3.Cross(pb - pa, pc - pa);
            var cen = (pa + pb + pc) / 3f;
            int near = NearestBodyVertex(cen);
            // The nearest vertex is -1 only when the body has no vertices, and such triangles are
            // left out of the total.
            if (near < 0) continue;
            total++;
            if (System.Numerics.Vector3.Dot(n, cen - P(_bodyXyz, near)) > 0) outward++;
        }
        return $"上襟の三角形 体から外向き {outward}/{total}";

        static System.Numerics.Vector3 P(float[] xyz, int i) => new(xyz[i * 3], xyz[i * 3 + 1], xyz[i * 3 + 2]);
    }

    /// <summary>
    /// A linear scan over all body vertices by squared distance. On a tie the first vertex found
    /// wins, and an empty body returns -1.
    /// </summary>
    int NearestBodyVertex(System.Numerics.Vector3 p)
    {
        int best = -1;
        float bd = float.MaxValue;
        for (int v = 0; v < _bodyXyz.Length / 3; v++)
        {
            float dx = _bodyXyz[v * 3] - p.X, dy = _bodyXyz[v * 3 + 1] - p.Y, dz = _bodyXyz[v * 3 + 2] - p.Z;
            float d = dx * dx + dy * dy + dz * dz;
            if (d < bd) { bd = d; best = v; }
        }
        return best;
    }

    // ---- 進み ----

    async Task ReportLoopAsync(string stage, int[] progress, int total, bool finishing, CancellationToken token)
    {
        // Starting at -1 makes the first poll always report, even when the count is still 0.
        int last = -1;
        try
        {
            while (!token.IsCancellationRequested)
            {
                // Clamped to total, so a counter that runs past the end still shows as complete.
                int done = Math.Min(total, Volatile.Read(ref progress[0]));
                if (done != last) { Report?.Invoke(new Progress(stage, done, total, finishing)); last = done; }
                // Task.Delay throws when the token is cancelled, and that exception is caught
                // below to leave the loop.
                await Task.Delay(250, token);
            }
        }
        catch (OperationCanceledException) { }
        // Sends one last report after the loop ends, so a count that changed within the last 250
        // ms still reaches the caller.
        Report?.Invoke(new Progress(stage, Math.Min(total, Volatile.Read(ref progress[0])), total, finishing));
    }

    // ---- 収束と動き ----

    /// <summary>収束の上限フレーム数と、止めてよい平均の動き [cm]。</summary>
    static (int MaxFrames, float MinNetCm) SettlePlan(string planKey) => planKey switch
    {
        "skirt" => (1200, 0.003f),
        "pants" => (900, 0.003f),
        "dress-stage2" => (1500, 0.003f),
        _ => (900, 0.002f),
    };

    /// <summary>
    /// Each nullable override wins when it has a value; for example, marginCm 0.5 gives BodyMargin
    /// 0.5, and null falls back to the garment's BodyMarginCm.
    /// </summary>
    internal static RbfxBridge.ClothBakeSettings ToNative(SimSettings s, int threads, double? marginCm, double? damping, double? gravity) => new()
    {
        BodyMargin = (float)(marginCm ?? s.BodyMarginCm),
        Damping = (float)(damping ?? s.Damping),
        BendAlpha = (float)s.BendAlpha,
        SelfCollision = (float)s.SelfCollisionCm,
        SelfTriangles = s.SelfTriangles ? 1 : 0,
        SelfOriented = s.SelfOriented ? 1 : 0,
        GravityCm = (float)(gravity ?? s.GravityCm),
        StepDt = StepDt,
        Iterations = Iterations,
        Threads = threads,
    };

    /// <summary>
    /// A姿勢の体の上で布を落ち着かせる。控えがあれば読む。minFrames があれば、少なくともそれだけ進める。
    /// </summary>
    async Task<(float[] Settled, int Used, float NetCm, bool FromPackage)> SettleAsync(
        GarmentSimInput input, int maxFrames, float minNetCm, string phase, int minFrames)
    {
        StopIfCancelled();
        var settings = ToNative(input.Settings, _threads, null, null, null);
        // The key covers maxFrames, minNetCm and minFrames as well as the inputs, so changing any
        // of these limits means a fresh settle. Settings go in as one nested key string.
        string? path = CacheDir == null ? null : Path.Combine(CacheDir, "settle_" + Key(
            "settle-1", input.RestXyz, input.SimIndices, input.StartXyz == input.RestXyz ? null : input.StartXyz, input.Pins,
            BodyKey, maxFrames, minNetCm, minFrames, Key(SettingsParts(settings).ToArray())) + ".bin");
        // A read that throws IOException falls through to a fresh settle; a truncated file throws
        // EndOfStreamException, which is an IOException.
        if (path != null && File.Exists(path))
        {
            try
            {
                using var r = new BinaryReader(File.OpenRead(path));
                int used = r.ReadInt32();
                float net = r.ReadSingle();
                float[] xyz = BakeFile.ReadArray<float>(r);
                // A stored shape of the wrong length is ignored and recomputed.
                if (xyz.Length == input.RestXyz.Length) return (xyz, used, net, true);
            }
            catch (IOException) { }
        }

        var progress = new int[1];
        var outXyz = new float[input.RestXyz.Length];
        int usedTotal = 0;
        float netCm = 0f;
        using (StartReporting(phase, progress, maxFrames))
        {
            float[]? start = input.StartXyz;
            // The first run passes -1 as its stop threshold so it cannot stop early. With
            // minFrames 240 and maxFrames 1500, it runs 240 frames, then the second run goes up to
            // 1260 more with the real threshold.
            if (minFrames > 0)
            {
                // 先に止まらずに minFrames だけ進め、その形から続ける。
                Check(await Task.Run(() => RbfxBridge.ClothBakeSettle(settings, input.RestXyz, input.SimIndices, start, input.Pins,
                    _bodyXyz, _bodyIndices, Math.Min(minFrames, maxFrames), -1f, outXyz, out netCm, out usedTotal, progress, Cancel)), phase);
                // Cloned so that the second run does not start from the same buffer it writes
                // into.
                start = (float[])outXyz.Clone();
            }
            // When minFrames is at least maxFrames, the second run is skipped and netCm keeps the
            // first run's value.
            if (usedTotal < maxFrames)
            {
                int more = 0;
                float net = 0f;
                Check(await Task.Run(() => RbfxBridge.ClothBakeSettle(settings, input.RestXyz, input.SimIndices, start, input.Pins,
                    _bodyXyz, _bodyIndices, maxFrames - usedTotal, minNetCm, outXyz, out net, out more, progress, Cancel)), phase);
                usedTotal += more;
                netCm = net;
            }
        }
        // Checked before writing, so no settle file is written once the cancel flag is set.
        StopIfCancelled();
        if (path != null)
        {
            // Creates the cache folder on first use.
            Directory.CreateDirectory(CacheDir!);
            using var w = new BinaryWriter(File.Create(path));
            w.Write(usedTotal);
            w.Write(netCm);
            WriteArray(w, outXyz);
        }
        return (outXyz, usedTotal, netCm, false);
    }

    /// <summary>
    /// 服を体の動きに合わせて全フレーム解く。控えがあれば読む。live があれば、解きながらその箱へ書く。
    /// </summary>
    async Task<BakeData> MotionAsync(Garment g, BodyPoses poses, double? marginCm, double? damping, double? gravity,
        float tetherAllCm, IReadOnlyList<(string, float)>? tetherMap, IReadOnlyList<Wall> walls, string phase,
        float[]? tetherPerVertex, RbfxBridge.ClothBakeSides? sides, LiveSink? live)
    {
        StopIfCancelled();
        GarmentSimInput input = g.Input;
        int verts = input.VertexCount;
        var settings = ToNative(input.Settings, _threads, marginCm, damping, gravity);
        // This must match the override in IsMotionCached, or a cache check and a bake would build
        // different keys.
        if (SitFixFor(g) && SkirtBendAlpha > 0f) settings.BendAlpha = SkirtBendAlpha;
        // Unlike the cache check, this call logs how many vertices each tether-map rule took.
        float[] tether = TetherFor(g, poses, tetherAllCm, tetherMap, tetherPerVertex, true);
        string? path = MotionCachePath(input, g, poses, tether, settings, walls, sides);
        if (path != null && File.Exists(path))
        {
            var cached = BakeFile.Read(path);
            // A stored run is used only if its vertex and frame counts match; otherwise the motion
            // is solved again and the file is overwritten.
            if (cached.Verts == verts && cached.Frames == poses.Frames)
            {
                if (live != null)
                {
                    // A live reader gets the whole stored run and a progress count equal to the
                    // full frame count, as if it had just been solved.
                    cached.Positions.CopyTo(live.Out, 0);
                    Volatile.Write(ref live.Progress[0], poses.Frames);
                }
                Log?.Invoke($"[Bake] {input.GarmentId}: 動きの控えを読んだ（{poses.Frames} フレーム）");
                // The stored indices are replaced with this garment's oriented indices.
                return cached with { Indices = g.OrientedIndices };
            }
        }

        // 相手の布のうち、解きながら書かれるものは書いたコマだけを読む。
        var extras = walls.Concat(FixedWalls)
            .Select(w => w.ToExtra2())
            .ToList();
        // When a live sink is given, the native step writes straight into its buffer, so readers
        // see each frame as it is solved; otherwise a new buffer of Frames × verts × 3 floats is
        // used.
        float[] outXyz = live?.Out ?? new float[poses.Frames * verts * 3];
        int[] progress = live?.Progress ?? new int[1];
        var sw = Stopwatch.StartNew();
        RbfxBridge.ClothBakeStats2 stats = default;
        using (StartReporting(phase, progress, poses.Frames))
        {
            var collider = ColliderFor(g, sides);
            // The start shape is passed as null when it is the same array as the rest shape, as in
            // the keys.
            var result = await Task.Run(() => RbfxBridge.ClothBakeMotion2(settings, input.RestXyz, input.SimIndices,
                input.StartXyz == input.RestXyz ? null : input.StartXyz, g.Settled, input.MotionPins, tether,
                _bodyXyz, collider, _bodySkinIndices, _bodySkinWeights, g.ClothSkinIndices, g.ClothSkinWeights,
                poses.BoneCount, poses.Frames, poses.Matrices, extras, sides, outXyz, out stats, progress, Cancel));
            Check(result, phase);
        }
        // Checked before the cache write, so a cancelled run leaves no motion file behind.
        StopIfCancelled();
        var bake = new BakeData(outXyz, poses.Frames, poses.LeadIn, verts, poses.Dt, g.OrientedIndices);
        if (path != null) BakeFile.Write(path, bake);
        Log?.Invoke($"[Bake] {input.GarmentId}: {phase} {sw.Elapsed.TotalSeconds:F1} 秒（{poses.Frames} フレーム・相手の布 {extras.Count}・"
            + $"体の内へ最大 {stats.Base.WorstDepthCm:F2}cm（{stats.Base.WorstDepthFrame} フレーム目））");
        return bake;
    }

    /// <summary>
    /// Any result other than Ok throws with the phase name.
    /// </summary>
    static void Check(RbfxApiResult result, string phase)
    {
        if (result != RbfxApiResult.Ok)
            throw new InvalidOperationException($"{phase}：布の計算が失敗した（{result}）");
    }

    /// <summary>役割ごとに焼き、途中の解を残す。</summary>
    Task<Dictionary<string, BakeData>> BakeAllCoreAsync(IReadOnlyList<Garment> garments, BodyPoses? poses) =>
        Run(garments, poses ?? throw new ArgumentNullException(nameof(poses), "焼く姿勢がありません"));

    /// <summary>
    /// BakeAllAsync comes here and goes on to BakePlanAsync, which calls BakeAllCoreAsync; a null
    /// poses is rejected there with ArgumentNullException.
    /// </summary>
    Task<Dictionary<string, BakeData>> BakeAllStepsAsync(IReadOnlyList<Garment> garments, BodyPoses poses) =>
        BakePlanAsync(garments, poses);
}
