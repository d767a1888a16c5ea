using System.Globalization;

namespace NorroRia.Motion;

public sealed partial class ScenePlayer
{
    /// <summary>決まり 1 行（チャットの進行役が言うこと・one source of truth）。</summary>
    public sealed partial record ChoreoRule;

    /// <summary>seed の有無（seed＋rules を持つ）＝「決まりを育てている」状態。</summary>
    public sealed record Choreo(int Seed, IReadOnlyList<ChoreoRule> Rules,
        IReadOnlyList<string> Exclude = null, ChoreoKeep Keep = null, FormationSpacing Spacing = null);

    /// <summary>陣形の幅だし（育て方）。
    ///   Body  — 胴体に届くほど広める（off=胴体から底外周: 座りなら座席の就ける外まで／blank=+2/3/4・陣形の小さい軸だけ）。
    ///   WidenMax（off のとき）— 軸座標を最大 2 倍まで広げ、人がいない外周へ出した分を中心へ詰め戻し、陣形重心を原座標に保つ（0 なら off の効果なし）。</summary>
    public sealed record FormationSpacing(bool Body, double WidenMax);

    /// <summary>育て直しで残す決まり。
    ///   Pose — 選手との約束＝「座る」そのもの。選手から動けず再生成で無言に飛んで行って消える。
    ///          守るのは選手から動けないものだけ（座り・詰め戻し・幅出し）。その上を崩す動きだけ消す。
    ///   Move — 踊るポーズになった pose 選手の「動き」。フロアが急に無言に止まるのを防ぐ。
    ///   チェーンの連はそのコーナーが pose「chain-corner」へ動くか。move「chain-*」ではない（動きの規則は全て Travel）。
    ///   だから「連/コーナー参加者で Move/Travel 決まり」という条件は常に居ない＝連が捨てられていた。
    ///   移動の軌跡と延長はチェーン規則の Beats より KEEP。
    ///   Chain — コーナーから↗で逆走へ移る → コーナー群の規則 → 来なくなり戻れない（1 回通しは仕様＝一本道）。</summary>
    public sealed record ChoreoKeep(int? Pose, int? Move, int? Chain);

    /// <summary>説明チャット（chat = both）が選んだ 1 行。</summary>
    public sealed record ChoreoBlock(string ActorId, int Rule, string Event, double At,
        int? Bar, int? Beat, string Motion, string? Side, int? HandIndex = null)
    {
        /// <summary>「あのブロック、何？」に答えるひとこと（社内 UI）。</summary>
        public string Describe() =>
            string.Format(CultureInfo.InvariantCulture, "choreo：{0} {1}（{2:0.00} 秒）{3}{4} ← {5}",
                ActorId, Bar is int br ? $"小節 {br} 拍 {Beat}" : "拍の外",
                At, Motion, Side != null ? "・side " + Side : "",
                Rule >= 0 ? $"決まり {Rule + 1}（{Event}）" : Rule == -2 ? $"移動の振り（{Event}）" : "手で置いたブロック");
    }
}
