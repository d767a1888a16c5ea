/*
 * Turns presentation input into Next/Previous commands and Esc press/release notices for
 * subscribers. FromKey maps a key to a command, Raise forwards a command only while Active is set,
 * and RaiseEsc forwards Esc state only while EscActive is set. Both deliver their events on the
 * main thread, invoking at once when already on it and otherwise posting the call.
 */
namespace NorroRia.Media;

/// <summary>「発表入力」＝発表中に次／前へ送る入力（キーボード・リモコン・クリック／タップ）を動詞にして受け手へ渡す口。</summary>
public static class PresenterInput
{
    /// <summary>タップとみなす押下の最長時間（秒）。</summary>
    public const double TapMaxSeconds = 0.3;

    /// <summary>タップとみなす移動の最大量（ポイント）。</summary>
    public const double TapMaxMovePt = 10.0;

    /// <summary>次へ=Next／前へ=Previous。</summary>
    public enum Command { Next, Previous }

    /// <summary>押されたキーの種類。</summary>
    public enum Key { Other, Right, Down, PageDown, Space, Return, Left, Up, PageUp, Backspace }

    /// <summary>発表中だけ true。false の間は Raise が入力を捨てる。</summary>
    public static bool Active { get; set; }

    /// <summary>最後に動詞を渡した時刻（Stopwatch のタイムスタンプ）。</summary>
    public static long RaisedTicks { get; private set; }

    /// <summary>判定済みの動詞と入力元。</summary>
    public static event Action<Command, string>? Received;

    /// <summary>判定済みの動詞を渡す。発表中でなければ捨てる（true＝渡した）。受け手は Main スレッドで呼ばれる。</summary>
    public static bool Raise(Command c, string source)
    {
        if (!Active) return false;
        // The timestamp is taken before delivery, even when nobody subscribes, so it records when
        // a command was accepted; it is in Stopwatch ticks, convertible with Stopwatch.Frequency.
        RaisedTicks = System.Diagnostics.Stopwatch.GetTimestamp();
        System.Diagnostics.Debug.Assert(MainThread.IsMainThread, "発表入力は Main 上で解釈すること");
        if (MainThread.IsMainThread) { Received?.Invoke(c, source); return true; }
        MainThread.BeginInvokeOnMainThread(() => Received?.Invoke(c, source));
        return true;
    }

    /// <summary>Esc の押下状態を受け付けるかどうか。</summary>
    public static bool EscActive { get; set; }

    /// <summary>true＝押した／false＝離した。同じ状態の重複通知は送らない。</summary>
    public static event Action<bool>? Esc;
    /// <summary>
    /// The last Esc state passed on; RaiseEsc compares against it to drop repeats.
    /// </summary>
    private static bool _escDown;

    /// <summary>Esc の押下状態を渡す。受け付けていなければ状態を下げて捨てる。true＝渡した（重複は渡したものとして扱う）。
    /// 受け手は Main スレッドで呼ばれる。</summary>
    public static bool RaiseEsc(bool down)
    {
        // Clearing the state here means the first press after EscActive is set again is always
        // delivered, even if a press was still down when Esc stopped being accepted.
        if (!EscActive) { _escDown = false; return false; }
        if (down == _escDown) return true;    // 重複する信号は捨てる
        _escDown = down;
        System.Diagnostics.Debug.Assert(MainThread.IsMainThread, "按したもの Esc は Main 上で解釈すること");
        // Off the main thread the event is only posted, so the caller gets true before subscribers
        // run.
        if (MainThread.IsMainThread) { Esc?.Invoke(down); return true; }
        MainThread.BeginInvokeOnMainThread(() => Esc?.Invoke(down));
        return true;
    }

    /// <summary>キーを動詞に対応づける。対応しないキーは null。</summary>
    public static Command? FromKey(Key k) => k switch
    {
        Key.Right or Key.Down or Key.PageDown or Key.Space or Key.Return => Command.Next,
        Key.Left or Key.Up or Key.PageUp or Key.Backspace => Command.Previous,
        _ => null
    };
}
