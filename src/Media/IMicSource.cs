/*
 * Microphone input interface: StartAsync checks permission and connection and reports success with
 * a message, after which 16-bit PCM blocks arrive through the Samples event until Stop. Name
 * describes the route in use, and Log takes diagnostic text.
 */
namespace NorroRia.Media;

/// <summary>
/// マイクの音の取り出し口。端末の差はここで受ける。
/// <para>
/// 方針: 標準密度 16kHz・mono・PCM（16bit）。
/// 通話向け経路（Android の VOICE_COMMUNICATION、OpenSL の VOICE_RECOGNITION を
/// 自動ゲイン・ノイズ抑圧・エコー除去を切って取る）が取れる端末では、
/// 手話の小さな動きを補正処理で壊さないようそちらを選ぶ。取れない端末では、
/// 標準ルートの信号をソフト側で 16 にそろえて入れる（透け方は UI で出す）。
/// </para>
/// <para>
/// 約束: 声を端末の外へ送るのは、取り込むと押して送るときだけ。
/// 取り込むと押すまでは、録る・送る・保存のどれも行わない（接続は UI で始める）。
/// </para>
/// </summary>
public interface IMicSource : IDisposable
{
    /// <summary>使っている経路の掲示名（変換開始の掲示に出す）</summary>
    string Name { get; }
    /// <summary>15 ms（480 サンプル）ごとの呼び出し</summary>
    event Action<short[]>? Samples;
    Action<string>? Log { get; set; }
    /// <summary>許可・接続の確認まで行い、入っている経路を返す</summary>
    Task<(bool Ok, string Message)> StartAsync();
    void Stop();
}
