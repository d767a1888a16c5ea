/*
 * Turns fixed text keys into display strings for the app's screens. Each member passes a key,
 * spelled exactly like the member's own name, to Get. Members whose text includes values pass the
 * key to Format along with those values, which are typed object and handed on unchanged in
 * parameter order. Nothing is stored: each property is an expression-bodied getter, so every read
 * does a fresh lookup, and a string a caller kept from an earlier read stays as it was.
 */
namespace NorroRia.Localization;

public static partial class Str
{
    /// <summary>
    /// The key matches the member name character for character, including the lower-case tail.
    /// Renaming this property without changing the string keeps the old key, and changing only the
    /// string points it at a different catalogue entry.
    /// </summary>
    public static string Fabric_Piece_lapel_right
        => Get("Fabric_Piece_lapel_right");

    // --- Hair tinting ---
    public static string Hair_Tone         => Get("Hair_Tone");
    /// <summary>
    /// Tone and level names are plain lookups; text that combines a level with a tone comes from
    /// Hair_LevelTone below rather than being joined here.
    /// </summary>
    public static string Hair_Level        => Get("Hair_Level");
    public static string Hair_ToneNatural  => Get("Hair_ToneNatural");
    public static string Hair_ToneBrown    => Get("Hair_ToneBrown");
    public static string Hair_ToneBeige    => Get("Hair_ToneBeige");
    public static string Hair_ToneAsh      => Get("Hair_ToneAsh");
    public static string Hair_ToneMatte    => Get("Hair_ToneMatte");
    public static string Hair_ToneOrange   => Get("Hair_ToneOrange");
    public static string Hair_ToneRed      => Get("Hair_ToneRed");
    public static string Hair_TonePink     => Get("Hair_TonePink");
    public static string Hair_ToneViolet   => Get("Hair_ToneViolet");
    /// <summary>
    /// Passes level first and tone second, so the catalogue text for this key receives them in that
    /// order; Hair_LevelTone(7, Hair_ToneAsh) hands Format the key, then 7, then the already
    /// translated ash label.
    /// </summary>
    public static string Hair_LevelTone(object level, object tone)
        => Format("Hair_LevelTone", level, tone);

    // --- Hair placement ---
    public static string Hair_Adjust        => Get("Hair_Adjust");
    /// <summary>
    /// These members only supply labels, so directions, step sizes and what a reset restores are
    /// all decided by the callers.
    /// </summary>
    public static string Hair_AdjustUp      => Get("Hair_AdjustUp");
    public static string Hair_AdjustFwd     => Get("Hair_AdjustFwd");
    public static string Hair_AdjustScale   => Get("Hair_AdjustScale");
    public static string Hair_AdjustPitch   => Get("Hair_AdjustPitch");
    public static string Hair_AdjustReset   => Get("Hair_AdjustReset");
    public static string Hair_AdjustNote    => Get("Hair_AdjustNote");

    // --- Hair compare ---
    public static string Hair_Compare         => Get("Hair_Compare");
    public static string Hair_CompareNote     => Get("Hair_CompareNote");
    public static string Hair_CompareAdd      => Get("Hair_CompareAdd");
    /// <summary>
    /// count is forwarded untouched and never checked, so zero or a negative number still yields
    /// text; for 3 the call is Format("Hair_CompareCount", 3).
    /// </summary>
    public static string Hair_CompareCount(object count)
        => Format("Hair_CompareCount", count);
    public static string Hair_CompareShow     => Get("Hair_CompareShow");
    public static string Hair_CompareClear    => Get("Hair_CompareClear");
    public static string Hair_CompareShare    => Get("Hair_CompareShare");
    /// <summary>
    /// NeedTwo and Full are fixed messages; no minimum or maximum number of compared styles is held
    /// or tested in this class.
    /// </summary>
    public static string Hair_CompareNeedTwo  => Get("Hair_CompareNeedTwo");
    public static string Hair_CompareFull     => Get("Hair_CompareFull");
    public static string Hair_CompareAdded(object name)
        => Format("Hair_CompareAdded", name);
    public static string Hair_CompareFailed   => Get("Hair_CompareFailed");
    /// <summary>
    /// Uses its own key, separate from Hair_CompareCount, so the title and the counter can be
    /// worded differently even though both take one count.
    /// </summary>
    public static string Hair_CompareTitle(object count)
        => Format("Hair_CompareTitle", count);
    public static string Hair_ColorDefault => Get("Hair_ColorDefault");

