/*
 * Holds the broadcast parts that the platform side supplies as settable static hooks, plus a small
 * result type for encode calls that carries success or an error message.
 */
using System.Text;

namespace NorroRia.Media;

/// <summary>
/// Studio が放送のために持つ部品。実体の側が渡す。渡されない OS では null のまま。
/// </summary>
public static class StreamParts
{
    /// <summary>null ならつながっていない。</summary>
    public static Func<IStreamEncoder?>? Encoder { get; set; }

    /// <summary>マイク。null なら無い / 使わない。</summary>
    public static Func<IMicSource?>? Mic { get; set; }

    /// <summary>鍵。null なら無い。</summary>
    public static IStreamKeyStore? Keys { get; set; }

    /// <summary>放送中に画面を落とさない。つながっていなければ動かない。</summary>
    public static Action<bool>? KeepAwake { get; set; }

    /// <summary>
    /// Broadcasting needs both an encoder factory and a key store, while the mic and keep-awake
    /// hooks are optional.
    /// </summary>
    public static bool Available => Encoder != null && Keys != null;
}

public readonly record struct EncodeResult(bool Ok, string? Error = null)
{
    public static EncodeResult Fail(string error) => new(false, error);

    public static readonly EncodeResult Success = new(true, null);
}
