/*
 * Lists the paid features as Feature values and the two plans as Tier values. Where one membership
 * covers products in different areas, those areas get separate Feature entries. Creator is the
 * paid plan, shown to users as Premium. The presentation features cover preparing material,
 * standalone plan-file export and cloud uploads; importing from the cloud stays free.
 */
namespace NorroRia.Billing;

/// <summary>
/// 課金の有料機能。メンバー内の商品で領域が割れる機能は Feature を分ける。ui.md §15.3。
/// </summary>
public enum Feature
{
    /// <summary>着替え・髪型</summary>
    Dressup,
    /// <summary>セットの編集</summary>
    SetAndEdit,
    /// <summary>シーン（背景と舞台物）を作る</summary>
    CreateScene,
    /// <summary>どの登録キャラクターでも顔を重ねられる</summary>
    FaceAnyActor,
    /// <summary>書き出しの透かしを外す</summary>
    ExportNoWatermark,
    /// <summary>書き出しの長さの上限</summary>
    ExportLong,
    /// <summary>1080p での書き出し</summary>
    Export1080,
    /// <summary>グリーンバック用の背景を持って書き出す</summary>
    GreenBack,
    /// <summary>公開済みの配信者からダウンロード</summary>
    Download,
    /// <summary>声から歌への変換で歌を持ち込む</summary>
    BringSong,
    /// <summary>発話・歌の声の手話を端末で行う</summary>
    SpeechLocal,
    /// <summary>ライブ配信</summary>
    Live,
    /// <summary>ARの実物への合わせ込み</summary>
    Ar,
    /// <summary>プレゼン: 素材の準備（レイアウト提案・台詞の下書き・書式の取り込み）と、準備した提案の反映</summary>
    PresCreate,
    /// <summary>プレゼン: プランファイルの単体書き出し</summary>
    PresPackage,
    /// <summary>プレゼン: 配信者クラウド（作り置き・キャッシュのアップロード）。取り込み（受け）は無料。DESIGN.md §13.6</summary>
    PresCloud,
}

/// <summary>プラン</summary>
public enum Tier
{
    Free,
    /// <summary>プレミアム。掲示では「プレミアム」、英語では Premium。</summary>
    Creator,
}