    /// <summary>
    /// Sits apart from the customisation group below but resolves the same way, through Get with
    /// its own name as key.
    /// </summary>
    public static string Item_Remove => Get("Item_Remove");
    // --- Wear customisation ---
    public static string Item_Shape   => Get("Item_Shape");
    /// <summary>
    /// Part labels cover the whole item and single pieces; nothing here knows which pieces an item
    /// has, so any of them can be requested.
    /// </summary>
    public static string Item_Part    => Get("Item_Part");
    public static string Item_PartAll    => Get("Item_PartAll");
    public static string Item_PartCrown  => Get("Item_PartCrown");
    public static string Item_PartBrim   => Get("Item_PartBrim");
    public static string Item_PartButton => Get("Item_PartButton");
    public static string Item_PartCuff   => Get("Item_PartCuff");
    public static string Item_Color   => Get("Item_Color");
    public static string Item_Pattern => Get("Item_Pattern");
    /// <summary>
    /// Pattern keys are shortened to Pat in both the property and the key string, so a catalogue
    /// search for the full word will not find them.
    /// </summary>
    public static string Item_PatCheck   => Get("Item_PatCheck");
    public static string Item_PatStripe  => Get("Item_PatStripe");
    public static string Item_PatDenim   => Get("Item_PatDenim");
    public static string Item_PatKnit    => Get("Item_PatKnit");
    public static string Item_ColorGray => Get("Item_ColorGray");

    // --- Wear piece labels (asset-name keyed) ---
    public static string Item_cap            => Get("Item_cap");
    /// <summary>
    /// Unlike most keys in this class, these end in lower-case, underscore-separated words; each
    /// string must match its catalogue entry exactly as written.
    /// </summary>
    public static string Item_knit_beanie    => Get("Item_knit_beanie");
    public static string Item_bucket_hat     => Get("Item_bucket_hat");
    public static string Item_glasses_thin   => Get("Item_glasses_thin");
    public static string Item_lashes_natural => Get("Item_lashes_natural");
    public static string Item_tights         => Get("Item_tights");
    public static string Item_socks          => Get("Item_socks");
    public static string Item_bodysuit       => Get("Item_bodysuit");
    public static string Item_sneakers       => Get("Item_sneakers");
    public static string Item_pumps          => Get("Item_pumps");
    public static string Item_thigh_highs    => Get("Item_thigh_highs");
    public static string Item_garter_belt    => Get("Item_garter_belt");
    public static string Item_lace_up_boots  => Get("Item_lace_up_boots");
    public static string Item_dress_shoes    => Get("Item_dress_shoes");
    public static string Item_shirt_visible  => Get("Item_shirt_visible");
    public static string Item_necktie        => Get("Item_necktie");

    // Camera shot-list labels.
    public static string Camera_View_front  => Get("Camera_View_front");
    /// <summary>
    /// The l and r suffixes belong to the key strings, so side_l and side_r are two separate
    /// entries, each with its own translation.
    /// </summary>
    public static string Camera_View_side_l => Get("Camera_View_side_l");
    public static string Camera_View_side_r => Get("Camera_View_side_r");
    public static string Camera_View_high   => Get("Camera_View_high");
    public static string Camera_View_low    => Get("Camera_View_low");

