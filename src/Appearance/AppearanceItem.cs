/*
 * Reads wearable item definitions from JSON and resolves item references against them. Resolve
 * clones the definition the caller supplies, deep-merges any override object onto that clone, and
 * passes the result to Parse. Parse fills in only the spec that matches the kind. The shell
 * records describe the height band a shell wraps, a foot opening interpolated between knots, and
 * the material's colour and opacity, where opacity can come from denier.
 */
using System.Text.Json.Nodes;

namespace NorroRia.Appearance;

// <summary>
// 見た目の専属レイヤが束ねる「品目」。体に生地をどう着せるかの一まとめ。
// id は参照される名、kind は置き方の類、name は人に見せる名。
// </summary>
public sealed record AppearanceItem(string Id, string Kind, string Name, JsonObject Raw,
    ShellSpec? Shell, CardsSpec? Cards = null, RigidSpec? Rigid = null)
{
    public const string Schema = "atoi-item-1";

    public const string KindShell = "shell";

    public const string KindCards = "cards";

    public const string KindRigid = "rigid";

    // <summary>
    // 品目の定義を読む。id と kind は必須で、name が無ければ id を名にする。
    // kind に応じて殻・カード・剛体の仕様を読む。
    // </summary>
    public static AppearanceItem Parse(JsonObject raw)
    {
        string id = raw["id"]?.GetValue<string>()
            ?? throw new FormatException("品目に id が無い");
        string kind = raw["kind"]?.GetValue<string>()
            ?? throw new FormatException($"品目 {id} に kind が無い");
        string name = raw["name"]?.GetValue<string>() ?? id;
        // For a known kind, exactly one of the three specs is filled. An unrecognised kind parses
        // with all three null rather than failing.
        ShellSpec? shell = kind == KindShell ? ShellSpec.Parse(id, raw) : null;
        CardsSpec? cards = kind == KindCards ? CardsSpec.Parse(id, raw) : null;
        RigidSpec? rigid = kind == KindRigid ? RigidSpec.Parse(id, raw) : null;
        return new AppearanceItem(id, kind, name, raw, shell, cards, rigid);
    }

    // <summary>
    // 参照を解いて姿を返す。参照は id の文字列(定義そのまま)か {"id": …} で既定へ差分を重ねたもの。
    // 定義は呼びの段が渡す。定義の無い id は FileNotFoundException で落ちる。
    // </summary>
    public static AppearanceItem Resolve(JsonNode reference, Func<string, JsonObject?> definitionOf)
    {
        string id;
        JsonObject? overrides = null;
        // A bare string reference uses the definition unchanged. An object reference is also the
        // override layer, so its own "id" is merged back in with the same value.
        if (reference is JsonValue v && v.TryGetValue<string>(out string? byId))
        {
            id = byId;
        }
        else if (reference is JsonObject o)
        {
            id = o["id"]?.GetValue<string>()
                ?? throw new FormatException("品目の参照に id が無い");
            overrides = o;
        }
        else
        {
            throw new FormatException("品目の参照は id の文字列か {\"id\": …}");
        }
        // Cloning keeps DeepMerge from changing whatever node the lookup returns, so the same
        // definition can be resolved again with other overrides.
        JsonObject definition = definitionOf(id)?.DeepClone().AsObject()
            ?? throw new FileNotFoundException($"品目「{id}」の定義が無い");
        if (overrides is not null)
        {
            DeepMerge(definition, overrides);
        }
        return Parse(definition);
    }

    // <summary>
    // 品目の参照から id の名を取る。文字列の参照はそのままの名、{"id": …} の形も通す。
    // どちらでも読めなければ "?" を返す。
    // </summary>
    public static string IdOf(JsonNode reference)
    {
        if (reference is JsonValue v && v.TryGetValue<string>(out string? byId))
        {
            return byId;
        }
        return reference is JsonObject o ? o["id"]?.GetValue<string>() ?? "?" : "?";
    }

    // 合成。参照側に無い欄は定義側の値のまま。入れ子の対象は再帰で重ね、それ以外は参照側の値で差し替える。
    private static void DeepMerge(JsonObject target, JsonObject source)
    {
        foreach ((string key, JsonNode? value) in source)
        {
            // Entries are merged key by key only when both sides hold objects. An array or plain
            // value in the reference replaces the definition's entry whole, and an explicit null
            // clears it.
            if (value is JsonObject sub
                && target[key] is JsonObject tsub && tsub is not null)
            {
                DeepMerge(tsub, sub);
            }
            else
            {
                // The value is cloned because a JsonNode may have only one parent, and the source
                // node still belongs to the reference.
                target[key] = value?.DeepClone();
            }
        }
    }
}

// <summary>
// 殻(kind=shell)の領域——どの高さ帯をくるむか。下限・上限の境目、含める骨・除く骨、
// 重みの下限で語る。
// </summary>
public sealed record ShellRegion(
    HeightBound? Below, HeightBound? Above, string[] IncludeBones, string[] ExcludeBones, double MinWeight,
    // <summary>
    // 足の開口。割合に対する足丈の比の折れ線で開きを語る。
    // </summary>
    FootOpening? FootOpening = null);

// <summary>足の開口の折れ線——(割合, 足丈の比)の対。</summary>
public sealed record FootOpening((double T, double HeightRatio)[] Knots)
{
    // 割合の比に対する足丈の比。節の外は端の値、節が無ければ無限大。
    public double HeightRatioAt(double t)
    {
        if (Knots.Length == 0)
        {
            return double.PositiveInfinity;
        }
        // Knots are read as sorted by ascending T. With knots (0, 1) and (1, 3), t = 0.25 gives u
        // = 0.25 and a ratio of 1.5.
        if (t <= Knots[0].T)
        {
            return Knots[0].HeightRatio;
        }
        for (int i = 1; i < Knots.Length; i++)
        {
            if (t <= Knots[i].T)
            {
                double span = Knots[i].T - Knots[i - 1].T;
                // When two knots share a T, u = 1, so the later knot's ratio is used.
                double u = span > 1e-9 ? (t - Knots[i - 1].T) / span : 1;
                return Knots[i - 1].HeightRatio + (Knots[i].HeightRatio - Knots[i - 1].HeightRatio) * u;
            }
        }
        return Knots[^1].HeightRatio;
    }
}

// <summary>
// 高さ帯の一つの境目——目印の骨名と cm のずれ。TiltZ は軸の傾き(既定はまっすぐ)。
// </summary>
public sealed record HeightBound(string Landmark, double OffsetCm, double TiltZ = 0);

// <summary>
// 殻の材質(kind=shell)。色・不透明度・粗さ・模様と模様の繰り返し(cm)。
// denier からの不透明度は 1−exp(−denier/45) で読む(OpacityFromDenier)。
// </summary>
public sealed record ShellMaterial(float R, float G, float B, float Opacity, float Roughness,
    string? Texture = null, double RepeatCm = 10)
{
    // 不透明に振る目安。
    public const float OpaqueThreshold = 0.98f;

    public bool IsOpaque => Opacity >= OpaqueThreshold;

    /// <summary>
    /// Denier 45 gives about 0.632, and a denier of roughly 176 is needed to reach the 0.98 opaque
    /// threshold. Zero or negative denier clamps to 0.
    /// </summary>
    public static float OpacityFromDenier(double denier) =>
        (float)Math.Clamp(1 - Math.Exp(-denier / 45), 0, 1);
}
