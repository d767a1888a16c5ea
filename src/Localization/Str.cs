/*
 * Every on-screen string goes through Get, which looks up a key under Culture and returns the key
 * itself when the lookup yields null. The many properties below pass their own name through nameof
 * as the key. The methods with a0, a1 and further parameters send that text through Format to fill
 * its placeholders. Culture is worked out lazily: the first read calls Detect, which checks
 * EVSALIA_UI_LANG and then OsLanguage, logs the choice, and stores the result in _culture for
 * later lookups. PickName applies the same English-or-Japanese choice to {ja,en} JSON objects, so
 * names read from data follow the screen language.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace NorroRia.Localization;

/// <summary>
/// 画面のことば（日本語／英語）を返す窓口。
/// 何語かは一発で決まる：OSの言語が日本語なら日本語、その他は英語。
/// </summary>
public static partial class Str
{
    /// <summary>
    /// Holds the detected culture after Culture has been read once; while it is null, the next read
    /// of Culture runs Detect.
    /// </summary>
    private static CultureInfo? _culture;
    public const string IosSuffix = "_Ios";
    /// <summary>
    /// The first read runs Detect, including its console line, and stores the result. Reads after
    /// that store skip Detect, so a later change to the environment variable or the OS language
    /// does not affect lookups.
    /// </summary>
    public static CultureInfo Culture => _culture ?? (_culture = Detect());

    /// <summary>いま英語の画面か。</summary>
    public static bool IsEnglish => Culture.TwoLetterISOLanguageName == "en";

    /// <summary>The string catalogue: Resources/Strings/Strings.resx, embedded under this name.</summary>
    private static readonly System.Resources.ResourceManager Rm =
        new("NorroRia.Resources.Strings.Strings", typeof(Str).Assembly);

    /// <summary>キーの文。なければキーをそのまま返す。</summary>
    public static string Get(string key) => Rm.GetString(key, Culture) ?? key;

    /// <summary>
    /// {ja,en} の文字札を、いま使う一つに。
    /// （英語の画面なら英語を先に、それ以外は日本語を先に）。
    /// ただし値が {ja,en} の形でなければ、文字列そのまま返す。
    /// 空の文字札も「なかった」と同じに扱う。
    /// </summary>
    public static string? PickName(JsonNode? node, string? fallback = null)
    {
        // Only a JSON object is treated as a bilingual entry; any other node, including a null
        // node, takes the plain-value path at the end.
        if (node is JsonObject obj)
        {
            // A missing "ja" property makes the indexer return null, which fails the pattern, and
            // a number or nested object fails TryGetValue<string>. Both cases leave ja null, just
            // as an empty string does.
            string? ja = obj["ja"] is JsonValue jv && jv.TryGetValue(out string? j) && j.Length > 0 ? j : null;
            // The same rule applies to the English side.
            string? en = obj["en"] is JsonValue ev && ev.TryGetValue(out string? e) && e.Length > 0 ? e : null;
            // Example: {"ja":"A","en":""} on an English screen gives en null, so "A" is returned,
            // and {"en":"B"} on a Japanese screen gives "B". The fallback, which may itself be
            // null, comes back only when both sides are absent.
            return (IsEnglish ? (en ?? ja) : (ja ?? en)) ?? fallback;
        }
        // The empty-string rule does not apply here: a plain string value "" is returned as is,
        // while a non-string value or a null node gives fallback.
        return node is JsonValue v && v.TryGetValue(out string? s) ? s : fallback;
    }

    /// <summary>中身に書式（{0}とか）を含むとき。</summary>
    public static string Format(string key, params object[] args)
        => string.Format(CultureInfo.CurrentCulture, Get(key), args);

    /// <summary>
    /// UIの言語。押しつけが効くときはそのことばを、なければOSの言語を見て決める。
    /// いずれにしても決まったら一回だけ、コンソールに知らせる。
    /// </summary>
    private static CultureInfo Detect()
    {
        // Only the exact, case-sensitive values "en" and "ja" count. "EN", "fr" or an empty value
        // fall through to the OS language as if the variable were unset.
        string? env = Environment.GetEnvironmentVariable("EVSALIA_UI_LANG");
        // OsLanguage is read whether or not the override applies; its value only matters when env
        // is not "en" or "ja".
        string osLang = OsLanguage();
        // A case-insensitive "ja" prefix selects Japanese: "ja-JP" gives "ja", while "en-GB",
        // "zh-Hans" or an empty name gives "en".
        string lang = env is "en" or "ja" ? env : (osLang.StartsWith("ja", StringComparison.OrdinalIgnoreCase) ? "ja" : "en");
        // Repeats the override test so the log names the source actually used, either the variable
        // and its value or the raw OS tag such as ja-JP.
        string source = env is "en" or "ja" ? $"EVSALIA_UI_LANG={env}" : $"OS の言語 {osLang}";
        // Written to standard output once per Detect run, which happens on the first read of
        // Culture.
        Console.WriteLine($"[Lang] 画面の言語：{lang}（{source}）");
        // The result is a neutral culture, "en" or "ja", with no region part.
        return new CultureInfo(lang);
    }

    /// <summary>OSの言語。</summary>
    private static string OsLanguage()
    {
        // The try covers the native call; any exception falls back to the .NET UI culture name.
        try
        {
            // PreferredLanguages lists the user's languages in order of preference, so the first
            // entry is the top choice, a tag such as "ja-JP". An empty list makes FirstOrDefault
            // return null, and the .NET UI culture name is used instead.
            return Foundation.NSLocale.PreferredLanguages.FirstOrDefault()
                   ?? CultureInfo.CurrentUICulture.Name;
        }
        catch (Exception)
        {
            // The name can be empty for the invariant culture; Detect then picks English, because
            // "" does not start with "ja".
            return CultureInfo.CurrentUICulture.Name;
        }
    }

    /// <summary>AppShell（. タブ名）</summary>
    public static string Shell_Home => Get(nameof(Shell_Home));
    /// <summary>
    /// Each property runs Get again on every read, so no text is cached per property. Because
    /// nameof makes the key exactly the property name, renaming a property silently changes which
    /// entry it reads.
    /// </summary>
    public static string Shell_Create => Get(nameof(Shell_Create));
    public static string Shell_FaceCapture => Get(nameof(Shell_FaceCapture));
    public static string Shell_Makeup => Get(nameof(Shell_Makeup));
    public static string Shell_HairSet => Get(nameof(Shell_HairSet));
    public static string Shell_ClothingDesign => Get(nameof(Shell_ClothingDesign));
    public static string Shell_DataManagement => Get(nameof(Shell_DataManagement));

    /// <summary>ホーム</summary>
    public static string Home_SingTitle => Get(nameof(Home_SingTitle));
    public static string Home_SingDesc => Get(nameof(Home_SingDesc));
    public static string Home_SeeSample => Get(nameof(Home_SeeSample));
    public static string Home_TalkTitle => Get(nameof(Home_TalkTitle));
    public static string Home_TalkDesc => Get(nameof(Home_TalkDesc));
    public static string Home_LookTitle => Get(nameof(Home_LookTitle));
    public static string Home_LookDesc => Get(nameof(Home_LookDesc));
    public static string Home_Try => Get(nameof(Home_Try));
    public static string Home_Continue => Get(nameof(Home_Continue));
    /// <summary>
    /// Format fills {0} and {1} using CultureInfo.CurrentCulture rather than Culture. Number and
    /// date styling therefore follows the thread culture, while the wording follows Culture. A
    /// template index beyond the supplied arguments makes string.Format throw FormatException.
    /// </summary>
    public static string Home_SceneUpdated(object a0, object a1) => Format(nameof(Home_SceneUpdated), a0, a1);

    /// <summary>demo页</summary>
    public static string Demo_PageTitle => Get(nameof(Demo_PageTitle));
    public static string Demo_TabScene => Get(nameof(Demo_TabScene));
    public static string Demo_Export => Get(nameof(Demo_Export));
    /// <summary>
    /// Keys are flat names, so a Common_ entry declared in this group is one key wherever it is
    /// used; the grouping summaries do not scope names.
    /// </summary>
    public static string Common_Play => Get(nameof(Common_Play));
    public static string Common_Stop => Get(nameof(Common_Stop));
    public static string Common_ToStart => Get(nameof(Common_ToStart));
    public static string Demo_FullView => Get(nameof(Demo_FullView));
    public static string Demo_WaitingFor3D => Get(nameof(Demo_WaitingFor3D));

    /// <summary>setEditor</summary>
    public static string SetEditor_Title => Get(nameof(SetEditor_Title));
    public static string SetEditor_PickFromList => Get(nameof(SetEditor_PickFromList));
    public static string SetEditor_MakePhotoWall => Get(nameof(SetEditor_MakePhotoWall));
    public static string SetEditor_SaveCameraAsView => Get(nameof(SetEditor_SaveCameraAsView));
    public static string SetEditor_SaveSetAsUserSet => Get(nameof(SetEditor_SaveSetAsUserSet));
    /// <summary>
    /// Member names must be unique across all parts of this partial class, so declaring Common_Back
    /// a second time would not compile.
    /// </summary>
    public static string Common_Back => Get(nameof(Common_Back));

    /// <summary>record</summary>
    public static string Record_Title => Get(nameof(Record_Title));
    public static string Record_PrevLine => Get(nameof(Record_PrevLine));
    public static string Record_NextLine => Get(nameof(Record_NextLine));
    public static string Record_Record => Get(nameof(Record_Record));
    public static string Record_PlayBack => Get(nameof(Record_PlayBack));
    public static string Record_PickWav => Get(nameof(Record_PickWav));
    public static string Record_OpenScene => Get(nameof(Record_OpenScene));

    /// <summary>template</summary>
    public static string Template_Title => Get(nameof(Template_Title));
    public static string Template_Create => Get(nameof(Template_Create));

    /// <summary>edit</summary>
    public static string Edit_Title => Get(nameof(Edit_Title));
    public static string Common_Undo => Get(nameof(Common_Undo));
    public static string Common_Redo => Get(nameof(Common_Redo));
    public static string Edit_PlayFromHere => Get(nameof(Edit_PlayFromHere));
    public static string Edit_Stop => Get(nameof(Edit_Stop));
    public static string Edit_SentencesTitle => Get(nameof(Edit_SentencesTitle));
    public static string Edit_PaletteTitle => Get(nameof(Edit_PaletteTitle));
    public static string Edit_Timeline => Get(nameof(Edit_Timeline));

    /// <summary>scenesPage</summary>
    public static string Scenes_Title => Get(nameof(Scenes_Title));
    public static string Scenes_ZipTitle => Get(nameof(Scenes_ZipTitle));
    public static string Scenes_PickZip => Get(nameof(Scenes_PickZip));
    public static string Demo_PickScene => Get(nameof(Demo_PickScene));
    public static string Demo_OpenScene => Get(nameof(Demo_OpenScene));

    /// <summary>demo页2</summary>
    public static string Demo_OpenScenes => Get(nameof(Demo_OpenScenes));
    public static string Demo_OpenTemplate => Get(nameof(Demo_OpenTemplate));
    public static string Demo_BringSong => Get(nameof(Demo_BringSong));
    public static string Demo_SaveScene => Get(nameof(Demo_SaveScene));
    /// <summary>
    /// These labels return text in the language fixed at the first Culture read; opening another
    /// screen does not re-run detection.
    /// </summary>
    public static string Pick_Actor => Get(nameof(Pick_Actor));
    public static string Pick_Body => Get(nameof(Pick_Body));
    public static string Pick_Makeup => Get(nameof(Pick_Makeup));
    public static string Pick_Wig => Get(nameof(Pick_Wig));
    public static string Pick_Items => Get(nameof(Pick_Items));
    public static string Demo_Assemble => Get(nameof(Demo_Assemble));
    /// <summary>
    /// Demo_DetailsClosed and Demo_DetailsOpen, further down, are independent keys; nothing here
    /// links their wording.
    /// </summary>
    public static string Demo_DetailsClosed => Get(nameof(Demo_DetailsClosed));
    public static string Pick_GarmentMode => Get(nameof(Pick_GarmentMode));
    public static string Pick_Set => Get(nameof(Pick_Set));
    public static string Demo_MakePhotoWall => Get(nameof(Demo_MakePhotoWall));
    public static string Demo_HorizonNone => Get(nameof(Demo_HorizonNone));
    public static string Demo_BrightnessNone => Get(nameof(Demo_BrightnessNone));
    public static string Pick_WallWidth => Get(nameof(Pick_WallWidth));
    public static string Pick_Lighting => Get(nameof(Pick_Lighting));
    public static string Demo_WarmthNone => Get(nameof(Demo_WarmthNone));
    public static string Demo_PlaceNone => Get(nameof(Demo_PlaceNone));
    public static string Place_Left => Get(nameof(Place_Left));
    public static string Place_Forward => Get(nameof(Place_Forward));
    public static string Place_Right => Get(nameof(Place_Right));
    public static string Place_TurnLeft => Get(nameof(Place_TurnLeft));
    public static string Place_Back => Get(nameof(Place_Back));
    public static string Place_TurnRight => Get(nameof(Place_TurnRight));
    public static string Place_Reset => Get(nameof(Place_Reset));
    public static string Place_OpenSetEditor => Get(nameof(Place_OpenSetEditor));
    public static string Pick_View => Get(nameof(Pick_View));
    public static string Camera_OrbitLeft => Get(nameof(Camera_OrbitLeft));
    public static string Camera_OrbitRight => Get(nameof(Camera_OrbitRight));
    public static string Camera_Front => Get(nameof(Camera_Front));
    public static string Camera_ZoomIn => Get(nameof(Camera_ZoomIn));
    public static string Camera_ZoomOut => Get(nameof(Camera_ZoomOut));
    public static string Camera_FocusWholeBody => Get(nameof(Camera_FocusWholeBody));
    public static string Demo_OpenEdit => Get(nameof(Demo_OpenEdit));
    public static string Demo_OpenRecord => Get(nameof(Demo_OpenRecord));
    public static string Pick_Captions => Get(nameof(Pick_Captions));
    /// <summary>
    /// These parameterless Cycle_ keys are separate from the one-argument methods such as
    /// Cycle_Body and Cycle_Wig further down, which go through Format.
    /// </summary>
    public static string Cycle_SceneNone => Get(nameof(Cycle_SceneNone));
    public static string Cycle_BodyNone => Get(nameof(Cycle_BodyNone));
    public static string Cycle_MakeupNone => Get(nameof(Cycle_MakeupNone));
    public static string Cycle_WigNone => Get(nameof(Cycle_WigNone));
    public static string Cycle_ItemsNone => Get(nameof(Cycle_ItemsNone));
    public static string Cycle_GarmentModeNone => Get(nameof(Cycle_GarmentModeNone));
    public static string Cycle_SetNone => Get(nameof(Cycle_SetNone));
    public static string Cycle_WallWidthNone => Get(nameof(Cycle_WallWidthNone));
    public static string Cycle_LightsNone => Get(nameof(Cycle_LightsNone));
    public static string Cycle_ViewAsScene => Get(nameof(Cycle_ViewAsScene));
    public static string Cycle_CaptionAsScene => Get(nameof(Cycle_CaptionAsScene));

    /// <summary>exportDialog</summary>
    public static string Export_AspectPortrait => Get(nameof(Export_AspectPortrait));
    /// <summary>
    /// Export_ keys here and the Pick_ keys with similar names below, such as Export_BackgroundAsIs
    /// and Pick_BackgroundAsIs, are separate entries and can carry different wording.
    /// </summary>
    public static string Export_QualityStandard => Get(nameof(Export_QualityStandard));
    public static string Export_LengthAll => Get(nameof(Export_LengthAll));
    public static string Export_AudioOn => Get(nameof(Export_AudioOn));
    public static string Export_WatermarkOn => Get(nameof(Export_WatermarkOn));
    public static string Export_BackgroundAsIs => Get(nameof(Export_BackgroundAsIs));
    public static string Pick_Aspect => Get(nameof(Pick_Aspect));
    public static string Pick_Quality => Get(nameof(Pick_Quality));
    public static string Pick_Length => Get(nameof(Pick_Length));
    public static string Pick_Audio => Get(nameof(Pick_Audio));
    public static string Pick_Watermark => Get(nameof(Pick_Watermark));
    public static string Pick_Background => Get(nameof(Pick_Background));
    public static string Common_Cancel => Get(nameof(Common_Cancel));
    public static string Export_Share => Get(nameof(Export_Share));
    public static string Export_SaveToPhotos => Get(nameof(Export_SaveToPhotos));
    public static string Export_ShareThumbnail => Get(nameof(Export_ShareThumbnail));
    public static string Export_ShareStill => Get(nameof(Export_ShareStill));

    /// <summary>mainPage</summary>
    public static string Tab_Look => Get(nameof(Tab_Look));
    public static string Tab_Set => Get(nameof(Tab_Set));
    public static string Tab_Camera => Get(nameof(Tab_Camera));
    public static string Tab_Move => Get(nameof(Tab_Move));
    public static string Tab_Voice => Get(nameof(Tab_Voice));
    public static string Rail_Open => Get(nameof(Rail_Open));
    public static string Common_Pause => Get(nameof(Common_Pause));
    public static string Common_Close => Get(nameof(Common_Close));
    public static string Common_OK => Get(nameof(Common_OK));
    public static string Common_None => Get(nameof(Common_None));
    public static string Common_AsInScene => Get(nameof(Common_AsInScene));
    public static string Common_Hide => Get(nameof(Common_Hide));
    public static string Common_Restore => Get(nameof(Common_Restore));
    /// <summary>
    /// One argument fills {0}. If the entry is missing, the key is returned and the argument has no
    /// effect, since the key text holds no placeholders.
    /// </summary>
    public static string Common_PersonN(object a0) => Format(nameof(Common_PersonN), a0);
    public static string Common_BusySwitching => Get(nameof(Common_BusySwitching));
    public static string Common_LeavingStopping => Get(nameof(Common_LeavingStopping));
    public static string Pick_WigChinBob => Get(nameof(Pick_WigChinBob));
    public static string Pick_WigLongWave => Get(nameof(Pick_WigLongWave));
    public static string Pick_WigMedium => Get(nameof(Pick_WigMedium));
    public static string Pick_WigTwinTails => Get(nameof(Pick_WigTwinTails));
    public static string Pick_BodyFemaleMuscular => Get(nameof(Pick_BodyFemaleMuscular));
    public static string Pick_BodyFemaleSkinny => Get(nameof(Pick_BodyFemaleSkinny));
    public static string Pick_BodyFemaleSlender => Get(nameof(Pick_BodyFemaleSlender));
    public static string Pick_BodyMaleSkinny => Get(nameof(Pick_BodyMaleSkinny));
    public static string Pick_BodyMaleSlender => Get(nameof(Pick_BodyMaleSlender));
    public static string Pick_WallNarrow => Get(nameof(Pick_WallNarrow));
    public static string Pick_WallNormal => Get(nameof(Pick_WallNormal));
    public static string Pick_WallWide => Get(nameof(Pick_WallWide));
    public static string Pick_LightBrightStudio => Get(nameof(Pick_LightBrightStudio));
    public static string Pick_LightEveningWindow => Get(nameof(Pick_LightEveningWindow));
    public static string Pick_LightStageSpot => Get(nameof(Pick_LightStageSpot));
    public static string Pick_LightFollowCam => Get(nameof(Pick_LightFollowCam));
    public static string Pick_GarmentLight => Get(nameof(Pick_GarmentLight));
    public static string Pick_GarmentBaked => Get(nameof(Pick_GarmentBaked));
    public static string Pick_LengthAll => Get(nameof(Pick_LengthAll));
    /// <summary>
    /// Example: Pick_Seconds(1.5) inserts 1.5 formatted by the current culture, which shows as
    /// "1,5" under a culture that uses a comma as decimal separator.
    /// </summary>
    public static string Pick_Seconds(object a0) => Format(nameof(Pick_Seconds), a0);
    public static string Pick_AudioOn => Get(nameof(Pick_AudioOn));
    public static string Pick_AudioOff => Get(nameof(Pick_AudioOff));
    public static string Pick_WatermarkOn => Get(nameof(Pick_WatermarkOn));
    public static string Pick_WatermarkOff => Get(nameof(Pick_WatermarkOff));
    public static string Pick_BackgroundAsIs => Get(nameof(Pick_BackgroundAsIs));
    public static string Pick_BackgroundGreen => Get(nameof(Pick_BackgroundGreen));
    public static string Pick_BodyFirstPerson => Get(nameof(Pick_BodyFirstPerson));
    public static string Pick_ItemsFirstPerson => Get(nameof(Pick_ItemsFirstPerson));
    public static string Demo_DetailsOpen => Get(nameof(Demo_DetailsOpen));
    public static string Pick_SwitchFailed(object a0) => Format(nameof(Pick_SwitchFailed), a0);
    public static string Pick_ItemsSwitched(object a0, object a1) => Format(nameof(Pick_ItemsSwitched), a0, a1);
    public static string Pick_ItemsSwitchFailed(object a0) => Format(nameof(Pick_ItemsSwitchFailed), a0);
    public static string Pick_BodyNotBakedLight => Get(nameof(Pick_BodyNotBakedLight));
    public static string Pick_BodySwitched(object a0, object a1) => Format(nameof(Pick_BodySwitched), a0, a1);
    /// <summary>
    /// Three arguments map in order to {0}, {1} and {2}; the template may use them in any order or
    /// skip one, but must not refer to {3}.
    /// </summary>
    public static string Pick_BodySwitchedNote(object a0, object a1, object a2) => Format(nameof(Pick_BodySwitchedNote), a0, a1, a2);
    public static string Pick_WigMissing(object a0) => Format(nameof(Pick_WigMissing), a0);
    public static string Pick_WigSwitched(object a0, object a1) => Format(nameof(Pick_WigSwitched), a0, a1);
    public static string Pick_WigSwitchFailed(object a0) => Format(nameof(Pick_WigSwitchFailed), a0);
    public static string Pick_NoWig => Get(nameof(Pick_NoWig));
    public static string Pick_CrowdWigSwitched(object a0, object a1, object a2) => Format(nameof(Pick_CrowdWigSwitched), a0, a1, a2);
    public static string Pick_MakeupSwitched(object a0, object a1) => Format(nameof(Pick_MakeupSwitched), a0, a1);
    public static string Pick_MakeupSwitchFailed(object a0) => Format(nameof(Pick_MakeupSwitchFailed), a0);
    public static string Pick_CrowdMakeupSwitched(object a0, object a1, object a2) => Format(nameof(Pick_CrowdMakeupSwitched), a0, a1, a2);
    public static string Pick_ActorNotFound => Get(nameof(Pick_ActorNotFound));
    public static string Pick_SceneOpenMark => Get(nameof(Pick_SceneOpenMark));
    public static string Layout_StartSingAction => Get(nameof(Layout_StartSingAction));
    public static string Layout_StartSingLabel => Get(nameof(Layout_StartSingLabel));
    public static string Layout_StartTalkAction => Get(nameof(Layout_StartTalkAction));
    public static string Layout_StartTalkLabel => Get(nameof(Layout_StartTalkLabel));
    public static string Main_MotionListLoadFailed(object a0) => Format(nameof(Main_MotionListLoadFailed), a0);
    public static string Main_Ready3D => Get(nameof(Main_Ready3D));
    public static string Main_Reinit3DReopening(object a0) => Format(nameof(Main_Reinit3DReopening), a0);
    public static string Main_Reinit3DReopened(object a0, object a1) => Format(nameof(Main_Reinit3DReopened), a0, a1);
    public static string Main_Reinit3DReassembling => Get(nameof(Main_Reinit3DReassembling));
    public static string Main_Reinit3DPickLook => Get(nameof(Main_Reinit3DPickLook));
    /// <summary>
    /// Both values are inserted as given, so any rounding or time layout of a0 and a1 is left to
    /// the caller unless the template carries a format string such as {0:F1}.
    /// </summary>
    public static string Main_TimeOfLength(object a0, object a1) => Format(nameof(Main_TimeOfLength), a0, a1);
    public static string Cycle_Body(object a0) => Format(nameof(Cycle_Body), a0);
    public static string Cycle_Makeup(object a0) => Format(nameof(Cycle_Makeup), a0);
    public static string Cycle_Wig(object a0) => Format(nameof(Cycle_Wig), a0);
    public static string Cycle_GarmentMode(object a0, object a1) => Format(nameof(Cycle_GarmentMode), a0, a1);
    public static string Cycle_Items(object a0) => Format(nameof(Cycle_Items), a0);
    public static string Cycle_Scene(object a0) => Format(nameof(Cycle_Scene), a0);
    public static string Cycle_Set(object a0) => Format(nameof(Cycle_Set), a0);
    public static string Cycle_FocusHead => Get(nameof(Cycle_FocusHead));
    public static string Main_GarmentModeSwitched(object a0, object a1, object a2) => Format(nameof(Main_GarmentModeSwitched), a0, a1, a2);
    public static string Main_NoFaceData => Get(nameof(Main_NoFaceData));
    public static string Main_3DNotReady => Get(nameof(Main_3DNotReady));
    public static string Main_Assembled(object a0) => Format(nameof(Main_Assembled), a0);
    /// <summary>
    /// The argument is typed object, so string.Format turns it into text, using IFormattable with
    /// CurrentCulture when the value supports it and ToString otherwise.
    /// </summary>
    public static string Main_AssembleException(object a0) => Format(nameof(Main_AssembleException), a0);
    public static string Main_BodyMissing(object a0) => Format(nameof(Main_BodyMissing), a0);
    public static string Main_ItemMissing(object a0) => Format(nameof(Main_ItemMissing), a0);
    public static string Main_AudioFileMissing(object a0, object a1) => Format(nameof(Main_AudioFileMissing), a0, a1);
    public static string Main_AudioMutedByEnv => Get(nameof(Main_AudioMutedByEnv));
    public static string Main_AudioOnlyOnePlays(object a0) => Format(nameof(Main_AudioOnlyOnePlays), a0);
    public static string Main_AudioReadFailed(object a0, object a1) => Format(nameof(Main_AudioReadFailed), a0, a1);
    public static string Main_SceneProblems(object a0, object a1) => Format(nameof(Main_SceneProblems), a0, a1);
    public static string Main_AlignNote(object a0, object a1) => Format(nameof(Main_AlignNote), a0, a1);
    public static string Main_GarmentSegmentsIgnored(object a0) => Format(nameof(Main_GarmentSegmentsIgnored), a0);
    public static string Main_SceneOpened(object a0, object a1) => Format(nameof(Main_SceneOpened), a0, a1);
    public static string Main_SceneOpenFailed(object a0) => Format(nameof(Main_SceneOpenFailed), a0);
    public static string Main_SceneNotBuilt(object a0) => Format(nameof(Main_SceneNotBuilt), a0);
    public static string Main_StageReady(object a0, object a1, object a2) => Format(nameof(Main_StageReady), a0, a1, a2);
    public static string Main_GarmentSourceSitting => Get(nameof(Main_GarmentSourceSitting));
    public static string Main_GarmentSourceUi => Get(nameof(Main_GarmentSourceUi));
    public static string Main_GarmentSourceEnv => Get(nameof(Main_GarmentSourceEnv));
    public static string Main_GarmentSourceDefault => Get(nameof(Main_GarmentSourceDefault));
    public static string Main_GarmentLightCollectingPoses(object a0) => Format(nameof(Main_GarmentLightCollectingPoses), a0);
    public static string Main_GarmentBakingCollectingPoses(object a0) => Format(nameof(Main_GarmentBakingCollectingPoses), a0);
    /// <summary>
    /// Four placeholders, {0} to {3}. Passing fewer objects than the template references throws
    /// when the string is built, at the call site.
    /// </summary>
    public static string Main_GarmentLightProgress(object a0, object a1, object a2, object a3) => Format(nameof(Main_GarmentLightProgress), a0, a1, a2, a3);
    public static string Main_GarmentBakingProgress(object a0, object a1, object a2, object a3) => Format(nameof(Main_GarmentBakingProgress), a0, a1, a2, a3);
    public static string Main_GarmentFinishingProgress(object a0, object a1, object a2) => Format(nameof(Main_GarmentFinishingProgress), a0, a1, a2);
    public static string Main_GarmentLightPreparingPerFrame(object a0) => Format(nameof(Main_GarmentLightPreparingPerFrame), a0);
    public static string Main_GarmentLightLevel(object a0) => Format(nameof(Main_GarmentLightLevel), a0);
    public static string Main_GarmentBakeFailed(object a0) => Format(nameof(Main_GarmentBakeFailed), a0);
    public static string Main_SceneNotOpen => Get(nameof(Main_SceneNotOpen));
    public static string Main_OtherPeopleNote(object a0) => Format(nameof(Main_OtherPeopleNote), a0);
    public static string Main_ItemsNoteReassembled(object a0) => Format(nameof(Main_ItemsNoteReassembled), a0);
    public static string Main_NoShells => Get(nameof(Main_NoShells));

    /// <summary>scenesPage</summary>
    public static string Scenes_Hint => Get(nameof(Scenes_Hint));
    /// <summary>
    /// Scenes_LengthAbout and Scenes_Length each take one value; Scenes_LengthNone is the
    /// parameterless variant read through Get.
    /// </summary>
    public static string Scenes_LengthAbout(object a0) => Format(nameof(Scenes_LengthAbout), a0);
    public static string Scenes_Length(object a0) => Format(nameof(Scenes_Length), a0);
    public static string Scenes_LengthNone => Get(nameof(Scenes_LengthNone));
    public static string Scenes_LengthAfterRecording => Get(nameof(Scenes_LengthAfterRecording));
    public static string Scenes_BundledUnchanged => Get(nameof(Scenes_BundledUnchanged));
    public static string Scenes_RowBundled => Get(nameof(Scenes_RowBundled));
    public static string Scenes_RowOpen => Get(nameof(Scenes_RowOpen));
    public static string Scenes_ShowMore(object a0, object a1, object a2) => Format(nameof(Scenes_ShowMore), a0, a1, a2);
    public static string Scenes_ListFailed(object a0) => Format(nameof(Scenes_ListFailed), a0);
    public static string Scenes_Unreadable => Get(nameof(Scenes_Unreadable));
    public static string Scenes_Selected(object a0) => Format(nameof(Scenes_Selected), a0);
    public static string Scenes_SelectedBundled(object a0) => Format(nameof(Scenes_SelectedBundled), a0);

    /// <summary>scenesPage 作品</summary>
    public static string Scenes_Duplicate => Get(nameof(Scenes_Duplicate));
    public static string Scenes_ExportZip => Get(nameof(Scenes_ExportZip));
    /// <summary>
    /// Scenes_DeleteConfirm and Scenes_DeleteConfirmShort are separate keys, each looked up on its
    /// own.
    /// </summary>
    public static string Scenes_DeleteConfirm => Get(nameof(Scenes_DeleteConfirm));
    public static string Scenes_Delete => Get(nameof(Scenes_Delete));
    public static string Scenes_NewName => Get(nameof(Scenes_NewName));
    public static string Scenes_Rename => Get(nameof(Scenes_Rename));
    public static string Scenes_NoZip => Get(nameof(Scenes_NoZip));
    public static string Scenes_Import => Get(nameof(Scenes_Import));
    public static string Scenes_DeleteConfirmShort => Get(nameof(Scenes_DeleteConfirmShort));
    public static string Scenes_Duplicated(object a0, object a1) => Format(nameof(Scenes_Duplicated), a0, a1);
    public static string Scenes_DuplicateFailed(object a0) => Format(nameof(Scenes_DuplicateFailed), a0);
    public static string Scenes_RenameRefused(object a0) => Format(nameof(Scenes_RenameRefused), a0);
    public static string Scenes_Renamed(object a0, object a1) => Format(nameof(Scenes_Renamed), a0, a1);
    public static string Scenes_RenameFailed(object a0) => Format(nameof(Scenes_RenameFailed), a0);
    public static string Scenes_NameEmpty => Get(nameof(Scenes_NameEmpty));
    public static string Scenes_NameEdgeSpace => Get(nameof(Scenes_NameEdgeSpace));
    public static string Scenes_NameTooLong(object a0) => Format(nameof(Scenes_NameTooLong), a0);
    public static string Scenes_NameStart(object a0) => Format(nameof(Scenes_NameStart), a0);
    public static string Scenes_NameBadChars(object a0) => Format(nameof(Scenes_NameBadChars), a0);
    public static string Scenes_NameControl => Get(nameof(Scenes_NameControl));
    public static string Scenes_NameBundled(object a0) => Format(nameof(Scenes_NameBundled), a0);
    public static string Scenes_NameExists(object a0) => Format(nameof(Scenes_NameExists), a0);
    public static string Scenes_DeleteArmed(object a0) => Format(nameof(Scenes_DeleteArmed), a0);
    public static string Scenes_Deleted(object a0) => Format(nameof(Scenes_Deleted), a0);
    public static string Scenes_DeleteFailed(object a0) => Format(nameof(Scenes_DeleteFailed), a0);
    /// <summary>
    /// This is the longest argument list in the class: five values fill {0} through {4} in the
    /// order passed.
    /// </summary>
    public static string Scenes_Exported(object a0, object a1, object a2, object a3, object a4) => Format(nameof(Scenes_Exported), a0, a1, a2, a3, a4);
    public static string Scenes_ExportFailed(object a0) => Format(nameof(Scenes_ExportFailed), a0);
    public static string Scenes_ImportRefused(object a0) => Format(nameof(Scenes_ImportRefused), a0);
    public static string Scenes_Imported(object a0, object a1) => Format(nameof(Scenes_Imported), a0, a1);
    public static string Scenes_ImportFailed(object a0) => Format(nameof(Scenes_ImportFailed), a0);
    public static string Scenes_ShareFailed(object a0) => Format(nameof(Scenes_ShareFailed), a0);
    public static string Scenes_PickZipTitle => Get(nameof(Scenes_PickZipTitle));
    public static string Scenes_PickZipOnly => Get(nameof(Scenes_PickZipOnly));
    public static string Scenes_Received(object a0) => Format(nameof(Scenes_Received), a0);
    /// <summary>
    /// Like every entry with parameters, the text is built fresh on each call, so a0 can change
    /// between calls while the wording stays fixed by Culture.
    /// </summary>
    public static string Scenes_PickFailed(object a0) => Format(nameof(Scenes_PickFailed), a0);

    /// <summary>scene ZIP</summary>
    public static string Zip_OutsideEntry(object a0) => Format(nameof(Zip_OutsideEntry), a0);
    public static string Zip_UnknownEntry(object a0) => Format(nameof(Zip_UnknownEntry), a0);
    public static string Zip_ManifestUnreadable => Get(nameof(Zip_ManifestUnreadable));
    public static string Zip_NoManifest => Get(nameof(Zip_NoManifest));
    public static string Zip_WrongFormat(object a0, object a1) => Format(nameof(Zip_WrongFormat), a0, a1);
    public static string Zip_NoScene => Get(nameof(Zip_NoScene));
    public static string Zip_DefaultName => Get(nameof(Zip_DefaultName));
    public static string Zip_NoteRenamed(object a0, object a1) => Format(nameof(Zip_NoteRenamed), a0, a1);
    public static string Zip_NotePatternName(object a0) => Format(nameof(Zip_NotePatternName), a0);
    public static string Zip_KindFace => Get(nameof(Zip_KindFace));
    public static string Zip_KindPattern => Get(nameof(Zip_KindPattern));
    public static string Zip_KindMakeup => Get(nameof(Zip_KindMakeup));
    public static string Zip_NoteSame(object a0, object a1) => Format(nameof(Zip_NoteSame), a0, a1);
    public static string Zip_NoteDifferent(object a0, object a1) => Format(nameof(Zip_NoteDifferent), a0, a1);
    public static string Zip_NotePlaced(object a0, object a1) => Format(nameof(Zip_NotePlaced), a0, a1);
    public static string Zip_NoteMissingDownload(object a0, object a1, object a2) => Format(nameof(Zip_NoteMissingDownload), a0, a1, a2);
    public static string Zip_NoteMissing(object a0, object a1) => Format(nameof(Zip_NoteMissing), a0, a1);
    public static string Zip_NoteVersion(object a0, object a1, object a2, object a3) => Format(nameof(Zip_NoteVersion), a0, a1, a2, a3);
}