    // Customiser field + value names, and the spec panel's note.
    public static string Glasses_ShapeRound     => Get("Glasses_ShapeRound");
    /// <summary>
    /// Shape, lens, frame colour and thickness values all come from fixed keys, so a new option
    /// needs a property here whose key the catalogue also contains.
    /// </summary>
    public static string Glasses_ShapeBoston    => Get("Glasses_ShapeBoston");
    public static string Glasses_ShapeWellington => Get("Glasses_ShapeWellington");
    public static string Glasses_ShapeSquare    => Get("Glasses_ShapeSquare");
    public static string Glasses_ShapeCatEye    => Get("Glasses_ShapeCatEye");
    public static string Glasses_ShapeBrowline  => Get("Glasses_ShapeBrowline");
    public static string Glasses_Lens           => Get("Glasses_Lens");
    public static string Glasses_LensClear      => Get("Glasses_LensClear");
    public static string Glasses_LensSun        => Get("Glasses_LensSun");
    public static string Glasses_Frame          => Get("Glasses_Frame");
    public static string Glasses_ColorTortoise  => Get("Glasses_ColorTortoise");
    public static string Glasses_ColorGold      => Get("Glasses_ColorGold");
    public static string Glasses_ColorSilver    => Get("Glasses_ColorSilver");
    public static string Glasses_ColorClear     => Get("Glasses_ColorClear");
    public static string Glasses_Thickness      => Get("Glasses_Thickness");
    public static string Glasses_Thin           => Get("Glasses_Thin");
    /// <summary>
    /// Glasses_Regular and Lashes_Regular are distinct keys, so the same word can be translated
    /// differently for frame thickness and lash length.
    /// </summary>
    public static string Glasses_Regular        => Get("Glasses_Regular");
    public static string Glasses_Thick          => Get("Glasses_Thick");
    public static string Lashes_Length          => Get("Lashes_Length");
    public static string Lashes_Short           => Get("Lashes_Short");
    public static string Lashes_Regular         => Get("Lashes_Regular");
    public static string Lashes_Long            => Get("Lashes_Long");
    public static string Lashes_Volume          => Get("Lashes_Volume");
    /// <summary>
    /// Volume and Amount are separate field labels; Few and Many below are value words with no
    /// number attached.
    /// </summary>
    public static string Lashes_Amount          => Get("Lashes_Amount");
    public static string Lashes_Few             => Get("Lashes_Few");
    public static string Lashes_Many            => Get("Lashes_Many");
    public static string Item_PanelNote       => Get("Item_PanelNote");
    /// <summary>
    /// Uses the Makeup prefix, so its entry is found under that prefix, not under Lashes.
    /// </summary>
    public static string Makeup_LashShortcut  => Get("Makeup_LashShortcut");

    // Learn/Diagram editors.
    public static string Plan_HangSill      => Get("Plan_HangSill");
    /// <summary>
    /// Neither member tests any hanging condition; both only return fixed text for whichever caller
    /// has decided the condition applies.
    /// </summary>
    public static string Plan_NeedsRoomHang => Get("Plan_NeedsRoomHang");

    // Fabric & Look asset panel.
    public static string Assets_SourceCc0 => Get("Assets_SourceCc0");

    // Photoreal import pickers.
    public static string Pick_WigMediumLooseWave => Get("Pick_WigMediumLooseWave");
    /// <summary>
    /// Each wig choice maps to one fixed key; these return names only and hold no reference to any
    /// imported asset.
    /// </summary>
    public static string Pick_WigLongStraight    => Get("Pick_WigLongStraight");
    public static string Pick_WigLowPonytail     => Get("Pick_WigLowPonytail");
    public static string Pick_WigSoftMash        => Get("Pick_WigSoftMash");
    public static string Pick_WigShortCurlCrop   => Get("Pick_WigShortCurlCrop");
    public static string Pick_WigSidePartShort   => Get("Pick_WigSidePartShort");
    public static string Pick_WigSoftQuiff       => Get("Pick_WigSoftQuiff");

    // Makeup & Lashes: instant swap controls.
    public static string Makeup_HairOff    => Get("Makeup_HairOff");
    /// <summary>
    /// Three independent lookups; the caller decides the hair state and picks the matching
    /// property.
    /// </summary>
    public static string Makeup_HairOn     => Get("Makeup_HairOn");
    public static string Makeup_HairHidden => Get("Makeup_HairHidden");

    // Edit: tempo panel.
    public static string Edit_SongTempoTitle => Get("Edit_SongTempoTitle");
    /// <summary>
    /// bpm goes before bars: Edit_SongTempoNow(120, 32) calls Format("Edit_SongTempoNow", 120, 32),
    /// so the entry's first value is the tempo and its second the bar count.
    /// </summary>
    public static string Edit_SongTempoNow(object bpm, object bars)
        => Format("Edit_SongTempoNow", bpm, bars);
    /// <summary>
    /// Half and Double are labels only; no tempo arithmetic happens here.
    /// </summary>
    public static string Edit_TempoHalf      => Get("Edit_TempoHalf");
    public static string Edit_TempoDouble    => Get("Edit_TempoDouble");
    public static string Edit_TempoListening => Get("Edit_TempoListening");
    /// <summary>
    /// Four values in fixed order: file, duration, tempo, bars. Every parameter is object, so
    /// swapping two at a call site still compiles but places the values wrongly in the text.
    /// </summary>
    public static string Edit_TempoDone(object file, object dur, object bpm, object bars)
        => Format("Edit_TempoDone", file, dur, bpm, bars);
    public static string Edit_TempoNoAudio(object file)
        => Format("Edit_TempoNoAudio", file);

