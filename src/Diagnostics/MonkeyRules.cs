/*
 * Screens tap candidates before the random tester presses them. Deny walks a fixed, ordered table
 * of rules and returns the reason of the first rule that matches. Each rule pairs a reason with up
 * to three regexes, one each for the candidate's handler names, its element id and its visible
 * text. A null result means the candidate may be tapped. The table is built, and every regex
 * compiled, when the class is first used.
 */
using System.Text.RegularExpressions;

namespace NorroRia.Diagnostics;

/// <summary>
/// monkey が行ってはならない所。人が居ないと先へ進めない所（カメラ・マイク・2 台目の端末・配信・OS の窓・
/// 外の頁・購読・ネット）を、押す前に候補から落とす。<br/>
/// 規則は呼ばれる入口・置き物の id・文言へ掛ける（同じ語が別の窓にもある時は置き物 id で落とす）。
/// </summary>
public static class MonkeyRules
{
    /// <summary>
    /// A pattern matches anywhere in the string unless it carries ^ or $. An unanchored text such
    /// as を共有 therefore hits any label containing it, while ^共有$ needs the exact label.
    /// </summary>
    private static Regex R(string p) => new(p, RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>この候補が禁忌なら、落とした理由を返す。該当しなければ null。</summary>
    public static string? Deny(Monkey.Cand c)
    {
        // Rules are tried in table order and the first hit wins, so order decides which reason is
        // reported. For example, id sheet_live_camera matches the camera rule before the later
        // second-device rule's ^(sheet_live_ prefix is reached.
        foreach (var rule in Rules)
        {
            // Handlers holds several names joined by commas, and each piece is tested on its own.
            // One forbidden handler among harmless ones is therefore enough to deny. Within a
            // rule, the handler is checked first, then the id, then the text.
            if (rule.Handler is not null
                && c.Handlers.Split(',').Any(h => rule.Handler.IsMatch(h)))
            {
                return rule.Why;
            }
            // An empty id or text is never tested, so a candidate without one can only be denied
            // through another facet.
            if (rule.Id is not null && c.Id.Length > 0 && rule.Id.IsMatch(c.Id))
            {
                return rule.Why;
            }
            if (rule.Text is not null && c.Text.Length > 0 && rule.Text.IsMatch(c.Text))
            {
                return rule.Why;
            }
        }
        return null;
    }

    /// <summary>
    /// A null regex means the rule ignores that facet. A rule with only Id, such as the
    /// developer-settings one, never matches by handler or text.
    /// </summary>
    private sealed record Rule(
        string Why,
        Regex? Handler = null,   // クリック／選択の呼び元
        Regex? Id = null,        // 置き物の id
        Regex? Text = null);     // 文言

    private static readonly Rule[] Rules =
    [
        new Rule("カメラ（人が前に座る・許可の画面）",
            Handler: R(@"\.(OnLiveCameraClicked|OnLiveSendClicked|OnArEnterClicked|OnArCloseClicked|OnArReplaceClicked|OnArScaleClicked|OnArCoreNoticeTapped|OnPresScanClicked|OnStartLiveStreamClicked|OnCameraClicked|OnNeutralRegisterClicked|OnAddExpressionClicked|OnRunPoseDetectionClicked)$|^QrScannerPage\."),
            Id: R(@"^(sheet_ar_|sheet_live_camera|sheet_live_send|pres_scan$|sheet_pres_scan|tailor_tool_face$|actor_faceLandmarker$|face_camera$|face_photo$|face_dev_|dev_facialExpressionCapture$|dev_poseDetection$)"),
            Text: R(@"AR で見る|顔をスキャン|顔の取り込み|カメラで撮る|写真から選ぶ|QR を読む|CAMERA_IMAGE|ライブ（カメラ）|ライブ（送る）")),

        new Rule("マイク・録音（声が要る・許可の画面）",
            Handler: R(@"\.OnRecordToggleClicked$"),
            Id: R(@"^import_record$"),
            Text: R(@"^録る$")),

        new Rule("YouTube へ配信（本当に配信が始まる・ストリームキー）",
            Handler: R(@"\.(OnStreamStartClicked|OnStreamConfirmYesClicked|OnStreamKeyPasteClicked|OnStreamKeySaveClicked|OnStreamKeyClearClicked|OnStreamMicClicked|OnStreamSettingsClicked)$"),
            Text: R(@"配信を始める")),

        new Rule("QR・別の端末とつなぐ（2 台目が要る）",
            Handler: R(@"\.(OnLiveRecvClicked|OnLiveBoardClicked|OnSendClicked|OnStandbyClicked|OnLivePrepRedoClicked|OnLiveSlides\w*Clicked|OnLiveVideo\w*Clicked)$|^LiveBoardPage\.|^QrDisplayPage\."),
            Id: R(@"^(sheet_live_|live_slides_|live_video_)"),
            Text: R(@"ライブ（受ける）|^リモコン$|準備を始める|^受信待機$|^送信$")),

        new Rule("OS の窓（ファイル・写真を選ぶ・共有・保存。アプリの外）",
            Handler: R(@"\.(OnExportShareClicked|OnExportThumbnailClicked|OnExportStillClicked|OnExportSaveClicked|OnBringSongClicked|OnRecordPickWavClicked|OnScenesPickClicked|OnPickWallPhotoClicked|OnScenePickFromScript|OnShareClicked|OnPickPhotoClicked|OnRegisterExpressionClicked|PickMdlFileButton_Clicked|Step4MdlLoadButton_Clicked|LmMorphBuildButton_Clicked|LoadPoseJsonButton_Clicked|Rbfxchar2MdlTestButton_Clicked)$"),
            Id: R(@"^(scenes_share$|scenes_pres_pack$|pres_diag_share$|pres_prompt_share$|scene_pick_from_script$|hair_compare_share$|fab_import_|import_zip_pick$|import_script$|import_song$|sheet_talk_script$|sheet_pres_script$|sheet_song_bring$|makeup_dev_expr_add$)"),
            Text: R(@"写真に保存|^保存…$|^共有$|を共有|写真を選ぶ|写真を選んで|曲と歌詞|WAV を選ぶ|ZIP を読み込む|ZIP のファイルを選ぶ|台本と PDF を選ぶ|自分の曲で作る")),

        new Rule("PC をスマートフォンでつなぐ（受付に待ちを作る・2 台目が要る）",
            Id: R(@"^(settings_pc_connect$|pc_connect_)"),
            Text: R(@"スマートフォンでつなぐ|Connect with your phone")),

        new Rule("開発用（リリースの見た目の切り替え。切ると開発用の欄が出る）",
            Id: R(@"^settings_dev_")),

        new Rule("外の頁（声の利用規約を OS のブラウザで開く）",
            Id: R(@"^voice_credits_.*terms$")),

        new Rule("外の頁（ヘルプの「詳しくはマニュアル ↗」を OS のブラウザで開く）",
            Id: R(@"^help_more_")),

        new Rule("外へ出る（問題の報告のメール・サイトの頁・ストアの購読の管理を OS のアプリで開く）",
            Id: R(@"^(settings_report|settings_support|settings_privacy_policy|settings_terms|sub_manage|sub_terms|sub_privacy)$")),

        new Rule("購読（買う・替える・復元。ストアの購入やサインインの画面が開く）",
            Handler: R(@"^SubscriptionPage\.OfferCard"),
            Id: R(@"^(sub_buy_|sub_restore$)")),

        new Rule("ネット（プレゼンの包みを URL から取る）",
            Handler: R(@"\.(OnPresUrlClicked|OnPresSeenClicked)$"),
            Id: R(@"^(pres_open_url$|pres_diag$|home_pres_|sheet_pres_url$|sheet_pres_seen$|import_pres$)"),
            Text: R(@"URL から開く|URL を入れる|置き場を確かめる")),
    ];
}