    // Studio light
    public static string Makeup_Light          => Get("Makeup_Light");
    public static string Makeup_LightNote      => Get("Makeup_LightNote");
    /// <summary>
    /// pct is forwarded exactly as passed; this member does no scaling or rounding of its own.
    /// </summary>
    public static string Makeup_LightBrightnessValue(object pct)
        => Format("Makeup_LightBrightnessValue", pct);
    public static string Makeup_LightBrightness => Get("Makeup_LightBrightness");
    public static string Makeup_LightHeight    => Get("Makeup_LightHeight");
    public static string Makeup_LightSide      => Get("Makeup_LightSide");
    public static string Makeup_LightKelvin    => Get("Makeup_LightKelvin");
    // Readable tiers
    public static string Makeup_LightHeightLevel => Get("Makeup_LightHeightLevel");
    /// <summary>
    /// Above and Below both take n under separate keys. n is never inspected for sign, so the
    /// message depends only on which method is called; a negative n passed to Above still selects
    /// the Above text.
    /// </summary>
    public static string Makeup_LightHeightAbove(object n)
        => Format("Makeup_LightHeightAbove", n);
    public static string Makeup_LightHeightBelow(object n)
        => Format("Makeup_LightHeightBelow", n);
    /// <summary>
    /// Front takes no value, while Right and Left each take n like the height pair.
    /// </summary>
    public static string Makeup_LightSideFront => Get("Makeup_LightSideFront");
    public static string Makeup_LightSideRight(object n) => Format("Makeup_LightSideRight", n);
    public static string Makeup_LightSideLeft(object n)  => Format("Makeup_LightSideLeft", n);
    /// <summary>
    /// Warm, White and Cool each get k unchanged. No kelvin thresholds are held here, so for 3000
    /// the caller alone decides whether Warm or White is shown.
    /// </summary>
    public static string Makeup_LightKelvinWarm(object k)  => Format("Makeup_LightKelvinWarm", k);
    public static string Makeup_LightKelvinWhite(object k) => Format("Makeup_LightKelvinWhite", k);
    public static string Makeup_LightKelvinCool(object k)  => Format("Makeup_LightKelvinCool", k);
    /// <summary>
    /// These take no values, unlike the tier methods above, so their text does not change with the
    /// current light settings.
    /// </summary>
    public static string Makeup_LightDim    => Get("Makeup_LightDim");
    public static string Makeup_LightBright => Get("Makeup_LightBright");
    public static string Makeup_LightFromBelow => Get("Makeup_LightFromBelow");
    public static string Makeup_LightFromAbove => Get("Makeup_LightFromAbove");
    public static string Makeup_LightFromLeft  => Get("Makeup_LightFromLeft");
    public static string Makeup_LightFromRight => Get("Makeup_LightFromRight");
    public static string Makeup_LightWarm => Get("Makeup_LightWarm");
    public static string Makeup_LightCool => Get("Makeup_LightCool");
    public static string Makeup_LightReset => Get("Makeup_LightReset");

    // --- Fabric study (user images) ---
    public static string Fabric_UserImage  => Get("Fabric_UserImage");
    /// <summary>
    /// Differs from Fabric_UserImage only by taking n; n is not checked, so whether numbering
    /// starts at zero or one is up to the caller.
    /// </summary>
    public static string Fabric_UserImageN(object n) => Format("Fabric_UserImageN", n);
    public static string Fabric_PickImageTitle => Get("Fabric_PickImageTitle");
    public static string Fabric_ImageMode   => Get("Fabric_ImageMode");
    public static string Fabric_ImageTile   => Get("Fabric_ImageTile");
    public static string Fabric_ImageSingle => Get("Fabric_ImageSingle");

    // --- Tailor placement (image up/down/left/right) ---
    public static string Tailor_GarmentImage(object part) => Format("Tailor_GarmentImage", part);
    public static string Tailor_ImageUpDown    => Get("Tailor_ImageUpDown");
    public static string Tailor_ImageLeftRight => Get("Tailor_ImageLeftRight");
    public static string Tailor_ImageReset     => Get("Tailor_ImageReset");
    /// <summary>
    /// The order is sx, sy, x, y: both scale values first, then both offsets. Tailor_ImageNow(1.2,
    /// 1.2, 0, -10) passes those four objects to Format in exactly that order.
    /// </summary>
    public static string Tailor_ImageNow(object sx, object sy, object x, object y)
        => Format("Tailor_ImageNow", sx, sy, x, y);

    // --- Create a presentation ---
    public static string PresPrompt_Title      => Get("PresPrompt_Title");
    /// <summary>
    /// HintClaude and HintChatGpt are separate keys, one per assistant; nothing here chooses
    /// between them.
    /// </summary>
    public static string PresPrompt_Intro      => Get("PresPrompt_Intro");
    public static string PresPrompt_Ai         => Get("PresPrompt_Ai");
    public static string PresPrompt_HintClaude => Get("PresPrompt_HintClaude");
    public static string PresPrompt_HintChatGpt=> Get("PresPrompt_HintChatGpt");
    public static string PresPrompt_HintName => Get("PresPrompt_HintName");
    public static string PresPrompt_Topic      => Get("PresPrompt_Topic");
    /// <summary>
    /// Each Ph key pairs with the label above it but is its own entry, so the two can be reworded
    /// independently.
    /// </summary>
    public static string PresPrompt_TopicPh    => Get("PresPrompt_TopicPh");
    public static string PresPrompt_Audience   => Get("PresPrompt_Audience");
    public static string PresPrompt_AudiencePh => Get("PresPrompt_AudiencePh");
    public static string PresPrompt_Seconds    => Get("PresPrompt_Seconds");
    public static string PresPrompt_Slides     => Get("PresPrompt_Slides");
    public static string PresPrompt_SecondsPlaceholder => Get("PresPrompt_SecondsPlaceholder");
    public static string PresPrompt_SlidesPlaceholder => Get("PresPrompt_SlidesPlaceholder");
    public static string PresPrompt_Images     => Get("PresPrompt_Images");
    public static string PresPrompt_ImagesPh   => Get("PresPrompt_ImagesPh");
    public static string PresPrompt_Videos     => Get("PresPrompt_Videos");
    public static string PresPrompt_VideosPh   => Get("PresPrompt_VideosPh");
    public static string PresPrompt_HeadAiNote => Get("PresPrompt_HeadAiNote");
    public static string PresPrompt_HeadPres => Get("PresPrompt_HeadPres");
    public static string PresPrompt_HeadLimit => Get("PresPrompt_HeadLimit");
    public static string PresPrompt_LimitNote => Get("PresPrompt_LimitNote");
    public static string PresPrompt_HeadSource => Get("PresPrompt_HeadSource");
    public static string PresPrompt_HeadText => Get("PresPrompt_HeadText");
    public static string PresPrompt_HeadTextNote => Get("PresPrompt_HeadTextNote");
    public static string PresPrompt_ButtonHint => Get("PresPrompt_ButtonHint");
    public static string PresPrompt_EmptyNote  => Get("PresPrompt_EmptyNote");
    public static string PresPrompt_Preview    => Get("PresPrompt_Preview");
    public static string PresPrompt_Copy       => Get("PresPrompt_Copy");
    public static string PresPrompt_Share      => Get("PresPrompt_Share");
    public static string PresPrompt_Import     => Get("PresPrompt_Import");
    public static string PresPrompt_Reset      => Get("PresPrompt_Reset");
    /// <summary>
    /// Copied and Failed each pass one value straight to Format, so whatever text the caller
    /// supplies appears inside the translated sentence.
    /// </summary>
    public static string PresPrompt_Copied(object label) => Format("PresPrompt_Copied", label);
    public static string PresPrompt_NextSteps  => Get("PresPrompt_NextSteps");
    public static string PresPrompt_ShareTitle => Get("PresPrompt_ShareTitle");
    public static string PresPrompt_Failed(object msg) => Format("PresPrompt_Failed", msg);

    // --- Downloads (optional packs) ---
    public static string Dl_Title       => Get("Dl_Title");
    /// <summary>
    /// These status words carry no state; Checking, Offline and None return their text whether or
    /// not any download is in progress.
    /// </summary>
    public static string Dl_Checking    => Get("Dl_Checking");
    public static string Dl_Offline     => Get("Dl_Offline");
    /// <summary>
    /// Refused and Failed both take msg but use separate keys, so the two outcomes can be worded
    /// apart.
    /// </summary>
    public static string Dl_Refused(object msg) => Format("Dl_Refused", msg);
    public static string Dl_None        => Get("Dl_None");
    public static string Dl_Get         => Get("Dl_Get");
    /// <summary>
    /// Update, Revert, NeedsApp and Done each take one v; nothing here compares versions, so
    /// whether an update or a revert applies is settled before the call.
    /// </summary>
    public static string Dl_Update(object v) => Format("Dl_Update", v);
    public static string Dl_Revert(object v) => Format("Dl_Revert", v);
    public static string Dl_Installed   => Get("Dl_Installed");
    public static string Dl_Withdrawn   => Get("Dl_Withdrawn");
    public static string Dl_NeedsApp(object v) => Format("Dl_NeedsApp", v);
    public static string Dl_Paid        => Get("Dl_Paid");
    public static string Dl_Done(object v) => Format("Dl_Done", v);
    public static string Dl_Failed(object msg) => Format("Dl_Failed", msg);
    public static string Dl_Remove      => Get("Dl_Remove");
    /// <summary>
    /// pct is forwarded unchanged; no clamping to a range happens here.
    /// </summary>
    public static string Dl_Downloading(object pct) => Format("Dl_Downloading", pct);
    public static string Dl_Recheck     => Get("Dl_Recheck");
    /// <summary>
    /// n comes before sum, so Dl_Count(4, total) gives Format the count first and the summed figure
    /// second.
    /// </summary>
    public static string Dl_Count(object n, object sum) => Format("Dl_Count", n, sum);

    // Crash report send switch
    public static string Settings_Privacy    => Get("Settings_Privacy");
    public static string Crash_Send          => Get("Crash_Send");
    public static string Crash_SendNote      => Get("Crash_SendNote");
    /// <summary>
    /// The number of waiting reports is passed in by the caller, not counted here.
    /// </summary>
    public static string Crash_Pending(object n) => Format("Crash_Pending", n);

    // --- Song: pick the singers before producing the video ---
    public static string Song_PickSingersTitle(object n) => Format("Song_PickSingersTitle", n);
    /// <summary>
    /// Title, Hint, Slot, NoLines and Log each take a single n; Song_PickSingersCount is a fixed
    /// text, while Song_PickSingersCountItem formats one n.
    /// </summary>
    public static string Song_PickSingersHint(object n) => Format("Song_PickSingersHint", n);
    public static string Song_PickSingersOne => Get("Song_PickSingersOne");
    public static string Song_PickSingersSlot(object n) => Format("Song_PickSingersSlot", n);
    public static string Song_PickSingersNoLines(object n) => Format("Song_PickSingersNoLines", n);
    public static string Song_PickSingersCount => Get("Song_PickSingersCount");
    public static string Song_PickSingersCountItem(object n) => Format("Song_PickSingersCountItem", n);
    public static string Song_PickSingersMake => Get("Song_PickSingersMake");
    public static string Song_PickSingersLog(object n) => Format("Song_PickSingersLog", n);

    // --- Licenses (open-source notices) ---
    public static string Settings_Licenses     => Get("Settings_Licenses");
    public static string Settings_LicensesNote => Get("Settings_LicensesNote");
    public static string Licenses_Title        => Get("Licenses_Title");
    public static string Licenses_Intro        => Get("Licenses_Intro");
    /// <summary>
    /// Count and Packages each take one n under separate keys, so two different totals can be
    /// worded differently.
    /// </summary>
    public static string Licenses_Count(object n) => Format("Licenses_Count", n);
    public static string Licenses_Loading      => Get("Licenses_Loading");
    public static string Licenses_LoadFailed   => Get("Licenses_LoadFailed");
    public static string Licenses_Packages(object n) => Format("Licenses_Packages", n);
    public static string Licenses_PagePrev     => Get("Licenses_PagePrev");
    public static string Licenses_PageNext     => Get("Licenses_PageNext");
    /// <summary>
    /// cur comes first and total second: Licenses_PageOf(2, 5) calls Format("Licenses_PageOf", 2,
    /// 5). Neither value is checked, so a page beyond the total still formats.
    /// </summary>
    public static string Licenses_PageOf(object cur, object total) => Format("Licenses_PageOf", cur, total);
    /// <summary>
    /// Each kind is a separate fixed entry; a new kind of notice has no label until a matching
    /// property exists.
    /// </summary>
    public static string Licenses_Kind_runtime => Get("Licenses_Kind_runtime");
    public static string Licenses_Kind_nuget   => Get("Licenses_Kind_nuget");
    public static string Licenses_Kind_native  => Get("Licenses_Kind_native");
    public static string Licenses_Kind_model   => Get("Licenses_Kind_model");
    public static string Licenses_Kind_voice   => Get("Licenses_Kind_voice");
    public static string Licenses_Kind_font    => Get("Licenses_Kind_font");

    // --- Support link + privacy statement ---
    public static string Settings_Support       => Get("Settings_Support");
    public static string Settings_SupportNote   => Get("Settings_SupportNote");
    public static string Settings_PrivacyPolicy => Get("Settings_PrivacyPolicy");
    public static string Settings_PrivacyPolicyNote => Get("Settings_PrivacyPolicyNote");
    /// <summary>
    /// msg is embedded unchanged in the translated sentence.
    /// </summary>
    public static string Settings_OpenFailed(object msg) => Format("Settings_OpenFailed", msg);

    // --- Tier banner/locks ---
    public static string Tier_Free        => Get("Tier_Free");
    public static string Tier_Creator     => Get("Tier_Creator");
    /// <summary>
    /// feature is taken as given; no tier check happens in this class, only text lookup.
    /// </summary>
    public static string Tier_LockTitle(object feature) => Format("Tier_LockTitle", feature);
    public static string Tier_IncludesCreator => Get("Tier_IncludesCreator");
    public static string Tier_ExportFreeNote  => Get("Tier_ExportFreeNote");
    public static string Tier_FaceSampleOnly  => Get("Tier_FaceSampleOnly");

    // --- Learn details ---
    public static string Learn_StudioTitle     => Get("Learn_StudioTitle");
    public static string Learn_Seconds(object n) => Format("Learn_Seconds", n);
    /// <summary>
    /// a then b are passed to Format in that order; the other Learn methods forward their single
    /// value unchanged.
    /// </summary>
    public static string Learn_TabRow(object a, object b) => Format("Learn_TabRow", a, b);
    public static string Learn_BackToTailor    => Get("Learn_BackToTailor");
    public static string Learn_TryActor        => Get("Learn_TryActor");
    public static string Learn_Again           => Get("Learn_Again");
    public static string Learn_Remain(object n) => Format("Learn_Remain", n);
    public static string Learn_Done            => Get("Learn_Done");
    public static string Learn_Note(object n)  => Format("Learn_Note", n);
    public static string Learn_NotFound(object folder) => Format("Learn_NotFound", folder);

    /// <summary>
    /// org comes before person; the service variant below takes a single value instead.
    /// </summary>
    public static string Pres_IssuerOrg(object org, object person) => Format("Pres_IssuerOrg", org, person);
    public static string Pres_IssuerService(object service) => Format("Pres_IssuerService", service);
    // presentation-signature chip
    public static string PresSign_Unsigned => Get("PresSign_Unsigned");
    /// <summary>
    /// None of these examines a signature; each returns the text for a state the caller has already
    /// determined.
    /// </summary>
    public static string PresSign_Format   => Get("PresSign_Format");
    public static string PresSign_Mismatch => Get("PresSign_Mismatch");
    public static string PresSign_Chain    => Get("PresSign_Chain");
    public static string PresSign_Bad      => Get("PresSign_Bad");
    public static string PresSign_Expired  => Get("PresSign_Expired");
    public static string PresSign_NotYet   => Get("PresSign_NotYet");

    // --- Business ---
    public static string Biz_Title        => Get("Biz_Title");
    /// <summary>
    /// Head and Body keys come in pairs for each block, each resolved separately.
    /// </summary>
    public static string Biz_SettingsNote => Get("Biz_SettingsNote");
    public static string Biz_ViewersHead  => Get("Biz_ViewersHead");
    public static string Biz_ViewersBody  => Get("Biz_ViewersBody");
    public static string Biz_MakersHead   => Get("Biz_MakersHead");
    public static string Biz_MakersBody   => Get("Biz_MakersBody");
    public static string Biz_ContractHead => Get("Biz_ContractHead");
    public static string Biz_ContractBody => Get("Biz_ContractBody");
    public static string Biz_PresOpenNote => Get("Biz_PresOpenNote");

    // --- Face capture ---
    public static string Face_Intro       => Get("Face_Intro");
    public static string Face_Camera      => Get("Face_Camera");
    public static string Face_Photo       => Get("Face_Photo");
    public static string Face_Stop        => Get("Face_Stop");
    public static string Face_UseThis     => Get("Face_UseThis");
    public static string Face_TipsTitle   => Get("Face_TipsTitle");
    /// <summary>
    /// Three tips use three fixed keys; a fourth would need its own property and entry.
    /// </summary>
    public static string Face_Tip1        => Get("Face_Tip1");
    public static string Face_Tip2        => Get("Face_Tip2");
    public static string Face_Tip3        => Get("Face_Tip3");
    public static string Face_ResultCaption => Get("Face_ResultCaption");
    public static string Face_Ready       => Get("Face_Ready");
    public static string Face_CameraStarting => Get("Face_CameraStarting");
    public static string Face_LookStraight=> Get("Face_LookStraight");
    public static string Face_HoldStill   => Get("Face_HoldStill");
    public static string Face_NoCamera    => Get("Face_NoCamera");
    public static string Face_CameraFailed=> Get("Face_CameraFailed");
    public static string Face_NotFound    => Get("Face_NotFound");
    public static string Face_Making      => Get("Face_Making");
    public static string Face_PickingPhoto=> Get("Face_PickingPhoto");
    public static string Face_PhotoReading=> Get("Face_PhotoReading");
    public static string Face_PhotoUnreadable => Get("Face_PhotoUnreadable");
    public static string Face_PhotoNoFace => Get("Face_PhotoNoFace");
    public static string Face_PhotoNotFront => Get("Face_PhotoNotFront");
    /// <summary>
    /// score is forwarded unchanged, with no rounding or range check; Face_WarnNote handles its
    /// score the same way under its own key.
    /// </summary>
    public static string Face_Done(object score) => Format("Face_Done", score);
    public static string Face_DoneTailor  => Get("Face_DoneTailor");
    public static string Face_DoneList    => Get("Face_DoneList");
    public static string Face_Failed      => Get("Face_Failed");
    public static string Face_WarnEyes    => Get("Face_WarnEyes");
    public static string Face_WarnMouth   => Get("Face_WarnMouth");
    public static string Face_WarnNote(object score) => Format("Face_WarnNote", score);
    public static string Face_BusyCamera  => Get("Face_BusyCamera");
    public static string Face_NameCamera(object name) => Format("Face_NameCamera", name);

    // The same look on a body in the photo.
    public static string Tailor_FaceVisitNote => Get("Tailor_FaceVisitNote");
    /// <summary>
    /// name is passed through to Format unchanged.
    /// </summary>
    public static string Tailor_FaceVisitButton(object name)
        => Format("Tailor_FaceVisitButton", name);

    // Opening the same look on a body from Face capture.
    public static string FaceVisit_Opened(object name)
        => Format("FaceVisit_Opened", name);
    /// <summary>
    /// Opened takes a name and OpenFailed a msg, each under its own key.
    /// </summary>
    public static string FaceVisit_OpenFailed(object msg)
        => Format("FaceVisit_OpenFailed", msg);

    // PC link settings.
    public static string Pc_SettingsTitle   => Get("Pc_SettingsTitle");
    public static string Pc_SettingsNote    => Get("Pc_SettingsNote");
    /// <summary>
    /// pc is forwarded as given.
    /// </summary>
    public static string Pc_SettingsLinked(object pc)
        => Format("Pc_SettingsLinked", pc);
    // {0} = the reason the pairing request failed.
    public static string Pc_LostToast(object why)
        => Format("Pc_LostToast", why);
    /// <summary>
    /// These are fixed texts; the caller picks which one to show, and nothing here reads the reason
    /// passed to Pc_LostToast.
    /// </summary>
    public static string Pc_LostMoved       => Get("Pc_LostMoved");
    public static string Pc_LostNotCreator  => Get("Pc_LostNotCreator");
    public static string Pc_CardTitle       => Get("Pc_CardTitle");
}
